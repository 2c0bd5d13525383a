/*
 * Builds the protobuf file descriptor for the game starter messages once, in a static constructor,
 * and exposes it through the read-only Descriptor property. The constructor joins a set of base64
 * chunks, decodes them into serialized descriptor bytes and passes them to the Google.Protobuf
 * runtime. Along with them it passes a table that ties each message class, its parser, its
 * property names and its nested enums to the messages in those bytes. The only shared state is the
 * single descriptor field, which the constructor fills before any code can read Descriptor, so
 * callers never need to set it up themselves.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Renvito.GameStarter {

  /// <summary>Holder for reflection information generated from game_starter.proto</summary>
  public static class GameStarterReflection {

    #region Descriptor
    /// <summary>
    /// Holds the single descriptor for this message set; only the static constructor assigns it,
    /// and it is never reassigned afterwards.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Callers that need field or message metadata at runtime, such as reflection-based formatting
    /// or parsing by descriptor, read it from here rather than building their own.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      // Each call returns the same instance, because the static constructor has already run and
      // stored it by the time this getter executes.
      get { return descriptor; }
    }

    /// <summary>
    /// The CLR runs this once per application domain, before the first access to any member, and
    /// blocks other threads until it finishes. If decoding or building throws, the runtime wraps
    /// the error in a TypeInitializationException, and every later use of the class fails the same
    /// way.
    /// </summary>
    static GameStarterReflection() {
      // The chunks are joined back into one string before decoding, because
      // Convert.FromBase64String needs the whole text. That text must have a length that is a
      // multiple of four, counting its trailing padding, or the call throws a FormatException.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChJnYW1lX3N0YXJ0ZXIucHJvdG8SEnVwbGF5LmdhbWVfc3RhcnRlciIvChFS",
            "aWNoUHJlc2VuY2VUb2tlbhILCgNrZXkYASABKAkSDQoFdmFsdWUYAiABKAki",
            "XQoTRGlzY29yZFJpY2hQcmVzZW5jZRIOCgZhcHBfaWQYASABKAkSEwoLbGFy",
            "Z2VfaW1hZ2UYAiABKAkSEwoLc21hbGxfaW1hZ2UYAyABKAkSDAoEdGV4dBgF",
            "IAEoCSI6ChRTdGVhbVByb29mT2ZQdXJjaGFzZRISCgpzdGVhbUFwcElkGAEg",
            "AigNEg4KBnRpY2tldBgCIAIoCSJWCgpPY3VsdXNJbmZvEg0KBWFwcElkGAEg",
            "ASgJEg4KBnVzZXJJZBgCIAEoCRIUCgxvY3VsdXNVc2VySWQYAyABKAkSEwoL",
            "YWNjZXNzVG9rZW4YBCABKAkiIQoKTnZpZGlhSW5mbxITCgthY2Nlc3NUb2tl",
            "bhgBIAEoCSIiCgpXZUdhbWVJbmZvEhQKDHJhaWxfZ2FtZV9pZBgBIAEoBCKV",
            "AgoJU3RlYW1JbmZvEhYKDnN0ZWFtUHJvZmlsZUlkGAEgASgJEhMKC3N0ZWFt",
            "VGlja2V0GAIgASgJEh8KF3N0ZWFtR2FtZU93bmVyUHJvZmlsZUlkGAMgASgJ",
            "EhMKC3N0ZWFtR2FtZUlkGAQgASgNEhoKEnN0ZWFtRnJlZVBhY2thZ2VJZBgF",
            "IAEoDRIeChZzdGVhbVJlcXVpcmVkUHJvZHVjdElkGAYgASgNEkYKFHN0ZWFt",
            "UHJvb2ZPZlB1cmNoYXNlGAcgAygLMigudXBsYXkuZ2FtZV9zdGFydGVyLlN0",
            "ZWFtUHJvb2ZPZlB1cmNoYXNlEiEKGXN0ZWFtSXNSdW5uaW5nT25TdGVhbURl",
            "Y2sYCCABKAgihAUKCFN0YXJ0UmVxEhcKD2xhdW5jaGVyVmVyc2lvbhgBIAIo",
            "DRIPCgd1cGxheUlkGAIgAigNEhMKC2dhbWVWZXJzaW9uGAQgAigNEhEKCXBy",
            "b2R1Y3RJZBgFIAEoDRIYChBzaW11bGF0aW9uQ29uZmlnGAcgASgJEhYKDmV4",
            "ZWN1dGFibGVQYXRoGAogASgJEhsKE2V4ZWN1dGFibGVBcmd1bWVudHMYCyAB",
            "KAkSEQoJdGltZVN0YXJ0GAwgASgEEjIKCm9jdWx1c0luZm8YECABKAsyHi51",
            "cGxheS5nYW1lX3N0YXJ0ZXIuT2N1bHVzSW5mbxI3CghwbGF0Zm9ybRgRIAEo",
            "DjIlLnVwbGF5LmdhbWVfc3RhcnRlci5TdGFydFJlcS5QbGF0Zm9ybRIyCgpu",
            "dmlkaWFJbmZvGBMgASgLMh4udXBsYXkuZ2FtZV9zdGFydGVyLk52aWRpYUlu",
            "Zm8SMgoKd2VHYW1lSW5mbxgUIAEoCzIeLnVwbGF5LmdhbWVfc3RhcnRlci5X",
            "ZUdhbWVJbmZvEjAKCXN0ZWFtSW5mbxgWIAEoCzIdLnVwbGF5LmdhbWVfc3Rh",
            "cnRlci5TdGVhbUluZm8ihgEKCFBsYXRmb3JtEhIKDlBsYXRmb3JtX1VwbGF5",
            "EAESEgoOUGxhdGZvcm1fU3RlYW0QAhITCg9QbGF0Zm9ybV9PY3VsdXMQAxIT",
            "Cg9QbGF0Zm9ybV9OdmlkaWEQBBITCg9QbGF0Zm9ybV9Td2l0Y2gQBRITCg9Q",
            "bGF0Zm9ybV9XZUdhbWUQBkoECAMQBEoECAYQB0oECAgQCUoECAkQCkoECA0Q",
            "DkoECA4QD0oECA8QEEoECBIQE0oECBUQFiI+ChVIb3RrZXlTdGF0ZUNoYW5n",
            "ZWRSZXESEgoKaG90a2V5VHlwZRgBIAIoBRIRCglpc1ByZXNzZWQYAiACKAgi",
            "aQoGSG90a2V5EhIKCmhvdGtleVR5cGUYASACKAUSDwoHa2V5Q29kZRgCIAIo",
            "DRIQCghhbHRTdGF0ZRgDIAIoCBISCgpzaGlmdFN0YXRlGAQgAigIEhQKDGNv",
            "bnRyb2xTdGF0ZRgFIAIoCCI2CgdIb3RrZXlzEisKB2hvdGtleXMYASADKAsy",
            "Gi51cGxheS5nYW1lX3N0YXJ0ZXIuSG90a2V5IsIDCg9TdGFydEdyYW50ZWRS",
            "c3ASFgoOb3ZlcmxheUVuYWJsZWQYASACKAgSFAoMd2luZG93ZWRNb2RlGAIg",
            "AigIEhYKDmV4ZWN1dGFibGVQYXRoGAMgASgJEhgKEHdvcmtpbmdEaXJlY3Rv",
            "cnkYBCABKAkSEQoJYXJndW1lbnRzGAUgASgJEhsKE2FkZGl0aW9uYWxBcmd1",
            "bWVudHMYBiABKAkSFgoOdXBsYXlBcmd1bWVudHMYByABKAkSWgoWb3Zlcmxh",
            "eUluamVjdGlvbk1ldGhvZBgIIAEoDjI6LnVwbGF5LmdhbWVfc3RhcnRlci5T",
            "dGFydEdyYW50ZWRSc3AuT3ZlcmxheUluamVjdGlvbk1ldGhvZBIsCgdob3Rr",
            "ZXlzGAkgASgLMhsudXBsYXkuZ2FtZV9zdGFydGVyLkhvdGtleXMifQoWT3Zl",
            "cmxheUluamVjdGlvbk1ldGhvZBIfChtPdmVybGF5SW5qZWN0aW9uTWV0aG9k",
            "X05vbmUQARIiCh5PdmVybGF5SW5qZWN0aW9uTWV0aG9kX0RlZmF1bHQQAhIe",
            "ChpPdmVybGF5SW5qZWN0aW9uTWV0aG9kX1NESxADImwKDlN0YXJ0RGVuaWVk",
            "UnNwEjkKBnJlYXNvbhgBIAEoDjIpLnVwbGF5LmdhbWVfc3RhcnRlci5TdGFy",
            "dERlbmllZFJzcC5SZWFzb24iHwoGUmVhc29uEhUKEUdhbWVQYXRjaFJlcXVp",
            "cmVkEAAiEwoRVXBkYXRlUmVxdWlyZWRSc3AiEQoPQ29uZmlybWF0aW9uUnNw",
            "In8KA1JlcRIuCghzdGFydFJlcRgBIAEoCzIcLnVwbGF5LmdhbWVfc3RhcnRl",
            "ci5TdGFydFJlcRJIChVob3RrZXlTdGF0ZUNoYW5nZWRSZXEYAyABKAsyKS51",
            "cGxheS5nYW1lX3N0YXJ0ZXIuSG90a2V5U3RhdGVDaGFuZ2VkUmVxIg8KDVJl",
            "Y29ubmVjdFB1c2giHQobVXNlckludGVyYWN0aW9uUmVxdWlyZWRQdXNoIjcK",
            "FFN0ZWFtT3ZlcmxheVNob3dQdXNoEgsKA3VybBgBIAEoCRISCgpzdGVhbUFw",
            "cElkGAIgASgNIkEKEVVwZGF0ZUhvdEtleXNQdXNoEiwKB2hvdGtleXMYASAC",
            "KAsyGy51cGxheS5nYW1lX3N0YXJ0ZXIuSG90a2V5cyKgAgoEUHVzaBI4Cg1y",
            "ZWNvbm5lY3RQdXNoGAIgASgLMiEudXBsYXkuZ2FtZV9zdGFydGVyLlJlY29u",
            "bmVjdFB1c2gSVAobdXNlckludGVyYWN0aW9uUmVxdWlyZWRQdXNoGAMgASgL",
            "Mi8udXBsYXkuZ2FtZV9zdGFydGVyLlVzZXJJbnRlcmFjdGlvblJlcXVpcmVk",
            "UHVzaBJGChRzdGVhbU92ZXJsYXlTaG93UHVzaBgEIAEoCzIoLnVwbGF5Lmdh",
            "bWVfc3RhcnRlci5TdGVhbU92ZXJsYXlTaG93UHVzaBJAChF1cGRhdGVIb3RL",
            "ZXlzUHVzaBgFIAEoCzIlLnVwbGF5LmdhbWVfc3RhcnRlci5VcGRhdGVIb3RL",
            "ZXlzUHVzaCLFAQoDUnNwEjwKD3N0YXJ0R3JhbnRlZFJzcBgBIAEoCzIjLnVw",
            "bGF5LmdhbWVfc3RhcnRlci5TdGFydEdyYW50ZWRSc3ASOgoOc3RhcnREZW5p",
            "ZWRSc3AYAiABKAsyIi51cGxheS5nYW1lX3N0YXJ0ZXIuU3RhcnREZW5pZWRS",
            "c3ASRAoTZGlzY29yZFJpY2hQcmVzZW5jZRgDIAEoCzInLnVwbGF5LmdhbWVf",
            "c3RhcnRlci5EaXNjb3JkUmljaFByZXNlbmNlIjAKCFVwc3RyZWFtEiQKA3Jl",
            "cRgBIAEoCzIXLnVwbGF5LmdhbWVfc3RhcnRlci5SZXEiWgoKRG93bnN0cmVh",
            "bRImCgRwdXNoGAEgASgLMhgudXBsYXkuZ2FtZV9zdGFydGVyLlB1c2gSJAoD",
            "cnNwGAIgASgLMhcudXBsYXkuZ2FtZV9zdGFydGVyLlJzcA=="));
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.RichPresenceToken), global::Renvito.GameStarter.RichPresenceToken.Parser, new[]{ "Key", "Value" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.DiscordRichPresence), global::Renvito.GameStarter.DiscordRichPresence.Parser, new[]{ "AppId", "LargeImage", "SmallImage", "Text" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.SteamProofOfPurchase), global::Renvito.GameStarter.SteamProofOfPurchase.Parser, new[]{ "SteamAppId", "Ticket" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.OculusInfo), global::Renvito.GameStarter.OculusInfo.Parser, new[]{ "AppId", "UserId", "OculusUserId", "AccessToken" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.NvidiaInfo), global::Renvito.GameStarter.NvidiaInfo.Parser, new[]{ "AccessToken" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.WeGameInfo), global::Renvito.GameStarter.WeGameInfo.Parser, new[]{ "RailGameId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.SteamInfo), global::Renvito.GameStarter.SteamInfo.Parser, new[]{ "SteamProfileId", "SteamTicket", "SteamGameOwnerProfileId", "SteamGameId", "SteamFreePackageId", "SteamRequiredProductId", "SteamProofOfPurchase", "SteamIsRunningOnSteamDeck" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.StartReq), global::Renvito.GameStarter.StartReq.Parser, new[]{ "LauncherVersion", "RenvitoId", "GameVersion", "ProductId", "SimulationConfig", "ExecutablePath", "ExecutableArguments", "TimeStart", "OculusInfo", "Platform", "NvidiaInfo", "WeGameInfo", "SteamInfo" }, null, new[]{ typeof(global::Renvito.GameStarter.StartReq.Types.Platform) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.HotkeyStateChangedReq), global::Renvito.GameStarter.HotkeyStateChangedReq.Parser, new[]{ "HotkeyType", "IsPressed" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.Hotkey), global::Renvito.GameStarter.Hotkey.Parser, new[]{ "HotkeyType", "KeyCode", "AltState", "ShiftState", "ControlState" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.Hotkeys), global::Renvito.GameStarter.Hotkeys.Parser, new[]{ "Hotkeys_" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.StartGrantedRsp), global::Renvito.GameStarter.StartGrantedRsp.Parser, new[]{ "OverlayEnabled", "WindowedMode", "ExecutablePath", "WorkingDirectory", "Arguments", "AdditionalArguments", "RenvitoArguments", "OverlayInjectionMethod", "Hotkeys" }, null, new[]{ typeof(global::Renvito.GameStarter.StartGrantedRsp.Types.OverlayInjectionMethod) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.StartDeniedRsp), global::Renvito.GameStarter.StartDeniedRsp.Parser, new[]{ "Reason" }, null, new[]{ typeof(global::Renvito.GameStarter.StartDeniedRsp.Types.Reason) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.UpdateRequiredRsp), global::Renvito.GameStarter.UpdateRequiredRsp.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.ConfirmationRsp), global::Renvito.GameStarter.ConfirmationRsp.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.Req), global::Renvito.GameStarter.Req.Parser, new[]{ "StartReq", "HotkeyStateChangedReq" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.ReconnectPush), global::Renvito.GameStarter.ReconnectPush.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.UserInteractionRequiredPush), global::Renvito.GameStarter.UserInteractionRequiredPush.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.SteamOverlayShowPush), global::Renvito.GameStarter.SteamOverlayShowPush.Parser, new[]{ "Url", "SteamAppId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.UpdateHotKeysPush), global::Renvito.GameStarter.UpdateHotKeysPush.Parser, new[]{ "Hotkeys" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.Push), global::Renvito.GameStarter.Push.Parser, new[]{ "ReconnectPush", "UserInteractionRequiredPush", "SteamOverlayShowPush", "UpdateHotKeysPush" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.Rsp), global::Renvito.GameStarter.Rsp.Parser, new[]{ "StartGrantedRsp", "StartDeniedRsp", "DiscordRichPresence" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.Upstream), global::Renvito.GameStarter.Upstream.Parser, new[]{ "Req" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.GameStarter.Downstream), global::Renvito.GameStarter.Downstream.Parser, new[]{ "Push", "Rsp" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
