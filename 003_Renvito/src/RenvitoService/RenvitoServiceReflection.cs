#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Renvito.RenvitoService {

  /// <summary>Holder for reflection information generated from renvito_service.proto</summary>
  public static class RenvitoServiceReflection {
    #region Descriptor
    /// <summary>File descriptor for renvito_service.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Needs no null check because the static constructor assigns the field before any static
      // member can be read. If that constructor threw, reading this property throws
      // TypeInitializationException instead of returning null, and it keeps doing so for the life
      // of the process.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only in the static constructor and never changed afterwards, so the single instance
    /// is shared by every caller even though the field is not marked readonly.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime guarantees that this type initializer runs at most once and that other threads
    /// wait until it finishes. The order matters: the Base64 text must be decoded into bytes before
    /// FromGeneratedCode can parse them. An exception at either step leaves the whole class
    /// unusable, not just the Descriptor property.
    /// </summary>
    static RenvitoServiceReflection() {
      // The chunks are joined into one string before decoding, so where the text is split does not
      // matter; only the joined text counts. Base64 turns every four characters into three bytes.
      // The trailing "==" on the last chunk marks a final group that carries one byte instead of
      // three. Changing any character can make FromBase64String throw FormatException, or yield
      // bytes that FromGeneratedCode rejects or reads differently.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChN1cGxheV9zZXJ2aWNlLnByb3RvEhN1cGxheS51cGxheV9zZXJ2aWNlIngK",
            "B01ldHJpY3MSEAoIY2F0ZWdvcnkYASABKAkSDAoEbmFtZRgCIAEoCRItCgR0",
            "eXBlGAMgASgOMh8udXBsYXkudXBsYXlfc2VydmljZS5NZXRyaWNUeXBlEg8K",
            "B3ZlcnNpb24YBCABKA0SDQoFdmFsdWUYBSABKA0iOgoJVGVsZW1ldHJ5Ei0K",
            "B21ldHJpY3MYASADKAsyHC51cGxheS51cGxheV9zZXJ2aWNlLk1ldHJpY3Mi",
            "TgoHR2VhclJlcRITCgtvdXRwdXRfZmlsZRgBIAEoCRISCgpjYWNoZV9maWxl",
            "GAIgASgJEhoKEmNoZWNrX3Rlc3Rfc2lnbmluZxgDIAEoCCIZCgdHZWFyUnNw",
            "Eg4KBnJlc3VsdBgBIAEoDCIoChJVcGRhdGVHZWFyQ2FjaGVSZXESEgoKY2Fj",
            "aGVfZmlsZRgBIAEoCSIUChJVcGRhdGVHZWFyQ2FjaGVSc3AiSgoOR2FtZUlu",
            "c3RhbGxSZXESEAoIdXBsYXlfaWQYASABKA0SEAoIbGFuZ3VhZ2UYAiABKAkS",
            "FAoMcmVxdWlyZXNfdWFjGAMgASgIIjEKDkdhbWVJbnN0YWxsUnNwEh8KF3N5",
            "c3RlbV9yZXN0YXJ0X3JlcXVpcmVkGAEgASgIIoEBChRXcml0ZUdhbWVSZWdp",
            "c3RyeVJlcRIQCgh1cGxheV9pZBgBIAEoDRIMCgRuYW1lGAIgASgJEhEKCXB1",
            "Ymxpc2hlchgDIAEoCRIRCglpY29uX2ZpbGUYBCABKAkSEAoIaGVscF91cmwY",
            "BSABKAkSEQoJYWJvdXRfdXJsGAYgASgJIhYKFFdyaXRlR2FtZVJlZ2lzdHJ5",
            "UnNwIhIKEFN5c3RlbVJlc3RhcnRSZXEiEgoQU3lzdGVtUmVzdGFydFJzcCI6",
            "ChBHYW1lVW5pbnN0YWxsUmVxEhAKCHVwbGF5X2lkGAEgASgNEhQKDHJlcXVp",
            "cmVzX3VhYxgCIAEoCCISChBHYW1lVW5pbnN0YWxsUnNwIicKF0dyYW50Rmls",
            "ZVBlcm1pc3Npb25zUmVxEgwKBHBhdGgYASABKAkiGQoXR3JhbnRGaWxlUGVy",
            "bWlzc2lvbnNSc3AidgodRGVwZW5kZW5jeUluc3RhbGxhdGlvblN0YXJ0ZWQS",
            "EAoIdXBsYXlfaWQYASABKA0SEwoLZGVzY3JpcHRpb24YAiABKAkSFAoMaW5k",
            "ZXhfbnVtYmVyGAMgASgNEhgKEGluc3RhbGxlcnNfY291bnQYBCABKA0iWgof",
            "RGVwZW5kZW5jeUluc3RhbGxhdGlvbkNvbXBsZXRlZBIQCgh1cGxheV9pZBgB",
            "IAEoDRIUCgxpbnN0YWxsZXJfaWQYAiABKAkSDwoHdmVyc2lvbhgDIAEoDSIX",
            "ChVHYW1lSW5zdGFsbEludGVycnVwZWQi8wMKBXYxUmVxEhIKCnJlcXVlc3Rf",
            "aWQYASABKA0SLAoEZ2VhchgCIAEoCzIcLnVwbGF5LnVwbGF5X3NlcnZpY2Uu",
            "R2VhclJlcUgAEkQKEXVwZGF0ZV9nZWFyX2NhY2hlGAMgASgLMicudXBsYXku",
            "dXBsYXlfc2VydmljZS5VcGRhdGVHZWFyQ2FjaGVSZXFIABI7CgxnYW1lX2lu",
            "c3RhbGwYBCABKAsyIy51cGxheS51cGxheV9zZXJ2aWNlLkdhbWVJbnN0YWxs",
            "UmVxSAASSAoTd3JpdGVfZ2FtZV9yZWdpc3RyeRgFIAEoCzIpLnVwbGF5LnVw",
            "bGF5X3NlcnZpY2UuV3JpdGVHYW1lUmVnaXN0cnlSZXFIABI/Cg5zeXN0ZW1f",
            "cmVzdGFydBgGIAEoCzIlLnVwbGF5LnVwbGF5X3NlcnZpY2UuU3lzdGVtUmVz",
            "dGFydFJlcUgAEj8KDmdhbWVfdW5pbnN0YWxsGAcgASgLMiUudXBsYXkudXBs",
            "YXlfc2VydmljZS5HYW1lVW5pbnN0YWxsUmVxSAASTgoWZ3JhbnRfZmlsZV9w",
            "ZXJtaXNzaW9ucxgIIAEoCzIsLnVwbGF5LnVwbGF5X3NlcnZpY2UuR3JhbnRG",
            "aWxlUGVybWlzc2lvbnNSZXFIAEIJCgdyZXF1ZXN0IrIECgV2MVJzcBISCgpy",
            "ZXF1ZXN0X2lkGAEgASgNEjwKCWV4aXRfY29kZRgCIAEoDjIpLnVwbGF5LnVw",
            "bGF5X3NlcnZpY2UuVXBsYXlTZXJ2aWNlRXhpdENvZGUSLAoEZ2VhchgDIAEo",
            "CzIcLnVwbGF5LnVwbGF5X3NlcnZpY2UuR2VhclJzcEgAEkQKEXVwZGF0ZV9n",
            "ZWFyX2NhY2hlGAQgASgLMicudXBsYXkudXBsYXlfc2VydmljZS5VcGRhdGVH",
            "ZWFyQ2FjaGVSc3BIABI7CgxnYW1lX2luc3RhbGwYBSABKAsyIy51cGxheS51",
            "cGxheV9zZXJ2aWNlLkdhbWVJbnN0YWxsUnNwSAASSAoTd3JpdGVfZ2FtZV9y",
            "ZWdpc3RyeRgGIAEoCzIpLnVwbGF5LnVwbGF5X3NlcnZpY2UuV3JpdGVHYW1l",
            "UmVnaXN0cnlSc3BIABI/Cg5zeXN0ZW1fcmVzdGFydBgHIAEoCzIlLnVwbGF5",
            "LnVwbGF5X3NlcnZpY2UuU3lzdGVtUmVzdGFydFJzcEgAEj8KDmdhbWVfdW5p",
            "bnN0YWxsGAggASgLMiUudXBsYXkudXBsYXlfc2VydmljZS5HYW1lVW5pbnN0",
            "YWxsUnNwSAASTgoWZ3JhbnRfZmlsZV9wZXJtaXNzaW9ucxgJIAEoCzIsLnVw",
            "bGF5LnVwbGF5X3NlcnZpY2UuR3JhbnRGaWxlUGVybWlzc2lvbnNSc3BIAEIK",
            "CghyZXNwb25zZSKHAgoGdjFQdXNoEjMKCXRlbGVtZXRyeRgBIAEoCzIeLnVw",
            "bGF5LnVwbGF5X3NlcnZpY2UuVGVsZW1ldHJ5SAASXQofZGVwZW5kZW5jeV9p",
            "bnN0YWxsYXRpb25fc3RhcnRlZBgCIAEoCzIyLnVwbGF5LnVwbGF5X3NlcnZp",
            "Y2UuRGVwZW5kZW5jeUluc3RhbGxhdGlvblN0YXJ0ZWRIABJhCiFkZXBlbmRl",
            "bmN5X2luc3RhbGxhdGlvbl9jb21wbGV0ZWQYAyABKAsyNC51cGxheS51cGxh",
            "eV9zZXJ2aWNlLkRlcGVuZGVuY3lJbnN0YWxsYXRpb25Db21wbGV0ZWRIAEIG",
            "CgRwdXNoInMKC3YxSW50ZXJydXB0EhIKCnJlcXVlc3RfaWQYASABKA0SQgoM",
            "Z2FtZV9pbnN0YWxsGAIgASgLMioudXBsYXkudXBsYXlfc2VydmljZS5HYW1l",
            "SW5zdGFsbEludGVycnVwZWRIAEIMCgppbnRlcnJ1cGVkIokBCghVcHN0cmVh",
            "bRIsCgZ2MV9yZXEYAyABKAsyGi51cGxheS51cGxheV9zZXJ2aWNlLnYxUmVx",
            "SAASOAoMdjFfaW50ZXJydXB0GAQgASgLMiAudXBsYXkudXBsYXlfc2Vydmlj",
            "ZS52MUludGVycnVwdEgAQgkKB21lc3NhZ2VKBAgBEAJKBAgCEAMigQEKCkRv",
            "d25zdHJlYW0SLAoGdjFfcnNwGAMgASgLMhoudXBsYXkudXBsYXlfc2Vydmlj",
            "ZS52MVJzcEgAEi4KB3YxX3B1c2gYBCABKAsyGy51cGxheS51cGxheV9zZXJ2",
            "aWNlLnYxUHVzaEgAQgkKB21lc3NhZ2VKBAgBEAJKBAgCEAMqPQoKTWV0cmlj",
            "VHlwZRINCglVbmRlZmluZWQQABINCglVcENvdW50ZXIQARIRCg1VcERvd25D",
            "b3VudGVyEAIqzAEKFFVwbGF5U2VydmljZUV4aXRDb2RlEgkKBVVuc2V0EAAS",
            "CwoHU3VjY2VzcxABEhoKFkluc3VmZmljaWVudFByaXZpbGVnZXMQAhIQCgxH",
            "ZW5lcmljRXJyb3IQAxITCg9JbnN0YWxsZXJGYWlsZWQQBBITCg9VbmV4cGVj",
            "dGVkRXJyb3IQBRIcChhUYXJnZXREaXJOYW1lTGVuZ3RoRXJyb3IQBhIRCg1G",
            "YWlsZWRUb1N0YXJ0EAcSEwoPTm9Xb3JrRG9uZUVycm9yEAhiBnByb3RvMw=="));
      // The empty dependency array declares that these bytes import no other proto files. The
      // first argument list names the two enum types, and the null means no extensions. Each
      // message entry is paired by position with a message in the bytes, and its property names
      // are paired in order with that message's fields. For example, WriteGameRegistryReq lists
      // six names, so its descriptor must hold six fields in that order. Entries with no fields
      // pass null. v1Req, v1Rsp, v1Push, v1Interrupt, Upstream and Downstream each name one oneof.
      // The trailing nulls declare no nested enums, extensions or nested types.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Renvito.RenvitoService.MetricType), typeof(global::Renvito.RenvitoService.RenvitoServiceExitCode), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.Metrics), global::Renvito.RenvitoService.Metrics.Parser, new[]{ "Category", "Name", "Type", "Version", "Value" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.Telemetry), global::Renvito.RenvitoService.Telemetry.Parser, new[]{ "Metrics" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.GearReq), global::Renvito.RenvitoService.GearReq.Parser, new[]{ "OutputFile", "CacheFile", "CheckTestSigning" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.GearRsp), global::Renvito.RenvitoService.GearRsp.Parser, new[]{ "Result" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.UpdateGearCacheReq), global::Renvito.RenvitoService.UpdateGearCacheReq.Parser, new[]{ "CacheFile" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.UpdateGearCacheRsp), global::Renvito.RenvitoService.UpdateGearCacheRsp.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.GameInstallReq), global::Renvito.RenvitoService.GameInstallReq.Parser, new[]{ "RenvitoId", "Language", "RequiresUac" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.GameInstallRsp), global::Renvito.RenvitoService.GameInstallRsp.Parser, new[]{ "SystemRestartRequired" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.WriteGameRegistryReq), global::Renvito.RenvitoService.WriteGameRegistryReq.Parser, new[]{ "RenvitoId", "Name", "Publisher", "IconFile", "HelpUrl", "AboutUrl" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.WriteGameRegistryRsp), global::Renvito.RenvitoService.WriteGameRegistryRsp.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.SystemRestartReq), global::Renvito.RenvitoService.SystemRestartReq.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.SystemRestartRsp), global::Renvito.RenvitoService.SystemRestartRsp.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.GameUninstallReq), global::Renvito.RenvitoService.GameUninstallReq.Parser, new[]{ "RenvitoId", "RequiresUac" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.GameUninstallRsp), global::Renvito.RenvitoService.GameUninstallRsp.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.GrantFilePermissionsReq), global::Renvito.RenvitoService.GrantFilePermissionsReq.Parser, new[]{ "Path" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.GrantFilePermissionsRsp), global::Renvito.RenvitoService.GrantFilePermissionsRsp.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.DependencyInstallationStarted), global::Renvito.RenvitoService.DependencyInstallationStarted.Parser, new[]{ "RenvitoId", "Description", "IndexNumber", "InstallersCount" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.DependencyInstallationCompleted), global::Renvito.RenvitoService.DependencyInstallationCompleted.Parser, new[]{ "RenvitoId", "InstallerId", "Version" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.GameInstallInterruped), global::Renvito.RenvitoService.GameInstallInterruped.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.v1Req), global::Renvito.RenvitoService.v1Req.Parser, new[]{ "RequestId", "Gear", "UpdateGearCache", "GameInstall", "WriteGameRegistry", "SystemRestart", "GameUninstall", "GrantFilePermissions" }, new[]{ "Request" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.v1Rsp), global::Renvito.RenvitoService.v1Rsp.Parser, new[]{ "RequestId", "ExitCode", "Gear", "UpdateGearCache", "GameInstall", "WriteGameRegistry", "SystemRestart", "GameUninstall", "GrantFilePermissions" }, new[]{ "Response" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.v1Push), global::Renvito.RenvitoService.v1Push.Parser, new[]{ "Telemetry", "DependencyInstallationStarted", "DependencyInstallationCompleted" }, new[]{ "Push" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.v1Interrupt), global::Renvito.RenvitoService.v1Interrupt.Parser, new[]{ "RequestId", "GameInstall" }, new[]{ "Interruped" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.Upstream), global::Renvito.RenvitoService.Upstream.Parser, new[]{ "V1Req", "V1Interrupt" }, new[]{ "Message" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.RenvitoService.Downstream), global::Renvito.RenvitoService.Downstream.Parser, new[]{ "V1Rsp", "V1Push" }, new[]{ "Message" }, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
