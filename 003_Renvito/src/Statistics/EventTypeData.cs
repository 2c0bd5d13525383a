/*
 * Holds one event's payload as a protobuf message with five optional sub-message fields, each of
 * which is null when absent. Serialization goes from WriteTo through the library into
 * InternalWriteTo, which writes each non-null field in field-number order and then any preserved
 * unknown fields. CalculateSize must predict that same byte count. Parsing goes from Parser or
 * MergeFrom(CodedInputStream) into InternalMergeFrom, which dispatches on wire tags. Input fields
 * it does not recognize are kept in _unknownFields, so they survive a read-then-write round trip
 * and also count in equality, hashing and size.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Renvito.Statistics {

  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class EventTypeData : pb::IMessage<EventTypeData>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser whose factory lambda creates a fresh empty instance for every parse, so parsed
    /// messages never share state.
    /// </summary>
    private static readonly pb::MessageParser<EventTypeData> _parser = new pb::MessageParser<EventTypeData>(() => new EventTypeData());
    /// <summary>
    /// Holds wire fields that matched no case in InternalMergeFrom. It stays null until the first
    /// such field arrives, which is why every method below checks it for null before use.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<EventTypeData> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Looks the type up by its position in the statistics file descriptor's message list, so the
      // index has to match this message's place in that list.
      get { return global::Renvito.Statistics.StatisticsReflection.Descriptor.MessageTypes[70]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public EventTypeData() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public EventTypeData(EventTypeData other) : this() {
      // Each sub-message is cloned rather than shared, so editing the copy never changes the
      // source, and a null source field stays null.
      gameStart_ = other.gameStart_ != null ? other.gameStart_.Clone() : null;
      gameLocalization_ = other.gameLocalization_ != null ? other.gameLocalization_.Clone() : null;
      contextStart_ = other.contextStart_ != null ? other.contextStart_.Clone() : null;
      contextStop_ = other.contextStop_ != null ? other.contextStop_.Clone() : null;
      playerNewsImpression_ = other.playerNewsImpression_ != null ? other.playerNewsImpression_.Clone() : null;
      // Unknown fields are cloned too, so the copy writes out the same bytes as the original.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public EventTypeData Clone() {
      // Deep copy built by the copy constructor above.
      return new EventTypeData(this);
    }

    /// <summary>Field number for the "gameStart" field.</summary>
    public const int GameStartFieldNumber = 1;
    /// <summary>
    /// Null means the field is absent. The getter returns that null rather than an empty instance,
    /// so callers must null-check. Assigning null is the only way to remove the sub-message,
    /// because the class has no Clear method.
    /// </summary>
    private global::Renvito.Statistics.GameStartTypeData gameStart_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.Statistics.GameStartTypeData GameStart {
      get { return gameStart_; }
      set {
        gameStart_ = value;
      }
    }

    /// <summary>Field number for the "gameLocalization" field.</summary>
    public const int GameLocalizationFieldNumber = 2;
    /// <summary>
    /// Field 2, with the same rule as gameStart_: null means absent, and assigning null removes it.
    /// </summary>
    private global::Renvito.Statistics.GameLocalizationTypeData gameLocalization_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.Statistics.GameLocalizationTypeData GameLocalization {
      get { return gameLocalization_; }
      set {
        gameLocalization_ = value;
      }
    }

    /// <summary>Field number for the "contextStart" field.</summary>
    public const int ContextStartFieldNumber = 3;
    /// <summary>
    /// Field 3, absent when null.
    /// </summary>
    private global::Renvito.Statistics.ContextStartTypeData contextStart_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.Statistics.ContextStartTypeData ContextStart {
      get { return contextStart_; }
      set {
        contextStart_ = value;
      }
    }

    /// <summary>Field number for the "contextStop" field.</summary>
    public const int ContextStopFieldNumber = 4;
    /// <summary>
    /// Field 4, absent when null.
    /// </summary>
    private global::Renvito.Statistics.ContextStopTypeData contextStop_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.Statistics.ContextStopTypeData ContextStop {
      get { return contextStop_; }
      set {
        contextStop_ = value;
      }
    }

    /// <summary>Field number for the "playerNewsImpression" field.</summary>
    public const int PlayerNewsImpressionFieldNumber = 5;
    /// <summary>
    /// Field 5, absent when null.
    /// </summary>
    private global::Renvito.Statistics.PlayerNewsImpressionTypeData playerNewsImpression_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.Statistics.PlayerNewsImpressionTypeData PlayerNewsImpression {
      get { return playerNewsImpression_; }
      set {
        playerNewsImpression_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // An argument of any other type becomes null through the as cast, so it compares unequal.
      return Equals(other as EventTypeData);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(EventTypeData other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Sub-messages compare by value through their own Equals. object.Equals treats two nulls as
      // equal and a null against a non-null as unequal, so presence must match as well as content.
      if (!object.Equals(GameStart, other.GameStart)) return false;
      if (!object.Equals(GameLocalization, other.GameLocalization)) return false;
      if (!object.Equals(ContextStart, other.ContextStart)) return false;
      if (!object.Equals(ContextStop, other.ContextStop)) return false;
      if (!object.Equals(PlayerNewsImpression, other.PlayerNewsImpression)) return false;
      // Unknown fields must match too, so two messages with identical known fields but different
      // unrecognized data are unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each present field, so an empty message with no
      // unknown fields hashes to 1, and absent fields contribute nothing.
      int hash = 1;
      if (gameStart_ != null) hash ^= GameStart.GetHashCode();
      if (gameLocalization_ != null) hash ^= GameLocalization.GetHashCode();
      if (contextStart_ != null) hash ^= ContextStart.GetHashCode();
      if (contextStop_ != null) hash ^= ContextStop.GetHashCode();
      if (playerNewsImpression_ != null) hash ^= PlayerNewsImpression.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces JSON text for diagnostics; the DebuggerDisplay attribute on the class shows the
      // same text.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands off to the library, which calls InternalWriteTo below with a buffer-based write
      // context.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each tag is (field number << 3) | 2, where wire type 2 means length-delimited. So 10 is
      // field 1, 18 is field 2, 26 is field 3, 34 is field 4 and 42 is field 5. WriteMessage
      // writes the sub-message's length before its bytes.
      if (gameStart_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(GameStart);
      }
      if (gameLocalization_ != null) {
        output.WriteRawTag(18);
        output.WriteMessage(GameLocalization);
      }
      if (contextStart_ != null) {
        output.WriteRawTag(26);
        output.WriteMessage(ContextStart);
      }
      if (contextStop_ != null) {
        output.WriteRawTag(34);
        output.WriteMessage(ContextStop);
      }
      if (playerNewsImpression_ != null) {
        output.WriteRawTag(42);
        output.WriteMessage(PlayerNewsImpression);
      }
      // Unknown fields are written after all known fields, exactly as stored.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Must agree byte for byte with InternalWriteTo. Each present field costs one tag byte,
      // since every tag here is below 128, plus ComputeMessageSize, which counts the length prefix
      // and the body. For example, a GameStart whose body is 4 bytes adds 1 + 1 + 4 = 6.
      int size = 0;
      if (gameStart_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(GameStart);
      }
      if (gameLocalization_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(GameLocalization);
      }
      if (contextStart_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(ContextStart);
      }
      if (contextStop_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(ContextStop);
      }
      if (playerNewsImpression_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(PlayerNewsImpression);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(EventTypeData other) {
      // A null argument is a no-op rather than an error.
      if (other == null) {
        return;
      }
      // A present sub-message is merged field by field into the existing one, with an empty one
      // created first if needed, rather than replacing it. A sub-message absent in other leaves
      // this message's value untouched.
      if (other.gameStart_ != null) {
        if (gameStart_ == null) {
          GameStart = new global::Renvito.Statistics.GameStartTypeData();
        }
        GameStart.MergeFrom(other.GameStart);
      }
      if (other.gameLocalization_ != null) {
        if (gameLocalization_ == null) {
          GameLocalization = new global::Renvito.Statistics.GameLocalizationTypeData();
        }
        GameLocalization.MergeFrom(other.GameLocalization);
      }
      if (other.contextStart_ != null) {
        if (contextStart_ == null) {
          ContextStart = new global::Renvito.Statistics.ContextStartTypeData();
        }
        ContextStart.MergeFrom(other.ContextStart);
      }
      if (other.contextStop_ != null) {
        if (contextStop_ == null) {
          ContextStop = new global::Renvito.Statistics.ContextStopTypeData();
        }
        ContextStop.MergeFrom(other.ContextStop);
      }
      if (other.playerNewsImpression_ != null) {
        if (playerNewsImpression_ == null) {
          PlayerNewsImpression = new global::Renvito.Statistics.PlayerNewsImpressionTypeData();
        }
        PlayerNewsImpression.MergeFrom(other.PlayerNewsImpression);
      }
      // Unknown fields from other are added to this message's set, which is created if it was
      // null.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // The library routes this to InternalMergeFrom. It adds to the current contents and does not
      // reset them first.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        // Wire type 4 closes a group, so this message's data ends here and control goes back to
        // the enclosing reader.
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
      switch(tag) {
          default:
            // Any tag not listed below is stored instead of rejected, including a known field
            // number arriving with an unexpected wire type, for example tag 8.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If the same field appears again, it merges into the instance already read rather
            // than replacing it, matching the object MergeFrom above.
            if (gameStart_ == null) {
              GameStart = new global::Renvito.Statistics.GameStartTypeData();
            }
            input.ReadMessage(GameStart);
            break;
          }
          case 18: {
            if (gameLocalization_ == null) {
              GameLocalization = new global::Renvito.Statistics.GameLocalizationTypeData();
            }
            input.ReadMessage(GameLocalization);
            break;
          }
          case 26: {
            if (contextStart_ == null) {
              ContextStart = new global::Renvito.Statistics.ContextStartTypeData();
            }
            input.ReadMessage(ContextStart);
            break;
          }
          case 34: {
            if (contextStop_ == null) {
              ContextStop = new global::Renvito.Statistics.ContextStopTypeData();
            }
            input.ReadMessage(ContextStop);
            break;
          }
          case 42: {
            if (playerNewsImpression_ == null) {
              PlayerNewsImpression = new global::Renvito.Statistics.PlayerNewsImpressionTypeData();
            }
            input.ReadMessage(PlayerNewsImpression);
            break;
          }
        }
      }
    }
  }
}

#endregion Designer generated code
