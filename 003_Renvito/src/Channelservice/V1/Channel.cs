/*
 * Defines two Protocol Buffers message classes. The first is a single player notification with an
 * optional nested content message, a type enum and two string identifiers. The second is a batch
 * holding a repeated list of those notifications. Each class sizes itself with CalculateSize,
 * writes fields in field-number order through the buffer-based write context, and parses by
 * looping over wire tags and dispatching on each one. Fields left at their default (null message,
 * Unknown enum, empty string) are not written, hashed or merged, and tags a class does not
 * recognise are kept in an unknown-field set so a parse-then-write round trip preserves them. The
 * batch reads and writes its elements through PlayerNotification.Parser via a field codec.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Renvito.Channelservice.V1 {

  #region Messages
  /// <summary>
  /// A single notification; its string setters reject null, so an empty string is what stands for
  /// an unset identifier.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class PlayerNotification : pb::IMessage<PlayerNotification>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser whose factory hands each parse a fresh empty instance to merge the input into.
    /// </summary>
    private static readonly pb::MessageParser<PlayerNotification> _parser = new pb::MessageParser<PlayerNotification>(() => new PlayerNotification());
    /// <summary>
    /// Holds fields read from the wire that this class does not define; stays null until the first
    /// one is seen.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<PlayerNotification> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Position 25 in the message list of the NewChannelReflection file descriptor, so this index
      // is tied to the order messages are declared in that schema.
      get { return global::Renvito.Channelservice.V1.NewChannelReflection.Descriptor.MessageTypes[25]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerNotification() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerNotification(PlayerNotification other) : this() {
      // Content is cloned so the copy does not share the nested message with the source; the enum
      // and the immutable strings are copied directly.
      content_ = other.content_ != null ? other.content_.Clone() : null;
      notificationType_ = other.notificationType_;
      profileId_ = other.profileId_;
      spaceId_ = other.spaceId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerNotification Clone() {
      // Goes through the copy constructor, so nested content and unknown fields are copied as
      // well.
      return new PlayerNotification(this);
    }

    /// <summary>Field number for the "content" field.</summary>
    public const int ContentFieldNumber = 1;
    /// <summary>
    /// Null means the content field is absent, and only then is it left out of the output.
    /// </summary>
    private global::Renvito.Channelservice.V1.PlayerNotificationContent content_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.Channelservice.V1.PlayerNotificationContent Content {
      get { return content_; }
      set {
        content_ = value;
      }
    }

    /// <summary>Field number for the "notification_type" field.</summary>
    public const int NotificationTypeFieldNumber = 2;
    /// <summary>
    /// Unknown is the default and is treated as unset: it is not written, not hashed, and does not
    /// overwrite anything in MergeFrom.
    /// </summary>
    private global::Renvito.Channelservice.V1.PlayerNotificationType notificationType_ = global::Renvito.Channelservice.V1.PlayerNotificationType.Unknown;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.Channelservice.V1.PlayerNotificationType NotificationType {
      get { return notificationType_; }
      set {
        notificationType_ = value;
      }
    }

    /// <summary>Field number for the "profile_id" field.</summary>
    public const int ProfileIdFieldNumber = 3;
    private string profileId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ProfileId {
      get { return profileId_; }
      set {
        // Assigning null throws here; to clear the field, assign an empty string.
        profileId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "space_id" field.</summary>
    public const int SpaceIdFieldNumber = 4;
    private string spaceId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string SpaceId {
      get { return spaceId_; }
      set {
        spaceId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as cast turns any other type into null, which the typed overload reports as unequal.
      return Equals(other as PlayerNotification);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(PlayerNotification other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // object.Equals copes with either side being null, so two absent contents compare equal,
      // while absent versus empty content does not.
      if (!object.Equals(Content, other.Content)) return false;
      if (NotificationType != other.NotificationType) return false;
      if (ProfileId != other.ProfileId) return false;
      if (SpaceId != other.SpaceId) return false;
      // Unknown fields take part in equality, so two messages with the same known fields but
      // different unrecognised data are unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in each non-default field, the same skip rules the writer uses, so
      // messages equal under Equals hash alike.
      int hash = 1;
      if (content_ != null) hash ^= Content.GetHashCode();
      if (NotificationType != global::Renvito.Channelservice.V1.PlayerNotificationType.Unknown) hash ^= NotificationType.GetHashCode();
      if (ProfileId.Length != 0) hash ^= ProfileId.GetHashCode();
      if (SpaceId.Length != 0) hash ^= SpaceId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // JSON rendering meant for debugging; the debugger display attribute on the class shows this
      // too.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands off to InternalWriteTo through the buffer-based write context.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (content_ != null) {
        // Tag 10 is field 1 with wire type 2, length-delimited: (1 << 3) | 2. WriteMessage writes
        // the content's length before its bytes.
        output.WriteRawTag(10);
        output.WriteMessage(Content);
      }
      if (NotificationType != global::Renvito.Channelservice.V1.PlayerNotificationType.Unknown) {
        // Tag 16 is field 2 as a varint: (2 << 3) | 0.
        output.WriteRawTag(16);
        output.WriteEnum((int) NotificationType);
      }
      if (ProfileId.Length != 0) {
        // Tag 26 is (3 << 3) | 2 and tag 34 below is (4 << 3) | 2; both strings go out as
        // length-prefixed UTF-8.
        output.WriteRawTag(26);
        output.WriteString(ProfileId);
      }
      if (SpaceId.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(SpaceId);
      }
      if (_unknownFields != null) {
        // Unknown fields are emitted after all known ones.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (content_ != null) {
        // Each known field costs one tag byte, since every tag here is below 128, plus its encoded
        // value; for ProfileId "abc" that is 1 + (1 length byte + 3 bytes) = 5.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Content);
      }
      if (NotificationType != global::Renvito.Channelservice.V1.PlayerNotificationType.Unknown) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) NotificationType);
      }
      if (ProfileId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ProfileId);
      }
      if (SpaceId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SpaceId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(PlayerNotification other) {
      // A null source is ignored rather than throwing.
      if (other == null) {
        return;
      }
      // A set nested message in other is merged field by field into ours, creating an empty one
      // first if ours is absent, while set scalars replace ours; defaults in other leave our
      // fields untouched.
      if (other.content_ != null) {
        if (content_ == null) {
          Content = new global::Renvito.Channelservice.V1.PlayerNotificationContent();
        }
        Content.MergeFrom(other.Content);
      }
      if (other.NotificationType != global::Renvito.Channelservice.V1.PlayerNotificationType.Unknown) {
        NotificationType = other.NotificationType;
      }
      if (other.ProfileId.Length != 0) {
        ProfileId = other.ProfileId;
      }
      if (other.SpaceId.Length != 0) {
        SpaceId = other.SpaceId;
      }
      // Unknown fields from other are combined with ours.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Parsing itself happens in InternalMergeFrom; this call only routes the stream into it.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // tag & 7 takes the wire type from the low three bits.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Any tag not listed, including a known field number arriving with a different wire
            // type, is kept rather than dropped.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If the content field appears more than once, later occurrences merge into the
            // existing message instead of replacing it.
            if (content_ == null) {
              Content = new global::Renvito.Channelservice.V1.PlayerNotificationContent();
            }
            input.ReadMessage(Content);
            break;
          }
          case 16: {
            // The raw integer is cast without a range check, so numbers outside the declared enum
            // members are kept as they are.
            NotificationType = (global::Renvito.Channelservice.V1.PlayerNotificationType) input.ReadEnum();
            break;
          }
          case 26: {
            // A string field seen more than once is overwritten, so the last occurrence wins.
            ProfileId = input.ReadString();
            break;
          }
          case 34: {
            SpaceId = input.ReadString();
            break;
          }
        }
      }
    }

  }

  /// <summary>
  /// Wraps a repeated list of PlayerNotification messages under field 1.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class PlayerNotificationBatch : pb::IMessage<PlayerNotificationBatch>
      , pb::IBufferMessage
  {
    private static readonly pb::MessageParser<PlayerNotificationBatch> _parser = new pb::MessageParser<PlayerNotificationBatch>(() => new PlayerNotificationBatch());
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<PlayerNotificationBatch> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Position 26, next after PlayerNotification at 25 in the same descriptor.
      get { return global::Renvito.Channelservice.V1.NewChannelReflection.Descriptor.MessageTypes[26]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerNotificationBatch() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerNotificationBatch(PlayerNotificationBatch other) : this() {
      // RepeatedField.Clone deep-clones message elements, so the copy's list shares no
      // notifications with the source.
      notifications_ = other.notifications_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerNotificationBatch Clone() {
      return new PlayerNotificationBatch(this);
    }

    /// <summary>Field number for the "notifications" field.</summary>
    public const int NotificationsFieldNumber = 1;
    /// <summary>
    /// Tag 10 marks field 1 as length-delimited; each element is read with
    /// PlayerNotification.Parser.
    /// </summary>
    private static readonly pb::FieldCodec<global::Renvito.Channelservice.V1.PlayerNotification> _repeated_notifications_codec
        = pb::FieldCodec.ForMessage(10, global::Renvito.Channelservice.V1.PlayerNotification.Parser);
    /// <summary>
    /// Readonly and created up front, so Notifications is never null and callers change the list in
    /// place rather than replacing it.
    /// </summary>
    private readonly pbc::RepeatedField<global::Renvito.Channelservice.V1.PlayerNotification> notifications_ = new pbc::RepeatedField<global::Renvito.Channelservice.V1.PlayerNotification>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::Renvito.Channelservice.V1.PlayerNotification> Notifications {
      get { return notifications_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as PlayerNotificationBatch);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(PlayerNotificationBatch other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // RepeatedField equality compares elements pairwise in order, so the same notifications in a
      // different order are unequal.
      if(!notifications_.Equals(other.notifications_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Unlike the optional fields of a single notification, the list is mixed in even when empty.
      hash ^= notifications_.GetHashCode();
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
      // Each element is written as its own tag-10 record with a length prefix; an empty list
      // writes nothing.
      notifications_.WriteTo(ref output, _repeated_notifications_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Adds, for every element, one tag byte, its length prefix and the element's encoded size.
      size += notifications_.CalculateSize(_repeated_notifications_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(PlayerNotificationBatch other) {
      if (other == null) {
        return;
      }
      // Appends the other batch's notifications after ours, with no de-duplication.
      notifications_.Add(other.notifications_);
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
            // Appends one element per tag-10 record, so notifications spread across several
            // records build up in wire order.
            notifications_.AddEntriesFrom(ref input, _repeated_notifications_codec);
            break;
          }
        }
      }
    }

  }

  #endregion

}

#endregion Designer generated code
