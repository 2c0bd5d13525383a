/*
 * Turns the cached server snapshot into typed remote configuration and uses it to switch features
 * and to report the retro library size. RemoteConfigProvider rebuilds a ClientRemoteConfig from
 * the cache on each read and raises one ConfigChanged event when either the cache or the
 * pending-action applier signals a change. RemoteFeatureGate reads the feature keys defined in
 * RemoteConfigKeys through that provider. It copies them into a bindable RemoteFeatureState and
 * re-applies them on the UI dispatcher after every change. RetroLibraryReportClient is separate:
 * once Start is called, it posts the count of visible games to the server, debouncing library
 * changes and retrying once after a token refresh.
 */
using EvmeRen.Models;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace EvmeRen.Services.Server
{
    /// <summary>
    /// Read-only view over the cached snapshot. It stores no configuration itself, so every read
    /// reflects whatever snapshot the cache holds at that moment.
    /// </summary>
    public sealed class RemoteConfigProvider : IRemoteConfigProvider
    {
        private readonly L6DB2Cache _cache;

        public event Action ConfigChanged;

        /// <summary>
        /// Both subscriptions run before the constructor returns, so ConfigChanged fires for any
        /// snapshot or applier change made after construction. The event arguments from both
        /// sources are discarded and listeners only learn that something changed, then re-read
        /// Current.
        /// </summary>
        public RemoteConfigProvider(L6DB2Cache cache, PendingActionsApplier applier)
        {
            _cache = cache;
            applier.ConfigChanged += _ => ConfigChanged?.Invoke();
            _cache.SnapshotChanged += _ => ConfigChanged?.Invoke();
        }

        /// <summary>
        /// Builds a new ClientRemoteConfig on every access by copying each key and value pair out
        /// of the snapshot's RemoteConfig map. With no snapshot, Version is 0 and Values stays
        /// empty. A snapshot with a null map keeps its own version number but also leaves Values
        /// empty. Callers get a copy, so changing the returned object does not touch the cache.
        /// </summary>
        public ClientRemoteConfig Current
        {
            get
            {
                var snap = _cache.Current;
                var cfg = new ClientRemoteConfig { Version = snap?.RemoteConfigVersion ?? 0 };
                if (snap?.RemoteConfig != null)
                {
                    foreach (var kv in snap.RemoteConfig)
                        cfg.Values[kv.Key] = kv.Value;
                }
                return cfg;
            }
        }

        /// <summary>
        /// Each typed getter rebuilds Current and then defers to ClientRemoteConfig, so a single
        /// lookup costs a full copy of the snapshot's map. Callers that read many keys at once can
        /// read Current once and query that object instead.
        /// </summary>
        public long GetLong(string key, long def) => Current.GetLong(key, def);
        public double GetDouble(string key, double def) => Current.GetDouble(key, def);
        public bool GetBool(string key, bool def) => Current.GetBool(key, def);
        public string GetString(string key, string def) => Current.GetString(key, def);
    }

    /// <summary>
    /// Central list of the dotted key strings looked up in the snapshot's RemoteConfig map.
    /// Changing a constant's text changes which entry is read, and the snapshot must carry that
    /// exact text for the value to apply.
    /// </summary>
    public static class RemoteConfigKeys
    {
        /// <summary>
        /// Keys grouped under the fee prefix. Their values are read elsewhere through the
        /// provider's typed getters.
        /// </summary>
        public const string FeeMarkComplete = "fee.mark_complete";
        public const string FeeRemoveCompletion = "fee.remove_completion";
        public const string FeeUndoCompletion = "fee.undo_completion";
        public const string FeeEditCompletion = "fee.edit_completion";
        public const string FeeEditCoverArt = "fee.edit_cover_art";
        public const string FeeTranslateDescription = "fee.translate_description";
        public const string FeeFetchNewDescription = "fee.fetch_new_description";
        public const string FeeDeleteGame = "fee.delete_game";
        public const string FeeRerollDailyChallenge = "fee.reroll_daily_challenge";
        public const string FeeBoostXp24h = "fee.boost_xp_24h";
        public const string FeeBoostXp7d = "fee.boost_xp_7d";
        public const string FeeRenameProfile = "fee.rename_profile";
        public const string FeePromoteSpotlightClip = "fee.promote_spotlight_clip";
        public const string FeeCustomBadge = "fee.custom_badge";
        /// <summary>
        /// Keys under the reward prefix, one per trophy tier.
        /// </summary>
        public const string RewardTrophyBronze = "reward.trophy_bronze";
        public const string RewardTrophySilver = "reward.trophy_silver";
        public const string RewardTrophyGold = "reward.trophy_gold";
        public const string RewardTrophyPlatinum = "reward.trophy_platinum";
        public const string FeeProfileFrame = "fee.profile_frame";
        public const string FeeEmotePack = "fee.emote_pack";

        /// <summary>
        /// Feature switches. RemoteFeatureGate reads many of these with a fallback of true, so a
        /// key missing from the snapshot leaves that feature on.
        /// </summary>
        public const string FeatureStore = "feature.store";
        public const string FeatureRetro = "feature.retro";
        public const string FeatureChallenges = "feature.challenges";
        public const string FeatureDailyRewards = "feature.daily_rewards";
        public const string FeatureAchievements = "feature.achievements";
        public const string FeatureLeaderboards = "feature.leaderboards";
        public const string FeatureJournal = "feature.journal";
        public const string FeatureSpotlight = "feature.spotlight";
        public const string FeatureSpeedrun = "feature.speedrun";
        public const string FeatureCompleted = "feature.completed";
        public const string FeatureHistory = "feature.history";
        public const string FeatureBacklog = "feature.backlog";
        public const string FeatureThemes = "feature.themes";
        public const string FeatureBackgrounds = "feature.backgrounds";
        public const string FeatureAvatars = "feature.avatars";
        public const string FeatureNagPaywall = "feature.nag_paywall";
        public const string FeatureBoosts = "feature.boosts";
        public const string FeatureYearInReview = "feature.year_in_review";
        public const string FeatureColorPicker = "feature.color_picker";
        public const string FeatureAdvancedFilters = "feature.advanced_filters";
        public const string FeaturePulse = "feature.pulse";

        /// <summary>
        /// Pulse settings mix switches, minute and day counts, headings and tile counts. Each one
        /// needs the typed getter that matches its kind.
        /// </summary>
        public const string PulseNewsEnabled = "pulse.news.enabled";
        public const string PulseFreeEnabled = "pulse.free.enabled";
        public const string PulseDealsEnabled = "pulse.deals.enabled";
        public const string PulseWishlistEnabled = "pulse.wishlist.enabled";
        public const string PulseForYouEnabled = "pulse.foryou.enabled";
        public const string PulseClaimAssisted = "pulse.claim.assisted.enabled";
        public const string PulseIngestMinutes = "pulse.ingest.minutes";
        public const string PulseRetentionDays = "pulse.retention.days";
        public const string PulseFeedCacheMinutes = "pulse.feed.cache.minutes";
        public const string PulseFreeHeading = "pulse.free.heading";
        public const string PulseFreeTileCount = "pulse.free.tile_count";
        public const string PulseDealsHeading = "pulse.deals.heading";
        public const string PulseDealsTileCount = "pulse.deals.tile_count";
        public const string PulseClaimSelectorEpic = "pulse.claim.selector.epic";
        public const string PulseClaimSelectorSteam = "pulse.claim.selector.steam";
        public const string PulseClaimSelectorGog = "pulse.claim.selector.gog";

        public const string FeatureGsLauncher = "feature.gs_launcher";
        public const string FeatureGsFocus = "feature.gs_focus";
        public const string FeatureCrosshair = "feature.crosshair";
        public const string FeatureNowPlaying = "feature.now_playing";

        /// <summary>
        /// Single style setting read as a value rather than an on or off switch.
        /// </summary>
        public const string IndicatorStyle = "nowplaying.indicator_style";

        public const string FeatureGameplayStatsBacklogIntel = "feature.gameplay_stats.backlog_intel";
        public const string FeatureGameplayStats = "feature.gameplay_stats";
        public const string FeatureGameplayStatsMilestones = "feature.gameplay_stats.milestones";
        public const string FeatureGameplayStatsRecommendations = "feature.gameplay_stats.recommendations";

        public const string FeatureCheerleaderSessionToasts = "feature.cheerleader.session_toasts";
        public const string FeatureCheerleaderIdleNudges = "feature.cheerleader.idle_nudges";
        public const string FeatureCheerleaderRecaps = "feature.cheerleader.recaps";
        public const string FeatureCheerleaderGoalCoaching = "feature.cheerleader.goal_coaching";

        /// <summary>
        /// Switches for the pieces of the now-playing overlay.
        /// </summary>
        public const string OverlayTimer = "nowplaying.overlay.timer";
        public const string OverlayRecords = "nowplaying.overlay.records";
        public const string OverlayPlatformCompare = "nowplaying.overlay.platform_compare";
        public const string OverlayEarnings = "nowplaying.overlay.earnings";
        public const string OverlayAllTime = "nowplaying.overlay.alltime";

        /// <summary>
        /// Switches for the in-game overlay sections, with one master key next to the per-section
        /// keys.
        /// </summary>
        public const string IngameOverlayMaster = "ingameoverlay.master";
        public const string IngameOverlayCareer = "ingameoverlay.career";
        public const string IngameOverlayProfile = "ingameoverlay.profile";
        public const string IngameOverlayAchievements = "ingameoverlay.achievements";
        public const string IngameOverlayDaily = "ingameoverlay.daily";
        public const string IngameOverlayActivity = "ingameoverlay.activity";
        public const string IngameOverlaySocial = "ingameoverlay.social";
        public const string IngameOverlayMentions = "ingameoverlay.mentions";
        public const string IngameOverlayFriends = "ingameoverlay.friends";
        public const string IngameOverlayQuickActions = "ingameoverlay.quickactions";
        public const string IngameOverlayFunFact = "ingameoverlay.funfact";

        public const string FeatureHistoryHeatmap = "feature.history_heatmap";
        public const string FeatureHistoryBulkCurate = "feature.history_bulk_curate";
        public const string FeatureHistoryExport = "feature.history_export";
        public const string FeatureDiscordEnabled = "feature.discord_enabled";
        public const string FeatureDiscordRichPresence = "feature.discord_richpresence";
        public const string FeatureDiscordBroadcast = "feature.discord_broadcast";
        public const string FeatureDiscordBot = "feature.discord_bot";
        public const string DiscordInviteUrl = "discord.invite_url";
        public const string FeatureFriends = "feature.friends";
        public const string FriendsMessagesVoiceEnabled = "friends.messages.voice_enabled";
        public const string PulseFreeBrowsing = "feature.pulse.free_browsing";

        /// <summary>
        /// Per-platform sign-in switches, followed by the message keys shown when sign-in is turned
        /// off.
        /// </summary>
        public const string PlatformSteamSignin = "platform.steam.signin_enabled";
        public const string PlatformEpicSignin = "platform.epic.signin_enabled";
        public const string PlatformGogSignin = "platform.gog.signin_enabled";
        public const string PlatformXboxSignin = "platform.xbox.signin_enabled";
        public const string PlatformRetroAchievementsSignin = "platform.retroachievements.signin_enabled";
        public const string PlatformDiscordSignin = "platform.discord.signin_enabled";

        public const string PlatformSigninDisabledMessage = "platform.signin.disabled_message";
        public const string PlatformSteamDisabledMessage = "platform.steam.disabled_message";
        public const string PlatformEpicDisabledMessage = "platform.epic.disabled_message";
        public const string PlatformGogDisabledMessage = "platform.gog.disabled_message";
        public const string PlatformXboxDisabledMessage = "platform.xbox.disabled_message";
        public const string PlatformRetroAchievementsDisabledMessage = "platform.retroachievements.disabled_message";
        public const string PlatformDiscordDisabledMessage = "platform.discord.disabled_message";

        /// <summary>
        /// Sign-in endpoint and redirect-matching settings kept in remote configuration, so they
        /// can change without a new client build.
        /// </summary>
        public const string PlatformSteamOpenIdRealm = "platform.steam.openid_realm";
        public const string PlatformSteamOpenIdReturn = "platform.steam.openid_return";
        public const string PlatformEpicAuthUrl = "platform.epic.auth_url";
        public const string PlatformEpicRedirectMatch = "platform.epic.redirect_match";
        public const string PlatformEpicTokenUrl = "platform.epic.token_url";
        public const string PlatformGogAuthUrl = "platform.gog.auth_url";
        public const string PlatformGogRedirectMatch = "platform.gog.redirect_match";
        public const string PlatformGogTokenUrl = "platform.gog.token_url";
        public const string PlatformXboxAuthUrl = "platform.xbox.auth_url";
        public const string PlatformXboxRedirectUri = "platform.xbox.redirect_uri";
        public const string PlatformXboxTokenUrl = "platform.xbox.token_url";
        public const string PlatformEaAuthUrl = "platform.ea.auth_url";
        public const string PlatformEaIdentityUrl = "platform.ea.identity_url";
        public const string PlatformEaEntitlementsUrl = "platform.ea.entitlements_url";
        public const string PlatformDiscordCallbackMatch = "platform.discord.callback_match";
        public const string XboxLoginMatchRules = "xbox.login.match_rules";

        /// <summary>
        /// Streaming client settings, also delivered as ordinary string values in the snapshot.
        /// </summary>
        public const string StreamTwitchClientId = "stream.twitch_client_id";
        public const string StreamTwitchRedirectUri = "stream.twitch_redirect_uri";
        public const string StreamYouTubeClientId = "stream.youtube_client_id";
        public const string StreamYouTubeClientSecret = "stream.youtube_client_secret";
        public const string StreamYouTubeRedirectUri = "stream.youtube_redirect_uri";
        public const string StreamYouTubeUploadEnabled = "stream.youtube_upload_enabled";

        /// <summary>
        /// Version and highlights content, the second stored as a JSON string in a single value.
        /// </summary>
        public const string WhatsNewVersion = "whatsnew.version";
        public const string WhatsNewHighlightsJson = "whatsnew.highlights_json";

        /// <summary>
        /// Subset of the feature keys gathered into one array. Apply in RemoteFeatureGate does not
        /// read this array: it names each key itself and also reads keys missing from here, such as
        /// the Discord sub-feature keys. Keys like FeatureSpeedrun and FeaturePulse appear in
        /// neither place.
        /// </summary>
        public static readonly string[] AllFeatureFlags =
        {
            FeatureStore, FeatureRetro, FeatureChallenges, FeatureDailyRewards,
            FeatureAchievements, FeatureLeaderboards, FeatureJournal, FeatureSpotlight,
            FeatureCompleted, FeatureHistory, FeatureBacklog, FeatureThemes,
            FeatureBackgrounds, FeatureAvatars, FeatureNagPaywall, FeatureBoosts,
            FeatureYearInReview, FeatureColorPicker, FeatureAdvancedFilters,
            FeatureNowPlaying, FeatureGameplayStatsBacklogIntel, FeatureGameplayStats,
            FeatureGameplayStatsMilestones, FeatureGameplayStatsRecommendations,
            FeatureCheerleaderSessionToasts, FeatureCheerleaderIdleNudges,
            FeatureCheerleaderRecaps, FeatureCheerleaderGoalCoaching,
            FeatureDiscordEnabled,
            FeatureFriends,
        };
    }

    /// <summary>
    /// Holds one RemoteFeatureState that the UI can bind to and keeps it in step with the provider.
    /// It also offers IsEnabled for one-off checks against the live configuration.
    /// </summary>
    public sealed class RemoteFeatureGate
    {
        private readonly IRemoteConfigProvider _provider;
        private readonly Dispatcher _dispatcher;

        public RemoteFeatureState State { get; } = new();
        public event Action FeaturesChanged;

        /// <summary>
        /// The dispatcher is captured once; outside a running WPF application it is null and every
        /// Apply runs on the thread that raised the change. Apply runs before the subscription, so
        /// State already reflects the current snapshot when the constructor returns.
        /// </summary>
        public RemoteFeatureGate(IRemoteConfigProvider provider)
        {
            _provider = provider;
            _dispatcher = Application.Current?.Dispatcher;
            Apply();
            _provider.ConfigChanged += OnConfigChanged;
        }

        /// <summary>
        /// Passes true as the fallback, matching the true defaults in RemoteFeatureState, so a
        /// feature counts as enabled unless the configuration says otherwise.
        /// </summary>
        public bool IsEnabled(string featureKey) => _provider.GetBool(featureKey, true);

        /// <summary>
        /// Changes can arrive on any thread that updates the cache or the applier. Calls from off
        /// the UI thread are queued with BeginInvoke, which does not wait, so State changes shortly
        /// after the event rather than inside it. Calls already on the dispatcher thread apply
        /// immediately.
        /// </summary>
        private void OnConfigChanged()
        {
            if (_dispatcher != null && !_dispatcher.CheckAccess()) _dispatcher.BeginInvoke(new Action(Apply));
            else Apply();
        }

        /// <summary>
        /// Every IsEnabled call rebuilds Current, so one Apply copies the snapshot's map once per
        /// property. FeaturesChanged fires after all properties are set, even if none changed. If
        /// any read throws, the catch ends the pass silently: properties already set keep their new
        /// values, the rest keep their old ones, and FeaturesChanged is not raised.
        /// </summary>
        public void Apply()
        {
            try
            {
                var s = State;
                s.IsStoreEnabled = IsEnabled(RemoteConfigKeys.FeatureStore);
                s.IsRetroEnabled = IsEnabled(RemoteConfigKeys.FeatureRetro);
                s.IsChallengesEnabled = IsEnabled(RemoteConfigKeys.FeatureChallenges);
                s.IsDailyRewardsEnabled = IsEnabled(RemoteConfigKeys.FeatureDailyRewards);
                s.IsAchievementsEnabled = IsEnabled(RemoteConfigKeys.FeatureAchievements);
                s.IsLeaderboardsEnabled = IsEnabled(RemoteConfigKeys.FeatureLeaderboards);
                s.IsJournalEnabled = IsEnabled(RemoteConfigKeys.FeatureJournal);
                s.IsSpotlightEnabled = IsEnabled(RemoteConfigKeys.FeatureSpotlight);
                s.IsCompletedEnabled = IsEnabled(RemoteConfigKeys.FeatureCompleted);
                s.IsHistoryEnabled = IsEnabled(RemoteConfigKeys.FeatureHistory);
                s.IsBacklogEnabled = IsEnabled(RemoteConfigKeys.FeatureBacklog);
                s.IsThemesEnabled = IsEnabled(RemoteConfigKeys.FeatureThemes);
                s.IsBackgroundsEnabled = IsEnabled(RemoteConfigKeys.FeatureBackgrounds);
                s.IsAvatarsEnabled = IsEnabled(RemoteConfigKeys.FeatureAvatars);
                s.IsNagPaywallEnabled = IsEnabled(RemoteConfigKeys.FeatureNagPaywall);
                s.IsBoostsEnabled = IsEnabled(RemoteConfigKeys.FeatureBoosts);
                s.IsYearInReviewEnabled = IsEnabled(RemoteConfigKeys.FeatureYearInReview);
                s.IsColorPickerEnabled = IsEnabled(RemoteConfigKeys.FeatureColorPicker);
                s.IsAdvancedFiltersEnabled = IsEnabled(RemoteConfigKeys.FeatureAdvancedFilters);
                s.IsNowPlayingEnabled = IsEnabled(RemoteConfigKeys.FeatureNowPlaying);
                s.IsGameplayStatsBacklogIntelEnabled = IsEnabled(RemoteConfigKeys.FeatureGameplayStatsBacklogIntel);
                s.IsGameplayStatsEnabled = IsEnabled(RemoteConfigKeys.FeatureGameplayStats);
                s.IsGameplayStatsMilestonesEnabled = IsEnabled(RemoteConfigKeys.FeatureGameplayStatsMilestones);
                s.IsGameplayStatsRecommendationsEnabled = IsEnabled(RemoteConfigKeys.FeatureGameplayStatsRecommendations);
                s.IsCheerleaderSessionToastsEnabled = IsEnabled(RemoteConfigKeys.FeatureCheerleaderSessionToasts);
                s.IsCheerleaderIdleNudgesEnabled = IsEnabled(RemoteConfigKeys.FeatureCheerleaderIdleNudges);
                s.IsCheerleaderRecapsEnabled = IsEnabled(RemoteConfigKeys.FeatureCheerleaderRecaps);
                s.IsCheerleaderGoalCoachingEnabled = IsEnabled(RemoteConfigKeys.FeatureCheerleaderGoalCoaching);
                s.IsDiscordEnabled = IsEnabled(RemoteConfigKeys.FeatureDiscordEnabled);
                s.IsDiscordRichPresenceEnabled = IsEnabled(RemoteConfigKeys.FeatureDiscordRichPresence);
                s.IsDiscordBroadcastEnabled = IsEnabled(RemoteConfigKeys.FeatureDiscordBroadcast);
                s.IsDiscordBotEnabled = IsEnabled(RemoteConfigKeys.FeatureDiscordBot);
                s.IsFriendsEnabled = IsEnabled(RemoteConfigKeys.FeatureFriends);
                FeaturesChanged?.Invoke();
            }
            catch { }
        }
    }

    /// <summary>
    /// Bindable flags whose fields all start as true, so bindings show every feature until the
    /// first Apply says otherwise.
    /// </summary>
    public sealed class RemoteFeatureState : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _store = true, _retro = true, _challenges = true, _dailyRewards = true,
                     _achievements = true, _leaderboards = true, _journal = true,
                     _spotlight = true, _completed = true, _history = true,
                     _backlog = true, _themes = true, _backgrounds = true,
                     _avatars = true, _nagPaywall = true, _boosts = true,
                     _yearInReview = true, _colorPicker = true,
                     _advancedFilters = true,
                     _nowPlaying = true,
                     _gameplayStatsBacklogIntel = true, _gameplayStats = true,
                     _gameplayStatsMilestones = true, _gameplayStatsRecommendations = true,
                     _cheerleaderSessionToasts = true, _cheerleaderIdleNudges = true,
                     _cheerleaderRecaps = true, _cheerleaderGoalCoaching = true,
                     _discordEnabled = true, _discordRichPresence = true,
                     _discordBroadcast = true, _discordBot = true,
                     _friends = true;

        public bool IsStoreEnabled { get => _store; set => Set(ref _store, value); }
        public bool IsRetroEnabled { get => _retro; set => Set(ref _retro, value); }
        public bool IsChallengesEnabled { get => _challenges; set => Set(ref _challenges, value); }
        public bool IsDailyRewardsEnabled { get => _dailyRewards; set => Set(ref _dailyRewards, value); }
        public bool IsAchievementsEnabled { get => _achievements; set => Set(ref _achievements, value); }
        public bool IsLeaderboardsEnabled { get => _leaderboards; set => Set(ref _leaderboards, value); }
        public bool IsJournalEnabled { get => _journal; set => Set(ref _journal, value); }
        public bool IsSpotlightEnabled { get => _spotlight; set => Set(ref _spotlight, value); }
        public bool IsCompletedEnabled { get => _completed; set => Set(ref _completed, value); }
        public bool IsHistoryEnabled { get => _history; set => Set(ref _history, value); }
        public bool IsBacklogEnabled { get => _backlog; set => Set(ref _backlog, value); }
        public bool IsThemesEnabled { get => _themes; set => Set(ref _themes, value); }
        public bool IsBackgroundsEnabled { get => _backgrounds; set => Set(ref _backgrounds, value); }
        public bool IsAvatarsEnabled { get => _avatars; set => Set(ref _avatars, value); }
        public bool IsNagPaywallEnabled { get => _nagPaywall; set => Set(ref _nagPaywall, value); }
        public bool IsBoostsEnabled { get => _boosts; set => Set(ref _boosts, value); }
        public bool IsYearInReviewEnabled { get => _yearInReview; set => Set(ref _yearInReview, value); }
        public bool IsColorPickerEnabled { get => _colorPicker; set => Set(ref _colorPicker, value); }
        public bool IsAdvancedFiltersEnabled { get => _advancedFilters; set => Set(ref _advancedFilters, value); }
        public bool IsNowPlayingEnabled { get => _nowPlaying; set => Set(ref _nowPlaying, value); }
        public bool IsGameplayStatsBacklogIntelEnabled { get => _gameplayStatsBacklogIntel; set => Set(ref _gameplayStatsBacklogIntel, value); }
        public bool IsGameplayStatsEnabled { get => _gameplayStats; set => Set(ref _gameplayStats, value); }
        public bool IsGameplayStatsMilestonesEnabled { get => _gameplayStatsMilestones; set => Set(ref _gameplayStatsMilestones, value); }
        public bool IsGameplayStatsRecommendationsEnabled { get => _gameplayStatsRecommendations; set => Set(ref _gameplayStatsRecommendations, value); }
        public bool IsCheerleaderSessionToastsEnabled { get => _cheerleaderSessionToasts; set => Set(ref _cheerleaderSessionToasts, value); }
        public bool IsCheerleaderIdleNudgesEnabled { get => _cheerleaderIdleNudges; set => Set(ref _cheerleaderIdleNudges, value); }
        public bool IsCheerleaderRecapsEnabled { get => _cheerleaderRecaps; set => Set(ref _cheerleaderRecaps, value); }
        public bool IsCheerleaderGoalCoachingEnabled { get => _cheerleaderGoalCoaching; set => Set(ref _cheerleaderGoalCoaching, value); }
        public bool IsDiscordEnabled { get => _discordEnabled; set => Set(ref _discordEnabled, value); }
        public bool IsDiscordRichPresenceEnabled { get => _discordRichPresence; set => Set(ref _discordRichPresence, value); }
        public bool IsDiscordBroadcastEnabled { get => _discordBroadcast; set => Set(ref _discordBroadcast, value); }
        public bool IsDiscordBotEnabled { get => _discordBot; set => Set(ref _discordBot, value); }
        public bool IsFriendsEnabled { get => _friends; set => Set(ref _friends, value); }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when the value really changes, so an Apply that finds
        /// nothing new notifies no bindings. CallerMemberName fills in the calling property's name,
        /// for example IsStoreEnabled, so each setter reports itself without a string literal.
        /// </summary>
        private void Set(ref bool field, bool value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (field == value) return;
            field = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Keeps the server's stored retro game count up to date. It counts games that are neither
    /// hidden nor missing, posts only when the count differs from the last accepted one, and
    /// batches bursts of library changes into one report.
    /// </summary>
    public sealed class RetroLibraryReportClient
    {
        /// <summary>
        /// Shared by every instance for the process lifetime. Twenty seconds is the upper bound on
        /// any single report request.
        /// </summary>
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
        /// <summary>
        /// Quiet period after the last library change before a report is sent.
        /// </summary>
        private static readonly TimeSpan ChangeDebounce = TimeSpan.FromSeconds(45);

        private readonly ServerAuthBridge _auth;
        private readonly Retro.IRomLibraryService _library;
        private readonly Retro.RetroImportActivity _importActivity;
        /// <summary>
        /// Stays false until Start is called, so reports requested earlier return without doing
        /// anything. Volatile because timer callbacks read it on thread-pool threads.
        /// </summary>
        private volatile bool _libraryLoaded;
        private System.Threading.Timer _debounceTimer;
        /// <summary>
        /// Starts at -1, which no real count can equal, so the first successful count is always
        /// posted even when it is 0.
        /// </summary>
        private int _lastReported = -1;
        /// <summary>
        /// Guards swapping and disposing the debounce timer, which the library, import and Stop
        /// paths all touch.
        /// </summary>
        private readonly object _timerGate = new();

        public RetroLibraryReportClient(
            ServerAuthBridge auth,
            Retro.IRomLibraryService library,
            Retro.RetroImportActivity importActivity = null)
        {
            _auth = auth ?? throw new ArgumentNullException(nameof(auth));
            _library = library ?? throw new ArgumentNullException(nameof(library));
            _importActivity = importActivity;
        }

        /// <summary>
        /// Marks the library as loaded before anything else, so the initial report and any
        /// event-triggered report can pass the loaded check. The first report is fire-and-forget;
        /// ReportNowAsync catches its own exceptions.
        /// </summary>
        public void Start()
        {
            _libraryLoaded = true;
            try { _library.LibraryChanged += OnLibraryChanged; }
            catch { }
            if (_importActivity != null)
            {
                try { _importActivity.Changed += OnImportActivityChanged; }
                catch { }
            }
            _ = ReportNowAsync();
        }

        /// <summary>
        /// Restarts a one-shot timer on each change because the period is infinite, so only the
        /// last change in a burst triggers a report. For example, changes at 0 s and 30 s dispose
        /// the first timer and report once at 75 s. The callback runs on a thread-pool thread.
        /// </summary>
        private void OnLibraryChanged(object sender, EventArgs e)
        {
            try
            {
                lock (_timerGate)
                {
                    _debounceTimer?.Dispose();
                    _debounceTimer = new System.Threading.Timer(
                        _ => _ = ReportNowAsync(),
                        null,
                        ChangeDebounce,
                        System.Threading.Timeout.InfiniteTimeSpan);
                }
            }
            catch { }
        }

        /// <summary>
        /// Ignores notifications while an import is still running. Once the activity reports
        /// inactive, any pending debounce is cancelled and the count is reported at once, so the
        /// end of an import is not delayed by the 45-second wait.
        /// </summary>
        private void OnImportActivityChanged(object sender, EventArgs e)
        {
            try
            {
                if (_importActivity == null || _importActivity.IsActive) return;
                lock (_timerGate)
                {
                    try { _debounceTimer?.Dispose(); }
                    catch { }
                    _debounceTimer = null;
                }
                _ = ReportNowAsync();
            }
            catch { }
        }

        /// <summary>
        /// Checks run in order: Start must have run, the user must be signed in, and the count must
        /// be readable and different from the last accepted value. _lastReported changes only after
        /// the server confirms, so a failed post leaves it as is and the next trigger tries again
        /// with the same count. All errors are swallowed and the method never throws to
        /// fire-and-forget callers.
        /// </summary>
        public async Task ReportNowAsync(CancellationToken ct = default)
        {
            try
            {
                if (!_libraryLoaded) return;
                if (!_auth.IsSignedIn) return;

                int count;
                try { count = CurrentCount(); }
                catch { return; }

                if (count < 0) return;
                if (count == _lastReported) return;

                var ok = await PostAsync(count, allowRefresh: true, ct).ConfigureAwait(false);
                if (ok) _lastReported = count;
            }
            catch { }
        }

        /// <summary>
        /// A null Games list counts as 0, which still gets posted if it differs from the last
        /// value. Null entries, hidden games and missing games are skipped. For example, 10 entries
        /// with 2 hidden and 1 missing give 7.
        /// </summary>
        private int CurrentCount()
        {
            var list = _library.Games;
            if (list == null) return 0;
            int n = 0;
            foreach (var g in list)
            {
                if (g == null) continue;
                if (g.Hidden || g.IsMissing) continue;
                n++;
            }
            return n;
        }

        /// <summary>
        /// Returns false without sending when there is no access token. Success needs both a 2xx
        /// status and a body containing the exact text "ok":true with no space after the colon.
        /// </summary>
        private async Task<bool> PostAsync(int count, bool allowRefresh, CancellationToken ct)
        {
            var token = _auth.AccessToken;
            if (string.IsNullOrEmpty(token)) return false;

            try
            {
                // The JSON is built by hand; invariant culture keeps the number in plain digits
                // whatever the user's locale, for example {"count":42}.
                var payload = "{\"count\":" + count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";
                using var req = new HttpRequestMessage(HttpMethod.Post, EvmeRenApiReportRetro);
                req.Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
                // On a 401 the token is refreshed and the post retried once with allowRefresh
                // false. A second 401 then falls through to the status check and returns false, so
                // one report sends at most two requests.
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && allowRefresh)
                {
                    bool refreshed = await _auth.RefreshAsync(ct).ConfigureAwait(false);
                    if (refreshed) return await PostAsync(count, allowRefresh: false, ct).ConfigureAwait(false);
                    return false;
                }
                string json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                return resp.IsSuccessStatusCode && json.Contains("\"ok\":true");
            }
            catch { return false; }
        }

        private const string EvmeRenApiReportRetro = "https://library-hub.example/api/retro/library";

        /// <summary>
        /// Unsubscribes both handlers and cancels any pending debounce. _libraryLoaded stays true
        /// and _lastReported is kept, so a later Start or a direct ReportNowAsync call still skips
        /// a count the server already accepted.
        /// </summary>
        public void Stop()
        {
            try { _library.LibraryChanged -= OnLibraryChanged; }
            catch { }
            if (_importActivity != null)
            {
                try { _importActivity.Changed -= OnImportActivityChanged; }
                catch { }
            }
            lock (_timerGate)
            {
                try { _debounceTimer?.Dispose(); }
                catch { }
                _debounceTimer = null;
            }
        }
    }
}
