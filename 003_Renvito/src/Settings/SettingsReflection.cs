/*
 * Builds, once per process, the Protobuf file descriptor that Protobuf reflection uses to map the
 * Notifications and SettingsModel classes onto their wire schema, and exposes it through the
 * Descriptor property. The static constructor decodes an embedded serialized descriptor and links
 * it to the common settings descriptor it depends on. It also registers each generated class with
 * its parser and property names. Callers only read Descriptor, and the runtime runs the static
 * constructor before that first read, so the descriptor is always built by then.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Renvito.Settings {

  /// <summary>Holder for reflection information generated from settings.proto</summary>
  public static class SettingsReflection {

    #region Descriptor
    /// <summary>File descriptor for settings.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the value the static constructor stored; if that constructor threw, every access
      // fails with a TypeInitializationException instead of returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only in the static constructor and never changed afterwards, so one descriptor
    /// instance is shared by all callers.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this once per process and synchronizes it across threads. Reading
    /// CommonSettingsReflection.Descriptor below starts that class's own initialization first, so
    /// the dependency is always built before this descriptor.
    /// </summary>
    static SettingsReflection() {
      // The string pieces are joined in order and Base64-decoded into a serialized file
      // descriptor. Altering, reordering or dropping any piece breaks decoding or changes the
      // schema the generated classes rely on.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Cg5zZXR0aW5ncy5wcm90bxIOdXBsYXkuc2V0dGluZ3MaFWNvbW1vbl9zZXR0",
            "aW5ncy5wcm90byK4BQoNTm90aWZpY2F0aW9ucxIbCg1pbkdhbWVFbmFibGVk",
            "GAEgASgIOgR0cnVlEiQKFnBlcm1hbmVudEluR2FtZUVuYWJsZWQYAiABKAg6",
            "BHRydWUSJwoZaW5HYW1lRnJpZW5kT25saW5lRW5hYmxlZBgDIAEoCDoEdHJ1",
            "ZRIcCg5zeXNUcmF5RW5hYmxlZBgEIAEoCDoEdHJ1ZRIpChtkZXNrdG9wRnJp",
            "ZW5kUmVxdWVzdEVuYWJsZWQYBSABKAg6BHRydWUSKAoaZGVza3RvcEZyaWVu",
            "ZE9ubGluZUVuYWJsZWQYBiABKAg6BHRydWUSIAoSZGVza3RvcENoYXRFbmFi",
            "bGVkGAcgASgIOgR0cnVlEiYKGGRlc2t0b3BGcmllbmRHYW1lRW5hYmxlZBgI",
            "IAEoCDoEdHJ1ZRImChhkZXNrdG9wR2FtZUludml0ZUVuYWJsZWQYCSABKAg6",
            "BHRydWUSJwoZZGVza3RvcFBhcnR5SW52aXRlRW5hYmxlZBgKIAEoCDoEdHJ1",
            "ZRIsCh5kZXNrdG9wRG93bmxvYWRDb21wbGV0ZUVuYWJsZWQYCyABKAg6BHRy",
            "dWUSLgogZGVza3RvcEdhbWVQYXRjaEF2YWlsYWJsZUVuYWJsZWQYDCABKAg6",
            "BHRydWUSKQobZGVza3RvcFBsYXlBdmFpbGFibGVFbmFibGVkGA0gASgIOgR0",
            "cnVlEicKGWRlc2t0b3BHcm91cEludml0ZUVuYWJsZWQYDiABKAg6BHRydWUS",
            "JwoZZGVza3RvcFNjcmVlbnNob3RzRW5hYmxlZBgPIAEoCDoEdHJ1ZRIoChpk",
            "ZXNrdG9wQWNoaWV2ZW1lbnRzRW5hYmxlZBgQIAEoCDoEdHJ1ZRIoChlkZXNr",
            "dG9wQ2x1YkFjdGlvbnNFbmFibGVkGBEgASgIOgVmYWxzZSKwBwoNU2V0dGlu",
            "Z3NNb2RlbBIiCgR1c2VyGAEgASgLMhQudXBsYXkuc2V0dGluZ3MuVXNlchIo",
            "CgdvdmVybGF5GAIgASgLMhcudXBsYXkuc2V0dGluZ3MuT3ZlcmxheRIqCghs",
            "YW5ndWFnZRgDIAEoCzIYLnVwbGF5LnNldHRpbmdzLkxhbmd1YWdlEiIKBG1p",
            "c2MYBCABKAsyFC51cGxheS5zZXR0aW5ncy5NaXNjEioKCHBvc2l0aW9uGAUg",
            "ASgLMhgudXBsYXkuc2V0dGluZ3MuUG9zaXRpb24SNAoNbm90aWZpY2F0aW9u",
            "cxgGIAEoCzIdLnVwbGF5LnNldHRpbmdzLk5vdGlmaWNhdGlvbnMSKAoHbWFz",
            "dGVycxgHIAEoCzIXLnVwbGF5LnNldHRpbmdzLk1hc3RlcnMSNQoVaG90a2V5",
            "c19vdmVybGF5VG9nZ2xlGAkgASgLMhYudXBsYXkuc2V0dGluZ3MuSG90a2V5",
            "EjMKE2hvdGtleXNfb3ZlcmxheUhpZGUYCiABKAsyFi51cGxheS5zZXR0aW5n",
            "cy5Ib3RrZXkSOQoZaG90a2V5c19jYXB0dXJlU2NyZWVuc2hvdBgLIAEoCzIW",
            "LnVwbGF5LnNldHRpbmdzLkhvdGtleRIsCglkb3dubG9hZHMYDCABKAsyGS51",
            "cGxheS5zZXR0aW5ncy5Eb3dubG9hZHMSMgoMYXV0b1BhdGNoaW5nGA4gASgL",
            "MhwudXBsYXkuc2V0dGluZ3MuQXV0b1BhdGNoaW5nEiwKCXNwb3RsaWdodBgP",
            "IAEoCzIZLnVwbGF5LnNldHRpbmdzLlNwb3RsaWdodBI9ChJtb2RlbGVzc19w",
            "b3NpdGlvbnMYECABKAsyIS51cGxheS5zZXR0aW5ncy5Nb2RlbGVzc1Bvc2l0",
            "aW9ucxI0Cg1jb252ZXJzYXRpb25zGBEgASgLMh0udXBsYXkuc2V0dGluZ3Mu",
            "Q29udmVyc2F0aW9ucxIiCgRlcGljGBIgASgLMhQudXBsYXkuc2V0dGluZ3Mu",
            "RXBpYxI7ChFicmFuZGVkX2luc3RhbGxlchgTIAEoCzIgLnVwbGF5LnNldHRp",
            "bmdzLkJyYW5kZWRJbnN0YWxsZXISLAoJc2hhcmVQbGF5GBQgASgLMhkudXBs",
            "YXkuc2V0dGluZ3MuU2hhcmVQbGF5Ei4KCnJlbW90ZVBsYXkYFiABKAsyGi51",
            "cGxheS5zZXR0aW5ncy5SZW1vdGVQbGF5SgQIFRAWSgQIDRAO"));
      // The dependency array supplies the descriptors of the files the serialized data imports.
      // The two type entries must follow the order of the messages in that data. Each name array
      // maps properties to fields in declaration order: 17 names for Notifications and 19 for
      // SettingsModel. The null arguments mean no file-level enums or extensions and no oneofs,
      // nested enums, nested types or extensions for either message.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Renvito.Settings.CommonSettingsReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Settings.Notifications), global::Renvito.Settings.Notifications.Parser, new[]{ "InGameEnabled", "PermanentInGameEnabled", "InGameFriendOnlineEnabled", "SysTrayEnabled", "DesktopFriendRequestEnabled", "DesktopFriendOnlineEnabled", "DesktopChatEnabled", "DesktopFriendGameEnabled", "DesktopGameInviteEnabled", "DesktopPartyInviteEnabled", "DesktopDownloadCompleteEnabled", "DesktopGamePatchAvailableEnabled", "DesktopPlayAvailableEnabled", "DesktopGroupInviteEnabled", "DesktopScreenshotsEnabled", "DesktopAchievementsEnabled", "DesktopClubActionsEnabled" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.Settings.SettingsModel), global::Renvito.Settings.SettingsModel.Parser, new[]{ "User", "Overlay", "Language", "Misc", "Position", "Notifications", "Masters", "HotkeysOverlayToggle", "HotkeysOverlayHide", "HotkeysCaptureScreenshot", "Downloads", "AutoPatching", "Spotlight", "ModelessPositions", "Conversations", "Epic", "BrandedInstaller", "SharePlay", "RemotePlay" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
