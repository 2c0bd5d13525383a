#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Renvito.UserSettings {

  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed partial class UserSettings : pb::IMessage<UserSettings>, pb::IBufferMessage {
    private static readonly pb::MessageParser<UserSettings> _parser = new pb::MessageParser<UserSettings>(() => new UserSettings());
    private int _hasBits0;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0079:Remove unnecessary suppression", Justification = "required by tools in future versions")]
    public static pb::MessageParser<UserSettings> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0079:Remove unnecessary suppression", Justification = "required by tools in future versions")]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::Renvito.UserSettings.UserSettingsReflection.Descriptor.MessageTypes[21]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public UserSettings() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public UserSettings(UserSettings other) : this() {
      _hasBits0 = other._hasBits0;
      favouriteGames_ = other.favouriteGames_ != null ? other.favouriteGames_.Clone() : null;
      hiddenGames_ = other.hiddenGames_ != null ? other.hiddenGames_.Clone() : null;
      lastPlayedGames_ = other.lastPlayedGames_ != null ? other.lastPlayedGames_.Clone() : null;
      productBranches_ = other.productBranches_ != null ? other.productBranches_.Clone() : null;
      knownBranches_ = other.knownBranches_ != null ? other.knownBranches_.Clone() : null;
      dontUploadCrashReports_ = other.dontUploadCrashReports_;
      autoPatching_ = other.autoPatching_ != null ? other.autoPatching_.Clone() : null;
      activityStatus_ = other.activityStatus_;
      remindMeOfSteamLinking_ = other.remindMeOfSteamLinking_;
      gameLibrary_ = other.gameLibrary_ != null ? other.gameLibrary_.Clone() : null;
      gamesStartArguments_ = other.gamesStartArguments_ != null ? other.gamesStartArguments_.Clone() : null;
      expiredSecurityPromptTimestamp_ = other.expiredSecurityPromptTimestamp_;
      lastDismissedPromoBubbleId_ = other.lastDismissedPromoBubbleId_;
      news_ = other.news_ != null ? other.news_.Clone() : null;
      lastSecurityPromptState_ = other.lastSecurityPromptState_;
      lastEmailVerificPromptTimestamp_ = other.lastEmailVerificPromptTimestamp_;
      lastdissmisseduplayplusbubbleid_ = other.lastdissmisseduplayplusbubbleid_;
      isexpirationbannerdisabled_ = other.isexpirationbannerdisabled_;
      seenPromoTabs_ = other.seenPromoTabs_ != null ? other.seenPromoTabs_.Clone() : null;
      isunavailablebannerdisabled_ = other.isunavailablebannerdisabled_;
      spotlightShownTimestamps_ = other.spotlightShownTimestamps_ != null ? other.spotlightShownTimestamps_.Clone() : null;
      connectBetaPromoDismissed_ = other.connectBetaPromoDismissed_;
      steamGames_ = other.steamGames_ != null ? other.steamGames_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public UserSettings Clone() {
      return new UserSettings(this);
    }

    /// <summary>Field number for the "favourite_games" field.</summary>
    public const int FavouriteGamesFieldNumber = 1;
    private global::Renvito.UserSettings.FavouriteGames favouriteGames_;

    /// <summary>Field number for the "hidden_games" field.</summary>
    public const int HiddenGamesFieldNumber = 2;
    private global::Renvito.UserSettings.HiddenGames hiddenGames_;

    /// <summary>Field number for the "last_played_games" field.</summary>
    public const int LastPlayedGamesFieldNumber = 4;
    private global::Renvito.UserSettings.PlayedGames lastPlayedGames_;

    /// <summary>Field number for the "product_branches" field.</summary>
    public const int ProductBranchesFieldNumber = 5;
    private global::Renvito.UserSettings.ProductBranches productBranches_;

    /// <summary>Field number for the "known_branches" field.</summary>
    public const int KnownBranchesFieldNumber = 6;
    private global::Renvito.UserSettings.KnownBranches knownBranches_;

    /// <summary>Field number for the "dont_upload_crash_reports" field.</summary>
    public const int DontUploadCrashReportsFieldNumber = 7;
    private static readonly bool DontUploadCrashReportsDefaultValue = false;

    private bool dontUploadCrashReports_;

    /// <summary>Field number for the "auto_patching" field.</summary>
    public const int AutoPatchingFieldNumber = 8;
    private global::Renvito.UserSettings.AutoPatching autoPatching_;

    /// <summary>Field number for the "activity_status" field.</summary>
    public const int ActivityStatusFieldNumber = 9;
    private static readonly string ActivityStatusDefaultValue = "";

    private string activityStatus_;

    /// <summary>Field number for the "remind_me_of_steam_linking" field.</summary>
    public const int RemindMeOfSteamLinkingFieldNumber = 13;
    private static readonly bool RemindMeOfSteamLinkingDefaultValue = false;

    private bool remindMeOfSteamLinking_;

    /// <summary>Field number for the "game_library" field.</summary>
    public const int GameLibraryFieldNumber = 14;
    private global::Renvito.UserSettings.GameLibrary gameLibrary_;

    /// <summary>Field number for the "games_start_arguments" field.</summary>
    public const int GamesStartArgumentsFieldNumber = 16;
    private global::Renvito.UserSettings.GamesStartArguments gamesStartArguments_;

    /// <summary>Field number for the "expired_security_prompt_timestamp" field.</summary>
    public const int ExpiredSecurityPromptTimestampFieldNumber = 17;
    private static readonly ulong ExpiredSecurityPromptTimestampDefaultValue = 0UL;

    private ulong expiredSecurityPromptTimestamp_;

    /// <summary>Field number for the "last_dismissed_promo_bubble_id" field.</summary>
    public const int LastDismissedPromoBubbleIdFieldNumber = 18;
    private static readonly string LastDismissedPromoBubbleIdDefaultValue = "";

    private string lastDismissedPromoBubbleId_;

    /// <summary>Field number for the "news" field.</summary>
    public const int NewsFieldNumber = 19;
    private global::Renvito.UserSettings.News news_;

    /// <summary>Field number for the "last_security_prompt_state" field.</summary>
    public const int LastSecurityPromptStateFieldNumber = 20;
    private static readonly global::Renvito.UserSettings.SecurityPromptState LastSecurityPromptStateDefaultValue = global::Renvito.UserSettings.SecurityPromptState.SecurityPromptState_None;

    private global::Renvito.UserSettings.SecurityPromptState lastSecurityPromptState_;

    /// <summary>Field number for the "last_email_verific_prompt_timestamp" field.</summary>
    public const int LastEmailVerificPromptTimestampFieldNumber = 21;
    private static readonly ulong LastEmailVerificPromptTimestampDefaultValue = 0UL;

    private ulong lastEmailVerificPromptTimestamp_;

    /// <summary>Field number for the "lastdissmisseduplayplusbubbleid" field.</summary>
    public const int LastdissmisseduplayplusbubbleidFieldNumber = 22;
    private static readonly string LastdissmisseduplayplusbubbleidDefaultValue = "";

    private string lastdissmisseduplayplusbubbleid_;

    /// <summary>Field number for the "isexpirationbannerdisabled" field.</summary>
    public const int IsexpirationbannerdisabledFieldNumber = 23;
    private static readonly bool IsexpirationbannerdisabledDefaultValue = false;

    private bool isexpirationbannerdisabled_;

    /// <summary>Field number for the "seen_promo_tabs" field.</summary>
    public const int SeenPromoTabsFieldNumber = 24;
    private global::Renvito.UserSettings.SeenPromoTabs seenPromoTabs_;

    /// <summary>Field number for the "isunavailablebannerdisabled" field.</summary>
    public const int IsunavailablebannerdisabledFieldNumber = 25;
    private static readonly bool IsunavailablebannerdisabledDefaultValue = false;

    private bool isunavailablebannerdisabled_;

    /// <summary>Field number for the "spotlight_shown_timestamps" field.</summary>
    public const int SpotlightShownTimestampsFieldNumber = 26;
    private global::Renvito.UserSettings.SpotlightShownTimestamps spotlightShownTimestamps_;

    /// <summary>Field number for the "connect_beta_promo_dismissed" field.</summary>
    public const int ConnectBetaPromoDismissedFieldNumber = 27;
    private static readonly bool ConnectBetaPromoDismissedDefaultValue = false;

    private bool connectBetaPromoDismissed_;

    /// <summary>Field number for the "steam_games" field.</summary>
    public const int SteamGamesFieldNumber = 28;
    private global::Renvito.UserSettings.SteamGames steamGames_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0079:Remove unnecessary suppression", Justification = "required by tools in future versions")]
    public override bool Equals(object other) {
      return Equals(other as UserSettings);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0079:Remove unnecessary suppression", Justification = "required by tools in future versions")]
    public bool Equals(UserSettings other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (!object.Equals(FavouriteGames, other.FavouriteGames)) return false;
      if (!object.Equals(HiddenGames, other.HiddenGames)) return false;
      if (!object.Equals(LastPlayedGames, other.LastPlayedGames)) return false;
      if (!object.Equals(ProductBranches, other.ProductBranches)) return false;
      if (!object.Equals(KnownBranches, other.KnownBranches)) return false;
      if (DontUploadCrashReports != other.DontUploadCrashReports) return false;
      if (!object.Equals(AutoPatching, other.AutoPatching)) return false;
      if (ActivityStatus != other.ActivityStatus) return false;
      if (RemindMeOfSteamLinking != other.RemindMeOfSteamLinking) return false;
      if (!object.Equals(GameLibrary, other.GameLibrary)) return false;
      if (!object.Equals(GamesStartArguments, other.GamesStartArguments)) return false;
      if (ExpiredSecurityPromptTimestamp != other.ExpiredSecurityPromptTimestamp) return false;
      if (LastDismissedPromoBubbleId != other.LastDismissedPromoBubbleId) return false;
      if (!object.Equals(News, other.News)) return false;
      if (LastSecurityPromptState != other.LastSecurityPromptState) return false;
      if (LastEmailVerificPromptTimestamp != other.LastEmailVerificPromptTimestamp) return false;
      if (Lastdissmisseduplayplusbubbleid != other.Lastdissmisseduplayplusbubbleid) return false;
      if (Isexpirationbannerdisabled != other.Isexpirationbannerdisabled) return false;
      if (!object.Equals(SeenPromoTabs, other.SeenPromoTabs)) return false;
      if (Isunavailablebannerdisabled != other.Isunavailablebannerdisabled) return false;
      if (!object.Equals(SpotlightShownTimestamps, other.SpotlightShownTimestamps)) return false;
      if (ConnectBetaPromoDismissed != other.ConnectBetaPromoDismissed) return false;
      if (!object.Equals(SteamGames, other.SteamGames)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0079:Remove unnecessary suppression", Justification = "required by tools in future versions")]
    public override int GetHashCode() {
      int hash = 1;
      if (favouriteGames_ != null) hash ^= FavouriteGames.GetHashCode();
      if (hiddenGames_ != null) hash ^= HiddenGames.GetHashCode();
      if (lastPlayedGames_ != null) hash ^= LastPlayedGames.GetHashCode();
      if (productBranches_ != null) hash ^= ProductBranches.GetHashCode();
      if (knownBranches_ != null) hash ^= KnownBranches.GetHashCode();
      if (HasDontUploadCrashReports) hash ^= DontUploadCrashReports.GetHashCode();
      if (autoPatching_ != null) hash ^= AutoPatching.GetHashCode();
      if (HasActivityStatus) hash ^= ActivityStatus.GetHashCode();
      if (HasRemindMeOfSteamLinking) hash ^= RemindMeOfSteamLinking.GetHashCode();
      if (gameLibrary_ != null) hash ^= GameLibrary.GetHashCode();
      if (gamesStartArguments_ != null) hash ^= GamesStartArguments.GetHashCode();
      if (HasExpiredSecurityPromptTimestamp) hash ^= ExpiredSecurityPromptTimestamp.GetHashCode();
      if (HasLastDismissedPromoBubbleId) hash ^= LastDismissedPromoBubbleId.GetHashCode();
      if (news_ != null) hash ^= News.GetHashCode();
      if (HasLastSecurityPromptState) hash ^= LastSecurityPromptState.GetHashCode();
      if (HasLastEmailVerificPromptTimestamp) hash ^= LastEmailVerificPromptTimestamp.GetHashCode();
      if (HasLastdissmisseduplayplusbubbleid) hash ^= Lastdissmisseduplayplusbubbleid.GetHashCode();
      if (HasIsexpirationbannerdisabled) hash ^= Isexpirationbannerdisabled.GetHashCode();
      if (seenPromoTabs_ != null) hash ^= SeenPromoTabs.GetHashCode();
      if (HasIsunavailablebannerdisabled) hash ^= Isunavailablebannerdisabled.GetHashCode();
      if (spotlightShownTimestamps_ != null) hash ^= SpotlightShownTimestamps.GetHashCode();
      if (HasConnectBetaPromoDismissed) hash ^= ConnectBetaPromoDismissed.GetHashCode();
      if (steamGames_ != null) hash ^= SteamGames.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0079:Remove unnecessary suppression", Justification = "required by tools in future versions")]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0079:Remove unnecessary suppression", Justification = "required by tools in future versions")]
    public void WriteTo(pb::CodedOutputStream output) {
      #if !GOOGLE_PROTOBUF_REFSTRUCT_COMPATIBILITY_MODE
      output.WriteRawMessage(this);
      #else
      if (favouriteGames_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(FavouriteGames);
      }
      if (hiddenGames_ != null) {
        output.WriteRawTag(18);
        output.WriteMessage(HiddenGames);
      }
      if (lastPlayedGames_ != null) {
        output.WriteRawTag(34);
        output.WriteMessage(LastPlayedGames);
      }
      if (productBranches_ != null) {
        output.WriteRawTag(42);
        output.WriteMessage(ProductBranches);
      }
      if (knownBranches_ != null) {
        output.WriteRawTag(50);
        output.WriteMessage(KnownBranches);
      }
      if (HasDontUploadCrashReports) {
        output.WriteRawTag(56);
        output.WriteBool(DontUploadCrashReports);
      }
      if (autoPatching_ != null) {
        output.WriteRawTag(66);
        output.WriteMessage(AutoPatching);
      }
      if (HasActivityStatus) {
        output.WriteRawTag(74);
        output.WriteString(ActivityStatus);
      }
      if (HasRemindMeOfSteamLinking) {
        output.WriteRawTag(104);
        output.WriteBool(RemindMeOfSteamLinking);
      }
      if (gameLibrary_ != null) {
        output.WriteRawTag(114);
        output.WriteMessage(GameLibrary);
      }
      if (gamesStartArguments_ != null) {
        output.WriteRawTag(130, 1);
        output.WriteMessage(GamesStartArguments);
      }
      if (HasExpiredSecurityPromptTimestamp) {
        output.WriteRawTag(136, 1);
        output.WriteUInt64(ExpiredSecurityPromptTimestamp);
      }
      if (HasLastDismissedPromoBubbleId) {
        output.WriteRawTag(146, 1);
        output.WriteString(LastDismissedPromoBubbleId);
      }
      if (news_ != null) {
        output.WriteRawTag(154, 1);
        output.WriteMessage(News);
      }
      if (HasLastSecurityPromptState) {
        output.WriteRawTag(160, 1);
        output.WriteEnum((int) LastSecurityPromptState);
      }
      if (HasLastEmailVerificPromptTimestamp) {
        output.WriteRawTag(168, 1);
        output.WriteUInt64(LastEmailVerificPromptTimestamp);
      }
      if (HasLastdissmisseduplayplusbubbleid) {
        output.WriteRawTag(178, 1);
        output.WriteString(Lastdissmisseduplayplusbubbleid);
      }
      if (HasIsexpirationbannerdisabled) {
        output.WriteRawTag(184, 1);
        output.WriteBool(Isexpirationbannerdisabled);
      }
      if (seenPromoTabs_ != null) {
        output.WriteRawTag(194, 1);
        output.WriteMessage(SeenPromoTabs);
      }
      if (HasIsunavailablebannerdisabled) {
        output.WriteRawTag(200, 1);
        output.WriteBool(Isunavailablebannerdisabled);
      }
      if (spotlightShownTimestamps_ != null) {
        output.WriteRawTag(210, 1);
        output.WriteMessage(SpotlightShownTimestamps);
      }
      if (HasConnectBetaPromoDismissed) {
        output.WriteRawTag(216, 1);
        output.WriteBool(ConnectBetaPromoDismissed);
      }
      if (steamGames_ != null) {
        output.WriteRawTag(226, 1);
        output.WriteMessage(SteamGames);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(output);
      }
      #endif
    }

    #if !GOOGLE_PROTOBUF_REFSTRUCT_COMPATIBILITY_MODE
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0079:Remove unnecessary suppression", Justification = "required by tools in future versions")]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (favouriteGames_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(FavouriteGames);
      }
      if (hiddenGames_ != null) {
        output.WriteRawTag(18);
        output.WriteMessage(HiddenGames);
      }
      if (lastPlayedGames_ != null) {
        output.WriteRawTag(34);
        output.WriteMessage(LastPlayedGames);
      }
      if (productBranches_ != null) {
        output.WriteRawTag(42);
        output.WriteMessage(ProductBranches);
      }
      if (knownBranches_ != null) {
        output.WriteRawTag(50);
        output.WriteMessage(KnownBranches);
      }
      if (HasDontUploadCrashReports) {
        output.WriteRawTag(56);
        output.WriteBool(DontUploadCrashReports);
      }
      if (autoPatching_ != null) {
        output.WriteRawTag(66);
        output.WriteMessage(AutoPatching);
      }
      if (HasActivityStatus) {
        output.WriteRawTag(74);
        output.WriteString(ActivityStatus);
      }
      if (HasRemindMeOfSteamLinking) {
        output.WriteRawTag(104);
        output.WriteBool(RemindMeOfSteamLinking);
      }
      if (gameLibrary_ != null) {
        output.WriteRawTag(114);
        output.WriteMessage(GameLibrary);
      }
      if (gamesStartArguments_ != null) {
        output.WriteRawTag(130, 1);
        output.WriteMessage(GamesStartArguments);
      }
      if (HasExpiredSecurityPromptTimestamp) {
        output.WriteRawTag(136, 1);
        output.WriteUInt64(ExpiredSecurityPromptTimestamp);
      }
      if (HasLastDismissedPromoBubbleId) {
        output.WriteRawTag(146, 1);
        output.WriteString(LastDismissedPromoBubbleId);
      }
      if (news_ != null) {
        output.WriteRawTag(154, 1);
        output.WriteMessage(News);
      }
      if (HasLastSecurityPromptState) {
        output.WriteRawTag(160, 1);
        output.WriteEnum((int) LastSecurityPromptState);
      }
      if (HasLastEmailVerificPromptTimestamp) {
        output.WriteRawTag(168, 1);
        output.WriteUInt64(LastEmailVerificPromptTimestamp);
      }
      if (HasLastdissmisseduplayplusbubbleid) {
        output.WriteRawTag(178, 1);
        output.WriteString(Lastdissmisseduplayplusbubbleid);
      }
      if (HasIsexpirationbannerdisabled) {
        output.WriteRawTag(184, 1);
        output.WriteBool(Isexpirationbannerdisabled);
      }
      if (seenPromoTabs_ != null) {
        output.WriteRawTag(194, 1);
        output.WriteMessage(SeenPromoTabs);
      }
      if (HasIsunavailablebannerdisabled) {
        output.WriteRawTag(200, 1);
        output.WriteBool(Isunavailablebannerdisabled);
      }
      if (spotlightShownTimestamps_ != null) {
        output.WriteRawTag(210, 1);
        output.WriteMessage(SpotlightShownTimestamps);
      }
      if (HasConnectBetaPromoDismissed) {
        output.WriteRawTag(216, 1);
        output.WriteBool(ConnectBetaPromoDismissed);
      }
      if (steamGames_ != null) {
        output.WriteRawTag(226, 1);
        output.WriteMessage(SteamGames);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }
    #endif

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0079:Remove unnecessary suppression", Justification = "required by tools in future versions")]
    public int CalculateSize() {
      int size = 0;
      if (favouriteGames_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(FavouriteGames);
      }
      if (hiddenGames_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(HiddenGames);
      }
      if (lastPlayedGames_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(LastPlayedGames);
      }
      if (productBranches_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(ProductBranches);
      }
      if (knownBranches_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(KnownBranches);
      }
      if (HasDontUploadCrashReports) {
        size += 1 + 1;
      }
      if (autoPatching_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(AutoPatching);
      }
      if (HasActivityStatus) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ActivityStatus);
      }
      if (HasRemindMeOfSteamLinking) {
        size += 1 + 1;
      }
      if (gameLibrary_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(GameLibrary);
      }
      if (gamesStartArguments_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(GamesStartArguments);
      }
      if (HasExpiredSecurityPromptTimestamp) {
        size += 2 + pb::CodedOutputStream.ComputeUInt64Size(ExpiredSecurityPromptTimestamp);
      }
      if (HasLastDismissedPromoBubbleId) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(LastDismissedPromoBubbleId);
      }
      if (news_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(News);
      }
      if (HasLastSecurityPromptState) {
        size += 2 + pb::CodedOutputStream.ComputeEnumSize((int) LastSecurityPromptState);
      }
      if (HasLastEmailVerificPromptTimestamp) {
        size += 2 + pb::CodedOutputStream.ComputeUInt64Size(LastEmailVerificPromptTimestamp);
      }
      if (HasLastdissmisseduplayplusbubbleid) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(Lastdissmisseduplayplusbubbleid);
      }
      if (HasIsexpirationbannerdisabled) {
        size += 2 + 1;
      }
      if (seenPromoTabs_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(SeenPromoTabs);
      }
      if (HasIsunavailablebannerdisabled) {
        size += 2 + 1;
      }
      if (spotlightShownTimestamps_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(SpotlightShownTimestamps);
      }
      if (HasConnectBetaPromoDismissed) {
        size += 2 + 1;
      }
      if (steamGames_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(SteamGames);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0079:Remove unnecessary suppression", Justification = "required by tools in future versions")]
    public void MergeFrom(UserSettings other) {
      if (other == null) {
        return;
      }
      if (other.favouriteGames_ != null) {
        if (favouriteGames_ == null) {
          FavouriteGames = new global::Renvito.UserSettings.FavouriteGames();
        }
        FavouriteGames.MergeFrom(other.FavouriteGames);
      }
      if (other.hiddenGames_ != null) {
        if (hiddenGames_ == null) {
          HiddenGames = new global::Renvito.UserSettings.HiddenGames();
        }
        HiddenGames.MergeFrom(other.HiddenGames);
      }
      if (other.lastPlayedGames_ != null) {
        if (lastPlayedGames_ == null) {
          LastPlayedGames = new global::Renvito.UserSettings.PlayedGames();
        }
        LastPlayedGames.MergeFrom(other.LastPlayedGames);
      }
      if (other.productBranches_ != null) {
        if (productBranches_ == null) {
          ProductBranches = new global::Renvito.UserSettings.ProductBranches();
        }
        ProductBranches.MergeFrom(other.ProductBranches);
      }
      if (other.knownBranches_ != null) {
        if (knownBranches_ == null) {
          KnownBranches = new global::Renvito.UserSettings.KnownBranches();
        }
        KnownBranches.MergeFrom(other.KnownBranches);
      }
      if (other.HasDontUploadCrashReports) {
        DontUploadCrashReports = other.DontUploadCrashReports;
      }
      if (other.autoPatching_ != null) {
        if (autoPatching_ == null) {
          AutoPatching = new global::Renvito.UserSettings.AutoPatching();
        }
        AutoPatching.MergeFrom(other.AutoPatching);
      }
      if (other.HasActivityStatus) {
        ActivityStatus = other.ActivityStatus;
      }
      if (other.HasRemindMeOfSteamLinking) {
        RemindMeOfSteamLinking = other.RemindMeOfSteamLinking;
      }
      if (other.gameLibrary_ != null) {
        if (gameLibrary_ == null) {
          GameLibrary = new global::Renvito.UserSettings.GameLibrary();
        }
        GameLibrary.MergeFrom(other.GameLibrary);
      }
      if (other.gamesStartArguments_ != null) {
        if (gamesStartArguments_ == null) {
          GamesStartArguments = new global::Renvito.UserSettings.GamesStartArguments();
        }
        GamesStartArguments.MergeFrom(other.GamesStartArguments);
      }
      if (other.HasExpiredSecurityPromptTimestamp) {
        ExpiredSecurityPromptTimestamp = other.ExpiredSecurityPromptTimestamp;
      }
      if (other.HasLastDismissedPromoBubbleId) {
        LastDismissedPromoBubbleId = other.LastDismissedPromoBubbleId;
      }
      if (other.news_ != null) {
        if (news_ == null) {
          News = new global::Renvito.UserSettings.News();
        }
        News.MergeFrom(other.News);
      }
      if (other.HasLastSecurityPromptState) {
        LastSecurityPromptState = other.LastSecurityPromptState;
      }
      if (other.HasLastEmailVerificPromptTimestamp) {
        LastEmailVerificPromptTimestamp = other.LastEmailVerificPromptTimestamp;
      }
      if (other.HasLastdissmisseduplayplusbubbleid) {
        Lastdissmisseduplayplusbubbleid = other.Lastdissmisseduplayplusbubbleid;
      }
      if (other.HasIsexpirationbannerdisabled) {
        Isexpirationbannerdisabled = other.Isexpirationbannerdisabled;
      }
      if (other.seenPromoTabs_ != null) {
        if (seenPromoTabs_ == null) {
          SeenPromoTabs = new global::Renvito.UserSettings.SeenPromoTabs();
        }
        SeenPromoTabs.MergeFrom(other.SeenPromoTabs);
      }
      if (other.HasIsunavailablebannerdisabled) {
        Isunavailablebannerdisabled = other.Isunavailablebannerdisabled;
      }
      if (other.spotlightShownTimestamps_ != null) {
        if (spotlightShownTimestamps_ == null) {
          SpotlightShownTimestamps = new global::Renvito.UserSettings.SpotlightShownTimestamps();
        }
        SpotlightShownTimestamps.MergeFrom(other.SpotlightShownTimestamps);
      }
      if (other.HasConnectBetaPromoDismissed) {
        ConnectBetaPromoDismissed = other.ConnectBetaPromoDismissed;
      }
      if (other.steamGames_ != null) {
        if (steamGames_ == null) {
          SteamGames = new global::Renvito.UserSettings.SteamGames();
        }
        SteamGames.MergeFrom(other.SteamGames);
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0079:Remove unnecessary suppression", Justification = "required by tools in future versions")]
    public void MergeFrom(pb::CodedInputStream input) {
      #if !GOOGLE_PROTOBUF_REFSTRUCT_COMPATIBILITY_MODE
      input.ReadRawMessage(this);
      #else
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
            break;
          case 10: {
            if (favouriteGames_ == null) {
              FavouriteGames = new global::Renvito.UserSettings.FavouriteGames();
            }
            input.ReadMessage(FavouriteGames);
            break;
          }
          case 18: {
            if (hiddenGames_ == null) {
              HiddenGames = new global::Renvito.UserSettings.HiddenGames();
            }
            input.ReadMessage(HiddenGames);
            break;
          }
          case 34: {
            if (lastPlayedGames_ == null) {
              LastPlayedGames = new global::Renvito.UserSettings.PlayedGames();
            }
            input.ReadMessage(LastPlayedGames);
            break;
          }
          case 42: {
            if (productBranches_ == null) {
              ProductBranches = new global::Renvito.UserSettings.ProductBranches();
            }
            input.ReadMessage(ProductBranches);
            break;
          }
          case 50: {
            if (knownBranches_ == null) {
              KnownBranches = new global::Renvito.UserSettings.KnownBranches();
            }
            input.ReadMessage(KnownBranches);
            break;
          }
          case 56: {
            DontUploadCrashReports = input.ReadBool();
            break;
          }
          case 66: {
            if (autoPatching_ == null) {
              AutoPatching = new global::Renvito.UserSettings.AutoPatching();
            }
            input.ReadMessage(AutoPatching);
            break;
          }
          case 74: {
            ActivityStatus = input.ReadString();
            break;
          }
          case 104: {
            RemindMeOfSteamLinking = input.ReadBool();
            break;
          }
          case 114: {
            if (gameLibrary_ == null) {
              GameLibrary = new global::Renvito.UserSettings.GameLibrary();
            }
            input.ReadMessage(GameLibrary);
            break;
          }
          case 130: {
            if (gamesStartArguments_ == null) {
              GamesStartArguments = new global::Renvito.UserSettings.GamesStartArguments();
            }
            input.ReadMessage(GamesStartArguments);
            break;
          }
          case 136: {
            ExpiredSecurityPromptTimestamp = input.ReadUInt64();
            break;
          }
          case 146: {
            LastDismissedPromoBubbleId = input.ReadString();
            break;
          }
          case 154: {
            if (news_ == null) {
              News = new global::Renvito.UserSettings.News();
            }
            input.ReadMessage(News);
            break;
          }
          case 160: {
            LastSecurityPromptState = (global::Renvito.UserSettings.SecurityPromptState) input.ReadEnum();
            break;
          }
          case 168: {
            LastEmailVerificPromptTimestamp = input.ReadUInt64();
            break;
          }
          case 178: {
            Lastdissmisseduplayplusbubbleid = input.ReadString();
            break;
          }
          case 184: {
            Isexpirationbannerdisabled = input.ReadBool();
            break;
          }
          case 194: {
            if (seenPromoTabs_ == null) {
              SeenPromoTabs = new global::Renvito.UserSettings.SeenPromoTabs();
            }
            input.ReadMessage(SeenPromoTabs);
            break;
          }
          case 200: {
            Isunavailablebannerdisabled = input.ReadBool();
            break;
          }
          case 210: {
            if (spotlightShownTimestamps_ == null) {
              SpotlightShownTimestamps = new global::Renvito.UserSettings.SpotlightShownTimestamps();
            }
            input.ReadMessage(SpotlightShownTimestamps);
            break;
          }
          case 216: {
            ConnectBetaPromoDismissed = input.ReadBool();
            break;
          }
          case 226: {
            if (steamGames_ == null) {
              SteamGames = new global::Renvito.UserSettings.SteamGames();
            }
            input.ReadMessage(SteamGames);
            break;
          }
        }
      }
      #endif
    }

    #if !GOOGLE_PROTOBUF_REFSTRUCT_COMPATIBILITY_MODE
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0079:Remove unnecessary suppression", Justification = "required by tools in future versions")]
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
            if (favouriteGames_ == null) {
              FavouriteGames = new global::Renvito.UserSettings.FavouriteGames();
            }
            input.ReadMessage(FavouriteGames);
            break;
          }
          case 18: {
            if (hiddenGames_ == null) {
              HiddenGames = new global::Renvito.UserSettings.HiddenGames();
            }
            input.ReadMessage(HiddenGames);
            break;
          }
          case 34: {
            if (lastPlayedGames_ == null) {
              LastPlayedGames = new global::Renvito.UserSettings.PlayedGames();
            }
            input.ReadMessage(LastPlayedGames);
            break;
          }
          case 42: {
            if (productBranches_ == null) {
              ProductBranches = new global::Renvito.UserSettings.ProductBranches();
            }
            input.ReadMessage(ProductBranches);
            break;
          }
          case 50: {
            if (knownBranches_ == null) {
              KnownBranches = new global::Renvito.UserSettings.KnownBranches();
            }
            input.ReadMessage(KnownBranches);
            break;
          }
          case 56: {
            DontUploadCrashReports = input.ReadBool();
            break;
          }
          case 66: {
            if (autoPatching_ == null) {
              AutoPatching = new global::Renvito.UserSettings.AutoPatching();
            }
            input.ReadMessage(AutoPatching);
            break;
          }
          case 74: {
            ActivityStatus = input.ReadString();
            break;
          }
          case 104: {
            RemindMeOfSteamLinking = input.ReadBool();
            break;
          }
          case 114: {
            if (gameLibrary_ == null) {
              GameLibrary = new global::Renvito.UserSettings.GameLibrary();
            }
            input.ReadMessage(GameLibrary);
            break;
          }
          case 130: {
            if (gamesStartArguments_ == null) {
              GamesStartArguments = new global::Renvito.UserSettings.GamesStartArguments();
            }
            input.ReadMessage(GamesStartArguments);
            break;
          }
          case 136: {
            ExpiredSecurityPromptTimestamp = input.ReadUInt64();
            break;
          }
          case 146: {
            LastDismissedPromoBubbleId = input.ReadString();
            break;
          }
          case 154: {
            if (news_ == null) {
              News = new global::Renvito.UserSettings.News();
            }
            input.ReadMessage(News);
            break;
          }
          case 160: {
            LastSecurityPromptState = (global::Renvito.UserSettings.SecurityPromptState) input.ReadEnum();
            break;
          }
          case 168: {
            LastEmailVerificPromptTimestamp = input.ReadUInt64();
            break;
          }
          case 178: {
            Lastdissmisseduplayplusbubbleid = input.ReadString();
            break;
          }
          case 184: {
            Isexpirationbannerdisabled = input.ReadBool();
            break;
          }
          case 194: {
            if (seenPromoTabs_ == null) {
              SeenPromoTabs = new global::Renvito.UserSettings.SeenPromoTabs();
            }
            input.ReadMessage(SeenPromoTabs);
            break;
          }
          case 200: {
            Isunavailablebannerdisabled = input.ReadBool();
            break;
          }
          case 210: {
            if (spotlightShownTimestamps_ == null) {
              SpotlightShownTimestamps = new global::Renvito.UserSettings.SpotlightShownTimestamps();
            }
            input.ReadMessage(SpotlightShownTimestamps);
            break;
          }
          case 216: {
            ConnectBetaPromoDismissed = input.ReadBool();
            break;
          }
          case 226: {
            if (steamGames_ == null) {
              SteamGames = new global::Renvito.UserSettings.SteamGames();
            }
            input.ReadMessage(SteamGames);
            break;
          }
        }
      }
    }
    #endif

  }

}

#endregion Designer generated code
