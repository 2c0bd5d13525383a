#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Renvito.Download {

/// <summary>Holder for reflection information generated from download.proto</summary>
public static class DownloadReflection {

  #region Descriptor
  /// <summary>File descriptor for download.proto</summary>
  public static pbr::FileDescriptor Descriptor {
    // Returns the instance cached by the static constructor, so every caller shares one descriptor
    // object. If that constructor completed, the value is never null; if it threw, reading this
    // property throws TypeInitializationException instead.
    get { return descriptor; }
  }
  /// <summary>
  /// Written in exactly one place, at the end of the static constructor. The CLR runs that
  /// constructor once per process, so this field needs no lock and is never reassigned. Treat it as
  /// effectively readonly.
  /// </summary>
  private static pbr::FileDescriptor descriptor;

  /// <summary>
  /// The CLR runs this type initializer once, before the first use of any member of
  /// DownloadReflection, and makes other threads wait until it finishes. The order of the two steps
  /// matters: the schema bytes must be fully decoded before FromGeneratedCode can parse them. If
  /// either step throws, the exception is wrapped in TypeInitializationException. The class then
  /// stays unusable for the rest of the process, and each later access to Descriptor fails the same
  /// way.
  /// </summary>
  static DownloadReflection() {
    // String.Concat joins the quoted pieces into one base64 text. The line breaks between pieces
    // carry no meaning and do not change the decoded bytes. Convert.FromBase64String turns the
    // text into the serialized FileDescriptorProto for download.proto. If the text is altered so
    // it is no longer valid base64, the call throws FormatException. A change that still decodes
    // but no longer matches the type table below makes FromGeneratedCode fail instead. The string
    // and the table have to be edited together.
    byte[] descriptorData = global::System.Convert.FromBase64String(
        string.Concat(
          "Cg5kb3dubG9hZC5wcm90bxIOdXBsYXkuZG93bmxvYWQiSwoNTGljZW5zZUxv",
          "Y2FsZRIQCghsYW5ndWFnZRgBIAIoCRIMCgRzaGExGAIgAigMEgwKBHRleHQY",
          "AyABKAkSDAoEbmFtZRgEIAEoCSKNAQoHTGljZW5zZRISCgppZGVudGlmaWVy",
          "GAEgAigJEg8KB3ZlcnNpb24YAiACKA0SLgoHbG9jYWxlcxgDIAMoCzIdLnVw",
          "bGF5LmRvd25sb2FkLkxpY2Vuc2VMb2NhbGUSLQoGZm9ybWF0GAQgASgOMh0u",
          "dXBsYXkuZG93bmxvYWQuTGljZW5zZUZvcm1hdCKPAgoKSW5zdGFsbFJ1bhIL",
          "CgNleGUYASACKAkSEgoKd29ya2luZ0RpchgCIAIoCRIRCglhcmd1bWVudHMY",
          "AyACKAkSEwoLZGVzY3JpcHRpb24YBCACKAkSEgoKaWRlbnRpZmllchgFIAEo",
          "CRIPCgd2ZXJzaW9uGAYgASgNEioKCHBsYXRmb3JtGAcgASgOMhgudXBsYXku",
          "ZG93bmxvYWQuUGxhdGZvcm0SMgoMcGxhdGZvcm1UeXBlGAggASgOMhwudXBs",
          "YXkuZG93bmxvYWQuUGxhdGZvcm1UeXBlEhoKEmlnbm9yZUFsbEV4aXRDb2Rl",
          "cxgJIAEoCBIXCg9yZXN0YXJ0UmVxdWlyZWQYCiABKAgiNgoTUmVnaXN0cnlT",
          "dHJpbmdFbnRyeRINCgV2YWx1ZRgBIAIoCRIQCghsYW5ndWFnZRgCIAEoCSI2",
          "ChNSZWdpc3RyeU51bWJlckVudHJ5Eg0KBXZhbHVlGAEgAigNEhAKCGxhbmd1",
          "YWdlGAIgASgJIpQCCg9JbnN0YWxsUmVnaXN0cnkSCwoDa2V5GAEgAigJEjcK",
          "BHR5cGUYAiACKA4yKS51cGxheS5kb3dubG9hZC5JbnN0YWxsUmVnaXN0cnku",
          "VmFsdWVUeXBlEkAKE3JlZ2lzdHJ5U3RyaW5nRW50cnkYAyADKAsyIy51cGxh",
          "eS5kb3dubG9hZC5SZWdpc3RyeVN0cmluZ0VudHJ5EkAKE3JlZ2lzdHJ5TnVt",
          "YmVyRW50cnkYBCADKAsyIy51cGxheS5kb3dubG9hZC5SZWdpc3RyeU51bWJl",
          "ckVudHJ5IjcKCVZhbHVlVHlwZRIUChBWYWx1ZVR5cGVfU3RyaW5nEAASFAoQ",
          "VmFsdWVUeXBlX051bWJlchABIjcKE0luc3RhbGxHYW1lRXhwbG9yZXISDwoH",
          "Z2RmUGF0aBgBIAIoCRIPCgd2ZXJzaW9uGAIgASgNIrYBChNJbnN0YWxsRmly",
          "ZXdhbGxSdWxlEgwKBG5hbWUYASACKAkSCwoDZXhlGAIgAigJEjAKB3Byb2Zp",
          "bGUYAyACKA4yHy51cGxheS5kb3dubG9hZC5GaXJld2FsbFByb2ZpbGUSMgoI",
          "cHJvdG9jb2wYBCACKA4yIC51cGxheS5kb3dubG9hZC5GaXJld2FsbFByb3Rv",
          "Y29sEg0KBXBvcnRzGAUgASgJEg8KB3ZlcnNpb24YBiABKA0iYAoUSW5zdGFs",
          "bENvbXBhdGliaWxpdHkSCwoDZXhlGAEgAigJEg8KB29wdGlvbnMYAiACKAkS",
          "KgoIcGxhdGZvcm0YAyABKA4yGC51cGxheS5kb3dubG9hZC5QbGF0Zm9ybSKi",
          "AQoMVW5pbnN0YWxsUnVuEgsKA2V4ZRgBIAIoCRISCgp3b3JraW5nRGlyGAIg",
          "AigJEhEKCWFyZ3VtZW50cxgDIAIoCRIqCghwbGF0Zm9ybRgFIAEoDjIYLnVw",
          "bGF5LmRvd25sb2FkLlBsYXRmb3JtEjIKDHBsYXRmb3JtVHlwZRgGIAEoDjIc",
          "LnVwbGF5LmRvd25sb2FkLlBsYXRmb3JtVHlwZSIgChFVbmluc3RhbGxSZWdp",
          "c3RyeRILCgNrZXkYASACKAkiVQoFU2xpY2USDAoEc2l6ZRgBIAIoDRIUCgxk",
          "b3dubG9hZFNpemUYAiABKA0SFAoMZG93bmxvYWRTaGExGAMgASgMEhIKCmZp",
          "bGVPZmZzZXQYBCABKAQifAoERmlsZRIMCgRuYW1lGAEgAigJEgwKBHNpemUY",
          "AiACKAQSDQoFaXNEaXIYAyACKAgSDgoGc2xpY2VzGAQgAygMEg8KB3ZlcnNp",
          "b24YBSABKA0SKAoJc2xpY2VMaXN0GAcgAygLMhUudXBsYXkuZG93bmxvYWQu",
          "U2xpY2Ui9QEKBUNodW5rEgoKAmlkGAEgAigNEi0KBHR5cGUYAiACKA4yHy51",
          "cGxheS5kb3dubG9hZC5DaHVuay5DaHVua1R5cGUSIwoFZmlsZXMYAyADKAsy",
          "FC51cGxheS5kb3dubG9hZC5GaWxlEg8KB3VwbGF5SWQYBCABKA0SEAoIbGFu",
          "Z3VhZ2UYBSABKAkSDAoEZGlzYxgGIAEoCRIMCgR0YWdzGAcgASgJEhAKCHVw",
          "bGF5SWRzGAggAygNIjsKCUNodW5rVHlwZRIWChJDaHVua1R5cGVfUmVxdWly",
          "ZWQQABIWChJDaHVua1R5cGVfT3B0aW9uYWwQASJZCg1NZXRhRGF0YUNodW5r",
          "Eg8KB3VwbGF5SWQYASABKA0SEAoIbGFuZ3VhZ2UYAiABKAkSEwoLYnl0ZXNP",
          "bkRpc2sYAyACKAQSEAoIdXBsYXlJZHMYBSADKA0iMQoNVGV4dEZpbGVFbnRy",
          "eRIQCghmaWxlTmFtZRgBIAIoCRIOCgZsb2NhbGUYAiACKAkiTgoMVGV4dEZp",
          "bGVMaXN0EhAKCHJvb3RQYXRoGAEgASgJEiwKBWZpbGVzGAIgAygLMh0udXBs",
          "YXkuZG93bmxvYWQuVGV4dEZpbGVFbnRyeSIqCghMYW5ndWFnZRIMCgRjb2Rl",
          "GAEgASgJEhAKCHVwbGF5SWRzGAIgAygNItwBCgxTbGljZXJDb25maWcSOwoK",
          "c2xpY2VyVHlwZRgBIAEoDjInLnVwbGF5LmRvd25sb2FkLlNsaWNlckNvbmZp",
          "Zy5TbGljZXJUeXBlEhkKEW1pblNsaWNlU2l6ZUJ5dGVzGAIgASgNEh4KFmV4",
          "cGVjdGVkU2xpY2VTaXplQnl0ZXMYAyABKA0SGQoRbWF4U2xpY2VTaXplQnl0",
          "ZXMYBCABKA0SFQoNY29uZmlnVmVyc2lvbhgFIAEoDSIiCgpTbGljZXJUeXBl",
          "EgcKA0ZzYxABEgsKB0Zhc3RDZGMQAiLFBwoITWFuaWZlc3QSKQoIbGljZW5z",
          "ZXMYASADKAsyFy51cGxheS5kb3dubG9hZC5MaWNlbnNlEi8KC2luc3RhbGxS",
          "dW5zGAIgAygLMhoudXBsYXkuZG93bmxvYWQuSW5zdGFsbFJ1bhI4Cg9pbnN0",
          "YWxsUmVnaXN0cnkYBSADKAsyHy51cGxheS5kb3dubG9hZC5JbnN0YWxsUmVn",
          "aXN0cnkSMwoNdW5pbnN0YWxsUnVucxgDIAMoCzIcLnVwbGF5LmRvd25sb2Fk",
          "LlVuaW5zdGFsbFJ1bhI8ChF1bmluc3RhbGxSZWdpc3RyeRgGIAMoCzIhLnVw",
          "bGF5LmRvd25sb2FkLlVuaW5zdGFsbFJlZ2lzdHJ5EiUKBmNodW5rcxgEIAMo",
          "CzIVLnVwbGF5LmRvd25sb2FkLkNodW5rEhUKDWNodW5rc1ZlcnNpb24YByAB",
          "KA0SGwoTc2xpY2VTaXplRGVwcmVjYXRlZBgIIAEoDRJAChNpbnN0YWxsR2Ft",
          "ZUV4cGxvcmVyGAkgAygLMiMudXBsYXkuZG93bmxvYWQuSW5zdGFsbEdhbWVF",
          "eHBsb3JlchJBChRpbnN0YWxsRmlyZXdhbGxSdWxlcxgKIAMoCzIjLnVwbGF5",
          "LmRvd25sb2FkLkluc3RhbGxGaXJld2FsbFJ1bGUSQgoUaW5zdGFsbENvbXBh",
          "dGliaWxpdHkYCyADKAsyJC51cGxheS5kb3dubG9hZC5JbnN0YWxsQ29tcGF0",
          "aWJpbGl0eRIXCg9sZWdhY3lJbnN0YWxsZXIYDCABKAkSGwoTZGVwcmVjYXRl",
          "ZExhbmd1YWdlcxgNIAMoCRIVCg1wYXRjaFJlcXVpcmVkGBAgASgIEhQKDGlz",
          "Q29tcHJlc3NlZBgRIAEoCBIxCgtyZWFkbWVGaWxlcxgSIAEoCzIcLnVwbGF5",
          "LmRvd25sb2FkLlRleHRGaWxlTGlzdBIxCgttYW51YWxGaWxlcxgTIAEoCzIc",
          "LnVwbGF5LmRvd25sb2FkLlRleHRGaWxlTGlzdBITCgtnYW1lVmVyc2lvbhgU",
          "IAEoCRI8ChFjb21wcmVzc2lvbk1ldGhvZBgVIAEoDjIhLnVwbGF5LmRvd25s",
          "b2FkLkNvbXByZXNzaW9uTWV0aG9kEg8KB3ZlcnNpb24YFiABKA0SKwoJbGFu",
          "Z3VhZ2VzGBcgAygLMhgudXBsYXkuZG93bmxvYWQuTGFuZ3VhZ2USMgoMc2xp",
          "Y2VyQ29uZmlnGBggASgLMhwudXBsYXkuZG93bmxvYWQuU2xpY2VyQ29uZmln",
          "Ij0KEE1hbmlmZXN0TGljZW5zZXMSKQoIbGljZW5zZXMYASADKAsyFy51cGxh",
          "eS5kb3dubG9hZC5MaWNlbnNlIo0CChBNYW5pZmVzdE1ldGFEYXRhEikKCGxp",
          "Y2Vuc2VzGAEgAygLMhcudXBsYXkuZG93bmxvYWQuTGljZW5zZRITCgtieXRl",
          "c09uRGlzaxgCIAIoBBIXCg9ieXRlc1RvRG93bmxvYWQYAyACKAQSGwoTZGVw",
          "cmVjYXRlZExhbmd1YWdlcxgFIAMoCRIVCg1jaHVua3NWZXJzaW9uGAYgASgN",
          "EhAKCHVwbGF5SWRzGAcgAygNEi0KBmNodW5rcxgIIAMoCzIdLnVwbGF5LmRv",
          "d25sb2FkLk1ldGFEYXRhQ2h1bmsSKwoJbGFuZ3VhZ2VzGAogAygLMhgudXBs",
          "YXkuZG93bmxvYWQuTGFuZ3VhZ2UqPwoNTGljZW5zZUZvcm1hdBIWChJMaWNl",
          "bnNlRm9ybWF0X1RleHQQARIWChJMaWNlbnNlRm9ybWF0X0h0bWwQAiqzAQoI",
          "UGxhdGZvcm0SFgoSUGxhdGZvcm1fV2luZG93c1hQEAESGQoVUGxhdGZvcm1f",
          "V2luZG93c1Zpc3RhEAISFQoRUGxhdGZvcm1fV2luZG93czcQAxIVChFQbGF0",
          "Zm9ybV9XaW5kb3dzOBAEEhYKElBsYXRmb3JtX1dpbmRvd3MxMBAFEhYKElBs",
          "YXRmb3JtX1dpbmRvd3M4MRAGEhYKElBsYXRmb3JtX1dpbmRvd3MxMRAHKjoK",
          "DFBsYXRmb3JtVHlwZRIUChBQbGF0Zm9ybVR5cGVfeDg2EAESFAoQUGxhdGZv",
          "cm1UeXBlX3g2NBACKn8KD0ZpcmV3YWxsUHJvZmlsZRIaChZGaXJld2FsbFBy",
          "b2ZpbGVfRG9tYWluEAESGwoXRmlyZXdhbGxQcm9maWxlX1ByaXZhdGUQAhIa",
          "ChZGaXJld2FsbFByb2ZpbGVfUHVibGljEAMSFwoTRmlyZXdhbGxQcm9maWxl",
          "X0FsbBAEKkYKEEZpcmV3YWxsUHJvdG9jb2wSGAoURmlyZXdhbGxQcm90b2Nv",
          "bF9UQ1AQARIYChRGaXJld2FsbFByb3RvY29sX1VEUBACKmsKEUNvbXByZXNz",
          "aW9uTWV0aG9kEh0KGUNvbXByZXNzaW9uTWV0aG9kX0RlZmxhdGUQARIbChdD",
          "b21wcmVzc2lvbk1ldGhvZF9MemhhbRACEhoKFkNvbXByZXNzaW9uTWV0aG9k",
          "X1pzdGQQAw=="));
    descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
      new pbr::FileDescriptor[] { },
      new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Renvito.Download.LicenseFormat), typeof(global::Renvito.Download.Platform), typeof(global::Renvito.Download.PlatformType), typeof(global::Renvito.Download.FirewallProfile), typeof(global::Renvito.Download.FirewallProtocol), typeof(global::Renvito.Download.CompressionMethod), }, null, new pbr::GeneratedClrTypeInfo[] {
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Download.LicenseLocale), global::Renvito.Download.LicenseLocale.Parser, new[]{ "Language", "Sha1", "Text", "Name" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Download.License), global::Renvito.Download.License.Parser, new[]{ "Identifier", "Version", "Locales", "Format" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Download.InstallRun), global::Renvito.Download.InstallRun.Parser, new[]{ "Exe", "WorkingDir", "Arguments", "Description", "Identifier", "Version", "Platform", "PlatformType", "IgnoreAllExitCodes", "RestartRequired" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Download.RegistryStringEntry), global::Renvito.Download.RegistryStringEntry.Parser, new[]{ "Value", "Language" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Download.RegistryNumberEntry), global::Renvito.Download.RegistryNumberEntry.Parser, new[]{ "Value", "Language" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Download.InstallRegistry), global::Renvito.Download.InstallRegistry.Parser, new[]{ "Key", "Type", "RegistryStringEntry", "RegistryNumberEntry" }, null, new[]{ typeof(global::Renvito.Download.InstallRegistry.Types.ValueType) }, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Download.InstallGameExplorer), global::Renvito.Download.InstallGameExplorer.Parser, new[]{ "GdfPath", "Version" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Download.InstallFirewallRule), global::Renvito.Download.InstallFirewallRule.Parser, new[]{ "Name", "Exe", "Profile", "Protocol", "Ports", "Version" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Download.InstallCompatibility), global::Renvito.Download.InstallCompatibility.Parser, new[]{ "Exe", "Options", "Platform" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Download.UninstallRun), global::Renvito.Download.UninstallRun.Parser, new[]{ "Exe", "WorkingDir", "Arguments", "Platform", "PlatformType" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Download.UninstallRegistry), global::Renvito.Download.UninstallRegistry.Parser, new[]{ "Key" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Download.Slice), global::Renvito.Download.Slice.Parser, new[]{ "Size", "DownloadSize", "DownloadSha1", "FileOffset" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Download.File), global::Renvito.Download.File.Parser, new[]{ "Name", "Size", "IsDir", "Slices", "Version", "SliceList" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Download.Chunk), global::Renvito.Download.Chunk.Parser, new[]{ "Id", "Type", "Files", "RenvitoId", "Language", "Disc", "Tags", "RenvitoIds" }, null, new[]{ typeof(global::Renvito.Download.Chunk.Types.ChunkType) }, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Download.MetaDataChunk), global::Renvito.Download.MetaDataChunk.Parser, new[]{ "RenvitoId", "Language", "BytesOnDisk", "RenvitoIds" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Download.TextFileEntry), global::Renvito.Download.TextFileEntry.Parser, new[]{ "FileName", "Locale" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Download.TextFileList), global::Renvito.Download.TextFileList.Parser, new[]{ "RootPath", "Files" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Download.Language), global::Renvito.Download.Language.Parser, new[]{ "Code", "RenvitoIds" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Download.SlicerConfig), global::Renvito.Download.SlicerConfig.Parser, new[]{ "SlicerType", "MinSliceSizeBytes", "ExpectedSliceSizeBytes", "MaxSliceSizeBytes", "ConfigVersion" }, null, new[]{ typeof(global::Renvito.Download.SlicerConfig.Types.SlicerType) }, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Download.Manifest), global::Renvito.Download.Manifest.Parser, new[]{ "Licenses", "InstallRuns", "InstallRegistry", "UninstallRuns", "UninstallRegistry", "Chunks", "ChunksVersion", "SliceSizeDeprecated", "InstallGameExplorer", "InstallFirewallRules", "InstallCompatibility", "LegacyInstaller", "DeprecatedLanguages", "PatchRequired", "IsCompressed", "ReadmeFiles", "ManualFiles", "GameVersion", "CompressionMethod", "Version", "Languages", "SlicerConfig" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Download.ManifestLicenses), global::Renvito.Download.ManifestLicenses.Parser, new[]{ "Licenses" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Download.ManifestMetaData), global::Renvito.Download.ManifestMetaData.Parser, new[]{ "Licenses", "BytesOnDisk", "BytesToDownload", "DeprecatedLanguages", "ChunksVersion", "RenvitoIds", "Chunks", "Languages" }, null, null, null, null)
        }));
  }
  #endregion

}

}
#endregion Designer generated code
