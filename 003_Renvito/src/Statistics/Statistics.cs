/*
 * Represents the start and the stop of a context as two protobuf messages with optional fields,
 * where presence is tracked apart from the value. A string field counts as present when its
 * backing field is non-null. A numeric field records presence in a bit of _hasBits0, so a field
 * explicitly set to 0 or "" is still written. Writing runs from WriteTo through the library's
 * WriteRawMessage into InternalWriteTo. Parsing runs from MergeFrom(CodedInputStream) through
 * ReadRawMessage into InternalMergeFrom, which sends each tag to a setter or to the unknown-field
 * set. CalculateSize has to count exactly the bytes InternalWriteTo emits.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Renvito.Statistics {

  #region Messages

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class ContextStartTypeData : pb::IMessage<ContextStartTypeData>
      , pb::IBufferMessage
  {
    /// <summary>
    /// One parser instance is shared by all callers; its factory makes an empty message that
    /// parsing then fills.
    /// </summary>
    private static readonly pb::MessageParser<ContextStartTypeData> _parser = new pb::MessageParser<ContextStartTypeData>(() => new ContextStartTypeData());
    /// <summary>
    /// Keeps fields whose tags this class does not handle, so writing the message out again carries
    /// them along; it stays null until such a field is read or merged.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Bit 0 marks ContextId as set; the two string fields track presence through null instead of
    /// this mask.
    /// </summary>
    private int _hasBits0;
    public static pb::MessageParser<ContextStartTypeData> Parser { get { return _parser; } }

    public static pbr::MessageDescriptor Descriptor {
      // Index 2 picks this message's descriptor out of the file descriptor's list of message
      // types.
      get { return global::Renvito.Statistics.StatisticsReflection.Descriptor.MessageTypes[2]; }
    }

    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    public ContextStartTypeData() {
    }

    /// <summary>
    /// The copy takes over _hasBits0, so presence is copied along with the values; unknown fields
    /// are cloned so changes to the copy do not reach the source.
    /// </summary>
    public ContextStartTypeData(ContextStartTypeData other) : this() {
      _hasBits0 = other._hasBits0;
      contextType_ = other.contextType_;
      contextName_ = other.contextName_;
      contextId_ = other.contextId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    public ContextStartTypeData Clone() {
      return new ContextStartTypeData(this);
    }

    private static readonly string ContextTypeDefaultValue = "";

    private string contextType_;
    /// <summary>Field number for the "context_type" field.</summary>
    public const int ContextTypeFieldNumber = 1;
    public string ContextType {
      // An unset field reads as "", never null; only HasContextType tells unset apart from an
      // explicit empty string.
      get { return contextType_ ?? ContextTypeDefaultValue; }
      set {
        // Null is rejected with an exception, so ClearContextType is the only way back to the
        // unset state.
        contextType_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Gets whether the "context_type" field is set</summary>
    public bool HasContextType {
      get { return contextType_ != null; }
    }

    /// <summary>Clears the value of the "context_type" field</summary>
    public void ClearContextType() {
      contextType_ = null;
    }

    private static readonly string ContextNameDefaultValue = "";

    private string contextName_;
    /// <summary>Field number for the "context_name" field.</summary>
    public const int ContextNameFieldNumber = 2;
    /// <summary>
    ///* The name of the context coordinating with the context type. 
    /// </summary>
    public string ContextName {
      get { return contextName_ ?? ContextNameDefaultValue; }
      set {
        contextName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Gets whether the "context_name" field is set</summary>
    public bool HasContextName {
      get { return contextName_ != null; }
    }

    /// <summary>Clears the value of the "context_name" field</summary>
    public void ClearContextName() {
      contextName_ = null;
    }

    private static readonly uint ContextIdDefaultValue = 0;

    private uint contextId_;
    /// <summary>Field number for the "context_id" field.</summary>
    public const int ContextIdFieldNumber = 3;
    public uint ContextId {
      // When bit 0 is clear this returns 0 even if contextId_ still holds an older value, because
      // ClearContextId drops only the bit.
      get { if ((_hasBits0 & 1) != 0) { return contextId_; } else { return ContextIdDefaultValue; } }
      set {
        _hasBits0 |= 1;
        contextId_ = value;
      }
    }
    /// <summary>Gets whether the "context_id" field is set</summary>
    public bool HasContextId {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "context_id" field</summary>
    public void ClearContextId() {
      // contextId_ keeps its old value; the getter hides it until the setter sets the bit again.
      _hasBits0 &= ~1;
    }
    public override bool Equals(object other) {
      return Equals(other as ContextStartTypeData);
    }
    public bool Equals(ContextStartTypeData other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Comparison goes through the getters, so an unset field equals one set to its default: an
      // unset ContextType and ContextType = "" compare equal even though HasContextType differs.
      if (ContextType != other.ContextType) return false;
      if (ContextName != other.ContextName) return false;
      if (ContextId != other.ContextId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each present field and of the unknown fields, so an
      // empty message hashes to 1.
      int hash = 1;
      if (HasContextType) hash ^= ContextType.GetHashCode();
      if (HasContextName) hash ^= ContextName.GetHashCode();
      if (HasContextId) hash ^= ContextId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    public override string ToString() {
      // Produces the JSON diagnostic text that the DebuggerDisplay attribute shows.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    /// <summary>
    /// Each tag is (field number &lt;&lt; 3) | wire type: 10 is field 1 length-delimited, 18 is
    /// field 2 length-delimited, 24 is field 3 varint. Fields are written only when present, in
    /// field-number order.
    /// </summary>
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (HasContextType) {
        output.WriteRawTag(10);
        output.WriteString(ContextType);
      }
      if (HasContextName) {
        output.WriteRawTag(18);
        output.WriteString(ContextName);
      }
      if (HasContextId) {
        output.WriteRawTag(24);
        output.WriteUInt32(ContextId);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    public int CalculateSize() {
      int size = 0;
      if (HasContextType) {
        // One byte for the tag plus the length prefix and UTF-8 bytes; for "ab" that is 1 + 1 + 2
        // = 4.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ContextType);
      }
      if (HasContextName) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ContextName);
      }
      if (HasContextId) {
        // A varint holds 7 bits per byte, so ContextId 300 needs 2 bytes and adds 3 in total.
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(ContextId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// Only fields present in other overwrite this message, and absent ones leave it unchanged; a
    /// null argument does nothing.
    /// </summary>
    public void MergeFrom(ContextStartTypeData other) {
      if (other == null) {
        return;
      }
      if (other.HasContextType) {
        ContextType = other.ContextType;
      }
      if (other.HasContextName) {
        ContextName = other.ContextName;
      }
      if (other.HasContextId) {
        ContextId = other.ContextId;
      }
      // Unknown fields from both messages are combined rather than replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // Reads until ReadTag returns 0 at the end of input; a field seen twice goes through its
      // setter twice, so the last value wins.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 closes a group; returning hands control back to the reader of the enclosing
      // group.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Any other tag goes to the unknown-field set. That includes a known field number with
            // the wrong wire type, such as field 3 sent length-delimited as tag 26.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            ContextType = input.ReadString();
            break;
          }
          case 18: {
            ContextName = input.ReadString();
            break;
          }
          case 24: {
            ContextId = input.ReadUInt32();
            break;
          }
        }
      }
    }
  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class ContextStopTypeData : pb::IMessage<ContextStopTypeData>
      , pb::IBufferMessage
  {
    private static readonly pb::MessageParser<ContextStopTypeData> _parser = new pb::MessageParser<ContextStopTypeData>(() => new ContextStopTypeData());
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Bit 0 marks ContextDuration as set and bit 1 (mask 2) marks ContextId; the string fields use
    /// null for presence.
    /// </summary>
    private int _hasBits0;
    public static pb::MessageParser<ContextStopTypeData> Parser { get { return _parser; } }

    public static pbr::MessageDescriptor Descriptor {
      // Index 3 picks this message's descriptor out of the file descriptor's list of message
      // types.
      get { return global::Renvito.Statistics.StatisticsReflection.Descriptor.MessageTypes[3]; }
    }

    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    public ContextStopTypeData() {
    }

    /// <summary>
    /// Copying _hasBits0 keeps the presence of both numeric fields; the unknown fields are cloned
    /// rather than shared.
    /// </summary>
    public ContextStopTypeData(ContextStopTypeData other) : this() {
      _hasBits0 = other._hasBits0;
      contextType_ = other.contextType_;
      contextName_ = other.contextName_;
      contextDuration_ = other.contextDuration_;
      contextId_ = other.contextId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    public ContextStopTypeData Clone() {
      return new ContextStopTypeData(this);
    }

    private static readonly string ContextTypeDefaultValue = "";

    private string contextType_;
    /// <summary>Field number for the "context_type" field.</summary>
    public const int ContextTypeFieldNumber = 1;
    public string ContextType {
      // An unset field reads as ""; use HasContextType to tell unset from empty.
      get { return contextType_ ?? ContextTypeDefaultValue; }
      set {
        // Null is rejected, so clearing goes through ClearContextType.
        contextType_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Gets whether the "context_type" field is set</summary>
    public bool HasContextType {
      get { return contextType_ != null; }
    }

    /// <summary>Clears the value of the "context_type" field</summary>
    public void ClearContextType() {
      contextType_ = null;
    }

    private static readonly string ContextNameDefaultValue = "";

    private string contextName_;
    /// <summary>Field number for the "context_name" field.</summary>
    public const int ContextNameFieldNumber = 2;
    /// <summary>
    ///* The name of the context coordinating with the context type. 
    /// </summary>
    public string ContextName {
      get { return contextName_ ?? ContextNameDefaultValue; }
      set {
        contextName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Gets whether the "context_name" field is set</summary>
    public bool HasContextName {
      get { return contextName_ != null; }
    }

    /// <summary>Clears the value of the "context_name" field</summary>
    public void ClearContextName() {
      contextName_ = null;
    }

    private static readonly uint ContextDurationDefaultValue = 0;

    private uint contextDuration_;
    /// <summary>Field number for the "context_duration" field.</summary>
    public const int ContextDurationFieldNumber = 3;
    /// <summary>
    ///* The session duration ticks (seconds) 
    /// </summary>
    public uint ContextDuration {
      // Reads 0 unless bit 0 is set, whatever contextDuration_ holds.
      get { if ((_hasBits0 & 1) != 0) { return contextDuration_; } else { return ContextDurationDefaultValue; } }
      set {
        _hasBits0 |= 1;
        contextDuration_ = value;
      }
    }
    /// <summary>Gets whether the "context_duration" field is set</summary>
    public bool HasContextDuration {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "context_duration" field</summary>
    public void ClearContextDuration() {
      // Only bit 0 is cleared, so ContextId keeps its presence; contextDuration_ keeps its value
      // but is hidden by the getter.
      _hasBits0 &= ~1;
    }

    private static readonly uint ContextIdDefaultValue = 0;

    private uint contextId_;
    /// <summary>Field number for the "context_id" field.</summary>
    public const int ContextIdFieldNumber = 4;
    public uint ContextId {
      // Uses mask 2, so ContextId and ContextDuration can be set or cleared independently.
      get { if ((_hasBits0 & 2) != 0) { return contextId_; } else { return ContextIdDefaultValue; } }
      set {
        _hasBits0 |= 2;
        contextId_ = value;
      }
    }
    /// <summary>Gets whether the "context_id" field is set</summary>
    public bool HasContextId {
      get { return (_hasBits0 & 2) != 0; }
    }
    /// <summary>Clears the value of the "context_id" field</summary>
    public void ClearContextId() {
      // Clearing mask 2 from a value of 3 leaves 1, so ContextDuration stays present.
      _hasBits0 &= ~2;
    }
    public override bool Equals(object other) {
      return Equals(other as ContextStopTypeData);
    }
    public bool Equals(ContextStopTypeData other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Compared through the getters, so an unset number equals an explicit 0 here.
      if (ContextType != other.ContextType) return false;
      if (ContextName != other.ContextName) return false;
      if (ContextDuration != other.ContextDuration) return false;
      if (ContextId != other.ContextId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode() {
      // Starts at 1 and XORs in only the present fields and the unknown fields.
      int hash = 1;
      if (HasContextType) hash ^= ContextType.GetHashCode();
      if (HasContextName) hash ^= ContextName.GetHashCode();
      if (HasContextDuration) hash ^= ContextDuration.GetHashCode();
      if (HasContextId) hash ^= ContextId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    /// <summary>
    /// Tags 10 and 18 are length-delimited strings, 24 is field 3 as a varint and 32 is field 4 as
    /// a varint. They are written in field-number order and only when present.
    /// </summary>
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (HasContextType) {
        output.WriteRawTag(10);
        output.WriteString(ContextType);
      }
      if (HasContextName) {
        output.WriteRawTag(18);
        output.WriteString(ContextName);
      }
      if (HasContextDuration) {
        output.WriteRawTag(24);
        output.WriteUInt32(ContextDuration);
      }
      if (HasContextId) {
        output.WriteRawTag(32);
        output.WriteUInt32(ContextId);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    public int CalculateSize() {
      int size = 0;
      if (HasContextType) {
        // The tag byte plus the length prefix and UTF-8 bytes; a 130-byte name needs a 2-byte
        // length, giving 1 + 2 + 130 = 133.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ContextType);
      }
      if (HasContextName) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ContextName);
      }
      if (HasContextDuration) {
        // A duration of 3600 needs 2 varint bytes, so this adds 3.
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(ContextDuration);
      }
      if (HasContextId) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(ContextId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// Copies only the fields that other has set, through the setters, so their presence bits are
    /// set here as well.
    /// </summary>
    public void MergeFrom(ContextStopTypeData other) {
      if (other == null) {
        return;
      }
      if (other.HasContextType) {
        ContextType = other.ContextType;
      }
      if (other.HasContextName) {
        ContextName = other.ContextName;
      }
      if (other.HasContextDuration) {
        ContextDuration = other.ContextDuration;
      }
      if (other.HasContextId) {
        ContextId = other.ContextId;
      }
      // Unknown fields from other are appended to this message's set.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // Loops until ReadTag returns 0; repeated fields overwrite, so the last occurrence wins.
      while ((tag = input.ReadTag()) != 0) {
      // An end-group tag (wire type 4) ends this message's part of the input.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unrecognized tags, or known fields arriving with an unexpected wire type, are kept
            // in the unknown-field set.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            ContextType = input.ReadString();
            break;
          }
          case 18: {
            ContextName = input.ReadString();
            break;
          }
          case 24: {
            ContextDuration = input.ReadUInt32();
            break;
          }
          case 32: {
            // Tag 32 is field 4 as a varint; the setter also sets bit 1 so HasContextId becomes
            // true.
            ContextId = input.ReadUInt32();
            break;
          }
        }
      }
    }
  }

  #endregion

}

#endregion Designer generated code
