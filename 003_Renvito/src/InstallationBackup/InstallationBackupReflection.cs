/*
 * Builds and exposes the reflection descriptor for the installation backup schema. The static
 * constructor decodes a Base64 string into the serialized file descriptor, then links it to the C#
 * types: one top-level enum and eight message classes, each paired with its parser and the ordered
 * property names of its fields. Descriptor returns the stored result. The runtime runs the static
 * constructor before the first access, so readers never see it unset.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pbr = global::Google.Protobuf.Reflection;
using pb = global::Google.Protobuf;
using sc = global::System.Collections;

namespace Renvito.InstallationBackup {

  /// <summary>Holder for reflection information generated from installation_backup.proto</summary>
  public static class InstallationBackupReflection {

    #region Descriptor
    /// <summary>File descriptor for installation_backup.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned once, by the static constructor.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    static InstallationBackupReflection() {
      // The embedded bytes are the serialized schema and must stay in step with the message
      // classes listed below, since reflection matches them by position.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChlpbnN0YWxsYXRpb25fYmFja3VwLnByb3RvEhl1cGxheS5pbnN0YWxsYXRp",
            "b25fYmFja3VwIksKDUxpY2Vuc2VMb2NhbGUSEAoIbGFuZ3VhZ2UYASACKAkS",
            "DAoEc2hhMRgCIAIoDBIMCgR0ZXh0GAMgASgJEgwKBG5hbWUYBCABKAkiowEK",
            "B0xpY2Vuc2USEgoKaWRlbnRpZmllchgBIAIoCRIPCgd2ZXJzaW9uGAIgAigN",
            "EjkKB2xvY2FsZXMYAyADKAsyKC51cGxheS5pbnN0YWxsYXRpb25fYmFja3Vw",
            "LkxpY2Vuc2VMb2NhbGUSOAoGZm9ybWF0GAQgASgOMigudXBsYXkuaW5zdGFs",
            "bGF0aW9uX2JhY2t1cC5MaWNlbnNlRm9ybWF0IjMKBVNsaWNlEgwKBHNoYTEY",
            "ASABKAwSDAoEc2l6ZRgCIAEoDRIOCgZvZmZzZXQYAyABKAQiWwoHQXJjaGl2",
            "ZRIQCghmaWxlbmFtZRgBIAEoCRIMCgRzaXplGAIgASgEEjAKBnNsaWNlcxgD",
            "IAMoCzIgLnVwbGF5Lmluc3RhbGxhdGlvbl9iYWNrdXAuU2xpY2UiWwoERGlz",
            "YxIOCgZudW1iZXIYASABKA0SDQoFbGFiZWwYAiABKAkSNAoIYXJjaGl2ZXMY",
            "AyADKAsyIi51cGxheS5pbnN0YWxsYXRpb25fYmFja3VwLkFyY2hpdmUiLgoI",
            "VGV4dEZpbGUSEAoIbGFuZ3VhZ2UYASACKAkSEAoIZmlsZU5hbWUYAiACKAki",
            "kAEKB0F1dG9ydW4SEQoJZ2FtZVRpdGxlGAEgASgJEjgKC3JlYWRtZUZpbGVz",
            "GAIgAygLMiMudXBsYXkuaW5zdGFsbGF0aW9uX2JhY2t1cC5UZXh0RmlsZRI4",
            "CgttYW51YWxGaWxlcxgDIAMoCzIjLnVwbGF5Lmluc3RhbGxhdGlvbl9iYWNr",
            "dXAuVGV4dEZpbGUivAIKEkluc3RhbGxhdGlvbkJhY2t1cBIPCgd2ZXJzaW9u",
            "GAEgAigNEhEKCXByb2R1Y3RJZBgCIAEoDRIuCgVkaXNjcxgDIAMoCzIfLnVw",
            "bGF5Lmluc3RhbGxhdGlvbl9iYWNrdXAuRGlzYxI0CghsaWNlbnNlcxgEIAMo",
            "CzIiLnVwbGF5Lmluc3RhbGxhdGlvbl9iYWNrdXAuTGljZW5zZRIUCgxtYW5p",
            "ZmVzdFNoYTEYBSABKAkSEwoLZW52aXJvbm1lbnQYBiABKAkSMwoHYXV0b3J1",
            "bhgHIAEoCzIiLnVwbGF5Lmluc3RhbGxhdGlvbl9iYWNrdXAuQXV0b3J1bhIR",
            "CglsYW5ndWFnZXMYCCADKAkSDAoEc2hhMRgJIAEoDBIbChNwcm9kdWN0UGFj",
            "a1VwbGF5SWRzGAogAygNKj8KDUxpY2Vuc2VGb3JtYXQSFgoSTGljZW5zZUZv",
            "cm1hdF9UZXh0EAESFgoSTGljZW5zZUZvcm1hdF9IdG1sEAI="));
      // The empty dependency array means the schema imports no other descriptor files, and the
      // null after the enum list means no extensions. Message entries must follow the order of
      // messages in the descriptor, and each name array lists properties in field order. The four
      // trailing nulls mean no oneofs, nested enums, extensions or nested types.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Renvito.InstallationBackup.LicenseFormat), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.InstallationBackup.LicenseLocale), global::Renvito.InstallationBackup.LicenseLocale.Parser, new[]{ "Language", "Sha1", "Text", "Name" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.InstallationBackup.License), global::Renvito.InstallationBackup.License.Parser, new[]{ "Identifier", "Version", "Locales", "Format" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.InstallationBackup.Slice), global::Renvito.InstallationBackup.Slice.Parser, new[]{ "Sha1", "Size", "Offset" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.InstallationBackup.Archive), global::Renvito.InstallationBackup.Archive.Parser, new[]{ "Filename", "Size", "Slices" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.InstallationBackup.Disc), global::Renvito.InstallationBackup.Disc.Parser, new[]{ "Number", "Label", "Archives" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.InstallationBackup.TextFile), global::Renvito.InstallationBackup.TextFile.Parser, new[]{ "Language", "FileName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.InstallationBackup.Autorun), global::Renvito.InstallationBackup.Autorun.Parser, new[]{ "GameTitle", "ReadmeFiles", "ManualFiles" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.InstallationBackup.InstallationBackup), global::Renvito.InstallationBackup.InstallationBackup.Parser, new[]{ "Version", "ProductId", "Discs", "Licenses", "ManifestSha1", "Environment", "Autorun", "Languages", "Sha1", "ProductPackRenvitoIds" }, null, null, null, null)
          }));
    }
    #endregion
  }
}
#endregion Designer generated code
