using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

namespace Renvito.Uplaydll;

[global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed partial class Presence : pb::IMessage<Presence>
    , pb::IBufferMessage
{
    /// <summary>
    /// Shared parser; each parse fills a fresh empty Presence, so anything absent on the wire stays
    /// unset.
    /// </summary>
    private static readonly pb::MessageParser<Presence> _parser = new pb::MessageParser<Presence>(() => new Presence());
    private pb::UnknownFieldSet _unknownFields;
    private int _hasBits0;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<Presence> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::Renvito.Uplaydll.RenvitoDllReflection.Descriptor.MessageTypes[1]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Presence() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Presence(Presence other) : this() {
      // Copying the presence bits together with the values keeps every Has* result of the copy
      // equal to the source.
      _hasBits0 = other._hasBits0;
      onlineStatus_ = other.onlineStatus_;
      details_ = other.details_;
      titleId_ = other.titleId_;
      titleName_ = other.titleName_;
      multiplayerId_ = other.multiplayerId_;
      multiplayerJoinable_ = other.multiplayerJoinable_;
      multiplayerSize_ = other.multiplayerSize_;
      multiplayerMaxSize_ = other.multiplayerMaxSize_;
      multiplayerInternalData_ = other.multiplayerInternalData_;
      // Unknown fields are cloned so that later merges into the copy leave the source untouched.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Presence Clone() {
      return new Presence(this);
    }

    /// <summary>Field number for the "onlineStatus" field.</summary>
    public const int OnlineStatusFieldNumber = 1;
    /// <summary>
    /// An unset status reads as offline, so a presence that omits field 1 looks like an offline
    /// player.
    /// </summary>
    private readonly static global::Renvito.Uplaydll.OnlineStatusV2 OnlineStatusDefaultValue = global::Renvito.Uplaydll.OnlineStatusV2.OnlineStatusOffline;

    private global::Renvito.Uplaydll.OnlineStatusV2 onlineStatus_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.Uplaydll.OnlineStatusV2 OnlineStatus {
      // Bit 1 marks onlineStatus; titleId, multiplayerJoinable, multiplayerSize and
      // multiplayerMaxSize use bits 2, 4, 8 and 16. String fields need no bit because null marks
      // them unset.
      get { if ((_hasBits0 & 1) != 0) { return onlineStatus_; } else { return OnlineStatusDefaultValue; } }
      set {
        _hasBits0 |= 1;
        onlineStatus_ = value;
      }
    }
    /// <summary>Gets whether the "onlineStatus" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasOnlineStatus {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "onlineStatus" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearOnlineStatus() {
      // Only the bit is cleared; the old value stays stored but is hidden behind the default.
      _hasBits0 &= ~1;
    }

    /// <summary>Field number for the "details" field.</summary>
    public const int DetailsFieldNumber = 2;
    private readonly static string DetailsDefaultValue = "";

    private string details_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Details {
      get { return details_ ?? DetailsDefaultValue; }
      set {
        // Null is rejected; ClearDetails is the way to unset the field.
        details_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "details" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasDetails {
      // A set empty string still counts as present and is written to the wire as a zero-length
      // field.
      get { return details_ != null; }
    }
    /// <summary>Clears the value of the "details" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearDetails() {
      details_ = null;
    }

    /// <summary>Field number for the "titleId" field.</summary>
    public const int TitleIdFieldNumber = 3;
    private readonly static uint TitleIdDefaultValue = 0U;

    private uint titleId_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint TitleId {
      get { if ((_hasBits0 & 2) != 0) { return titleId_; } else { return TitleIdDefaultValue; } }
      set {
        _hasBits0 |= 2;
        titleId_ = value;
      }
    }
    /// <summary>Gets whether the "titleId" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasTitleId {
      get { return (_hasBits0 & 2) != 0; }
    }
    /// <summary>Clears the value of the "titleId" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearTitleId() {
      _hasBits0 &= ~2;
    }

    /// <summary>Field number for the "titleName" field.</summary>
    public const int TitleNameFieldNumber = 4;
    private readonly static string TitleNameDefaultValue = "";

    private string titleName_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string TitleName {
      get { return titleName_ ?? TitleNameDefaultValue; }
      set {
        titleName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "titleName" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasTitleName {
      get { return titleName_ != null; }
    }
    /// <summary>Clears the value of the "titleName" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearTitleName() {
      titleName_ = null;
    }

    /// <summary>Field number for the "multiplayerId" field.</summary>
    public const int MultiplayerIdFieldNumber = 5;
    private readonly static string MultiplayerIdDefaultValue = "";

    private string multiplayerId_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string MultiplayerId {
      get { return multiplayerId_ ?? MultiplayerIdDefaultValue; }
      set {
        multiplayerId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "multiplayerId" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasMultiplayerId {
      get { return multiplayerId_ != null; }
    }
    /// <summary>Clears the value of the "multiplayerId" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearMultiplayerId() {
      multiplayerId_ = null;
    }

    /// <summary>Field number for the "multiplayerJoinable" field.</summary>
    public const int MultiplayerJoinableFieldNumber = 6;
    private readonly static bool MultiplayerJoinableDefaultValue = false;

    private bool multiplayerJoinable_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool MultiplayerJoinable {
      // Unset reads as false, the same as an explicit false; use HasMultiplayerJoinable to tell
      // them apart.
      get { if ((_hasBits0 & 4) != 0) { return multiplayerJoinable_; } else { return MultiplayerJoinableDefaultValue; } }
      set {
        _hasBits0 |= 4;
        multiplayerJoinable_ = value;
      }
    }
    /// <summary>Gets whether the "multiplayerJoinable" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasMultiplayerJoinable {
      get { return (_hasBits0 & 4) != 0; }
    }
    /// <summary>Clears the value of the "multiplayerJoinable" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearMultiplayerJoinable() {
      _hasBits0 &= ~4;
    }

    /// <summary>Field number for the "multiplayerSize" field.</summary>
    public const int MultiplayerSizeFieldNumber = 7;
    private readonly static uint MultiplayerSizeDefaultValue = 0U;

    private uint multiplayerSize_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint MultiplayerSize {
      // Size and max size are independent fields; nothing here ties size to max size, so a size
      // above the maximum is stored as given.
      get { if ((_hasBits0 & 8) != 0) { return multiplayerSize_; } else { return MultiplayerSizeDefaultValue; } }
      set {
        _hasBits0 |= 8;
        multiplayerSize_ = value;
      }
    }
    /// <summary>Gets whether the "multiplayerSize" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasMultiplayerSize {
      get { return (_hasBits0 & 8) != 0; }
    }
    /// <summary>Clears the value of the "multiplayerSize" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearMultiplayerSize() {
      _hasBits0 &= ~8;
    }

    /// <summary>Field number for the "multiplayerMaxSize" field.</summary>
    public const int MultiplayerMaxSizeFieldNumber = 8;
    private readonly static uint MultiplayerMaxSizeDefaultValue = 0U;

    private uint multiplayerMaxSize_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint MultiplayerMaxSize {
      get { if ((_hasBits0 & 16) != 0) { return multiplayerMaxSize_; } else { return MultiplayerMaxSizeDefaultValue; } }
      set {
        _hasBits0 |= 16;
        multiplayerMaxSize_ = value;
      }
    }
    /// <summary>Gets whether the "multiplayerMaxSize" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasMultiplayerMaxSize {
      get { return (_hasBits0 & 16) != 0; }
    }
    /// <summary>Clears the value of the "multiplayerMaxSize" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearMultiplayerMaxSize() {
      _hasBits0 &= ~16;
    }

    /// <summary>Field number for the "multiplayerInternalData" field.</summary>
    public const int MultiplayerInternalDataFieldNumber = 9;
    private readonly static string MultiplayerInternalDataDefaultValue = "";

    private string multiplayerInternalData_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string MultiplayerInternalData {
      get { return multiplayerInternalData_ ?? MultiplayerInternalDataDefaultValue; }
      set {
        multiplayerInternalData_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "multiplayerInternalData" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasMultiplayerInternalData {
      get { return multiplayerInternalData_ != null; }
    }
    /// <summary>Clears the value of the "multiplayerInternalData" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearMultiplayerInternalData() {
      multiplayerInternalData_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as Presence);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(Presence other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Fields are compared through their getters, so unset and explicitly default values count as
      // equal.
      if (OnlineStatus != other.OnlineStatus) return false;
      if (Details != other.Details) return false;
      if (TitleId != other.TitleId) return false;
      if (TitleName != other.TitleName) return false;
      if (MultiplayerId != other.MultiplayerId) return false;
      if (MultiplayerJoinable != other.MultiplayerJoinable) return false;
      if (MultiplayerSize != other.MultiplayerSize) return false;
      if (MultiplayerMaxSize != other.MultiplayerMaxSize) return false;
      if (MultiplayerInternalData != other.MultiplayerInternalData) return false;
      // Unknown fields also have to match for two presences to be equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Only set fields are mixed into the hash.
      if (HasOnlineStatus) hash ^= OnlineStatus.GetHashCode();
      if (HasDetails) hash ^= Details.GetHashCode();
      if (HasTitleId) hash ^= TitleId.GetHashCode();
      if (HasTitleName) hash ^= TitleName.GetHashCode();
      if (HasMultiplayerId) hash ^= MultiplayerId.GetHashCode();
      if (HasMultiplayerJoinable) hash ^= MultiplayerJoinable.GetHashCode();
      if (HasMultiplayerSize) hash ^= MultiplayerSize.GetHashCode();
      if (HasMultiplayerMaxSize) hash ^= MultiplayerMaxSize.GetHashCode();
      if (HasMultiplayerInternalData) hash ^= MultiplayerInternalData.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields are written in field-number order, and only those that are set, so an empty
      // Presence has a size of 0 bytes.
      if (HasOnlineStatus) {
        output.WriteRawTag(8);
        output.WriteEnum((int) OnlineStatus);
      }
      if (HasDetails) {
        // Tag 18 is field 2 with length-delimited wire type: (2 << 3) | 2.
        output.WriteRawTag(18);
        output.WriteString(Details);
      }
      if (HasTitleId) {
        output.WriteRawTag(24);
        output.WriteUInt32(TitleId);
      }
      if (HasTitleName) {
        output.WriteRawTag(34);
        output.WriteString(TitleName);
      }
      if (HasMultiplayerId) {
        output.WriteRawTag(42);
        output.WriteString(MultiplayerId);
      }
      if (HasMultiplayerJoinable) {
        // Tag 48 is field 6 with varint wire type: (6 << 3) | 0.
        output.WriteRawTag(48);
        output.WriteBool(MultiplayerJoinable);
      }
      if (HasMultiplayerSize) {
        output.WriteRawTag(56);
        output.WriteUInt32(MultiplayerSize);
      }
      if (HasMultiplayerMaxSize) {
        output.WriteRawTag(64);
        output.WriteUInt32(MultiplayerMaxSize);
      }
      if (HasMultiplayerInternalData) {
        // Tag 74 is field 9 with length-delimited wire type: (9 << 3) | 2.
        output.WriteRawTag(74);
        output.WriteString(MultiplayerInternalData);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (HasOnlineStatus) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) OnlineStatus);
      }
      if (HasDetails) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Details);
      }
      if (HasTitleId) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(TitleId);
      }
      if (HasTitleName) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(TitleName);
      }
      if (HasMultiplayerId) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(MultiplayerId);
      }
      if (HasMultiplayerJoinable) {
        // One tag byte plus one byte for the value, since a bool is written as a single-byte
        // varint, 0 or 1.
        size += 1 + 1;
      }
      if (HasMultiplayerSize) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(MultiplayerSize);
      }
      if (HasMultiplayerMaxSize) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(MultiplayerMaxSize);
      }
      if (HasMultiplayerInternalData) {
        // The string size includes its length prefix; for example, "ab" needs 1 length byte plus 2
        // data bytes, and with the tag that makes 4.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(MultiplayerInternalData);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(Presence other) {
      if (other == null) {
        return;
      }
      if (other.HasOnlineStatus) {
        OnlineStatus = other.OnlineStatus;
      }
      if (other.HasDetails) {
        Details = other.Details;
      }
      if (other.HasTitleId) {
        TitleId = other.TitleId;
      }
      if (other.HasTitleName) {
        TitleName = other.TitleName;
      }
      if (other.HasMultiplayerId) {
        MultiplayerId = other.MultiplayerId;
      }
      if (other.HasMultiplayerJoinable) {
        MultiplayerJoinable = other.MultiplayerJoinable;
      }
      if (other.HasMultiplayerSize) {
        MultiplayerSize = other.MultiplayerSize;
      }
      if (other.HasMultiplayerMaxSize) {
        MultiplayerMaxSize = other.MultiplayerMaxSize;
      }
      if (other.HasMultiplayerInternalData) {
        MultiplayerInternalData = other.MultiplayerInternalData;
      }
      // The merge keeps our fields unless the other message has them set, and adds its unknown
      // fields to ours.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        // A group end tag stops this message's parse and returns control to the caller.
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        switch(tag) {
          default:
            // Tags for unknown fields, and known field numbers that come with a different wire
            // type, are kept as unknown fields.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // The status number is cast without checking, so values outside OnlineStatusV2 are
            // kept as raw numbers.
            OnlineStatus = (global::Renvito.Uplaydll.OnlineStatusV2) input.ReadEnum();
            break;
          }
          case 18: {
            Details = input.ReadString();
            break;
          }
          case 24: {
            TitleId = input.ReadUInt32();
            break;
          }
          case 34: {
            TitleName = input.ReadString();
            break;
          }
          case 42: {
            MultiplayerId = input.ReadString();
            break;
          }
          case 48: {
            MultiplayerJoinable = input.ReadBool();
            break;
          }
          case 56: {
            MultiplayerSize = input.ReadUInt32();
            break;
          }
          case 64: {
            MultiplayerMaxSize = input.ReadUInt32();
            break;
          }
          case 74: {
            MultiplayerInternalData = input.ReadString();
            break;
          }
        }
      }
    }
  }
