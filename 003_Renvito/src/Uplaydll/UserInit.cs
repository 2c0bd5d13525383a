/*
 * Holds a protobuf message with a repeated string field, number 1, and an optional bool field,
 * number 2, whose presence is tracked apart from its value. Bit 0 of _hasBits0 records whether the
 * bool was set, and the getter, HasIsAvailable, ClearIsAvailable, writing, sizing, hashing and
 * merging all consult that bit. Parsing runs through InternalMergeFrom and writing through
 * InternalWriteTo, with CalculateSize matching what is written, and unrecognised fields are
 * carried along in _unknownFields.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Renvito.Uplaydll {

  #region Messages
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class UserInit : pb::IMessage<UserInit>
      , pb::IBufferMessage {
    private static readonly pb::MessageParser<UserInit> _parser = new pb::MessageParser<UserInit>(() => new UserInit());
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Presence bits, of which only bit 0 is used, for IsAvailable; the copy constructor copies it
    /// along with the value so a clone keeps the same set or unset state.
    /// </summary>
    private int _hasBits0;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<UserInit> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::Renvito.Uplaydll.RenvitoDllReflection.Descriptor.MessageTypes[17]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public UserInit() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public UserInit(UserInit other) : this() {
      _hasBits0 = other._hasBits0;
      // The list is cloned so the copy owns a separate list; the strings themselves are immutable.
      blacklistedList_ = other.blacklistedList_.Clone();
      isAvailable_ = other.isAvailable_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public UserInit Clone() {
      return new UserInit(this);
    }

    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public const int BlacklistedListFieldNumber = 1;
    private static readonly pb::FieldCodec<string> _repeated_blacklistedList_codec
        = pb::FieldCodec.ForString(10);
    /// <summary>
    /// Read-only and never null; callers change its contents in place, since the property has no
    /// setter.
    /// </summary>
    private readonly pbc::RepeatedField<string> blacklistedList_ = new pbc::RepeatedField<string>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<string> BlacklistedList {
      get { return blacklistedList_; }
    }

    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public const int IsAvailableFieldNumber = 2;
    private static readonly bool IsAvailableDefaultValue = false;

    private bool isAvailable_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool IsAvailable {
      // While bit 0 is clear the getter returns false from IsAvailableDefaultValue, whatever
      // isAvailable_ still holds.
      get { if ((_hasBits0 & 1) != 0) { return isAvailable_; } else { return IsAvailableDefaultValue; } }
      set {
        // Setting even false marks the field as present, so it is then written to the wire.
        _hasBits0 |= 1;
        isAvailable_ = value;
      }
    }
    /// <summary>Gets whether the "isAvailable" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasIsAvailable {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "isAvailable" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearIsAvailable() {
      // Only the presence bit is cleared; isAvailable_ keeps its old value, which the getter then
      // hides.
      _hasBits0 &= ~1;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as UserInit);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(UserInit other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if(!blacklistedList_.Equals(other.blacklistedList_)) return false;
      // Compares through the getter, so an unset field and one set to false compare equal.
      if (IsAvailable != other.IsAvailable) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      hash ^= blacklistedList_.GetHashCode();
      // false.GetHashCode() is 0, so XORing it changes nothing, which keeps unset and set-to-false
      // messages, equal under Equals, hashing alike; true contributes 1.
      if (HasIsAvailable) hash ^= IsAvailable.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Writes nothing for an empty list, otherwise one tag-10 record per string in list order.
      blacklistedList_.WriteTo(ref output, _repeated_blacklistedList_codec);
      if (HasIsAvailable) {
        // Tag 16 is (2 << 3) | 0, field 2 as a varint, and WriteBool emits a single byte, 0 or 1.
        output.WriteRawTag(16);
        output.WriteBool(IsAvailable);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      size += blacklistedList_.CalculateSize(_repeated_blacklistedList_codec);
      if (HasIsAvailable) {
        // One byte for the tag plus one byte for the bool value.
        size += 1 + 1;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(UserInit other) {
      if (other == null) {
        return;
      }
      // Strings from the source are appended after the existing ones, and duplicates are kept.
      blacklistedList_.Add(other.blacklistedList_);
      // Copied only when the source has it set; otherwise this message's value and presence bit
      // stay as they are.
      if (other.HasIsAvailable) {
        IsAvailable = other.IsAvailable;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Each tag-10 record adds one string, so repeated records accumulate in input order.
            blacklistedList_.AddEntriesFrom(ref input, _repeated_blacklistedList_codec);
            break;
          }
          case 16: {
            // Going through the setter marks the field present, and a later tag-16 record
            // overwrites an earlier one.
            IsAvailable = input.ReadBool();
            break;
          }
        }
      }
    }

  }

  #endregion

}

#endregion Designer generated code
