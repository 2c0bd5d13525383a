#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Renvito.UserSettings {

  /// <summary>Holder for reflection information of the user settings messages</summary>
  public static class UserSettingsReflection {

    #region Descriptor
    /// <summary>File descriptor for the user settings messages</summary>
    public static pbr::FileDescriptor Descriptor {
      // Stays null until the static constructor has finished. Readers get the single instance
      // built there.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only in the static constructor.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs once, on first use of Descriptor or of any message that reaches it. If the text below
    /// fails to decode, Convert throws a FormatException, and the type stays unusable for the rest
    /// of the process as a TypeInitializationException.
    /// </summary>
    static UserSettingsReflection() {
      // The pieces are joined with no separators before decoding. Splitting or merging a piece is
      // harmless, but changing any character changes the schema every message here reports through
      // reflection.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChN1c2VyX3NldHRpbmdzLnByb3RvEhN1cGxheS51c2VyX3NldHRpbmdzIiIK",
            "DUZhdm91cml0ZUdhbWUSEQoJcHJvZHVjdElkGAEgAigNIh8KCkhpZGRlbkdh",
            "bWUSEQoJcHJvZHVjdElkGAEgAigNIh4KCVN0ZWFtR2FtZRIRCglwcm9kdWN0",
            "SWQYASACKA0iQwoORmF2b3VyaXRlR2FtZXMSMQoFZ2FtZXMYASADKAsyIi51",
            "cGxheS51c2VyX3NldHRpbmdzLkZhdm91cml0ZUdhbWUiPQoLSGlkZGVuR2Ft",
            "ZXMSLgoFZ2FtZXMYASADKAsyHy51cGxheS51c2VyX3NldHRpbmdzLkhpZGRl",
            "bkdhbWUiOwoKU3RlYW1HYW1lcxItCgVnYW1lcxgBIAMoCzIeLnVwbGF5LnVz",
            "ZXJfc2V0dGluZ3MuU3RlYW1HYW1lIlYKClBsYXllZEdhbWUSEQoJcHJvZHVj",
            "dElkGAEgAigNEhAKCGV4ZUluZGV4GAIgAigNEhEKCXRpbWVzdGFtcBgDIAIo",
            "DRIQCghwbGF5VGltZRgEIAEoDSI9CgtQbGF5ZWRHYW1lcxIuCgVnYW1lcxgB",
            "IAMoCzIfLnVwbGF5LnVzZXJfc2V0dGluZ3MuUGxheWVkR2FtZSKDAQoNUHJv",
            "ZHVjdEJyYW5jaBIRCglwcm9kdWN0SWQYASACKA0SEAoIYnJhbmNoSWQYAiAB",
            "KA0SEgoKdXNlRGVmYXVsdBgDIAEoCBIQCghwYXNzd29yZBgEIAEoCRITCgti",
            "cmFuY2hJZFN0chgFIAEoCRISCgpicmFuY2hVdWlkGAYgASgJIkcKD1Byb2R1",
            "Y3RCcmFuY2hlcxI0CghicmFuY2hlcxgBIAMoCzIiLnVwbGF5LnVzZXJfc2V0",
            "dGluZ3MuUHJvZHVjdEJyYW5jaCKUAQoLS25vd25CcmFuY2gSEQoJcHJvZHVj",
            "dElkGAEgAigNEhAKCGJyYW5jaElkGAIgASgNEhIKCmJyYW5jaE5hbWUYAyAB",
            "KAkSEAoIcGFzc3dvcmQYBCABKAkSEwoLYnJhbmNoSWRTdHIYBSABKAkSEgoK",
            "YnJhbmNoVXVpZBgGIAEoCRIRCglpc0RlZmF1bHQYByABKAgiQwoNS25vd25C",
            "cmFuY2hlcxIyCghicmFuY2hlcxgBIAMoCzIgLnVwbGF5LnVzZXJfc2V0dGlu",
            "Z3MuS25vd25CcmFuY2giLgoZQXV0b1BhdGNoQmxhY2tsaXN0UHJvZHVjdBIR",
            "Cglwcm9kdWN0SWQYASACKA0iUAoMQXV0b1BhdGNoaW5nEkAKCHByb2R1Y3Rz",
            "GAEgAygLMi4udXBsYXkudXNlcl9zZXR0aW5ncy5BdXRvUGF0Y2hCbGFja2xp",
            "c3RQcm9kdWN0IrYDCgtHYW1lTGlicmFyeRJNCgVzdHlsZRgBIAEoDjIlLnVw",
            "bGF5LnVzZXJfc2V0dGluZ3MuR2FtZUxpYnJhcnlTdHlsZToXR2FtZUxpYnJh",
            "cnlTdHlsZV9UaHVtYnMSWQoJdGh1bWJTaXplGAIgASgOMikudXBsYXkudXNl",
            "cl9zZXR0aW5ncy5HYW1lTGlicmFyeVRodW1iU2l6ZTobR2FtZUxpYnJhcnlU",
            "aHVtYlNpemVfTWVkaXVtElcKCWxpc3RTdHlsZRgDIAEoDjIpLnVwbGF5LnVz",
            "ZXJfc2V0dGluZ3MuR2FtZUxpYnJhcnlMaXN0U3R5bGU6GUdhbWVMaWJyYXJ5",
            "TGlzdFN0eWxlX1dpZGUSIQoTc2hvd19mYXZvcml0ZV9nYW1lcxgEIAEoCDoE",
            "dHJ1ZRIeChBzaG93X293bmVkX2dhbWVzGAUgASgIOgR0cnVlEiIKFHNob3df",
            "aW5zdGFsbGVkX2dhbWVzGAYgASgIOgR0cnVlEh0KD3Nob3dfZnJlZV9nYW1l",
            "cxgHIAEoCDoEdHJ1ZRIeChBzaG93X290aGVyX2dhbWVzGAggASgIOgR0cnVl",
            "IjcKEkdhbWVTdGFydEFyZ3VtZW50cxIOCgZnYW1laWQYASABKA0SEQoJYXJn",
            "dW1lbnRzGAIgASgJIloKE0dhbWVzU3RhcnRBcmd1bWVudHMSQwoSZ2FtZVN0",
            "YXJ0QXJndW1lbnRzGAEgAygLMicudXBsYXkudXNlcl9zZXR0aW5ncy5HYW1l",
            "U3RhcnRBcmd1bWVudHMiLAoETmV3cxIUCgxkaXNwbGF5X21vZGUYASABKAkS",
            "DgoGZmlsdGVyGAIgAygJIiAKCFByb21vVGFiEhQKDHByb21vX3RhYl9pZBgB",
            "IAEoDSJHCg1TZWVuUHJvbW9UYWJzEjYKD3NlZW5fcHJvbW9fdGFicxgBIAMo",
            "CzIdLnVwbGF5LnVzZXJfc2V0dGluZ3MuUHJvbW9UYWIiOwoYU3BvdGxpZ2h0",
            "U2hvd25UaW1lc3RhbXBzEh8KF3Nwb3RsaWdodFNob3duVGltZXN0YW1wGAEg",
            "AygEIp8JCgxVc2VyU2V0dGluZ3MSOwoOZmF2b3VyaXRlR2FtZXMYASABKAsy",
            "Iy51cGxheS51c2VyX3NldHRpbmdzLkZhdm91cml0ZUdhbWVzEjUKC2hpZGRl",
            "bkdhbWVzGAIgASgLMiAudXBsYXkudXNlcl9zZXR0aW5ncy5IaWRkZW5HYW1l",
            "cxI5Cg9sYXN0UGxheWVkR2FtZXMYBCABKAsyIC51cGxheS51c2VyX3NldHRp",
            "bmdzLlBsYXllZEdhbWVzEj0KD3Byb2R1Y3RCcmFuY2hlcxgFIAEoCzIkLnVw",
            "bGF5LnVzZXJfc2V0dGluZ3MuUHJvZHVjdEJyYW5jaGVzEjkKDWtub3duQnJh",
            "bmNoZXMYBiABKAsyIi51cGxheS51c2VyX3NldHRpbmdzLktub3duQnJhbmNo",
            "ZXMSHgoWZG9udFVwbG9hZENyYXNoUmVwb3J0cxgHIAEoCBI3CgxhdXRvUGF0",
            "Y2hpbmcYCCABKAsyIS51cGxheS51c2VyX3NldHRpbmdzLkF1dG9QYXRjaGlu",
            "ZxIWCg5hY3Rpdml0eVN0YXR1cxgJIAEoCRIeChZyZW1pbmRNZU9mU3RlYW1M",
            "aW5raW5nGA0gASgIEjUKC2dhbWVMaWJyYXJ5GA4gASgLMiAudXBsYXkudXNl",
            "cl9zZXR0aW5ncy5HYW1lTGlicmFyeRJFChNnYW1lc1N0YXJ0QXJndW1lbnRz",
            "GBAgASgLMigudXBsYXkudXNlcl9zZXR0aW5ncy5HYW1lc1N0YXJ0QXJndW1l",
            "bnRzEiYKHmV4cGlyZWRTZWN1cml0eVByb21wdFRpbWVzdGFtcBgRIAEoBBIi",
            "ChpsYXN0RGlzbWlzc2VkUHJvbW9CdWJibGVJZBgSIAEoCRInCgRuZXdzGBMg",
            "ASgLMhkudXBsYXkudXNlcl9zZXR0aW5ncy5OZXdzEmMKF2xhc3RTZWN1cml0",
            "eVByb21wdFN0YXRlGBQgASgOMigudXBsYXkudXNlcl9zZXR0aW5ncy5TZWN1",
            "cml0eVByb21wdFN0YXRlOhhTZWN1cml0eVByb21wdFN0YXRlX05vbmUSJwof",
            "bGFzdEVtYWlsVmVyaWZpY1Byb21wdFRpbWVzdGFtcBgVIAEoBBInCh9sYXN0",
            "ZGlzc21pc3NlZHVwbGF5cGx1c2J1YmJsZWlkGBYgASgJEiIKGmlzZXhwaXJh",
            "dGlvbmJhbm5lcmRpc2FibGVkGBcgASgIEjkKDXNlZW5Qcm9tb1RhYnMYGCAB",
            "KAsyIi51cGxheS51c2VyX3NldHRpbmdzLlNlZW5Qcm9tb1RhYnMSIwobaXN1",
            "bmF2YWlsYWJsZWJhbm5lcmRpc2FibGVkGBkgASgIEk8KGHNwb3RsaWdodFNo",
            "b3duVGltZXN0YW1wcxgaIAEoCzItLnVwbGF5LnVzZXJfc2V0dGluZ3MuU3Bv",
            "dGxpZ2h0U2hvd25UaW1lc3RhbXBzEiEKGWNvbm5lY3RCZXRhUHJvbW9EaXNt",
            "aXNzZWQYGyABKAgSMwoKc3RlYW1HYW1lcxgcIAEoCzIfLnVwbGF5LnVzZXJf",
            "c2V0dGluZ3MuU3RlYW1HYW1lcypKChBHYW1lTGlicmFyeVN0eWxlEhsKF0dh",
            "bWVMaWJyYXJ5U3R5bGVfVGh1bWJzEAASGQoVR2FtZUxpYnJhcnlTdHlsZV9M",
            "aXN0EAEqdwoUR2FtZUxpYnJhcnlUaHVtYlNpemUSHgoaR2FtZUxpYnJhcnlU",
            "aHVtYlNpemVfU21hbGwQABIfChtHYW1lTGlicmFyeVRodW1iU2l6ZV9NZWRp",
            "dW0QARIeChpHYW1lTGlicmFyeVRodW1iU2l6ZV9MYXJnZRACKlYKFEdhbWVM",
            "aWJyYXJ5TGlzdFN0eWxlEh0KGUdhbWVMaWJyYXJ5TGlzdFN0eWxlX1dpZGUQ",
            "ABIfChtHYW1lTGlicmFyeUxpc3RTdHlsZV9OYXJyb3cQASqkAQoTU2VjdXJp",
            "dHlQcm9tcHRTdGF0ZRIcChhTZWN1cml0eVByb21wdFN0YXRlX05vbmUQABIb",
            "ChdTZWN1cml0eVByb21wdFN0YXRlXzJGQRABEikKJVNlY3VyaXR5UHJvbXB0",
            "U3RhdGVfRW1haWxWZXJpZmljYXRpb24QAhInCiNTZWN1cml0eVByb21wdFN0",
            "YXRlX1Bob25lQ29sbGVjdGlvbhAD"));
      // The empty array means the schema depends on no other schema file. The enum list and the
      // message list must follow the order in which those types appear in the decoded schema, and
      // each name array must follow field order. A mismatch pairs a property with the wrong field
      // at reflection time.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Renvito.UserSettings.GameLibraryStyle), typeof(global::Renvito.UserSettings.GameLibraryThumbSize), typeof(global::Renvito.UserSettings.GameLibraryListStyle), typeof(global::Renvito.UserSettings.SecurityPromptState), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.UserSettings.FavouriteGame), global::Renvito.UserSettings.FavouriteGame.Parser, new[]{ "ProductId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.UserSettings.HiddenGame), global::Renvito.UserSettings.HiddenGame.Parser, new[]{ "ProductId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.UserSettings.SteamGame), global::Renvito.UserSettings.SteamGame.Parser, new[]{ "ProductId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.UserSettings.FavouriteGames), global::Renvito.UserSettings.FavouriteGames.Parser, new[]{ "Games" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.UserSettings.HiddenGames), global::Renvito.UserSettings.HiddenGames.Parser, new[]{ "Games" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.UserSettings.SteamGames), global::Renvito.UserSettings.SteamGames.Parser, new[]{ "Games" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.UserSettings.PlayedGame), global::Renvito.UserSettings.PlayedGame.Parser, new[]{ "ProductId", "ExeIndex", "Timestamp", "PlayTime" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.UserSettings.PlayedGames), global::Renvito.UserSettings.PlayedGames.Parser, new[]{ "Games" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.UserSettings.ProductBranch), global::Renvito.UserSettings.ProductBranch.Parser, new[]{ "ProductId", "BranchId", "UseDefault", "Password", "BranchIdStr", "BranchUuid" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.UserSettings.ProductBranches), global::Renvito.UserSettings.ProductBranches.Parser, new[]{ "Branches" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.UserSettings.KnownBranch), global::Renvito.UserSettings.KnownBranch.Parser, new[]{ "ProductId", "BranchId", "BranchName", "Password", "BranchIdStr", "BranchUuid", "IsDefault" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.UserSettings.KnownBranches), global::Renvito.UserSettings.KnownBranches.Parser, new[]{ "Branches" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.UserSettings.AutoPatchBlacklistProduct), global::Renvito.UserSettings.AutoPatchBlacklistProduct.Parser, new[]{ "ProductId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.UserSettings.AutoPatching), global::Renvito.UserSettings.AutoPatching.Parser, new[]{ "Products" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.UserSettings.GameLibrary), global::Renvito.UserSettings.GameLibrary.Parser, new[]{ "Style", "ThumbSize", "ListStyle", "ShowFavoriteGames", "ShowOwnedGames", "ShowInstalledGames", "ShowFreeGames", "ShowOtherGames" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.UserSettings.GameStartArguments), global::Renvito.UserSettings.GameStartArguments.Parser, new[]{ "Gameid", "Arguments" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.UserSettings.GamesStartArguments), global::Renvito.UserSettings.GamesStartArguments.Parser, new[]{ "GameStartArguments" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.UserSettings.News), global::Renvito.UserSettings.News.Parser, new[]{ "DisplayMode", "Filter" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.UserSettings.PromoTab), global::Renvito.UserSettings.PromoTab.Parser, new[]{ "PromoTabId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.UserSettings.SeenPromoTabs), global::Renvito.UserSettings.SeenPromoTabs.Parser, new[]{ "SeenPromoTabs_" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.UserSettings.SpotlightShownTimestamps), global::Renvito.UserSettings.SpotlightShownTimestamps.Parser, new[]{ "SpotlightShownTimestamp" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Renvito.UserSettings.UserSettings), global::Renvito.UserSettings.UserSettings.Parser, new[]{ "FavouriteGames", "HiddenGames", "LastPlayedGames", "ProductBranches", "KnownBranches", "DontUploadCrashReports", "AutoPatching", "ActivityStatus", "RemindMeOfSteamLinking", "GameLibrary", "GamesStartArguments", "ExpiredSecurityPromptTimestamp", "LastDismissedPromoBubbleId", "News", "LastSecurityPromptState", "LastEmailVerificPromptTimestamp", "Lastdissmisseduplayplusbubbleid", "Isexpirationbannerdisabled", "SeenPromoTabs", "Isunavailablebannerdisabled", "SpotlightShownTimestamps", "ConnectBetaPromoDismissed", "SteamGames" }, null, null, null, null)
          }));
    }
    #endregion

  }

  #region Messages
  /// <summary>
  /// Favorite game
  /// </summary>
  public sealed partial class FavouriteGame : pb::IMessage<FavouriteGame>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Keeps fields read from stored data that this schema does not define, so they are written
    /// back rather than dropped. Settings saved by a build that knows more fields can pass through
    /// this one unchanged.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;     
    public pb::UnknownFieldSet UnknownFields {
      get { return _unknownFields; }
    }
    /// <summary>
    /// should be UINT32
    /// </summary>
    public uint ProductId {
      // Presence is tracked by bit 1 of _hasBits0, not by the value. A stored 0 and an absent
      // field both read as 0, so check HasProductId when that difference matters.
      get { if ((_hasBits0 & 1) != 0) { return productId_; } else { return 0; } }
      set {
        // Setting any value, 0 included, marks the field present. It will then be written out even
        // when it equals the default.
        _hasBits0 |= 1;
        productId_ = value;
      }
    }
    /// <summary>Gets whether the "productId" field is set</summary>
    public bool HasProductId {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "productId" field</summary>
    public void ClearProductId() {
      // Only the presence bit is cleared and productId_ keeps its old value. The getter hides that
      // value by returning 0 until the next set.
      _hasBits0 &= ~1;
    }
  }

  /// <summary>
  /// Game hidden from the user's library
  /// </summary>
  public sealed partial class HiddenGame : pb::IMessage<HiddenGame>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;     
    public pb::UnknownFieldSet UnknownFields {
      get { return _unknownFields; }
    }
    /// <summary>
    /// should be UINT32
    /// </summary>
    public uint ProductId {
      // Same presence rule as FavouriteGame: bit 1, and 0 whenever the bit is clear.
      get { if ((_hasBits0 & 1) != 0) { return productId_; } else { return 0; } }
      set {
        _hasBits0 |= 1;
        productId_ = value;
      }
    }
    /// <summary>Gets whether the "productId" field is set</summary>
    public bool HasProductId {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "productId" field</summary>
    public void ClearProductId() {
      // Clearing drops presence only. The old value stays in productId_ but cannot be read back.
      _hasBits0 &= ~1;
    }
  }

  /// <summary>
  /// Steam connected games
  /// </summary>
  public sealed partial class SteamGame : pb::IMessage<SteamGame>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;     
    public pb::UnknownFieldSet UnknownFields {
      get { return _unknownFields; }
    }
    /// <summary>
    /// should be UINT32
    /// </summary>
    public uint ProductId {
      // Bit 1 tracks presence. When unset, the getter returns 0 rather than the stored field.
      get { if ((_hasBits0 & 1) != 0) { return productId_; } else { return 0; } }
      set {
        _hasBits0 |= 1;
        productId_ = value;
      }
    }
    /// <summary>Gets whether the "productId" field is set</summary>
    public bool HasProductId {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "productId" field</summary>
    public void ClearProductId() {
      // Presence bit only; productId_ is left as it was.
      _hasBits0 &= ~1;
    }
  }

  /// <summary>
  /// List of Favorite games
  /// </summary>
  public sealed partial class FavouriteGames : pb::IMessage<FavouriteGames>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;     
    public pb::UnknownFieldSet UnknownFields {
      get { return _unknownFields; }
    }
    /// <summary>
    /// List of FavouriteGame
    /// </summary>
    public pbc::RepeatedField<global::Renvito.UserSettings.FavouriteGame> Games {
      // Read-only property: callers add to and remove from this list in place and cannot replace
      // it. Nothing here stops the same product id from appearing twice.
      get { return games_; }
    }
  }

  /// <summary>
  /// Hidden games
  /// </summary>
  public sealed partial class HiddenGames : pb::IMessage<HiddenGames>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;     
    public pb::UnknownFieldSet UnknownFields {
      get { return _unknownFields; }
    }
    /// <summary>
    /// List of HiddenGame
    /// </summary>
    public pbc::RepeatedField<global::Renvito.UserSettings.HiddenGame> Games {
      // Same in-place list as FavouriteGames.Games. Duplicate entries are not filtered.
      get { return games_; }
    }
  }

  /// <summary>
  /// Steam connected games
  /// </summary>
  public sealed partial class SteamGames : pb::IMessage<SteamGames>
      , pb::IBufferMessage      
  {
    private pb::UnknownFieldSet _unknownFields;     
    public pb::UnknownFieldSet UnknownFields {
      get { return _unknownFields; }
    }
    /// <summary>
    /// List of SteamGame
    /// </summary>
    public pbc::RepeatedField<global::Renvito.UserSettings.SteamGame> Games {
      // Same in-place list; entries are kept in insertion order with no deduplication.
      get { return games_; }
    }
  }

  /// <summary>
  /// Played game
  /// </summary>
  public sealed partial class PlayedGame : pb::IMessage<PlayedGame>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;     
    public pb::UnknownFieldSet UnknownFields {
      get { return _unknownFields; }
    }
    /// <summary>
    /// should be UINT32
    /// </summary>
    public uint ProductId {
      // Each of the four fields in PlayedGame has its own bit in _hasBits0: 1, 2, 4 and 8. A new
      // field needs the next free bit (16) so that presence flags do not collide.
      get { if ((_hasBits0 & 1) != 0) { return productId_; } else { return 0; } }
      set {
        _hasBits0 |= 1;
        productId_ = value;
      }
    }
    /// <summary>Gets whether the "productId" field is set</summary>
    public bool HasProductId {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "productId" field</summary>
    public void ClearProductId() {
      _hasBits0 &= ~1;
    }

    /// <summary>
    /// should be UINT32, value -1 means "NOT_SET" exe is chosen by the client
    /// </summary>
    public uint ExeIndex {
      // Bit 2. The getter gives 0 both when nothing is set and when 0 was set, so HasExeIndex is
      // the only way to tell those cases apart.
      get { if ((_hasBits0 & 2) != 0) { return exeIndex_; } else { return 0; } }
      set {
        _hasBits0 |= 2;
        exeIndex_ = value;
      }
    }
    /// <summary>Gets whether the "exeIndex" field is set</summary>
    public bool HasExeIndex {
      get { return (_hasBits0 & 2) != 0; }
    }
    /// <summary>Clears the value of the "exeIndex" field</summary>
    public void ClearExeIndex() {
      // Only bit 2 is cleared. The bits of the other three fields are untouched.
      _hasBits0 &= ~2;
    }

    /// <summary>
    /// should be UINT64
    /// </summary>
    public uint Timestamp {
      // Bit 4. The value is held as 32 bits, so whatever is assigned has to fit in a uint.
      get { if ((_hasBits0 & 4) != 0) { return timestamp_; } else { return 0; } }
      set {
        _hasBits0 |= 4;
        timestamp_ = value;
      }
    }
    /// <summary>Gets whether the "timestamp" field is set</summary>
    public bool HasTimestamp {
      get { return (_hasBits0 & 4) != 0; }
    }
    /// <summary>Clears the value of the "timestamp" field</summary>
    public void ClearTimestamp() {
      // Only bit 4 is cleared; timestamp_ keeps its last value, which the getter hides.
      _hasBits0 &= ~4;
    }

    /// <summary>
    /// should be UINT32
    /// </summary>
    public uint PlayTime {
      // Bit 8. Reads 0 when unset.
      get { if ((_hasBits0 & 8) != 0) { return playTime_; } else { return 0; } }
      set {
        _hasBits0 |= 8;
        playTime_ = value;
      }
    }
    /// <summary>Gets whether the "playTime" field is set</summary>
    public bool HasPlayTime {
      get { return (_hasBits0 & 8) != 0; }
    }
    /// <summary>Clears the value of the "playTime" field</summary>
    public void ClearPlayTime() {
      // Only bit 8 is cleared.
      _hasBits0 &= ~8;
    }
  }

  /// <summary>
  /// List of played Games
  /// </summary>
  public sealed partial class PlayedGames : pb::IMessage<PlayedGames>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;
    public pb::UnknownFieldSet UnknownFields {
      get { return _unknownFields; }
    }
    /// <summary>
    /// List of PlayedGame
    /// </summary>
    public pbc::RepeatedField<global::Renvito.UserSettings.PlayedGame> Games {
      // Mutated in place. Order is whatever order callers add entries in, and one product may
      // appear more than once.
      get { return games_; }
    }
  }

  /// <summary>
  /// Product branch
  /// </summary>
  public sealed partial class ProductBranch : pb::IMessage<ProductBranch>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;     
    public pb::UnknownFieldSet UnknownFields {
      get { return _unknownFields; }
    }
    /// <summary>
    /// should be UINT32
    /// </summary>
    public uint ProductId {
      // Bits in use: 1 for productId, 2 for branchId, 4 for useDefault. The string fields track
      // presence by null instead of a bit.
      get { if ((_hasBits0 & 1) != 0) { return productId_; } else { return 0; } }
      set {
        _hasBits0 |= 1;
        productId_ = value;
      }
    }
    /// <summary>Gets whether the "productId" field is set</summary>
    public bool HasProductId {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "productId" field</summary>
    public void ClearProductId() {
      // Clears bit 1 only.
      _hasBits0 &= ~1;
    }

    /// <summary>
    /// should be UINT32
    /// </summary>
    public uint BranchId {
      // Bit 2. An unset branch id reads as 0, the same as one stored as 0.
      get { if ((_hasBits0 & 2) != 0) { return branchId_; } else { return 0; } }
      set {
        _hasBits0 |= 2;
        branchId_ = value;
      }
    }
    /// <summary>Gets whether the "branchId" field is set</summary>
    public bool HasBranchId {
      get { return (_hasBits0 & 2) != 0; }
    }
    /// <summary>Clears the value of the "branchId" field</summary>
    public void ClearBranchId() {
      // Clears bit 2 only.
      _hasBits0 &= ~2;
    }

    /// <summary>
    /// use default or user defined branch
    /// </summary>
    public bool UseDefault {
      // Bit 4. Reads false when unset, so HasUseDefault separates "explicitly false" from "never
      // chosen".
      get { if ((_hasBits0 & 4) != 0) { return useDefault_; } else { return false; } }
      set {
        _hasBits0 |= 4;
        useDefault_ = value;
      }
    }
    /// <summary>Gets whether the "useDefault" field is set</summary>
    public bool HasUseDefault {
      get { return (_hasBits0 & 4) != 0; }
    }
    /// <summary>Clears the value of the "useDefault" field</summary>
    public void ClearUseDefault() {
      // Clears bit 4 only.
      _hasBits0 &= ~4;
    }

    /// <summary>
    /// Branch password
    /// </summary>
    public string Password {
      // Never returns null: an absent value reads as the empty string. Use HasPassword to tell
      // absent apart from stored-empty.
      get { return password_ ?? ""; }
      set {
        // Presence is whether password_ is null. Assigning null therefore has the same effect as
        // ClearPassword, and assigning "" marks the field present.
        password_ = value;
      }
    }
    /// <summary>Gets whether the "password" field is set</summary>
    public bool HasPassword {
      // True after any non-null assignment, including "".
      get { return password_ != null; }
    }
    /// <summary>Clears the value of the "password" field</summary>
    public void ClearPassword() {
      // Unlike the bit-tracked fields, clearing discards the value itself.
      password_ = null;
    }

    /// <summary>
    /// string id value for service v2
    /// </summary>
    public string BranchIdStr {
      // Reads "" when absent. Assigning null clears presence.
      get { return branchIdStr_ ?? ""; }
      set {
        // A null value is stored as given and makes HasBranchIdStr false.
        branchIdStr_ = value;
      }
    }
    /// <summary>Gets whether the "branchIdStr" field is set</summary>
    public bool HasBranchIdStr {
      get { return branchIdStr_ != null; }
    }
    /// <summary>Clears the value of the "branchIdStr" field</summary>
    public void ClearBranchIdStr() {
      // Discards the stored string.
      branchIdStr_ = null;
    }

    /// <summary>
    /// uuid type value for service v2
    /// </summary>
    public string BranchUuid {
      // Reads "" when absent. Presence follows the null test below.
      get { return branchUuid_ ?? ""; }
      set {
        // Assigning null unsets the field; assigning "" sets it.
        branchUuid_ = value;
      }
    }
    /// <summary>Gets whether the "branchUuid" field is set</summary>
    public bool HasBranchUuid {
      get { return branchUuid_ != null; }
    }
    /// <summary>Clears the value of the "branchUuid" field</summary>
    public void ClearBranchUuid() {
      // Discards the stored string.
      branchUuid_ = null;
    }

  }

  public sealed partial class ProductBranches : pb::IMessage<ProductBranches>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;     
    public pb::UnknownFieldSet UnknownFields {
      get { return _unknownFields; }
    }
    /// <summary>
    /// List of product branches
    /// </summary>
    public pbc::RepeatedField<global::Renvito.UserSettings.ProductBranch> Branches {
      // In-place list. No rule here limits it to one entry per product id.
      get { return branches_; }
    }
  }

  /// <summary>
  /// Known branch
  /// </summary>
  public sealed partial class KnownBranch : pb::IMessage<KnownBranch>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;     
    public pb::UnknownFieldSet UnknownFields {
      get { return _unknownFields; }
    }
    /// <summary>
    /// should be UINT32
    /// </summary>
    public uint ProductId {
      // Bits in use: 1 for productId, 2 for branchId, 4 for isDefault. The four string fields use
      // null for absence.
      get { if ((_hasBits0 & 1) != 0) { return productId_; } else { return 0; } }
      set {
        _hasBits0 |= 1;
        productId_ = value;
      }
    }
    /// <summary>Gets whether the "productId" field is set</summary>
    public bool HasProductId {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "productId" field</summary>
    public void ClearProductId() {
      // Clears bit 1 only.
      _hasBits0 &= ~1;
    }

    /// <summary>
    /// should be UINT32
    /// </summary>
    public uint BranchId {
      // Bit 2. Reads 0 when unset.
      get { if ((_hasBits0 & 2) != 0) { return branchId_; } else { return 0; } }
      set {
        _hasBits0 |= 2;
        branchId_ = value;
      }
    }
    /// <summary>Gets whether the "branchId" field is set</summary>
    public bool HasBranchId {
      get { return (_hasBits0 & 2) != 0; }
    }
    /// <summary>Clears the value of the "branchId" field</summary>
    public void ClearBranchId() {
      // Clears bit 2 only.
      _hasBits0 &= ~2;
    }

    /// <summary>
    /// Branch name
    /// </summary>
    public string BranchName {
      // Reads "" when absent. Assigning null clears presence.
      get { return branchName_ ?? ""; }
      set {
        branchName_ = value;
      }
    }
    /// <summary>Gets whether the "branchName" field is set</summary>
    public bool HasBranchName {
      // Null test: "" counts as present.
      get { return branchName_ != null; }
    }
    /// <summary>Clears the value of the "branchName" field</summary>
    public void ClearBranchName() {
      // Discards the stored name.
      branchName_ = null;
    }

    /// <summary>
    /// Branch password
    /// </summary>
    public string Password {
      // Reads "" when absent. Assigning null is the same as clearing.
      get { return password_ ?? ""; }
      set {
        password_ = value;
      }
    }
    /// <summary>Gets whether the "password" field is set</summary>
    public bool HasPassword {
      // True for any non-null value, "" included.
      get { return password_ != null; }
    }
    /// <summary>Clears the value of the "password" field</summary>
    public void ClearPassword() {
      // Discards the stored password.
      password_ = null;
    }

    /// <summary>
    /// string id value for service v2
    /// </summary>
    public string BranchIdStr {
      // Reads "" when absent.
      get { return branchIdStr_ ?? ""; }
      set {
        branchIdStr_ = value;
      }
    }
    /// <summary>Gets whether the "branchIdStr" field is set</summary>
    public bool HasBranchIdStr {
      // Presence by null test.
      get { return branchIdStr_ != null; }
    }
    /// <summary>Clears the value of the "branchIdStr" field</summary>
    public void ClearBranchIdStr() {
      // Discards the stored string.
      branchIdStr_ = null;
    }

    /// <summary>
    /// uuid type value for service v2
    /// </summary>
    public string BranchUuid {
      // Reads "" when absent.
      get { return branchUuid_ ?? ""; }
      set {
        branchUuid_ = value;
      }
    }
    /// <summary>Gets whether the "branchUuid" field is set</summary>
    public bool HasBranchUuid {
      // Presence by null test.
      get { return branchUuid_ != null; }
    }
    /// <summary>Clears the value of the "branchUuid" field</summary>
    public void ClearBranchUuid() {
      // Discards the stored string.
      branchUuid_ = null;
    }

    /// <summary>
    /// optional
    /// </summary>
    public bool IsDefault {
      // Bit 4, the third bit in this class. Bit 3's value, 4, is skipped in no class, so the next
      // field here would take 8.
      get { if ((_hasBits0 & 4) != 0) { return isDefault_; } else { return false; } }
      set {
        _hasBits0 |= 4;
        isDefault_ = value;
      }
    }
    /// <summary>Gets whether the "isDefault" field is set</summary>
    public bool HasIsDefault {
      get { return (_hasBits0 & 4) != 0; }
    }
    /// <summary>Clears the value of the "isDefault" field</summary>
    public void ClearIsDefault() {
      // Clears bit 4 only.
      _hasBits0 &= ~4;
    }
  }

  public sealed partial class KnownBranches : pb::IMessage<KnownBranches>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;     
    public pb::UnknownFieldSet UnknownFields {
      get { return _unknownFields; }
    }
    /// <summary>
    /// List of known branches
    /// </summary>
    public pbc::RepeatedField<global::Renvito.UserSettings.KnownBranch> Branches {
      // In-place list; duplicates are kept.
      get { return branches_; }
    }
  }

  /// <summary>
  /// Product blacklist entry
  /// </summary>
  public sealed partial class AutoPatchBlacklistProduct : pb::IMessage<AutoPatchBlacklistProduct>
      , pb::IBufferMessage      
  {
    private pb::UnknownFieldSet _unknownFields;     
    public pb::UnknownFieldSet UnknownFields {
      get { return _unknownFields; }
    }
    /// <summary>
    /// should be UINT32
    /// </summary>
    public uint ProductId {
      // Bit 1. An unset entry reads as product 0.
      get { if ((_hasBits0 & 1) != 0) { return productId_; } else { return 0; } }
      set {
        _hasBits0 |= 1;
        productId_ = value;
      }
    }
    /// <summary>Gets whether the "productId" field is set</summary>
    public bool HasProductId {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "productId" field</summary>
    public void ClearProductId() {
      // Clears bit 1 only.
      _hasBits0 &= ~1;
    }
  }

  /// <summary>
  /// Auto patch
  /// </summary>
  public sealed partial class AutoPatching : pb::IMessage<AutoPatching>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;     
    public pb::UnknownFieldSet UnknownFields {
      get { return _unknownFields; }
    }
    /// <summary>
    /// List of blacklisted products
    /// </summary>
    public pbc::RepeatedField<global::Renvito.UserSettings.AutoPatchBlacklistProduct> Products {
      // In-place list of excluded products. The same product can be listed more than once.
      get { return products_; }
    }
  }

  public sealed partial class GameLibrary : pb::IMessage<GameLibrary>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;     
    public pb::UnknownFieldSet UnknownFields {
      get { return _unknownFields; }
    }
    /// <summary>
    /// <list type="bullet">
    /// <item><description><c>GameLibraryStyle_Thumbs</c> = <c>0</c></description></item>
    /// <item><description><c>GameLibraryStyle_List</c> = <c>1</c></description></item>
    /// </list>
    /// <para>Default: <c>GameLibraryStyle_Thumbs</c></para>
    /// </summary>
    public global::Renvito.UserSettings.GameLibraryStyle Style {
      // Bits 1, 2 and 4 hold the three enum fields, and 8 through 128 hold the five Show flags, so
      // all eight bits of the lowest byte are in use. When unset, the getter returns Thumbs, not
      // the stored style_.
      get { if ((_hasBits0 & 1) != 0) { return style_; } else { return global::Renvito.UserSettings.GameLibraryStyle.GameLibraryStyle_Thumbs; } }
      set {
        _hasBits0 |= 1;
        // Any enum value is accepted, including numbers with no named member. Such a value is
        // stored and written as it is.
        style_ = value;
      }
    }
    /// <summary>Gets whether the "style" field is set</summary>
    public bool HasStyle {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "style" field</summary>
    public void ClearStyle() {
      // After clearing, Style reads Thumbs again whatever was set before.
      _hasBits0 &= ~1;
    }

    /// <summary>
    /// <list type="bullet">
    /// <item><description><c>GameLibraryThumbSize_Small</c> = <c>0</c></description></item>
    /// <item><description><c>GameLibraryThumbSize_Medium</c> = <c>1</c></description></item>
    /// <item><description><c>GameLibraryThumbSize_Large</c> = <c>2</c></description></item>
    /// </list>
    /// <para>Default: <c>GameLibraryThumbSize_Medium</c></para>
    /// </summary>
    public global::Renvito.UserSettings.GameLibraryThumbSize ThumbSize {
      // The default here is Medium (1), not the zero member Small. An unset field and a cleared
      // one therefore both read as Medium, and only an explicit set yields Small.
      get { if ((_hasBits0 & 2) != 0) { return thumbSize_; } else { return global::Renvito.UserSettings.GameLibraryThumbSize.GameLibraryThumbSize_Medium; } }
      set {
        _hasBits0 |= 2;
        thumbSize_ = value;
      }
    }
    /// <summary>Gets whether the "thumbSize" field is set</summary>
    public bool HasThumbSize {
      get { return (_hasBits0 & 2) != 0; }
    }
    /// <summary>Clears the value of the "thumbSize" field</summary>
    public void ClearThumbSize() {
      // Restores the Medium default on read, not Small.
      _hasBits0 &= ~2;
    }

    /// <summary>
    /// <list type="bullet">
    /// <item><description><c>GameLibraryListStyle_Wide</c> = <c>0</c></description></item>
    /// <item><description><c>GameLibraryListStyle_Narrow</c> = <c>1</c></description></item>
    /// </list>
    /// <para>Default: <c>GameLibraryListStyle_Wide</c></para>
    /// </summary>
    public global::Renvito.UserSettings.GameLibraryListStyle ListStyle {
      // Reads Wide (0) when unset.
      get { if ((_hasBits0 & 4) != 0) { return listStyle_; } else { return global::Renvito.UserSettings.GameLibraryListStyle.GameLibraryListStyle_Wide; } }
      set {
        _hasBits0 |= 4;
        listStyle_ = value;
      }
    }
    /// <summary>Gets whether the "listStyle" field is set</summary>
    public bool HasListStyle {
      get { return (_hasBits0 & 4) != 0; }
    }
    /// <summary>Clears the value of the "listStyle" field</summary>
    public void ClearListStyle() {
      // Clears bit 4; ListStyle reads Wide afterwards.
      _hasBits0 &= ~4;
    }

    /// <summary>
    /// Display option for favorite products
    /// </summary>
    public bool ShowFavoriteGames {
      // The default is true, so an absent flag means "show". For example, after ShowFavoriteGames
      // = false, a call to ClearShowFavoriteGames makes it read true again.
      get { if ((_hasBits0 & 8) != 0) { return showFavoriteGames_; } else { return true; } }
      set {
        _hasBits0 |= 8;
        showFavoriteGames_ = value;
      }
    }
    /// <summary>Gets whether the "showFavoriteGames" field is set</summary>
    public bool HasShowFavoriteGames {
      get { return (_hasBits0 & 8) != 0; }
    }
    /// <summary>Clears the value of the "showFavoriteGames" field</summary>
    public void ClearShowFavoriteGames() {
      // Clearing turns the effective value back to true, not false.
      _hasBits0 &= ~8;
    }

    /// <summary>
    /// Display option for owned products
    /// </summary>
    public bool ShowOwnedGames {
      // Bit 16. Reads true when unset.
      get { if ((_hasBits0 & 16) != 0) { return showOwnedGames_; } else { return true; } }
      set {
        _hasBits0 |= 16;
        showOwnedGames_ = value;
      }
    }
    /// <summary>Gets whether the "showOwnedGames" field is set</summary>
    public bool HasShowOwnedGames {
      get { return (_hasBits0 & 16) != 0; }
    }
    /// <summary>Clears the value of the "showOwnedGames" field</summary>
    public void ClearShowOwnedGames() {
      // Clearing makes the getter return true.
      _hasBits0 &= ~16;
    }

    /// <summary>
    /// Display option for installed products
    /// </summary>
    public bool ShowInstalledGames {
      // Bit 32. Reads true when unset.
      get { if ((_hasBits0 & 32) != 0) { return showInstalledGames_; } else { return true; } }
      set {
        _hasBits0 |= 32;
        showInstalledGames_ = value;
      }
    }
    /// <summary>Gets whether the "showInstalledGames" field is set</summary>
    public bool HasShowInstalledGames {
      get { return (_hasBits0 & 32) != 0; }
    }
    /// <summary>Clears the value of the "showInstalledGames" field</summary>
    public void ClearShowInstalledGames() {
      // Clearing makes the getter return true.
      _hasBits0 &= ~32;
    }

    /// <summary>
    /// Display option for free products
    /// </summary>
    public bool ShowFreeGames {
      // Bit 64. Reads true when unset.
      get { if ((_hasBits0 & 64) != 0) { return showFreeGames_; } else { return true; } }
      set {
        _hasBits0 |= 64;
        showFreeGames_ = value;
      }
    }
    /// <summary>Gets whether the "showFreeGames" field is set</summary>
    public bool HasShowFreeGames {
      get { return (_hasBits0 & 64) != 0; }
    }
    /// <summary>Clears the value of the "showFreeGames" field</summary>
    public void ClearShowFreeGames() {
      // Clearing makes the getter return true.
      _hasBits0 &= ~64;
    }

    /// <summary>
    /// Display option for other products
    /// </summary>
    public bool ShowOtherGames {
      // Bit 128, the last bit of the low byte. Reads true when unset.
      get { if ((_hasBits0 & 128) != 0) { return showOtherGames_; } else { return true; } }
      set {
        _hasBits0 |= 128;
        showOtherGames_ = value;
      }
    }
    /// <summary>Gets whether the "showOtherGames" field is set</summary>
    public bool HasShowOtherGames {
      get { return (_hasBits0 & 128) != 0; }
    }
    /// <summary>Clears the value of the "showOtherGames" field</summary>
    public void ClearShowOtherGames() {
      // Clearing makes the getter return true.
      _hasBits0 &= ~128;
    }
  }

  public sealed partial class GameStartArguments : pb::IMessage<GameStartArguments>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;     
    public pb::UnknownFieldSet UnknownFields {
      get { return _unknownFields; }
    }
    /// <summary>
    /// should be UINT32
    /// </summary>
    public uint Gameid {
      // Bit 1. An unset id reads as 0.
      get { if ((_hasBits0 & 1) != 0) { return gameid_; } else { return 0; } }
      set {
        _hasBits0 |= 1;
        gameid_ = value;
      }
    }
    /// <summary>Gets whether the "gameid" field is set</summary>
    public bool HasGameid {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "gameid" field</summary>
    public void ClearGameid() {
      // Clears bit 1 only.
      _hasBits0 &= ~1;
    }

    /// <summary>
    /// The full arguments string, i.e. 'game_name.exe arg1 arg2 --argument arg3'
    /// </summary>
    public string Arguments {
      // Stored as a single string. Nothing here splits or quotes it, and it reads "" when absent.
      get { return arguments_ ?? ""; }
      set {
        // Assigning null unsets the field.
        arguments_ = value;
      }
    }
    /// <summary>Gets whether the "arguments" field is set</summary>
    public bool HasArguments {
      get { return arguments_ != null; }
    }
    /// <summary>Clears the value of the "arguments" field</summary>
    public void ClearArguments() {
      // Discards the stored string.
      arguments_ = null;
    }
  }

  public sealed partial class GamesStartArguments : pb::IMessage<GamesStartArguments>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;     
    public pb::UnknownFieldSet UnknownFields {
      get { return _unknownFields; }
    }
    /// <summary>
    /// List of gameStartArguments
    /// </summary>
    public pbc::RepeatedField<global::Renvito.UserSettings.GameStartArguments> GameStartArguments {
      // In-place list. Nothing here prevents two entries for the same game id.
      get { return gameStartArguments_; }
    }
  }

  public sealed partial class News : pb::IMessage<News>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;     
    public pb::UnknownFieldSet UnknownFields {
      get { return _unknownFields; }
    }
    /// <summary>
    /// News display mode last used in News display tab
    /// </summary>
    public string DisplayMode {
      // Free-form text with no fixed set of values. Reads "" when absent.
      get { return displayMode_ ?? ""; }
      set {
        // Assigning null unsets the field.
        displayMode_ = value;
      }
    }
    /// <summary>Gets whether the "displayMode" field is set</summary>
    public bool HasDisplayMode {
      get { return displayMode_ != null; }
    }
    /// <summary>Clears the value of the "displayMode" field</summary>
    public void ClearDisplayMode() {
      // Discards the stored string.
      displayMode_ = null;
    }

    /// <summary>
    /// List of news filters
    /// </summary>
    public pbc::RepeatedField<string> Filter {
      // In-place list of strings; order and duplicates are kept.
      get { return filter_; }
    }
  }

  /// <summary>
  /// Promo tab id
  /// </summary>
  public sealed partial class PromoTab : pb::IMessage<PromoTab>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;     
    public pb::UnknownFieldSet UnknownFields {
      get { return _unknownFields; }
    }
    /// <summary>
    /// should be UINT32
    /// </summary>
    public uint PromoTabId {
      // Bit 1. Reads 0 when unset.
      get { if ((_hasBits0 & 1) != 0) { return promoTabId_; } else { return 0; } }
      set {
        _hasBits0 |= 1;
        promoTabId_ = value;
      }
    }
    /// <summary>Gets whether the "promoTabId" field is set</summary>
    public bool HasPromoTabId {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "promoTabId" field</summary>
    public void ClearPromoTabId() {
      // Clears bit 1 only.
      _hasBits0 &= ~1;
    }
  }

  public sealed partial class SeenPromoTabs : pb::IMessage<SeenPromoTabs>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;
    public pb::UnknownFieldSet UnknownFields {
      get { return _unknownFields; }
    }
    /// <summary>
    /// List of seen promo tabs
    /// </summary>
    public pbc::RepeatedField<global::Renvito.UserSettings.PromoTab> SeenPromoTabs_ {
      // The trailing underscore keeps this property's name distinct from its enclosing class.
      // Renaming it to SeenPromoTabs would not compile, and the name array in the descriptor setup
      // uses this exact spelling.
      get { return seenPromoTabs_; }
    }
  }

  /// <summary>
  /// This stores last time when the user have seen the shown spotlight for the given spotlight id.
  /// No deduplication happens here. So of the same ID happens twice, the member spotlight_shown_timestamp
  /// might occure more than once in the list of all SpotlightShownTimestamps.
  /// </summary>
  public sealed partial class SpotlightShownTimestamps : pb::IMessage<SpotlightShownTimestamps>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;     
    public pb::UnknownFieldSet UnknownFields {
      get { return _unknownFields; }
    }
    /// <summary>
    /// List of spotlight shown timestamps
    /// </summary>
    public pbc::RepeatedField<ulong> SpotlightShownTimestamp {
      // Raw 64-bit values in the order they were added. Repeats are allowed, as the summary says.
      get { return spotlightShownTimestamp_; }
    }
  }

  /// <summary>
  /// User settings
  /// </summary>
  public sealed partial class UserSettings : pb::IMessage<UserSettings>
      , pb::IBufferMessage      
  {
    private pb::UnknownFieldSet _unknownFields;     
    public pb::UnknownFieldSet UnknownFields {
      get { return _unknownFields; }
    }
    /// <summary>
    /// should never be removed to maintain backward compatibility reading newer versions
    /// </summary>
    public global::Renvito.UserSettings.FavouriteGames FavouriteGames {
      // Message-typed fields carry no presence bit. The property is null until assigned, so
      // readers must check for null before use.
      get { return favouriteGames_; }
      set {
        // Assigning null removes the sub-message.
        favouriteGames_ = value;
      }
    }

    /// <summary>
    /// should never be removed to maintain backward compatibility reading newer versions
    /// </summary>
    public global::Renvito.UserSettings.HiddenGames HiddenGames {
      // Null when not set.
      get { return hiddenGames_; }
      set {
        hiddenGames_ = value;
      }
    }

    /// <summary>
    /// should never be removed to maintain backward compatibility reading newer versions
    /// </summary>
    public global::Renvito.UserSettings.PlayedGames LastPlayedGames {
      // Null when not set.
      get { return lastPlayedGames_; }
      set {
        lastPlayedGames_ = value;
      }
    }

    /// <summary>
    /// should never be removed to maintain backward compatibility reading newer versions
    /// </summary>
    public global::Renvito.UserSettings.ProductBranches ProductBranches {
      // Null when not set.
      get { return productBranches_; }
      set {
        productBranches_ = value;
      }
    }

    /// <summary>
    /// should never be removed to maintain backward compatibility reading newer versions
    /// </summary>
    public global::Renvito.UserSettings.KnownBranches KnownBranches {
      // Null when not set.
      get { return knownBranches_; }
      set {
        knownBranches_ = value;
      }
    }

    /// <summary>
    /// don't upload crash reports
    /// </summary>
    public bool DontUploadCrashReports {
      // UserSettings spreads its scalar fields over bits 1 to 128 of _hasBits0. This field is bit
      // 1 and reads false when unset.
      get { if ((_hasBits0 & 1) != 0) { return dontUploadCrashReports_; } else { return false; } }
      set {
        _hasBits0 |= 1;
        dontUploadCrashReports_ = value;
      }
    }
    /// <summary>Gets whether the "dontUploadCrashReports" field is set</summary>
    public bool HasDontUploadCrashReports {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "dontUploadCrashReports" field</summary>
    public void ClearDontUploadCrashReports() {
      // Clears bit 1 only.
      _hasBits0 &= ~1;
    }

    /// <summary>
    /// should never be removed to maintain backward compatibility reading newer versions
    /// </summary>
    public global::Renvito.UserSettings.AutoPatching AutoPatching {
      // Null when not set.
      get { return autoPatching_; }
      set {
        autoPatching_ = value;
      }
    }

    public string ActivityStatus {
      // Reads "" when absent. Assigning null clears presence.
      get { return activityStatus_ ?? ""; }
      set {
        activityStatus_ = value;
      }
    }
    /// <summary>Gets whether the "activityStatus" field is set</summary>
    public bool HasActivityStatus {
      get { return activityStatus_ != null; }
    }
    /// <summary>Clears the value of the "activityStatus" field</summary>
    public void ClearActivityStatus() {
      // Discards the stored string.
      activityStatus_ = null;
    }

    /// <summary>
    /// remind to link Steam account
    /// </summary>
    public bool RemindMeOfSteamLinking {
      // Bit 2. Reads false when unset, so "never asked" and "declined" look the same without
      // HasRemindMeOfSteamLinking.
      get { if ((_hasBits0 & 2) != 0) { return remindMeOfSteamLinking_; } else { return false; } }
      set {
        _hasBits0 |= 2;
        remindMeOfSteamLinking_ = value;
      }
    }
    /// <summary>Gets whether the "remindMeOfSteamLinking" field is set</summary>
    public bool HasRemindMeOfSteamLinking {
      get { return (_hasBits0 & 2) != 0; }
    }
    /// <summary>Clears the value of the "remindMeOfSteamLinking" field</summary>
    public void ClearRemindMeOfSteamLinking() {
      // Clears bit 2 only.
      _hasBits0 &= ~2;
    }

    /// <summary>
    /// should never be removed to maintain backward compatibility reading newer versions
    /// </summary>
    public global::Renvito.UserSettings.GameLibrary GameLibrary {
      // Null when not set. The GameLibrary defaults above apply only once an instance exists.
      get { return gameLibrary_; }
      set {
        gameLibrary_ = value;
      }
    }

    /// <summary>
    /// should never be removed to maintain backward compatibility reading newer versions
    /// </summary>
    public global::Renvito.UserSettings.GamesStartArguments GamesStartArguments {
      // Null when not set.
      get { return gamesStartArguments_; }
      set {
        gamesStartArguments_ = value;
      }
    }

    /// <summary>
    /// The unix-time timestamp of the moment when the last video password that was entered expires, we
    /// display the security prompt window if this time is passed
    /// </summary>
    public ulong ExpiredSecurityPromptTimestamp {
      // Bit 4. An unset value reads as 0UL, which as unix time lies in the past.
      get { if ((_hasBits0 & 4) != 0) { return expiredSecurityPromptTimestamp_; } else { return 0UL; } }
      set {
        _hasBits0 |= 4;
        expiredSecurityPromptTimestamp_ = value;
      }
    }
    /// <summary>Gets whether the "expiredSecurityPromptTimestamp" field is set</summary>
    public bool HasExpiredSecurityPromptTimestamp {
      get { return (_hasBits0 & 4) != 0; }
    }
    /// <summary>Clears the value of the "expiredSecurityPromptTimestamp" field</summary>
    public void ClearExpiredSecurityPromptTimestamp() {
      // Clears bit 4; the getter then returns 0UL.
      _hasBits0 &= ~4;
    }

    /// <summary>
    /// The last dismissed promo bubble id.
    /// </summary>
    public string LastDismissedPromoBubbleId {
      // Reads "" when absent. Assigning null clears presence.
      get { return lastDismissedPromoBubbleId_ ?? ""; }
      set {
        lastDismissedPromoBubbleId_ = value;
      }
    }
    /// <summary>Gets whether the "lastDismissedPromoBubbleId" field is set</summary>
    public bool HasLastDismissedPromoBubbleId {
      get { return lastDismissedPromoBubbleId_ != null; }
    }
    /// <summary>Clears the value of the "lastDismissedPromoBubbleId" field</summary>
    public void ClearLastDismissedPromoBubbleId() {
      // Discards the stored string.
      lastDismissedPromoBubbleId_ = null;
    }

    /// <summary>
    /// should never be removed to maintain backward compatibility reading newer versions
    /// </summary>
    public global::Renvito.UserSettings.News News {
      // Null when not set.
      get { return news_; }
      set {
        news_ = value;
      }
    }

    /// <summary>
    /// <list type="bullet">
    /// <item><description><c>SecurityPromptState_None</c> = <c>0</c></description></item>
    /// <item><description><c>SecurityPromptState_2FA</c> = <c>1</c></description></item>
    /// <item><description><c>SecurityPromptState_EmailVerification</c> = <c>2</c></description></item>
    /// <item><description><c>SecurityPromptState_PhoneCollection</c> = <c>3</c></description></item>
    /// </list>
    /// <para>Default: <c>SecurityPromptState_None</c></para>
    /// </summary>
    public global::Renvito.UserSettings.SecurityPromptState LastSecurityPromptState {
      // Bit 8. Reads None when unset. Any number can be stored, including ones with no named
      // member.
      get { if ((_hasBits0 & 8) != 0) { return lastSecurityPromptState_; } else { return global::Renvito.UserSettings.SecurityPromptState.SecurityPromptState_None; } }
      set {
        _hasBits0 |= 8;
        lastSecurityPromptState_ = value;
      }
    }
    /// <summary>Gets whether the "lastSecurityPromptState" field is set</summary>
    public bool HasLastSecurityPromptState {
      get { return (_hasBits0 & 8) != 0; }
    }
    /// <summary>Clears the value of the "lastSecurityPromptState" field</summary>
    public void ClearLastSecurityPromptState() {
      // Clears bit 8; the getter then returns None.
      _hasBits0 &= ~8;
    }

    /// <summary>
    /// The unix-time timestamp of the moment when the last video email verification prompt dismissed
    /// </summary>
    public ulong LastEmailVerificPromptTimestamp {
      // Bit 16. Reads 0UL when unset.
      get { if ((_hasBits0 & 16) != 0) { return lastEmailVerificPromptTimestamp_; } else { return 0UL; } }
      set {
        _hasBits0 |= 16;
        lastEmailVerificPromptTimestamp_ = value;
      }
    }
    /// <summary>Gets whether the "lastEmailVerificPromptTimestamp" field is set</summary>
    public bool HasLastEmailVerificPromptTimestamp {
      get { return (_hasBits0 & 16) != 0; }
    }
    /// <summary>Clears the value of the "lastEmailVerificPromptTimestamp" field</summary>
    public void ClearLastEmailVerificPromptTimestamp() {
      // Clears bit 16 only.
      _hasBits0 &= ~16;
    }

    /// <summary>
    /// The last dissmissed uplayplus bubble id.
    /// </summary>
    public string Lastdissmisseduplayplusbubbleid {
      // The property name follows the field name as it stands. Reads "" when absent.
      get { return lastdissmisseduplayplusbubbleid_ ?? ""; }
      set {
        lastdissmisseduplayplusbubbleid_ = value;
      }
    }
    /// <summary>Gets whether the "lastdissmisseduplayplusbubbleid" field is set</summary>
    public bool HasLastdissmisseduplayplusbubbleid {
      get { return lastdissmisseduplayplusbubbleid_ != null; }
    }
    /// <summary>Clears the value of the "lastdissmisseduplayplusbubbleid" field</summary>
    public void ClearLastdissmisseduplayplusbubbleid() {
      // Discards the stored string.
      lastdissmisseduplayplusbubbleid_ = null;
    }

    /// <summary>
    /// Whether the expiration or the unavailable banner is disabled
    /// </summary>
    public bool Isexpirationbannerdisabled {
      // Bit 32. Reads false when unset.
      get { if ((_hasBits0 & 32) != 0) { return isexpirationbannerdisabled_; } else { return false; } }
      set {
        _hasBits0 |= 32;
        isexpirationbannerdisabled_ = value;
      }
    }
    /// <summary>Gets whether the "isexpirationbannerdisabled" field is set</summary>
    public bool HasIsexpirationbannerdisabled {
      get { return (_hasBits0 & 32) != 0; }
    }
    /// <summary>Clears the value of the "isexpirationbannerdisabled" field</summary>
    public void ClearIsexpirationbannerdisabled() {
      // Clears bit 32 only.
      _hasBits0 &= ~32;
    }

    /// <summary>
    /// should never be removed to maintain backward compatibility reading newer versions
    /// </summary>
    public global::Renvito.UserSettings.SeenPromoTabs SeenPromoTabs {
      // Null when not set.
      get { return seenPromoTabs_; }
      set {
        seenPromoTabs_ = value;
      }
    }

    /// <summary>
    /// Whether the expiration/unavailable banner is disabled
    /// </summary>
    public bool Isunavailablebannerdisabled {
      // Bit 64. It is independent of Isexpirationbannerdisabled, because each flag has its own
      // bit.
      get { if ((_hasBits0 & 64) != 0) { return isunavailablebannerdisabled_; } else { return false; } }
      set {
        _hasBits0 |= 64;
        isunavailablebannerdisabled_ = value;
      }
    }
    /// <summary>Gets whether the "isunavailablebannerdisabled" field is set</summary>
    public bool HasIsunavailablebannerdisabled {
      get { return (_hasBits0 & 64) != 0; }
    }
    /// <summary>Clears the value of the "isunavailablebannerdisabled" field</summary>
    public void ClearIsunavailablebannerdisabled() {
      // Clears bit 64 only.
      _hasBits0 &= ~64;
    }

    /// <summary>
    /// should never be removed to maintain backward compatibility reading newer versions
    /// </summary>
    public global::Renvito.UserSettings.SpotlightShownTimestamps SpotlightShownTimestamps {
      // Null when not set.
      get { return spotlightShownTimestamps_; }
      set {
        spotlightShownTimestamps_ = value;
      }
    }

    /// <summary>
    /// Whether the user still sees the beta connect prompt
    /// </summary>
    public bool ConnectBetaPromoDismissed {
      // Bit 128, the last bit of the low byte. A further scalar field would take 256. Reads false
      // when unset.
      get { if ((_hasBits0 & 128) != 0) { return connectBetaPromoDismissed_; } else { return false; } }
      set {
        _hasBits0 |= 128;
        connectBetaPromoDismissed_ = value;
      }
    }
    /// <summary>Gets whether the "connectBetaPromoDismissed" field is set</summary>
    public bool HasConnectBetaPromoDismissed {
      get { return (_hasBits0 & 128) != 0; }
    }
    /// <summary>Clears the value of the "connectBetaPromoDismissed" field</summary>
    public void ClearConnectBetaPromoDismissed() {
      // Clears bit 128 only.
      _hasBits0 &= ~128;
    }

    /// <summary>
    /// should never be removed to maintain backward compatibility reading newer versions
    /// </summary>
    public global::Renvito.UserSettings.SteamGames SteamGames {
      // Null when not set.
      get { return steamGames_; }
      set {
        steamGames_ = value;
      }
    }

  }

  #endregion

  #region Enums
  /// <summary>
  /// Values are stored as numbers, so renumbering a member changes how saved settings are read. New
  /// members need new numbers.
  /// </summary>
  public enum GameLibraryStyle {
    GameLibraryStyle_Thumbs = 0,
    GameLibraryStyle_List = 1,
  }

  /// <summary>
  /// Medium (1) is the default used by GameLibrary.ThumbSize, not the zero member.
  /// </summary>
  public enum GameLibraryThumbSize {
    GameLibraryThumbSize_Small = 0,
    GameLibraryThumbSize_Medium = 1,
    GameLibraryThumbSize_Large = 2,
  }

  /// <summary>
  /// Stored by number; Wide (0) is the default.
  /// </summary>
  public enum GameLibraryListStyle {
    GameLibraryListStyle_Wide = 0,
    GameLibraryListStyle_Narrow = 1,
  }

  /// <summary>
  /// Stored by number in LastSecurityPromptState. Existing numbers must keep their meaning for
  /// saved data to read back the same.
  /// </summary>
  public enum SecurityPromptState {
    SecurityPromptState_None = 0,
    SecurityPromptState_2FA = 1,
    SecurityPromptState_EmailVerification = 2,
    SecurityPromptState_PhoneCollection = 3,
  }

  #endregion

}

#endregion Designer generated code
