#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Renvito.CloudsaveService {

  /// <summary>Holder for reflection information generated from cloudsave_service.proto</summary>
  public static class CloudsaveServiceReflection {

    #region Descriptor
    /// <summary>File descriptor for cloudsave_service.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the field filled in by the static constructor. The runtime runs that constructor
      // before this getter's first call, so a caller never sees an unset descriptor. If building
      // the descriptor failed, this access throws TypeInitializationException instead of returning
      // null, and so does every later access in the same process.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only inside the static constructor, so every caller of Descriptor shares one
    /// FileDescriptor instance. Keeping it in a static field means the Base64 decoding and
    /// descriptor parsing cost is paid once, on first use of the class, rather than on each read of
    /// the property.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime executes this once, on first access to the class, and blocks other threads until
    /// it finishes, so concurrent first readers of Descriptor all get the same instance. The two
    /// steps must run in this order, because the bytes must exist before FromGeneratedCode can
    /// parse them. An exception here is wrapped in TypeInitializationException and leaves the class
    /// unusable for the rest of the process. Such an exception can come from malformed Base64 or
    /// from a descriptor whose messages don't line up with the supplied type list.
    /// </summary>
    static CloudsaveServiceReflection() {
      // string.Concat joins the quoted pieces in sequence with no separators into one Base64 text,
      // and Convert.FromBase64String turns it into bytes; the split into many literals does not
      // affect the result. Each piece must stay exactly as written. Changing, reordering or
      // dropping one shifts the decoded bytes or breaks the four-character Base64 grouping, which
      // throws FormatException. The resulting bytes are a serialized protobuf FileDescriptorProto
      // that FromGeneratedCode reads next.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChdjbG91ZHNhdmVfc2VydmljZS5wcm90bxIXdXBsYXkuY2xvdWRzYXZlX3Nl",
            "cnZpY2UiOAoMT3B0aW9uYWxBcmdzEhQKDHdyaXRlX2xlbmd0aBgBIAEoDRIS",
            "CgptZDVfYmFzZTY0GAIgASgJIlcKBEl0ZW0SEQoJaXRlbV9uYW1lGAEgASgJ",
            "EjwKDW9wdGlvbmFsX2FyZ3MYAiABKAsyJS51cGxheS5jbG91ZHNhdmVfc2Vy",
            "dmljZS5PcHRpb25hbEFyZ3Mi/AEKD0Nsb3Vkc2F2ZVVybFJlcRIXCg9vd25l",
            "cnNoaXBfdG9rZW4YASABKAkSEAoIdXBsYXlfaWQYAiABKA0SPwoGbWV0aG9k",
            "GAMgASgOMi8udXBsYXkuY2xvdWRzYXZlX3NlcnZpY2UuQ2xvdWRzYXZlVXJs",
            "UmVxLk1ldGhvZBIsCgVpdGVtcxgEIAMoCzIdLnVwbGF5LmNsb3Vkc2F2ZV9z",
            "ZXJ2aWNlLkl0ZW0iTwoGTWV0aG9kEhIKDk1ldGhvZF9Vbmtub3duEAASDgoK",
            "TWV0aG9kX1B1dBABEg4KCk1ldGhvZF9HZXQQAhIRCg1NZXRob2RfRGVsZXRl",
            "EAMimQIKD0Nsb3Vkc2F2ZVVybFJzcBI/CgZzdGF0dXMYASABKA4yLy51cGxh",
            "eS5jbG91ZHNhdmVfc2VydmljZS5DbG91ZHNhdmVVcmxSc3AuU3RhdHVzEkMK",
            "CWh0dHBfcmVxcxgCIAMoCzIwLnVwbGF5LmNsb3Vkc2F2ZV9zZXJ2aWNlLkNs",
            "b3Vkc2F2ZVVybFJzcC5IdHRwUmVxGiYKB0h0dHBSZXESDgoGaGVhZGVyGAEg",
            "ASgJEgsKA3VybBgCIAEoCSJYCgZTdGF0dXMSEgoOU3RhdHVzX1Vua25vd24Q",
            "ABINCglTdGF0dXNfT2sQARIYChRTdGF0dXNfSW50ZXJuYWxFcnJvchACEhEK",
            "DVN0YXR1c19EZW5pZWQQAyL5AwoMQ2xvdWRzYXZlUmVxEhAKCHVwbGF5X2lk",
            "GAEgASgNEhAKCHVzZXJuYW1lGAYgASgJEhcKD293bmVyc2hpcF90b2tlbhgH",
            "IAEoCRJBCghwdXRfaXRlbRgCIAEoCzItLnVwbGF5LmNsb3Vkc2F2ZV9zZXJ2",
            "aWNlLkNsb3Vkc2F2ZVJlcS5QdXRJdGVtSAASQQoIZ2V0X2l0ZW0YAyABKAsy",
            "LS51cGxheS5jbG91ZHNhdmVfc2VydmljZS5DbG91ZHNhdmVSZXEuR2V0SXRl",
            "bUgAEkcKC2RlbGV0ZV9pdGVtGAQgASgLMjAudXBsYXkuY2xvdWRzYXZlX3Nl",
            "cnZpY2UuQ2xvdWRzYXZlUmVxLkRlbGV0ZUl0ZW1IABJFCgpsaXN0X2l0ZW1z",
            "GAUgASgLMi8udXBsYXkuY2xvdWRzYXZlX3NlcnZpY2UuQ2xvdWRzYXZlUmVx",
            "Lkxpc3RJdGVtc0gAGkQKB1B1dEl0ZW0SDwoHaXRlbV9pZBgBIAEoDRIUCgx3",
            "cml0ZV9sZW5ndGgYAiABKA0SEgoKbWQ1X2Jhc2U2NBgDIAEoCRoaCgdHZXRJ",
            "dGVtEg8KB2l0ZW1faWQYASABKA0aCwoJTGlzdEl0ZW1zGh0KCkRlbGV0ZUl0",
            "ZW0SDwoHaXRlbV9pZBgBIAEoDUIICgZtZXRob2Qi6gEKDENsb3Vkc2F2ZVJz",
            "cBI8CgZzdGF0dXMYASABKA4yLC51cGxheS5jbG91ZHNhdmVfc2VydmljZS5D",
            "bG91ZHNhdmVSc3AuU3RhdHVzEhUKDW1ldGhvZF9zdHJpbmcYAiABKAkSEwoL",
            "cGF0aF9zdHJpbmcYAyABKAkSEwoLaG9zdF9zdHJpbmcYBCABKAkSFQoNaGVh",
            "ZGVyX3N0cmluZxgFIAEoCSJECgZTdGF0dXMSDQoJU3RhdHVzX09rEAASGAoU",
            "U3RhdHVzX0ludGVybmFsRXJyb3IQARIRCg1TdGF0dXNfRGVuaWVkEAIizAUK",
            "DkNsb3Vkc2F2ZVJlcVYyEhAKCHVwbGF5X2lkGAEgASgNEhcKD293bmVyc2hp",
            "cF90b2tlbhgFIAEoCRJFCglwdXRfaXRlbXMYAiABKAsyMC51cGxheS5jbG91",
            "ZHNhdmVfc2VydmljZS5DbG91ZHNhdmVSZXFWMi5QdXRJdGVtc0gAEkUKCWdl",
            "dF9pdGVtcxgDIAEoCzIwLnVwbGF5LmNsb3Vkc2F2ZV9zZXJ2aWNlLkNsb3Vk",
            "c2F2ZVJlcVYyLkdldEl0ZW1zSAASSwoMZGVsZXRlX2l0ZW1zGAQgASgLMjMu",
            "dXBsYXkuY2xvdWRzYXZlX3NlcnZpY2UuQ2xvdWRzYXZlUmVxVjIuRGVsZXRl",
            "SXRlbXNIABqmAQoIUHV0SXRlbXMSRAoFaXRlbXMYASADKAsyNS51cGxheS5j",
            "bG91ZHNhdmVfc2VydmljZS5DbG91ZHNhdmVSZXFWMi5QdXRJdGVtcy5JdGVt",
            "GlQKBEl0ZW0SDwoHaXRlbV9pZBgBIAEoDRIUCgx3cml0ZV9sZW5ndGgYAiAB",
            "KA0SEgoKbWQ1X2Jhc2U2NBgDIAEoCRIRCglpdGVtX25hbWUYBCABKAkafAoI",
            "R2V0SXRlbXMSRAoFaXRlbXMYASADKAsyNS51cGxheS5jbG91ZHNhdmVfc2Vy",
            "dmljZS5DbG91ZHNhdmVSZXFWMi5HZXRJdGVtcy5JdGVtGioKBEl0ZW0SDwoH",
            "aXRlbV9pZBgBIAEoDRIRCglpdGVtX25hbWUYAiABKAkaggEKC0RlbGV0ZUl0",
            "ZW1zEkcKBWl0ZW1zGAEgAygLMjgudXBsYXkuY2xvdWRzYXZlX3NlcnZpY2Uu",
            "Q2xvdWRzYXZlUmVxVjIuRGVsZXRlSXRlbXMuSXRlbRoqCgRJdGVtEg8KB2l0",
            "ZW1faWQYASABKA0SEQoJaXRlbV9uYW1lGAIgASgJQggKBm1ldGhvZCKhAgoO",
            "Q2xvdWRzYXZlUnNwVjISPgoGc3RhdHVzGAEgASgOMi4udXBsYXkuY2xvdWRz",
            "YXZlX3NlcnZpY2UuQ2xvdWRzYXZlUnNwVjIuU3RhdHVzEkIKCWh0dHBfcmVx",
            "cxgCIAMoCzIvLnVwbGF5LmNsb3Vkc2F2ZV9zZXJ2aWNlLkNsb3Vkc2F2ZVJz",
            "cFYyLkh0dHBSZXEaRQoHSHR0cFJlcRIOCgZtZXRob2QYASABKAkSDAoEcGF0",
            "aBgCIAEoCRIMCgRob3N0GAMgASgJEg4KBmhlYWRlchgEIAEoCSJECgZTdGF0",
            "dXMSDQoJU3RhdHVzX09rEAASGAoUU3RhdHVzX0ludGVybmFsRXJyb3IQARIR",
            "Cg1TdGF0dXNfRGVuaWVkEAIi3wEKA1JlcRISCgpyZXF1ZXN0X2lkGAEgASgN",
            "EkMKEWNsb3Vkc2F2ZV91cmxfcmVxGAIgASgLMigudXBsYXkuY2xvdWRzYXZl",
            "X3NlcnZpY2UuQ2xvdWRzYXZlVXJsUmVxEjwKDWNsb3Vkc2F2ZV9yZXEYAyAB",
            "KAsyJS51cGxheS5jbG91ZHNhdmVfc2VydmljZS5DbG91ZHNhdmVSZXESQQoQ",
            "Y2xvdWRzYXZlX3JlcV92MhgEIAEoCzInLnVwbGF5LmNsb3Vkc2F2ZV9zZXJ2",
            "aWNlLkNsb3Vkc2F2ZVJlcVYyIt8BCgNSc3ASEgoKcmVxdWVzdF9pZBgBIAEo",
            "DRJDChFjbG91ZHNhdmVfdXJsX3JzcBgCIAEoCzIoLnVwbGF5LmNsb3Vkc2F2",
            "ZV9zZXJ2aWNlLkNsb3Vkc2F2ZVVybFJzcBI8Cg1jbG91ZHNhdmVfcnNwGAMg",
            "ASgLMiUudXBsYXkuY2xvdWRzYXZlX3NlcnZpY2UuQ2xvdWRzYXZlUnNwEkEK",
            "EGNsb3Vkc2F2ZV9yc3BfdjIYBCABKAsyJy51cGxheS5jbG91ZHNhdmVfc2Vy",
            "dmljZS5DbG91ZHNhdmVSc3BWMiI5CghVcHN0cmVhbRItCgdyZXF1ZXN0GAEg",
            "ASgLMhwudXBsYXkuY2xvdWRzYXZlX3NlcnZpY2UuUmVxIjwKCkRvd25zdHJl",
            "YW0SLgoIcmVzcG9uc2UYASABKAsyHC51cGxheS5jbG91ZHNhdmVfc2Vydmlj",
            "ZS5Sc3BiBnByb3RvMw=="));
      // FromGeneratedCode parses the bytes and links them against the dependency array, which is
      // empty here, so every referenced message and enum must be described in these same bytes. It
      // then pairs the described messages with the GeneratedClrTypeInfo entries by position, so
      // entry order must match declaration order. The outer entry's two nulls mean no file-level
      // enums or extensions. Each inner entry gives the C# type, its Parser, field property names,
      // oneof names, nested enum types, extensions and nested messages. CloudsaveReq, for example,
      // lists seven properties, one oneof named Method and four nested messages, while ListItems
      // passes null for properties because it has no fields.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.OptionalArgs), global::Renvito.CloudsaveService.OptionalArgs.Parser, new[]{ "WriteLength", "Md5Base64" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.Item), global::Renvito.CloudsaveService.Item.Parser, new[]{ "ItemName", "OptionalArgs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.CloudsaveUrlReq), global::Renvito.CloudsaveService.CloudsaveUrlReq.Parser, new[]{ "OwnershipToken", "RenvitoId", "Method", "Items" }, null, new[]{ typeof(global::Renvito.CloudsaveService.CloudsaveUrlReq.Types.Method) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.CloudsaveUrlRsp), global::Renvito.CloudsaveService.CloudsaveUrlRsp.Parser, new[]{ "Status", "HttpReqs" }, null, new[]{ typeof(global::Renvito.CloudsaveService.CloudsaveUrlRsp.Types.Status) }, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.CloudsaveUrlRsp.Types.HttpReq), global::Renvito.CloudsaveService.CloudsaveUrlRsp.Types.HttpReq.Parser, new[]{ "Header", "Url" }, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.CloudsaveReq), global::Renvito.CloudsaveService.CloudsaveReq.Parser, new[]{ "RenvitoId", "Username", "OwnershipToken", "PutItem", "GetItem", "DeleteItem", "ListItems" }, new[]{ "Method" }, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.CloudsaveReq.Types.PutItem), global::Renvito.CloudsaveService.CloudsaveReq.Types.PutItem.Parser, new[]{ "ItemId", "WriteLength", "Md5Base64" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.CloudsaveReq.Types.GetItem), global::Renvito.CloudsaveService.CloudsaveReq.Types.GetItem.Parser, new[]{ "ItemId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.CloudsaveReq.Types.ListItems), global::Renvito.CloudsaveService.CloudsaveReq.Types.ListItems.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.CloudsaveReq.Types.DeleteItem), global::Renvito.CloudsaveService.CloudsaveReq.Types.DeleteItem.Parser, new[]{ "ItemId" }, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.CloudsaveRsp), global::Renvito.CloudsaveService.CloudsaveRsp.Parser, new[]{ "Status", "MethodString", "PathString", "HostString", "HeaderString" }, null, new[]{ typeof(global::Renvito.CloudsaveService.CloudsaveRsp.Types.Status) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.CloudsaveReqV2), global::Renvito.CloudsaveService.CloudsaveReqV2.Parser, new[]{ "RenvitoId", "OwnershipToken", "PutItems", "GetItems", "DeleteItems" }, new[]{ "Method" }, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.CloudsaveReqV2.Types.PutItems), global::Renvito.CloudsaveService.CloudsaveReqV2.Types.PutItems.Parser, new[]{ "Items" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.CloudsaveReqV2.Types.PutItems.Types.Item), global::Renvito.CloudsaveService.CloudsaveReqV2.Types.PutItems.Types.Item.Parser, new[]{ "ItemId", "WriteLength", "Md5Base64", "ItemName" }, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.CloudsaveReqV2.Types.GetItems), global::Renvito.CloudsaveService.CloudsaveReqV2.Types.GetItems.Parser, new[]{ "Items" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.CloudsaveReqV2.Types.GetItems.Types.Item), global::Renvito.CloudsaveService.CloudsaveReqV2.Types.GetItems.Types.Item.Parser, new[]{ "ItemId", "ItemName" }, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.CloudsaveReqV2.Types.DeleteItems), global::Renvito.CloudsaveService.CloudsaveReqV2.Types.DeleteItems.Parser, new[]{ "Items" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.CloudsaveReqV2.Types.DeleteItems.Types.Item), global::Renvito.CloudsaveService.CloudsaveReqV2.Types.DeleteItems.Types.Item.Parser, new[]{ "ItemId", "ItemName" }, null, null, null, null)})}),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.CloudsaveRspV2), global::Renvito.CloudsaveService.CloudsaveRspV2.Parser, new[]{ "Status", "HttpReqs" }, null, new[]{ typeof(global::Renvito.CloudsaveService.CloudsaveRspV2.Types.Status) }, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.CloudsaveRspV2.Types.HttpReq), global::Renvito.CloudsaveService.CloudsaveRspV2.Types.HttpReq.Parser, new[]{ "Method", "Path", "Host", "Header" }, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.Req), global::Renvito.CloudsaveService.Req.Parser, new[]{ "RequestId", "CloudsaveUrlReq", "CloudsaveReq", "CloudsaveReqV2" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.Rsp), global::Renvito.CloudsaveService.Rsp.Parser, new[]{ "RequestId", "CloudsaveUrlRsp", "CloudsaveRsp", "CloudsaveRspV2" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.Upstream), global::Renvito.CloudsaveService.Upstream.Parser, new[]{ "Request" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.CloudsaveService.Downstream), global::Renvito.CloudsaveService.Downstream.Parser, new[]{ "Response" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
