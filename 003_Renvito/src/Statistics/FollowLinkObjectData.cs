/*
 * Holds six optional string fields as a protocol buffer message and moves them to and from the
 * binary wire format. Each field lives in a nullable backing string where null means "not set", so
 * a field set to an empty string is still present and still gets written. Parsing runs through
 * InternalMergeFrom, which assigns each recognized tag through the public setters. Writing runs
 * through InternalWriteTo, which emits only present fields in field-number order, and
 * CalculateSize mirrors that same logic to predict the byte count. Any tag the reader does not
 * recognize is kept in _unknownFields, so it is written back out and counted in the size.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Renvito.Statistics {

  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class FollowLinkObjectData : pb::IMessage<FollowLinkObjectData>
      , pb::IBufferMessage
  {
    /// <summary>
    /// One shared parser for all callers; its factory builds an empty instance for each parse, and
    /// the data is then merged into that instance.
    /// </summary>
    private static readonly pb::MessageParser<FollowLinkObjectData> _parser = new pb::MessageParser<FollowLinkObjectData>(() => new FollowLinkObjectData());
    /// <summary>
    /// Stays null until parsing or merging meets an unrecognized tag; WriteTo, CalculateSize,
    /// Equals and GetHashCode all include it when it is present.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<FollowLinkObjectData> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 8 selects the ninth message type listed in the StatisticsReflection file descriptor,
      // so it has to match the position of this message there.
      get { return global::Renvito.Statistics.StatisticsReflection.Descriptor.MessageTypes[8]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public FollowLinkObjectData() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public FollowLinkObjectData(FollowLinkObjectData other) : this() {
      // Copying the backing fields keeps a null as a null, so the copy has the same presence state
      // as the source; sharing the string references is harmless because strings are immutable.
      sender_ = other.sender_;
      linkUrl_ = other.linkUrl_;
      target_ = other.target_;
      metaTag_ = other.metaTag_;
      visualAsset_ = other.visualAsset_;
      linkResult_ = other.linkResult_;
      // The unknown-field set is cloned rather than shared, so a later merge into the copy cannot
      // alter the source.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public FollowLinkObjectData Clone() {
      return new FollowLinkObjectData(this);
    }

    /// <summary>Field number for the "sender" field.</summary>
    public const int SenderFieldNumber = 1;
    /// <summary>
    /// Returned by the getter whenever the field is unset, so readers never receive null.
    /// </summary>
    private static readonly string SenderDefaultValue = "";

    private string sender_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Sender {
      // An unset field reads as "", so callers cannot tell unset from empty through this getter;
      // they need HasSender for that.
      get { return sender_ ?? SenderDefaultValue; }
      set {
        // Null is rejected with an ArgumentNullException, and ClearSender is the only way to make
        // the field absent again.
        sender_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the sender field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasSender {
      // Presence means only that the backing field is non-null; assigning "" makes this true, and
      // the field is then serialized.
      get { return sender_ != null; }
    }
    /// <summary>Clears the value of the sender field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearSender() {
      // After this call the field is skipped by InternalWriteTo, CalculateSize, GetHashCode and
      // MergeFrom.
      sender_ = null;
    }

    /// <summary>Field number for the "linkUrl" field.</summary>
    public const int LinkUrlFieldNumber = 2;
    private static readonly string LinkUrlDefaultValue = "";

    /// <summary>
    /// Follows the same presence rules as sender and is carried on the wire as field 2, tag 18.
    /// </summary>
    private string linkUrl_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string LinkUrl {
      get { return linkUrl_ ?? LinkUrlDefaultValue; }
      set {
        linkUrl_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the linkUrl field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasLinkUrl {
      get { return linkUrl_ != null; }
    }
    /// <summary>Clears the value of the linkUrl field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearLinkUrl() {
      linkUrl_ = null;
    }

    /// <summary>Field number for the "target" field.</summary>
    public const int TargetFieldNumber = 3;
    private static readonly string TargetDefaultValue = "";

    /// <summary>
    /// Follows the same presence rules as sender and is carried on the wire as field 3, tag 26.
    /// </summary>
    private string target_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Target {
      get { return target_ ?? TargetDefaultValue; }
      set {
        target_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the target field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasTarget {
      get { return target_ != null; }
    }
    /// <summary>Clears the value of the target field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearTarget() {
      target_ = null;
    }

    /// <summary>Field number for the "metaTag" field.</summary>
    public const int MetaTagFieldNumber = 4;
    private static readonly string MetaTagDefaultValue = "";

    /// <summary>
    /// Follows the same presence rules as sender and is carried on the wire as field 4, tag 34.
    /// </summary>
    private string metaTag_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string MetaTag {
      get { return metaTag_ ?? MetaTagDefaultValue; }
      set {
        metaTag_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the metaTag field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasMetaTag {
      get { return metaTag_ != null; }
    }
    /// <summary>Clears the value of the metaTag field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearMetaTag() {
      metaTag_ = null;
    }

    /// <summary>Field number for the "visualAsset" field.</summary>
    public const int VisualAssetFieldNumber = 5;
    private static readonly string VisualAssetDefaultValue = "";

    /// <summary>
    /// Follows the same presence rules as sender and is carried on the wire as field 5, tag 42.
    /// </summary>
    private string visualAsset_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string VisualAsset {
      get { return visualAsset_ ?? VisualAssetDefaultValue; }
      set {
        visualAsset_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the visualAsset field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasVisualAsset {
      get { return visualAsset_ != null; }
    }
    /// <summary>Clears the value of the visualAsset field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearVisualAsset() {
      visualAsset_ = null;
    }

    /// <summary>Field number for the "linkResult" field.</summary>
    public const int LinkResultFieldNumber = 6;
    private static readonly string LinkResultDefaultValue = "";

    /// <summary>
    /// Follows the same presence rules as sender and is carried on the wire as field 6, tag 50.
    /// </summary>
    private string linkResult_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string LinkResult {
      get { return linkResult_ ?? LinkResultDefaultValue; }
      set {
        linkResult_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the linkResult field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasLinkResult {
      get { return linkResult_ != null; }
    }
    /// <summary>Clears the value of the linkResult field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearLinkResult() {
      linkResult_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as-cast yields null for any other type, and the typed overload then returns false.
      return Equals(other as FollowLinkObjectData);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(FollowLinkObjectData other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Comparison goes through the getters, so an unset field and one set to "" compare as equal
      // here.
      if (Sender != other.Sender) return false;
      if (LinkUrl != other.LinkUrl) return false;
      if (Target != other.Target) return false;
      if (MetaTag != other.MetaTag) return false;
      if (VisualAsset != other.VisualAsset) return false;
      if (LinkResult != other.LinkResult) return false;
      // The static object.Equals treats two null sets as equal and one null set as unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each present field only, so an unset field contributes
      // nothing.
      int hash = 1;
      if (HasSender) hash ^= Sender.GetHashCode();
      if (HasLinkUrl) hash ^= LinkUrl.GetHashCode();
      if (HasTarget) hash ^= Target.GetHashCode();
      if (HasMetaTag) hash ^= MetaTag.GetHashCode();
      if (HasVisualAsset) hash ^= VisualAsset.GetHashCode();
      if (HasLinkResult) hash ^= LinkResult.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Renders the message as JSON for debugging, which is also what the DebuggerDisplay
      // attribute shows.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage calls back into InternalWriteTo through IBufferMessage, so all the
      // per-field logic lives there.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (HasSender) {
        // A tag is (field number << 3) | wire type; here 1 << 3 | 2 = 10, where wire type 2 means
        // length-delimited, so WriteString adds a length prefix before the UTF-8 bytes.
        output.WriteRawTag(10);
        output.WriteString(Sender);
      }
      if (HasLinkUrl) {
        output.WriteRawTag(18);
        output.WriteString(LinkUrl);
      }
      if (HasTarget) {
        output.WriteRawTag(26);
        output.WriteString(Target);
      }
      if (HasMetaTag) {
        output.WriteRawTag(34);
        output.WriteString(MetaTag);
      }
      if (HasVisualAsset) {
        output.WriteRawTag(42);
        output.WriteString(VisualAsset);
      }
      if (HasLinkResult) {
        output.WriteRawTag(50);
        output.WriteString(LinkResult);
      }
      if (_unknownFields != null) {
        // Unknown fields are appended after all known fields, keeping their original tags and
        // bytes.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Each tag costs 1 byte because every tag here is below 128 and fits in one varint byte;
      // ComputeStringSize covers the length prefix plus the UTF-8 bytes. For example, Sender "abc"
      // adds 1 + (1 + 3) = 5.
      int size = 0;
      if (HasSender) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Sender);
      }
      if (HasLinkUrl) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(LinkUrl);
      }
      if (HasTarget) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Target);
      }
      if (HasMetaTag) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(MetaTag);
      }
      if (HasVisualAsset) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(VisualAsset);
      }
      if (HasLinkResult) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(LinkResult);
      }
      if (_unknownFields != null) {
        // This must agree with what InternalWriteTo emits, so any change to one method must be
        // made in the other.
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(FollowLinkObjectData other) {
      // Merging from null is a no-op rather than an error.
      if (other == null) {
        return;
      }
      // Only fields present in other overwrite this one; fields unset in other leave the current
      // values unchanged.
      if (other.HasSender) {
        Sender = other.Sender;
      }
      if (other.HasLinkUrl) {
        LinkUrl = other.LinkUrl;
      }
      if (other.HasTarget) {
        Target = other.Target;
      }
      if (other.HasMetaTag) {
        MetaTag = other.MetaTag;
      }
      if (other.HasVisualAsset) {
        VisualAsset = other.VisualAsset;
      }
      if (other.HasLinkResult) {
        LinkResult = other.LinkResult;
      }
      // The static helper creates the set if needed and returns it, so the result is reassigned.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // ReadRawMessage drives InternalMergeFrom, and fields are merged into this instance instead
      // of resetting it first.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or of the current length limit, which ends the
      // loop.
      while ((tag = input.ReadTag()) != 0) {
        // Wire type 4 marks the end of a group; returning here hands control back to the enclosing
        // reader.
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        switch(tag) {
          default:
            // Unrecognized tags land here, including a known field number arriving with an
            // unexpected wire type, because the switch matches the whole tag.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If a field appears more than once in the input, each read overwrites the last, so
            // the final occurrence wins.
            Sender = input.ReadString();
            break;
          }
          case 18: {
            LinkUrl = input.ReadString();
            break;
          }
          case 26: {
            Target = input.ReadString();
            break;
          }
          case 34: {
            MetaTag = input.ReadString();
            break;
          }
          case 42: {
            VisualAsset = input.ReadString();
            break;
          }
          case 50: {
            LinkResult = input.ReadString();
            break;
          }
        }
      }
    }

  }
}

#endregion
