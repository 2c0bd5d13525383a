/*
 * Represents a protobuf message with four optional string fields. For each field, presence is
 * tracked separately from the value. The backing field is null while unset, and in that state the
 * getter returns an empty default, Has* reports false, and Clear* puts the field back into it.
 * Serialization through WriteTo, CalculateSize and InternalWriteTo emits only present fields, in
 * field-number order, followed by preserved unknown fields. Parsing through Parser or
 * MergeFrom(CodedInputStream) reaches InternalMergeFrom, which assigns each string by its wire tag
 * and keeps unrecognized input in _unknownFields.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Renvito.Statistics {

  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class RemotePlayHostSessionStreamingStartData : pb::IMessage<RemotePlayHostSessionStreamingStartData>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser whose factory creates a fresh empty instance for every parse.
    /// </summary>
    private static readonly pb::MessageParser<RemotePlayHostSessionStreamingStartData> _parser = new pb::MessageParser<RemotePlayHostSessionStreamingStartData>(() => new RemotePlayHostSessionStreamingStartData());
    /// <summary>
    /// Holds wire fields that no case in InternalMergeFrom matched. It is null until needed, so
    /// every use below checks it first.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<RemotePlayHostSessionStreamingStartData> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Looks the type up by its position in the statistics file descriptor's message list, so the
      // index must match that position.
      get { return global::Renvito.Statistics.StatisticsReflection.Descriptor.MessageTypes[71]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RemotePlayHostSessionStreamingStartData() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RemotePlayHostSessionStreamingStartData(RemotePlayHostSessionStreamingStartData other) : this() {
      // Strings are immutable, so copying the references is enough. A null, meaning unset, source
      // field stays unset in the copy.
      hostPeerId_ = other.hostPeerId_;
      side_ = other.side_;
      spaceIdGame_ = other.spaceIdGame_;
      streamingService_ = other.streamingService_;
      // Unknown fields are cloned, so the copy serializes the same extra bytes.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RemotePlayHostSessionStreamingStartData Clone() {
      return new RemotePlayHostSessionStreamingStartData(this);
    }

    /// <summary>Field number for the "hostPeerId" field.</summary>
    public const int HostPeerIdFieldNumber = 1;
    /// <summary>
    /// Value the getter returns while the field is unset. It is never written to the wire, because
    /// serialization checks HasHostPeerId rather than the value.
    /// </summary>
    private readonly static string HostPeerIdDefaultValue = "";

    /// <summary>
    /// Null means unset; this null check is the sole source of presence for field 1.
    /// </summary>
    private string hostPeerId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string HostPeerId {
      get { return hostPeerId_ ?? HostPeerIdDefaultValue; }
      set {
        // CheckNotNull throws ArgumentNullException for null, so null cannot be used to clear the
        // field; ClearHostPeerId does that. Assigning an empty string marks the field present, so
        // it is then serialized.
        hostPeerId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "hostPeerId" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasHostPeerId {
      // True after any assignment, including an empty string, and after parsing tag 10.
      get { return hostPeerId_ != null; }
    }
    /// <summary>Clears the value of the "hostPeerId" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearHostPeerId() {
      // Returns the field to unset, so HasHostPeerId becomes false and the getter falls back to
      // the default.
      hostPeerId_ = null;
    }

    /// <summary>Field number for the "side" field.</summary>
    public const int SideFieldNumber = 2;
    private readonly static string SideDefaultValue = "";

    /// <summary>
    /// Field 2, with the same presence rules as hostPeerId_: null is unset, and the setter rejects
    /// null.
    /// </summary>
    private string side_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Side {
      get { return side_ ?? SideDefaultValue; }
      set {
        side_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "side" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasSide {
      get { return side_ != null; }
    }
    /// <summary>Clears the value of the "side" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearSide() {
      side_ = null;
    }

    /// <summary>Field number for the "spaceIdGame" field.</summary>
    public const int SpaceIdGameFieldNumber = 3;
    private readonly static string SpaceIdGameDefaultValue = "";

    /// <summary>
    /// Field 3, with the same presence rules: null is unset, and ClearSpaceIdGame restores that
    /// state.
    /// </summary>
    private string spaceIdGame_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string SpaceIdGame {
      get { return spaceIdGame_ ?? SpaceIdGameDefaultValue; }
      set {
        spaceIdGame_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "spaceIdGame" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasSpaceIdGame {
      get { return spaceIdGame_ != null; }
    }
    /// <summary>Clears the value of the "spaceIdGame" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearSpaceIdGame() {
      spaceIdGame_ = null;
    }

    /// <summary>Field number for the "streamingService" field.</summary>
    public const int StreamingServiceFieldNumber = 4;
    private readonly static string StreamingServiceDefaultValue = "";

    /// <summary>
    /// Field 4, with the same presence rules: null is unset, and ClearStreamingService restores
    /// that state.
    /// </summary>
    private string streamingService_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string StreamingService {
      get { return streamingService_ ?? StreamingServiceDefaultValue; }
      set {
        streamingService_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "streamingService" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasStreamingService {
      get { return streamingService_ != null; }
    }
    /// <summary>Clears the value of the "streamingService" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearStreamingService() {
      streamingService_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // An argument of any other type becomes null through the as cast and compares unequal.
      return Equals(other as RemotePlayHostSessionStreamingStartData);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(RemotePlayHostSessionStreamingStartData other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Compares the values the getters return, using ordinal string equality.
      if (HostPeerId != other.HostPeerId) return false;
      if (Side != other.Side) return false;
      if (SpaceIdGame != other.SpaceIdGame) return false;
      if (StreamingService != other.StreamingService) return false;
      // Unknown fields must also match for the messages to be equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each present field and of any unknown fields. With
      // nothing set, the result is 1.
      int hash = 1;
      if (HasHostPeerId) hash ^= HostPeerId.GetHashCode();
      if (HasSide) hash ^= Side.GetHashCode();
      if (HasSpaceIdGame) hash ^= SpaceIdGame.GetHashCode();
      if (HasStreamingService) hash ^= StreamingService.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces JSON text for diagnostics, which is also what the debugger display shows.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // The library calls InternalWriteTo below with a buffer-based write context.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tags are (field number << 3) | 2 for length-delimited strings, giving 10, 18, 26 and 34
      // for fields 1 to 4. A present field is written even when its value is empty.
      if (HasHostPeerId) {
        output.WriteRawTag(10);
        output.WriteString(HostPeerId);
      }
      if (HasSide) {
        output.WriteRawTag(18);
        output.WriteString(Side);
      }
      if (HasSpaceIdGame) {
        output.WriteRawTag(26);
        output.WriteString(SpaceIdGame);
      }
      if (HasStreamingService) {
        output.WriteRawTag(34);
        output.WriteString(StreamingService);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Must match InternalWriteTo exactly. Each present field adds one tag byte plus
      // ComputeStringSize, which counts the length prefix and the UTF-8 bytes. For example, a
      // HostPeerId of "abc" adds 1 + 1 + 3 = 5.
      int size = 0;
      if (HasHostPeerId) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(HostPeerId);
      }
      if (HasSide) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Side);
      }
      if (HasSpaceIdGame) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SpaceIdGame);
      }
      if (HasStreamingService) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(StreamingService);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(RemotePlayHostSessionStreamingStartData other) {
      // A null argument leaves this message unchanged.
      if (other == null) {
        return;
      }
      // Only fields present in other overwrite the ones here. Absent fields keep their current
      // values, so a merge never clears a field.
      if (other.HasHostPeerId) {
        HostPeerId = other.HostPeerId;
      }
      if (other.HasSide) {
        Side = other.Side;
      }
      if (other.HasSpaceIdGame) {
        SpaceIdGame = other.SpaceIdGame;
      }
      if (other.HasStreamingService) {
        StreamingService = other.StreamingService;
      }
      // Unknown fields from other are added to this message's set.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // The library routes this to InternalMergeFrom, which adds to the existing contents.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which stops the loop.
      while ((tag = input.ReadTag()) != 0) {
        // Wire type 4 closes a group, so reading for this message stops and the enclosing reader
        // resumes.
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
      switch(tag) {
          default:
            // Tags with no case below, including a known field number with the wrong wire type,
            // are kept rather than rejected.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // ReadString decodes the length-delimited UTF-8 bytes. If the same tag appears again,
            // the last value read wins.
            HostPeerId = input.ReadString();
            break;
          }
          case 18: {
            Side = input.ReadString();
            break;
          }
          case 26: {
            SpaceIdGame = input.ReadString();
            break;
          }
          case 34: {
            StreamingService = input.ReadString();
            break;
          }
        }
      }
    }
  }
}

#endregion Designer generated code
