#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Renvito.Channelservice.V1 {

/// <summary>Holder for reflection information generated from new_channel.proto</summary>
public static class NewChannelReflection {

  #region Descriptor
  /// <summary>File descriptor for new_channel.proto</summary>
  public static pbr::FileDescriptor Descriptor {
    // Returns the field directly, with no lock and no null check. This relies on the static
    // constructor having finished first, which the CLR guarantees before any static member is
    // read. If that constructor threw, every read of this property throws
    // TypeInitializationException instead of returning null.
    get { return descriptor; }
  }
  /// <summary>
  /// Written only by the static constructor below and never reassigned elsewhere in this class. It
  /// is not marked readonly, so any new code that assigns it would silently swap the schema seen by
  /// every reflection user.
  /// </summary>
  private static pbr::FileDescriptor descriptor;

  /// <summary>
  /// The CLR runs this exactly once per application domain, on first use of any static member, and
  /// blocks other threads until it completes. That is why the shared descriptor needs no locking.
  /// An exception here is cached, so the type stays unusable for the rest of the process rather
  /// than retrying on the next access.
  /// </summary>
  static NewChannelReflection() {
    // string.Concat joins all the pieces into one base64 text before decoding, so the line breaks
    // between pieces carry no meaning. The decoded bytes are a serialized file descriptor and must
    // be kept intact as a whole. If the text stops being valid base64, Convert.FromBase64String
    // throws FormatException. If it still decodes but no longer describes the schema the CLR types
    // expect, the failure moves to FromGeneratedCode. Either way the exception surfaces as a
    // type-initialization failure.
    byte[] descriptorData = global::System.Convert.FromBase64String(
        string.Concat(
      "ChFuZXdfY2hhbm5lbC5wcm90bxIXdXBsYXkuY2hhbm5lbHNlcnZpY2UudjEi",
      "LgoPQ2hhbm5lbE1ldGFkYXRhEgwKBG5hbWUYASABKAkSDQoFdG9waWMYAiAB",
      "KAkikwIKB0NoYW5uZWwSCgoCaWQYASABKAkSEQoJcGFyZW50X2lkGAIgASgJ",
      "EjoKCG1ldGFkYXRhGAMgASgLMigudXBsYXkuY2hhbm5lbHNlcnZpY2UudjEu",
      "Q2hhbm5lbE1ldGFkYXRhEhIKCmNyZWF0b3JfaWQYBCABKAkSEAoIc3BhY2Vf",
      "aWQYBSABKAkSMgoEdHlwZRgGIAEoDjIkLnVwbGF5LmNoYW5uZWxzZXJ2aWNl",
      "LnYxLkNoYW5uZWxUeXBlEjgKC21lbWJlcnNoaXBzGAcgAygLMiMudXBsYXku",
      "Y2hhbm5lbHNlcnZpY2UudjEuTWVtYmVyc2hpcBIZChFsYXN0X21lc3NhZ2Vf",
      "dGltZRgIIAEoCSKyAQoKTWVtYmVyc2hpcBISCgpjaGFubmVsX2lkGAEgASgJ",
      "EhIKCnByb2ZpbGVfaWQYAiABKAkSQAoPbWVtYmVyc2hpcF90eXBlGAMgASgO",
      "MicudXBsYXkuY2hhbm5lbHNlcnZpY2UudjEuTWVtYmVyc2hpcFR5cGUSEAoI",
      "YWRkZWRfYnkYBCABKAkSEwoLY3JlYXRlX3RpbWUYBSABKAkSEwoLdXBkYXRl",
      "X3RpbWUYBiABKAki1QEKB01lc3NhZ2USCgoCaWQYASABKAkSEQoJcGFyZW50",
      "X2lkGAIgASgJEhIKCmNoYW5uZWxfaWQYAyABKAkSEQoJYXV0aG9yX2lkGAQg",
      "ASgJEhQKDHRleHRfbWVzc2FnZRgFIAEoCRITCgtjcmVhdGVfdGltZRgGIAEo",
      "CRITCgt1cGRhdGVfdGltZRgHIAEoCRIyCgR0eXBlGAggASgOMiQudXBsYXku",
      "Y2hhbm5lbHNlcnZpY2UudjEuTWVzc2FnZVR5cGUSEAoIbWVudGlvbnMYCSAD",
      "KAkiKwoKTWVzc2FnZUtleRIKCgJpZBgBIAEoCRIRCglhdXRob3JfaWQYAiAB",
      "KAkiOQoRR2V0Q2hhbm5lbFJlcXVlc3QSEAoIc3BhY2VfaWQYASABKAkSEgoK",
      "Y2hhbm5lbF9pZBgCIAEoCSJsChRDcmVhdGVDaGFubmVsUmVxdWVzdBIQCghz",
      "cGFjZV9pZBgBIAEoCRIxCgdjaGFubmVsGAIgASgLMiAudXBsYXkuY2hhbm5l",
      "bHNlcnZpY2UudjEuQ2hhbm5lbBIPCgdtZW1iZXJzGAMgAygJIogBChxVcGRh",
      "dGVDaGFubmVsTWV0YWRhdGFSZXF1ZXN0EhAKCHNwYWNlX2lkGAEgASgJEhIK",
      "CmNoYW5uZWxfaWQYAiABKAkSQgoQY2hhbm5lbF9tZXRhZGF0YRgDIAEoCzIo",
      "LnVwbGF5LmNoYW5uZWxzZXJ2aWNlLnYxLkNoYW5uZWxNZXRhZGF0YSKIAQoT",
      "TGlzdENoYW5uZWxzUmVxdWVzdBIQCghzcGFjZV9pZBgBIAEoCRIOCgZvZmZz",
      "ZXQYAiABKAUSDQoFbGltaXQYAyABKAUSQAoPbWVtYmVyc2hpcF90eXBlGAQg",
      "ASgOMicudXBsYXkuY2hhbm5lbHNlcnZpY2UudjEuTWVtYmVyc2hpcFR5cGUi",
      "XgoUTGlzdENoYW5uZWxzUmVzcG9uc2USMgoIY2hhbm5lbHMYASADKAsyIC51",
      "cGxheS5jaGFubmVsc2VydmljZS52MS5DaGFubmVsEhIKCm5leHRfdG9rZW4Y",
      "AiABKAkiUQoYQ3JlYXRlTWVtYmVyc2hpcHNSZXF1ZXN0EhAKCHNwYWNlX2lk",
      "GAEgASgJEhIKCmNoYW5uZWxfaWQYAiABKAkSDwoHbWVtYmVycxgDIAMoCSJV",
      "ChlDcmVhdGVNZW1iZXJzaGlwc1Jlc3BvbnNlEjgKC21lbWJlcnNoaXBzGAEg",
      "AygLMiMudXBsYXkuY2hhbm5lbHNlcnZpY2UudjEuTWVtYmVyc2hpcCI/ChdE",
      "ZWxldGVNZW1iZXJzaGlwUmVxdWVzdBIQCghzcGFjZV9pZBgBIAEoCRISCgpj",
      "aGFubmVsX2lkGAIgASgJIngKF1VwZGF0ZU1lbWJlcnNoaXBSZXF1ZXN0EhAK",
      "CHNwYWNlX2lkGAEgASgJEhIKCmNoYW5uZWxfaWQYAiABKAkSNwoKbWVtYmVy",
      "c2hpcBgDIAEoCzIjLnVwbGF5LmNoYW5uZWxzZXJ2aWNlLnYxLk1lbWJlcnNo",
      "aXAiTQoRR2V0TWVzc2FnZVJlcXVlc3QSEAoIc3BhY2VfaWQYASABKAkSEgoK",
      "Y2hhbm5lbF9pZBgCIAEoCRISCgptZXNzYWdlX2lkGAMgASgJIm8KFENyZWF0",
      "ZU1lc3NhZ2VSZXF1ZXN0EhAKCHNwYWNlX2lkGAEgASgJEhIKCmNoYW5uZWxf",
      "aWQYAiABKAkSMQoHbWVzc2FnZRgDIAEoCzIgLnVwbGF5LmNoYW5uZWxzZXJ2",
      "aWNlLnYxLk1lc3NhZ2UiUAoURGVsZXRlTWVzc2FnZVJlcXVlc3QSEAoIc3Bh",
      "Y2VfaWQYASABKAkSEgoKY2hhbm5lbF9pZBgCIAEoCRISCgptZXNzYWdlX2lk",
      "GAMgASgJIoMBChRVcGRhdGVNZXNzYWdlUmVxdWVzdBIQCghzcGFjZV9pZBgB",
      "IAEoCRISCgpjaGFubmVsX2lkGAIgASgJEhIKCm1lc3NhZ2VfaWQYAyABKAkS",
      "MQoHbWVzc2FnZRgEIAEoCzIgLnVwbGF5LmNoYW5uZWxzZXJ2aWNlLnYxLk1l",
      "c3NhZ2UicQoTTGlzdE1lc3NhZ2VzUmVxdWVzdBIQCghzcGFjZV9pZBgBIAEo",
      "CRISCgpjaGFubmVsX2lkGAIgASgJEg0KBWxpbWl0GAMgASgFEhIKCnBhZ2Vf",
      "dG9rZW4YBCABKAkSEQoJcGFyZW50X2lkGAUgASgJIl4KFExpc3RNZXNzYWdl",
      "c1Jlc3BvbnNlEjIKCG1lc3NhZ2VzGAEgAygLMiAudXBsYXkuY2hhbm5lbHNl",
      "cnZpY2UudjEuTWVzc2FnZRISCgpuZXh0X3Rva2VuGAIgASgJIk0KEUFja01l",
      "c3NhZ2VSZXF1ZXN0EhAKCHNwYWNlX2lkGAEgASgJEhIKCmNoYW5uZWxfaWQY",
      "AiABKAkSEgoKbWVzc2FnZV9pZBgDIAEoCSI8ChJBY2tNZXNzYWdlUmVzcG9u",
      "c2USEgoKY2hhbm5lbF9pZBgBIAEoCRISCgptZXNzYWdlX2lkGAIgASgJIjwK",
      "FEdldEFja01lc3NhZ2VSZXF1ZXN0EhAKCHNwYWNlX2lkGAEgASgJEhIKCmNo",
      "YW5uZWxfaWQYAiABKAkiPwoVR2V0QWNrTWVzc2FnZVJlc3BvbnNlEhIKCmNo",
      "YW5uZWxfaWQYASABKAkSEgoKbWVzc2FnZV9pZBgCIAEoCSLsAgoZUGxheWVy",
      "Tm90aWZpY2F0aW9uQ29udGVudBISCgpjaGFubmVsX2lkGAEgASgJEhIKCnBy",
      "b2ZpbGVfaWQYAiABKAkSEgoKbWVzc2FnZV9pZBgDIAEoCRI6CghtZXRhZGF0",
      "YRgEIAEoCzIoLnVwbGF5LmNoYW5uZWxzZXJ2aWNlLnYxLkNoYW5uZWxNZXRh",
      "ZGF0YRIxCgdjaGFubmVsGAUgASgLMiAudXBsYXkuY2hhbm5lbHNlcnZpY2Uu",
      "djEuQ2hhbm5lbBI3CgptZW1iZXJzaGlwGAYgASgLMiMudXBsYXkuY2hhbm5l",
      "bHNlcnZpY2UudjEuTWVtYmVyc2hpcBI4CgttZW1iZXJzaGlwcxgHIAMoCzIj",
      "LnVwbGF5LmNoYW5uZWxzZXJ2aWNlLnYxLk1lbWJlcnNoaXASMQoHbWVzc2Fn",
      "ZRgIIAEoCzIgLnVwbGF5LmNoYW5uZWxzZXJ2aWNlLnYxLk1lc3NhZ2UiywEK",
      "ElBsYXllck5vdGlmaWNhdGlvbhJDCgdjb250ZW50GAEgASgLMjIudXBsYXku",
      "Y2hhbm5lbHNlcnZpY2UudjEuUGxheWVyTm90aWZpY2F0aW9uQ29udGVudBJK",
      "ChFub3RpZmljYXRpb25fdHlwZRgCIAEoDjIvLnVwbGF5LmNoYW5uZWxzZXJ2",
      "aWNlLnYxLlBsYXllck5vdGlmaWNhdGlvblR5cGUSEgoKcHJvZmlsZV9pZBgD",
      "IAEoCRIQCghzcGFjZV9pZBgEIAEoCSJdChdQbGF5ZXJOb3RpZmljYXRpb25C",
      "YXRjaBJCCg1ub3RpZmljYXRpb25zGAEgAygLMisudXBsYXkuY2hhbm5lbHNl",
      "cnZpY2UudjEuUGxheWVyTm90aWZpY2F0aW9uKj4KC0NoYW5uZWxUeXBlEhwK",
      "GENIQU5ORUxfVFlQRV9VTlNQRUNJRklFRBAAEgYKAkRNEAESCQoFR1JPVVAQ",
      "AipKCg5NZW1iZXJzaGlwVHlwZRIfChtNRU1CRVJTSElQX1RZUEVfVU5TUEVD",
      "SUZJRUQQABILCgdQRU5ESU5HEAESCgoGQUNUSVZFEAIqfgoLTWVzc2FnZVR5",
      "cGUSHAoYTUVTU0FHRV9UWVBFX1VOU1BFQ0lGSUVEEAASDwoLR0FNRV9JTlZJ",
      "VEUQARIQCgxURVhUX01FU1NBR0UQAhIPCgtVU0VSX0pPSU5FRBADEg0KCVVT",
      "RVJfTEVGVBAEEg4KClVTRVJfQURERUQQBSrGAgoWUGxheWVyTm90aWZpY2F0",
      "aW9uVHlwZRIhCh1ub3RpZmljYXRpb25fdHlwZV91bnNwZWNpZmllZBAAEiAK",
      "HHVwY19jaGFubmVsX21ldGFkYXRhX3VwZGF0ZWQQARIXChN1cGNfY2hhbm5l",
      "bF9jcmVhdGVkEAISIwofdXBjX2NoYW5uZWxfbWVtYmVyc2hpcHNfY3JlYXRl",
      "ZBADEiIKHnVwY19jaGFubmVsX21lbWJlcnNoaXBfdXBkYXRlZBAEEiIKHnVw",
      "Y19jaGFubmVsX21lbWJlcnNoaXBfZGVsZXRlZBAFEh8KG3VwY19jaGFubmVs",
      "X21lc3NhZ2VfY3JlYXRlZBAGEh8KG3VwY19jaGFubmVsX21lc3NhZ2VfdXBk",
      "YXRlZBAHEh8KG3VwY19jaGFubmVsX21lc3NhZ2VfZGVsZXRlZBAIYgZwcm90",
      "bzM="));
    // FromGeneratedCode parses the bytes, resolves dependencies, and pairs the supplied CLR type
    // information with the descriptor's top-level declarations by position. The empty array means
    // this schema depends on no other file descriptor. The four enum types must therefore appear
    // in the same order as the schema's enums, and the message entries in the same order as its
    // messages. Within each entry, the property-name array lines up with that message's fields in
    // order. For example, ListChannelsRequest's SpaceId, Offset, Limit and MembershipType map to
    // its first through fourth fields. The null after the enum list means the file declares no
    // extensions. The four nulls in every message entry mean no oneofs, nested enums, extensions
    // or nested messages. Reordering or dropping an entry misbinds properties or makes descriptor
    // construction fail.
    descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
        new pbr::FileDescriptor[] { },
        new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Renvito.Channelservice.V1.ChannelType), typeof(global::Renvito.Channelservice.V1.MembershipType), typeof(global::Renvito.Channelservice.V1.MessageType), typeof(global::Renvito.Channelservice.V1.PlayerNotificationType), }, null, new pbr::GeneratedClrTypeInfo[] {
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.ChannelMetadata), global::Renvito.Channelservice.V1.ChannelMetadata.Parser, new[]{ "Name", "Topic" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.Channel), global::Renvito.Channelservice.V1.Channel.Parser, new[]{ "Id", "ParentId", "Metadata", "CreatorId", "SpaceId", "Type", "Memberships", "LastMessageTime" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.Membership), global::Renvito.Channelservice.V1.Membership.Parser, new[]{ "ChannelId", "ProfileId", "MembershipType", "AddedBy", "CreateTime", "UpdateTime" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.Message), global::Renvito.Channelservice.V1.Message.Parser, new[]{ "Id", "ParentId", "ChannelId", "AuthorId", "TextMessage", "CreateTime", "UpdateTime", "Type", "Mentions" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.MessageKey), global::Renvito.Channelservice.V1.MessageKey.Parser, new[]{ "Id", "AuthorId" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.GetChannelRequest), global::Renvito.Channelservice.V1.GetChannelRequest.Parser, new[]{ "SpaceId", "ChannelId" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.CreateChannelRequest), global::Renvito.Channelservice.V1.CreateChannelRequest.Parser, new[]{ "SpaceId", "Channel", "Members" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.UpdateChannelMetadataRequest), global::Renvito.Channelservice.V1.UpdateChannelMetadataRequest.Parser, new[]{ "SpaceId", "ChannelId", "ChannelMetadata" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.ListChannelsRequest), global::Renvito.Channelservice.V1.ListChannelsRequest.Parser, new[]{ "SpaceId", "Offset", "Limit", "MembershipType" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.ListChannelsResponse), global::Renvito.Channelservice.V1.ListChannelsResponse.Parser, new[]{ "Channels", "NextToken" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.CreateMembershipsRequest), global::Renvito.Channelservice.V1.CreateMembershipsRequest.Parser, new[]{ "SpaceId", "ChannelId", "Members" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.CreateMembershipsResponse), global::Renvito.Channelservice.V1.CreateMembershipsResponse.Parser, new[]{ "Memberships" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.DeleteMembershipRequest), global::Renvito.Channelservice.V1.DeleteMembershipRequest.Parser, new[]{ "SpaceId", "ChannelId" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.UpdateMembershipRequest), global::Renvito.Channelservice.V1.UpdateMembershipRequest.Parser, new[]{ "SpaceId", "ChannelId", "Membership" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.GetMessageRequest), global::Renvito.Channelservice.V1.GetMessageRequest.Parser, new[]{ "SpaceId", "ChannelId", "MessageId" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.CreateMessageRequest), global::Renvito.Channelservice.V1.CreateMessageRequest.Parser, new[]{ "SpaceId", "ChannelId", "Message" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.DeleteMessageRequest), global::Renvito.Channelservice.V1.DeleteMessageRequest.Parser, new[]{ "SpaceId", "ChannelId", "MessageId" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.UpdateMessageRequest), global::Renvito.Channelservice.V1.UpdateMessageRequest.Parser, new[]{ "SpaceId", "ChannelId", "MessageId", "Message" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.ListMessagesRequest), global::Renvito.Channelservice.V1.ListMessagesRequest.Parser, new[]{ "SpaceId", "ChannelId", "Limit", "PageToken", "ParentId" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.ListMessagesResponse), global::Renvito.Channelservice.V1.ListMessagesResponse.Parser, new[]{ "Messages", "NextToken" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.AckMessageRequest), global::Renvito.Channelservice.V1.AckMessageRequest.Parser, new[]{ "SpaceId", "ChannelId", "MessageId" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.AckMessageResponse), global::Renvito.Channelservice.V1.AckMessageResponse.Parser, new[]{ "ChannelId", "MessageId" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.GetAckMessageRequest), global::Renvito.Channelservice.V1.GetAckMessageRequest.Parser, new[]{ "SpaceId", "ChannelId" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.GetAckMessageResponse), global::Renvito.Channelservice.V1.GetAckMessageResponse.Parser, new[]{ "ChannelId", "MessageId" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.PlayerNotificationContent), global::Renvito.Channelservice.V1.PlayerNotificationContent.Parser, new[]{ "ChannelId", "ProfileId", "MessageId", "Metadata", "Channel", "Membership", "Memberships", "Message" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.PlayerNotification), global::Renvito.Channelservice.V1.PlayerNotification.Parser, new[]{ "Content", "NotificationType", "ProfileId", "SpaceId" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Channelservice.V1.PlayerNotificationBatch), global::Renvito.Channelservice.V1.PlayerNotificationBatch.Parser, new[]{ "Notifications" }, null, null, null, null)
        }));
  }
  #endregion

}

}

#endregion
