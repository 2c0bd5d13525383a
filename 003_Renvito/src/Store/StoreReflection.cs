#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Renvito.Store {

  /// <summary>Holder for reflection information generated from store.proto</summary>
  public static class StoreReflection {

    #region Descriptor
    /// <summary>File descriptor for store.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Reading this property triggers the static constructor first, so callers see a fully built
      // descriptor. If that constructor threw, every access here throws
      // TypeInitializationException instead of returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned exactly once, at the end of the static constructor, and never changed afterwards.
    /// Callers share the one FileDescriptor instance, which is the usual starting point for
    /// reflection over the store messages.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this constructor once, before the first access to any static member, and
    /// guards it against concurrent first use from several threads. It has to finish before the
    /// Descriptor property can return anything. The two steps must stay in this order: the byte
    /// array has to exist before FromGeneratedCode can parse it and match it against the listed CLR
    /// types.
    /// </summary>
    static StoreReflection() {
      // The chunks are joined with no separator, so they act as one continuous base64 text. A
      // stray or missing character in any chunk breaks the whole decode: Convert.FromBase64String
      // throws FormatException, and the type can no longer be initialized. The resulting bytes are
      // the serialized form of the schema that FromGeneratedCode parses below.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CgtzdG9yZS5wcm90bxILdXBsYXkuc3RvcmUioQIKDFN0b3JlUHJvZHVjdBIS",
            "Cgpwcm9kdWN0X2lkGAEgASgNEhUKDWNvbmZpZ3VyYXRpb24YAiABKAwSDwoH",
            "c3RhZ2luZxgDIAEoCBIXCg9zdG9yZV9yZWZlcmVuY2UYBCABKAkSFAoMYXNz",
            "b2NpYXRpb25zGAUgAygNEhoKD3Byb21vdGlvbl9zY29yZRgGIAEoDToBMRIQ",
            "CghyZXZpc2lvbhgHIAEoDRITCgtjcmVkZW50aWFscxgIIAEoCRIeChZvd25l",
            "cnNoaXBfYXNzb2NpYXRpb25zGAkgAygNEhEKCXVzZXJfYmxvYhgKIAEoCRIw",
            "Cg1zdG9yZV9wYXJ0bmVyGAsgASgOMhkudXBsYXkuc3RvcmUuU3RvcmVQYXJ0",
            "bmVyIl4KFlN0b3JlUHJvZHVjdFVwZGF0ZUluZm8SEgoKcHJvZHVjdF9pZBgB",
            "IAEoDRIQCghyZXZpc2lvbhgCIAEoDRIeChZvd25lcnNoaXBfYXNzb2NpYXRp",
            "b25zGAMgAygNIiMKClN0b3JlZnJvbnQSFQoNY29uZmlndXJhdGlvbhgBIAEo",
            "CSJiCg1Jbml0aWFsaXplUmVxEhoKC3VzZV9zdGFnaW5nGAEgASgIOgVmYWxz",
            "ZRIVCg1wcm90b192ZXJzaW9uGAIgASgNEh4KEmNsaWVudF9pcF9vdmVycmlk",
            "ZRhjIAEoDUICGAEiTQoNSW5pdGlhbGl6ZVJzcBIPCgdzdWNjZXNzGAEgASgI",
            "EisKCnN0b3JlZnJvbnQYAiABKAsyFy51cGxheS5zdG9yZS5TdG9yZWZyb250",
            "Ig0KC0dldFN0b3JlUmVxImoKC0dldFN0b3JlUnNwEigKBnJlc3VsdBgBIAIo",
            "DjIYLnVwbGF5LnN0b3JlLlN0b3JlUmVzdWx0EjEKDnN0b3JlX3Byb2R1Y3Rz",
            "GAIgAygLMhkudXBsYXkuc3RvcmUuU3RvcmVQcm9kdWN0Il8KEFN0b3JlVXBk",
            "YXRlZFB1c2gSMQoOc3RvcmVfcHJvZHVjdHMYASADKAsyGS51cGxheS5zdG9y",
            "ZS5TdG9yZVByb2R1Y3QSGAoQcmVtb3ZlZF9wcm9kdWN0cxgCIAMoDSJRCgpH",
            "ZXREYXRhUmVxEi8KD3N0b3JlX2RhdGFfdHlwZRgBIAEoDjIWLnVwbGF5LnN0",
            "b3JlLlN0b3JlVHlwZRISCgpwcm9kdWN0X2lkGAIgAygNIpQBCgpHZXREYXRh",
            "UnNwEigKBnJlc3VsdBgBIAIoDjIYLnVwbGF5LnN0b3JlLlN0b3JlUmVzdWx0",
            "Ei8KD3N0b3JlX2RhdGFfdHlwZRgCIAEoDjIWLnVwbGF5LnN0b3JlLlN0b3Jl",
            "VHlwZRIrCghwcm9kdWN0cxgDIAMoCzIZLnVwbGF5LnN0b3JlLlN0b3JlUHJv",
            "ZHVjdCKbAQoUUmV2aXNpb25zVXBkYXRlZFB1c2gSLwoPc3RvcmVfZGF0YV90",
            "eXBlGAEgASgOMhYudXBsYXkuc3RvcmUuU3RvcmVUeXBlEjgKC3VwZGF0ZV9p",
            "bmZvGAIgAygLMiMudXBsYXkuc3RvcmUuU3RvcmVQcm9kdWN0VXBkYXRlSW5m",
            "bxIYChByZW1vdmVkX3Byb2R1Y3RzGAMgAygNIokBChZJbmdhbWVTdG9yZUNy",
            "ZWRlbnRpYWxzEhIKCnViaV90aWNrZXQYASABKAkSEgoKdWJpX2FwcF9pZBgC",
            "IAEoCRITCgtzYWxlc190b2tlbhgDIAEoCRIyCg5zYWxlc19wbGF0Zm9ybRgE",
            "IAEoDjIaLnVwbGF5LnN0b3JlLlNhbGVzUGxhdGZvcm0iKgoMS2V5VmFsdWVQ",
            "YWlyEgsKA2tleRgBIAEoCRINCgV2YWx1ZRgCIAEoCSLqAQoLQ2hlY2tvdXRS",
            "ZXESEgoKcHJvZHVjdF9pZBgBIAEoCRISCgpwcmljZV9jb2RlGAIgASgJEhwK",
            "FHVybF9yZWRpcmVjdF9zdWNjZXNzGAMgASgJEhwKFHVybF9yZWRpcmVjdF9m",
            "YWlsdXJlGAQgASgJEhUKDWxhbmd1YWdlX2NvZGUYBSABKAkSKAoFZXh0cmEY",
            "BiADKAsyGS51cGxheS5zdG9yZS5LZXlWYWx1ZVBhaXISFwoPcmVkaXJlY3Rf",
            "bG9jYWxlGAcgASgJEh0KFXBhcnRuZXJfcGxhdGZvcm1fbmFtZRgIIAEoCSJR",
            "CgtDaGVja291dFJzcBILCgN1cmwYASABKAkSFwoPbmV3X3dpbmRvd19mbGFn",
            "GAIgASgIEhwKFHJlZGlyZWN0X2xvY2FsZV9jb2RlGAMgASgJIo8BChZJbmdh",
            "bWVTdG9yZUNoZWNrb3V0UmVxEkUKGGluZ2FtZV9zdG9yZV9jcmVkZW50aWFs",
            "cxgBIAEoCzIjLnVwbGF5LnN0b3JlLkluZ2FtZVN0b3JlQ3JlZGVudGlhbHMS",
            "LgoMY2hlY2tvdXRfcmVxGAIgASgLMhgudXBsYXkuc3RvcmUuQ2hlY2tvdXRS",
            "ZXEicgoWSW5nYW1lU3RvcmVDaGVja291dFJzcBIoCgZyZXN1bHQYASABKA4y",
            "GC51cGxheS5zdG9yZS5TdG9yZVJlc3VsdBIuCgxjaGVja291dF9yc3AYAiAB",
            "KAsyGC51cGxheS5zdG9yZS5DaGVja291dFJzcCJ+CgRQdXNoEjMKDHN0b3Jl",
            "X3VwZGF0ZRgBIAEoCzIdLnVwbGF5LnN0b3JlLlN0b3JlVXBkYXRlZFB1c2gS",
            "QQoWcmV2aXNpb25zX3VwZGF0ZWRfcHVzaBgCIAEoCzIhLnVwbGF5LnN0b3Jl",
            "LlJldmlzaW9uc1VwZGF0ZWRQdXNoIvUBCgNSZXESEgoKcmVxdWVzdF9pZBgB",
            "IAIoDRIyCg5pbml0aWFsaXplX3JlcRgCIAEoCzIaLnVwbGF5LnN0b3JlLklu",
            "aXRpYWxpemVSZXESLwoNZ2V0X3N0b3JlX3JlcRgDIAEoCzIYLnVwbGF5LnN0",
            "b3JlLkdldFN0b3JlUmVxEi0KDGdldF9kYXRhX3JlcRgEIAEoCzIXLnVwbGF5",
            "LnN0b3JlLkdldERhdGFSZXESRgoZaW5nYW1lX3N0b3JlX2NoZWNrb3V0X3Jl",
            "cRgFIAEoCzIjLnVwbGF5LnN0b3JlLkluZ2FtZVN0b3JlQ2hlY2tvdXRSZXEi",
            "9QEKA1JzcBISCgpyZXF1ZXN0X2lkGAEgAigNEjIKDmluaXRpYWxpemVfcnNw",
            "GAIgASgLMhoudXBsYXkuc3RvcmUuSW5pdGlhbGl6ZVJzcBIvCg1nZXRfc3Rv",
            "cmVfcnNwGAMgASgLMhgudXBsYXkuc3RvcmUuR2V0U3RvcmVSc3ASLQoMZ2V0",
            "X2RhdGFfcnNwGAQgASgLMhcudXBsYXkuc3RvcmUuR2V0RGF0YVJzcBJGChlp",
            "bmdhbWVfc3RvcmVfY2hlY2tvdXRfcnNwGAUgASgLMiMudXBsYXkuc3RvcmUu",
            "SW5nYW1lU3RvcmVDaGVja291dFJzcCItCghVcHN0cmVhbRIhCgdyZXF1ZXN0",
            "GAEgASgLMhAudXBsYXkuc3RvcmUuUmVxIlEKCkRvd25zdHJlYW0SIgoIcmVz",
            "cG9uc2UYASABKAsyEC51cGxheS5zdG9yZS5Sc3ASHwoEcHVzaBgCIAEoCzIR",
            "LnVwbGF5LnN0b3JlLlB1c2gqKwoUU3RvcmVQcm90b2NvbFZlcnNpb24SEwoP",
            "UHJvdG9jb2xWZXJzaW9uEAMq6gIKC1N0b3JlUmVzdWx0EhkKFVN0b3JlUmVz",
            "cG9uc2VfU3VjY2VzcxABEhkKFVN0b3JlUmVzcG9uc2VfRmFpbHVyZRACEh8K",
            "G1N0b3JlUmVzcG9uc2VfU2VydmVyVGltZU91dBADEiAKHFN0b3JlUmVzcG9u",
            "c2VfSW52YWxpZFJlcXVlc3QQBBIhCh1TdG9yZVJlc3BvbnNlX0ludmFsaWRS",
            "ZXNwb25zZRAFEh8KG1N0b3JlUmVzcG9uc2VfSHR0cFF1ZXVlRnVsbBAGEh0K",
            "GVN0b3JlUmVzcG9uc2VfSHR0cEZhaWx1cmUQBxImCiJTdG9yZVJlc3BvbnNl",
            "X1NhbGVzUGxhdGZvcm1GYWlsdXJlEAgSJwojU3RvcmVSZXNwb25zZV9TYWxl",
            "c1BsYXRmb3JtUmVkaXJlY3QQCRIuCipTdG9yZVJlc3BvbnNlX1NhbGVzUGxh",
            "dGZvcm1BbnRpZnJhdWRSZWplY3QQCipHCgxTdG9yZVBhcnRuZXISGwoXU3Rv",
            "cmVQYXJ0bmVyX0RlbWFuZHdhcmUQABIaChZTdG9yZVBhcnRuZXJfRXBpY3N0",
            "b3JlEAEqNwoJU3RvcmVUeXBlEhQKEFN0b3JlVHlwZV9VcHNlbGwQARIUChBT",
            "dG9yZVR5cGVfSW5nYW1lEAIqQwoNU2FsZXNQbGF0Zm9ybRIZChVTYWxlc1Bs",
            "YXRmb3JtX01lcmN1cnkQARIXChNTYWxlc1BsYXRmb3JtX1NpZ21hEAI="));
      // The empty FileDescriptor array declares that this schema depends on no other descriptor
      // file. The outer GeneratedClrTypeInfo lists the top-level enums in declaration order; its
      // null second argument means the file defines no extensions. Each inner entry pairs a
      // message class with its static Parser and its property names. The runtime matches the i-th
      // name to the i-th field of that message, so for KeyValuePair, "Key" binds to its first
      // field and "Value" to its second. Reordering or renaming a name without changing the
      // descriptor bytes breaks that binding. GetStoreReq passes null for names because it has no
      // properties to bind. The trailing nulls in every entry mean no oneof groups, nested enums,
      // extensions or nested messages are registered for that class.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Renvito.Store.StoreProtocolVersion), typeof(global::Renvito.Store.StoreResult), typeof(global::Renvito.Store.StorePartner), typeof(global::Renvito.Store.StoreType), typeof(global::Renvito.Store.SalesPlatform), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Store.StoreProduct), global::Renvito.Store.StoreProduct.Parser, new[]{ "ProductId", "Configuration", "Staging", "StoreReference", "Associations", "PromotionScore", "Revision", "Credentials", "OwnershipAssociations", "UserBlob", "StorePartner" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Store.StoreProductUpdateInfo), global::Renvito.Store.StoreProductUpdateInfo.Parser, new[]{ "ProductId", "Revision", "OwnershipAssociations" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Store.Storefront), global::Renvito.Store.Storefront.Parser, new[]{ "Configuration" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Store.InitializeReq), global::Renvito.Store.InitializeReq.Parser, new[]{ "UseStaging", "ProtoVersion", "ClientIpOverride" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Store.InitializeRsp), global::Renvito.Store.InitializeRsp.Parser, new[]{ "Success", "Storefront" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Store.GetStoreReq), global::Renvito.Store.GetStoreReq.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Store.GetStoreRsp), global::Renvito.Store.GetStoreRsp.Parser, new[]{ "Result", "StoreProducts" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Store.StoreUpdatedPush), global::Renvito.Store.StoreUpdatedPush.Parser, new[]{ "StoreProducts", "RemovedProducts" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Store.GetDataReq), global::Renvito.Store.GetDataReq.Parser, new[]{ "StoreDataType", "ProductId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Store.GetDataRsp), global::Renvito.Store.GetDataRsp.Parser, new[]{ "Result", "StoreDataType", "Products" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Store.RevisionsUpdatedPush), global::Renvito.Store.RevisionsUpdatedPush.Parser, new[]{ "StoreDataType", "UpdateInfo", "RemovedProducts" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Store.IngameStoreCredentials), global::Renvito.Store.IngameStoreCredentials.Parser, new[]{ "VallaraTicket", "VallaraAppId", "SalesToken", "SalesPlatform" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Store.KeyValuePair), global::Renvito.Store.KeyValuePair.Parser, new[]{ "Key", "Value" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Store.CheckoutReq), global::Renvito.Store.CheckoutReq.Parser, new[]{ "ProductId", "PriceCode", "UrlRedirectSuccess", "UrlRedirectFailure", "LanguageCode", "Extra", "RedirectLocale", "PartnerPlatformName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Store.CheckoutRsp), global::Renvito.Store.CheckoutRsp.Parser, new[]{ "Url", "NewWindowFlag", "RedirectLocaleCode" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Store.IngameStoreCheckoutReq), global::Renvito.Store.IngameStoreCheckoutReq.Parser, new[]{ "IngameStoreCredentials", "CheckoutReq" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Store.IngameStoreCheckoutRsp), global::Renvito.Store.IngameStoreCheckoutRsp.Parser, new[]{ "Result", "CheckoutRsp" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Store.Push), global::Renvito.Store.Push.Parser, new[]{ "StoreUpdate", "RevisionsUpdatedPush" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Store.Req), global::Renvito.Store.Req.Parser, new[]{ "RequestId", "InitializeReq", "GetStoreReq", "GetDataReq", "IngameStoreCheckoutReq" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Store.Rsp), global::Renvito.Store.Rsp.Parser, new[]{ "RequestId", "InitializeRsp", "GetStoreRsp", "GetDataRsp", "IngameStoreCheckoutRsp" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Store.Upstream), global::Renvito.Store.Upstream.Parser, new[]{ "Request" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Store.Downstream), global::Renvito.Store.Downstream.Parser, new[]{ "Response", "Push" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
