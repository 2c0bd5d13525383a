/*
 * Backs the in-game overlay window with what it shows about the spotlight game, the user's career
 * and the day's feeds. The constructor resolves its services, subscribes to their events and
 * starts a one-second tick. It then builds the commands and calls RefreshSpotlight and the Init
 * methods of the other partial files. Coordinator and cache events are marshalled through OnUi
 * into RefreshSpotlight, RefreshCareer, RefreshDaily and RefreshProfile. These set plain
 * properties and then raise them by name, so a new derived property must be added to the right
 * Raise list. Dispose removes each subscription the constructor and Init methods made.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Playtime;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Career;
using EvmeRen.Services.Data;
using EvmeRen.Services.Server;
using EvmeRen.Services.Retro;

namespace EvmeRen.ViewModels.Overlay
{
    public sealed partial class InGameOverlayViewModel : INotifyPropertyChanged, IDisposable
    {
        #region Dependencies / Lifecycle

        private readonly GameSessionCoordinator _coordinator;
        private readonly GamePlaytimeService _playtime;
        /// <summary>
        /// Supplies the snapshot behind the career, daily and profile fields and the readiness
        /// flag; its SnapshotChanged event triggers all three refreshes.
        /// </summary>
        private readonly L6DB2Cache _cache;
        private readonly Services.Core.OverlayWindowController _controller;
        private readonly IRemoteConfigProvider _remoteConfig;
        private readonly System.Windows.Threading.DispatcherTimer _tick;
        private readonly ViewModels.NowPlaying.NowPlayingViewModel _nowPlaying;
        /// <summary>
        /// Holds CurrentRetroGame as of the last RefreshRetro. RefreshRetro compares its previous
        /// id to decide whether to clear achievement progress, and OnTick reads it for the playtime
        /// lines.
        /// </summary>
        private RetroGame _currentRetroGame;
        private Services.Economy.ViewAsService _viewAsForProfile;
        private Services.Social.DiscordMessageCache _msgCache;
        private PlatformLinkClient _linkClient;
        private CompletedGamesClient _completedClient;
        /// <summary>
        /// RefreshSpotlight sets both ids to the same value. _spotlightGameId keys the timing, idle
        /// and cover lookups, and _lastSpotlightId is what RefreshSpotlightIfChanged compares
        /// against.
        /// </summary>
        private string _spotlightGameId = string.Empty;
        private string _lastSpotlightId = string.Empty;

        // ---- Broadcast client ----
        private OverlayBroadcastClient _broadcastClient;
        /// <summary>
        /// Created in InitBroadcast and driven by StartCooldown and OnCooldownTick.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _cooldownTimer;
        private int _cooldownRemaining; // seconds; 0 = ready to post
        #endregion

        // Identity + running state.
        public bool IsRetro { get; private set; }
        /// <summary>
        /// After RefreshSpotlight, at most one of CurrentGame and CurrentRetroGame is set, and both
        /// are null when the spotlight id does not resolve.
        /// </summary>
        public GameData CurrentGame { get; private set; }
        public RetroGame CurrentRetroGame { get; private set; }
        public bool IsAnyGameRunning => CurrentGame != null || CurrentRetroGame != null;
        /// <summary>
        /// IsRetro decides which object supplies the title. An empty title suppresses the fun fact
        /// and the game name in the rich-presence line.
        /// </summary>
        public string GameTitle => IsRetro ? CurrentRetroGame?.Title ?? string.Empty : CurrentGame?.Name ?? string.Empty;
        public string PlatformText => IsRetro
            ? RetroPlatformIdDisplayNameConverter.ToConsoleName(CurrentRetroGame?.PlatformId)
            : PlatformDisplayNameConverter.ToDisplayName(CurrentGame?.Platform);
        public int RunningCount { get; private set; }
        /// <summary>
        /// For example, three running games give "+2 more"; one or none give empty text.
        /// </summary>
        public string MoreCountText => RunningCount > 1
            ? string.Format(LocalizationManager.Tr("+{0} more"), RunningCount - 1)
            : string.Empty;
        public bool IsIdle { get; private set; }
        /// <summary>
        /// Follows IsIdle, which only changes through RefreshSpotlight, RefreshSpotlightIfChanged
        /// or OnIdleStateChanged.
        /// </summary>
        public string LiveStateText => IsIdle ? LocalizationManager.Tr("IDLE") : LocalizationManager.Tr("LIVE");


        // Live elapsed (driven by the 1s tick + forwarded).
        public long ElapsedTotalSeconds => _nowPlaying?.ElapsedTotalSeconds ?? (string.IsNullOrEmpty(_spotlightGameId) ? 0L : _coordinator?.GetTotalSeconds(_spotlightGameId) ?? 0L);
        /// <summary>
        /// Both elapsed counters prefer the now-playing view model. Without it they ask the
        /// coordinator for the spotlight id, and give 0 when there is no spotlight.
        /// </summary>
        public long ElapsedActiveSeconds => _nowPlaying?.ElapsedActiveSeconds ?? (string.IsNullOrEmpty(_spotlightGameId) ? 0L : _coordinator?.GetActiveSeconds(_spotlightGameId) ?? 0L);
        public string ElapsedTotalText => FormatDuration(ElapsedTotalSeconds);
        public string ElapsedActiveText => FormatDuration(ElapsedActiveSeconds);

        // Earnings strip.
        public long SessionEarningsCr => _nowPlaying?.SessionEarningsCr ?? 0;
        /// <summary>
        /// Each earnings text reads the privacy flag at access time, so OnPrivacyChanged must raise
        /// it when the flag flips.
        /// </summary>
        public string SessionEarningsText => AccountPreferences.PrivacyActive ? "••••" : $"{SessionEarningsCr.ToString("N0")} CR";
        public long SessionEarningsGs => _nowPlaying?.SessionEarningsGs ?? 0;
        public string SessionEarningsGsText => AccountPreferences.PrivacyActive ? "••••" : $"{SessionEarningsGs.ToString("N0")} GS";
        public long SessionEarningsXp => _nowPlaying?.SessionEarningsXp ?? 0;
        public string SessionEarningsXpText => AccountPreferences.PrivacyActive ? "••••" : $"{SessionEarningsXp.ToString("N0")} XP";
        /// <summary>
        /// Privacy is checked first; otherwise the now-playing text is used, or "0" when that view
        /// model is missing.
        /// </summary>
        public string GameAllTimeCrText => AccountPreferences.PrivacyActive ? "••••" : _nowPlaying?.AllTimeCrText ?? "0";
        public string GameAllTimeGsText => AccountPreferences.PrivacyActive ? "••••" : _nowPlaying?.AllTimeGsText ?? "0";
        public string GameAllTimeXpText => AccountPreferences.PrivacyActive ? "••••" : _nowPlaying?.AllTimeXpText ?? "0";

        // Session record, this-game lifetime.
        public string BestSessionText { get; private set; } = "0m";
        public string LifetimePlaytimeText { get; private set; } = "0m";
        public string LaunchCountText { get; private set; } = "0";
        public string FirstPlayedText { get; private set; } = "—";
        public string LastPlayedText { get; private set; } = "—";
        public string CompletionText { get; private set; } = string.Empty;

        // Career identity + profile.
        public long CareerCr { get; private set; }
        public string CareerCrText => AccountPreferences.PrivacyActive ? "••••" : $"{CareerCr.ToString("N0")} CR";
        public int CareerLevel { get; private set; } = 1;
        /// <summary>
        /// Masking covers the level as well as the currency totals.
        /// </summary>
        public string CareerLevelText => AccountPreferences.PrivacyActive
            ? "••••"
            : string.Format(LocalizationManager.Tr("LV {0}"), CareerLevel);
        public int Prestige { get; private set; }
        public string PrestigeBadgeText => LevelTitleHelper.GetPrestigeBadgeText(Prestige);
        /// <summary>
        /// Prestige 0 hides the badge; any value from 1 upward shows it.
        /// </summary>
        public bool HasPrestige => Prestige >= 1;
        /// <summary>
        /// Set by RefreshCareer and clamped to 0–100.
        /// </summary>
        public double XpProgressPct { get; private set; }
        private string _xpToNextText = string.Empty;
        /// <summary>
        /// Holds the unmasked "into / next" text built in RefreshCareer.
        /// </summary>
        public string XpToNextText => AccountPreferences.PrivacyActive ? "••••" : _xpToNextText;
        public long CareerGs { get; private set; }
        public string CareerGsText => AccountPreferences.PrivacyActive ? "••••" : $"{CareerGs.ToString("N0")} GS";

        // Career numbers are shown only once the server snapshot has arrived.
        public bool CareerValuesReady => _cache?.HasServerSnapshot ?? false;
        public Visibility CareerNumbersReadyVisible => CareerValuesReady ? Visibility.Visible : Visibility.Collapsed;
        public Visibility CareerNumbersLoadingVisible => CareerValuesReady ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Shown until RefreshCareer finds a global rank in the snapshot.
        /// </summary>
        private string _globalRankText = LocalizationManager.Tr("Unranked").ToUpperInvariant();
        public string GlobalRankText => AccountPreferences.PrivacyActive ? "••••" : _globalRankText;
        public long LeaderboardScore { get; private set; }
        public string LeaderboardScoreText => AccountPreferences.PrivacyActive ? "••••" : $"{LeaderboardScore.ToString("N0")}";
        private string _leaderboardRankText = LocalizationManager.Tr("Unranked");
        public string LeaderboardRankText => AccountPreferences.PrivacyActive ? "••••" : _leaderboardRankText;
        public long DailyCapRemaining { get; private set; }
        /// <summary>
        /// For example, 1500 remaining is formatted as "1,500 CR" in the current culture before it
        /// goes into the localized sentence.
        /// </summary>
        public string DailyCapRemainingText => AccountPreferences.PrivacyActive ? "••••" : string.Format(LocalizationManager.Tr("{0} cap left today"), $"{DailyCapRemaining.ToString("N0")} CR");

        // Daily Cap reset countdown — re-queried on the existing 1s tick (OnTick).
        public string DailyCapResetText => DailyCapResetCountdown.Text();

        // PC vs Retro layout switch.
        public Visibility PcLayoutVisibility => IsRetro ? Visibility.Collapsed : Visibility.Visible;
        public Visibility RetroLayoutVisibility => IsRetro ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Remote-config flags default to true, and with no provider every flag is true, so
        /// sections show unless they are switched off.
        /// </summary>
        private bool RC(string key) => _remoteConfig?.GetBool(key, true) ?? true;
        private static Visibility Vis(bool b) => b ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// This block, like the fun fact, quick actions and the retro achievement strip, bypasses
        /// the hidden-section set and follows preferences and remote config only.
        /// </summary>
        public Visibility SessionBlockVisible => Vis(OverlayPreferences.ShowTimer && RC("nowplaying.overlay.timer"));
        public Visibility CareerBlockVisible => SectionVisible("career");
        public Visibility RecordsBlockVisible => SectionVisible("records");
        public Visibility PcAchievementsVisible => SectionVisible("achievements");
        public Visibility RetroCardVisible => SectionVisible("retro");
        /// <summary>
        /// Uses the same preference and remote flag as the PC achievements section, but only for
        /// retro games.
        /// </summary>
        public Visibility RetroRaVisible => Vis(IsRetro && OverlayPreferences.ShowAchievements && RC("ingameoverlay.achievements"));
        public Visibility DailyBlockVisible => SectionVisible("daily");
        public Visibility SocialBlockVisible => SectionVisible("discord");
        public Visibility FriendsBlockVisible => SectionVisible("friends");
        public Visibility ProfileBlockVisible => SectionVisible("profile");
        public Visibility ActivityBlockVisible => SectionVisible("activity");
        public Visibility MentionsBlockVisible => SectionVisible("mentions");
        public Visibility FunFactVisible => Vis(OverlayPreferences.ShowFunFact && RC("ingameoverlay.funfact"));

        public Visibility PcQuickActionsVisible => Vis(!IsRetro && OverlayPreferences.ShowQuickActions && RC("ingameoverlay.quickactions"));
        public Visibility RetroQuickActionsVisible => Vis(IsRetro && OverlayPreferences.ShowQuickActions && RC("ingameoverlay.quickactions"));

        /// <summary>
        /// Called whenever preferences, remote config or the spotlight change, since any of them
        /// can change which sections apply. That is also why the restore chips are rebuilt here.
        /// </summary>
        private void RaiseVisibilities()
        {
            Raise(nameof(SessionBlockVisible));
            Raise(nameof(CareerBlockVisible));
            Raise(nameof(RecordsBlockVisible));
            Raise(nameof(PcAchievementsVisible));
            Raise(nameof(RetroCardVisible));
            Raise(nameof(RetroRaVisible));
            Raise(nameof(DailyBlockVisible));
            Raise(nameof(SocialBlockVisible));
            Raise(nameof(FriendsBlockVisible));
            Raise(nameof(FunFactVisible));
            Raise(nameof(ProfileBlockVisible));
            Raise(nameof(ActivityBlockVisible));
            Raise(nameof(MentionsBlockVisible));
            Raise(nameof(PcQuickActionsVisible));
            Raise(nameof(RetroQuickActionsVisible));
            RebuildRestoreChips();
        }

        /// <summary>
        /// Config and preference events can fire off the UI thread, so both are marshalled before
        /// raising.
        /// </summary>
        private void OnConfigChanged() => OnUi(RaiseVisibilities);
        private void OnOverlayPrefsChanged() => OnUi(RaiseVisibilities);
        /// <summary>
        /// Masking happens inside the getters, so every masked text property must appear in this
        /// list to refresh when the privacy flag flips.
        /// </summary>
        private void OnPrivacyChanged() => OnUi(() =>
        {
            Raise(nameof(CareerCrText));
            Raise(nameof(CareerGsText));
            Raise(nameof(CareerLevelText));
            Raise(nameof(XpToNextText));
            Raise(nameof(GlobalRankText));
            Raise(nameof(LeaderboardScoreText));
            Raise(nameof(LeaderboardRankText));
            Raise(nameof(SessionEarningsText));
            Raise(nameof(SessionEarningsGsText));
            Raise(nameof(SessionEarningsXpText));
            Raise(nameof(GameAllTimeCrText));
            Raise(nameof(GameAllTimeGsText));
            Raise(nameof(GameAllTimeXpText));
            Raise(nameof(LifetimeCrText));
            Raise(nameof(AllTimeGsText));
            Raise(nameof(DailyCapRemainingText));
        });

        public int RetroRating { get; private set; }
        /// <summary>
        /// For example, rating 3 shows "3★", and 0 shows the localized "Unrated".
        /// </summary>
        public string RetroRatingText => RetroRating > 0 ? $"{RetroRating}★" : LocalizationManager.Tr("Unrated");
        public bool RetroIsFavorite { get; private set; }
        public string RetroFavoriteText => RetroIsFavorite ? LocalizationManager.Tr("★ Favorite") : LocalizationManager.Tr("☆ Not favorite");

        // RetroAchievements progress — status-based so offline/not-logged-in/
        // not-tracked never present as "0% complete".
        public string RaProgressText { get; private set; } = string.Empty;
        /// <summary>
        /// Set only from loaded progress, and 0 whenever progress is missing or the game has no
        /// achievements.
        /// </summary>
        public double RaPercent { get; private set; }
        public string RaPointsText { get; private set; } = string.Empty;
        public string RetroConsoleName { get; private set; } = string.Empty;
        public string RetroConsoleLogoPath { get; private set; } = string.Empty;
        public string RetroDeveloperPublisher { get; private set; } = string.Empty;
        public string RetroYear { get; private set; } = string.Empty;
        public string RetroGenresText { get; private set; } = string.Empty;
        public string RetroPlayCountText { get; private set; } = "0";
        public string RetroPlaytimeText { get; private set; } = "0m";
        public string RetroConsolePlaytimeText { get; private set; } = "0m";
        public string RetroLastPlayedText { get; private set; } = LocalizationManager.Tr("Never");
        public string RaCompatText { get; private set; } = string.Empty;
        public string FunFactText { get; private set; } = string.Empty;

        // Latest-unlock chip text + challenges — populated on a background task by
        // LoadRecentUnlockAsync / LoadDailyAsync at spotlight change.
        public string RecentUnlockText { get; private set; } = string.Empty;
        public string Challenge1Text { get; private set; } = string.Empty;
        public string Challenge2Text { get; private set; } = string.Empty;
        public string WeeklyGoalText { get; private set; } = string.Empty;

        // Last-8 PC achievements + Latest Activity + Today's Challenges — populated by
        // LoadRecentAchievementsAsync / LoadRecentActivityAsync / LoadTodaysChallengesAsync,
        // then bound directly (ItemsSource) by the three overlay lists.
        public ObservableCollection<OverlayAchievementItem> RecentAchievements { get; } =
            new ObservableCollection<OverlayAchievementItem>();
        /// <summary>
        /// Each Empty flag starts true, so the placeholder shows until a load completes.
        /// </summary>
        private bool _recentAchievementsEmpty = true;
        public bool RecentAchievementsEmpty { get => _recentAchievementsEmpty;
            private set { _recentAchievementsEmpty = value; Raise(); } }
        public ObservableCollection<OverlayActivityItem> RecentActivity { get; } =
            new ObservableCollection<OverlayActivityItem>();
        private bool _recentActivityEmpty = true;
        public bool RecentActivityEmpty { get => _recentActivityEmpty;
            private set { _recentActivityEmpty = value; Raise(); } }
        public ObservableCollection<OverlayChallengeItem> TodaysChallenges { get; } =
            new ObservableCollection<OverlayChallengeItem>();
        private bool _todaysChallengesEmpty = true;
        public bool TodaysChallengesEmpty { get => _todaysChallengesEmpty;
            private set { _todaysChallengesEmpty = value; Raise(); } }

        // Caps for the feeds: fetch only what the overlay lists show.
        private const int RecentAchievementsCount = 8;
        private const int RecentActivityCount = 14;
        private ChallengeService _challengeFeedSvc;

        /// <summary>
        /// Starts all three loads without awaiting them; each applies its result through OnUi.
        /// </summary>
        private void InitFeed()
        {
            _ = LoadRecentAchievementsAsync();
            _ = LoadRecentActivityAsync();
            _ = LoadTodaysChallengesAsync();
            // Re-fetch the challenge cards when progress changes mid-session.
            _challengeFeedSvc = App.Services?.GetService<ChallengeService>();
            // Subscribed so challenge cards reload when progress changes; DisposeFeed removes the
            // handler.
            if (_challengeFeedSvc != null) _challengeFeedSvc.ProgressChanged += OnChallengeProgressChanged;
        }

        /// <summary>
        /// Reloads only the challenge cards, not achievements or activity.
        /// </summary>
        private void OnChallengeProgressChanged() => _ = LoadTodaysChallengesAsync();

        private void DisposeFeed()
        {
            // Detach so the challenge service doesn't keep this view model alive.
            if (_challengeFeedSvc != null)
            {
                try { _challengeFeedSvc.ProgressChanged -= OnChallengeProgressChanged; }
                catch { }
                // Cleared so a second call finds nothing to detach.
                _challengeFeedSvc = null;
            }
        }

        private async Task LoadRecentAchievementsAsync()
        {
            try
            {
                var engine = App.Services?.GetService<AchievementEngine>();
                if (engine == null) return;
                // Fetches only as many unlocks as the list shows.
                var recent = await engine.GetRecentUnlocks(RecentAchievementsCount);
                // Null entries are dropped. A missing icon becomes a trophy emoji, and the rarity
                // label is localized and upper-cased. PointsAwarded fills the XP slot of the
                // reward text.
                var items = (recent ?? new System.Collections.Generic.List<Models.Achievement>())
                    .Where(a => a != null)
                    .Select(a => new OverlayAchievementItem
                    {
                        Icon = string.IsNullOrWhiteSpace(a.Icon) ? "🏆" : a.Icon,
                        Name = LocalizationManager.Tr(a.Name),
                        RarityText = LocalizationManager.Tr(a.Rarity.ToString()).ToUpperInvariant(),
                        RarityBrush = Frozen(Models.AchievementColorHelper.GetRarityColor(a.Rarity)),
                        RewardText = BuildReward(a.WalletCreditsAwarded, a.PointsAwarded, a.GameScoreAwarded)
                    })
                    .ToList();
                // The list is swapped in a single UI action, so bindings never see a half-filled
                // collection from this load.
                OnUi(() =>
                {
                    RecentAchievements.Clear();
                    foreach (var i in items) RecentAchievements.Add(i);
                    RecentAchievementsEmpty = RecentAchievements.Count == 0;
                });
            }
            catch { }
        }

        private async Task LoadRecentActivityAsync()
        {
            try
            {
                var tracker = App.Services?.GetService<ActivityTracker>();
                if (tracker == null) return;
                var all = await tracker.GetAllActivitiesAsync();
                // Takes the first 14 in the order the tracker returns them; no sorting is done
                // here.
                var source = (all ?? new System.Collections.Generic.List<Models.ActivityEvent>())
                    .Take(RecentActivityCount).ToList();
                OnUi(() =>
                {
                    RecentActivity.Clear();
                    foreach (var a in source)
                    {
                        // Activity rewards pass 0 for XP and put PointsAwarded in the GS slot, so
                        // a row can show only CR and GS.
                        RecentActivity.Add(new OverlayActivityItem
                        {
                            Icon = CareerActivityFormatter.GetActivityTypeIcon(a.Type),
                            Title = CareerActivityFormatter.FormatActivityTypeName(a.Type),
                            Detail = FriendlyContext(a.Context),
                            RewardText = BuildReward(a.WalletCreditsAwarded, 0L, a.PointsAwarded),
                            TimeText = FormatRelative(a.Timestamp)
                        });
                    }
                    RecentActivityEmpty = RecentActivity.Count == 0;
                });
            }
            catch { }
        }

        /// <summary>
        /// Prefers a game name parsed from the context. A value that looks like an id is hidden,
        /// and anything else is shown trimmed.
        /// </summary>
        private static string FriendlyContext(string context)
        {
            if (string.IsNullOrWhiteSpace(context)) return string.Empty;
            string raw = context.Trim();
            string name = Helpers.Ledger.LedgerDetailParser.GameNameOrNull(raw);
            if (!string.IsNullOrWhiteSpace(name)) return name;
            return Helpers.Ledger.LedgerDetailParser.LooksLikeId(raw) ? string.Empty : raw;
        }

        private async Task LoadTodaysChallengesAsync()
        {
            try
            {
                var challenges = App.Services?.GetService<ChallengeService>();
                if (challenges == null) return;
                // Each challenge's progress is fetched in turn; a failed fetch counts as 0 instead
                // of dropping the card.
                var list = await challenges.GetTodaysChallengesAsync();
                var items = new System.Collections.Generic.List<OverlayChallengeItem>();
                if (list != null)
                {
                    foreach (var c in list)
                    {
                        if (c == null) continue;
                        int progress = 0;
                        try { progress = await challenges.GetChallengeProgressAsync(c.Id); }
                        catch { }
                        // A RequiredCount below 1 is treated as 1 to avoid dividing by zero, and
                        // the displayed progress is capped at the target. For example, 45 of 30
                        // shows 30/30 at 100%, and 10 of 40 shows 25%.
                        int required = Math.Max(1, c.RequiredCount);
                        bool complete = progress >= required;
                        items.Add(new OverlayChallengeItem
                        {
                            RawTitle = c.Title ?? string.Empty,
RawDifficulty = c.Difficulty.ToString().ToUpperInvariant(),
                            ProgressCurrent = Math.Min(progress, required),
                            ProgressRequired = required,
                            IsMinutesUnit = c.Unit == ChallengeProgressUnit.Minutes,
                            ProgressPercent = Math.Clamp(100.0 * progress / required, 0.0, 100.0),
                            IsComplete = complete,
                            DifficultyBrush = DifficultyBrushFor(c.Difficulty),
                            RewardText = BuildReward(c.CreditsReward, c.LevelXPReward, c.GameScoreReward)
                        });
                    }
                }
                OnUi(() =>
                {
                    TodaysChallenges.Clear();
                    foreach (var i in items) TodaysChallenges.Add(i);
                    TodaysChallengesEmpty = TodaysChallenges.Count == 0;
                });
            }
            catch { }
        }

        // Language-switch handler: re-adds the existing rows so their localized,
        // derived strings rebind without reloading (and regenerating) the daily set.
        internal void RefreshChallengeTextsForLanguage()
        {
            OnUi(() =>
            {
                try
                {
                    int n = TodaysChallenges.Count;
                    if (n == 0) return;
                    // The rows are copied out first because the collection is cleared before they
                    // are added back.
                    var snapshot = new OverlayChallengeItem[n];
                    TodaysChallenges.CopyTo(snapshot, 0);
                    TodaysChallenges.Clear();
                    foreach (var item in snapshot) TodaysChallenges.Add(item);
                }
                catch { }
            });
        }

        // Shared, frozen brushes — one per difficulty tier.
        private static System.Windows.Media.Brush DifficultyBrushFor(ChallengeDifficulty d)
        {
            // Any tier not listed falls back to the medium brush.
            return d switch
            {
                ChallengeDifficulty.Easy => EasyBrush,
                ChallengeDifficulty.Medium => MediumBrush,
                ChallengeDifficulty.Hard => HardBrush,
                _ => MediumBrush
            };
        }

        /// <summary>Compact "+25 CR • +100 XP • +50 GS" reward string, or empty when nothing.</summary>
        private static string BuildReward(long cr, long xp, long gs)
        {
            // For example, (25, 0, 50) gives "+25 CR  •  +50 GS".
            var parts = new System.Collections.Generic.List<string>(3);
            if (cr > 0) parts.Add($"+{cr.ToString("N0")} CR");
            if (xp > 0) parts.Add($"+{xp.ToString("N0")} XP");
            if (gs > 0) parts.Add($"+{gs.ToString("N0")} GS");
            return string.Join("  •  ", parts);
        }

        /// <summary>
        /// For example, 30 seconds ago gives "just now" and 90 minutes ago gives "1h ago". Seven
        /// days or more gives a local day-and-month date. A future timestamp has a negative delta
        /// and also reads "just now".
        /// </summary>
        private static string FormatRelative(DateTime utc)
        {
            var delta = DateTime.UtcNow - utc.ToUniversalTime();
            if (delta.TotalSeconds < 60) return LocalizationManager.Tr("just now");
            if (delta.TotalMinutes < 60) return $"{(int)delta.TotalMinutes}m ago";
            if (delta.TotalHours < 24) return $"{(int)delta.TotalHours}h ago";
            if (delta.TotalDays < 7) return $"{(int)delta.TotalDays}d ago";
            return DateDisplayHelper.DayMonth(utc.ToLocalTime());
        }

        // Freeze a hex brush for cross-thread binding.
        private static System.Windows.Media.Brush Frozen(string hex)
        {
            // An unparsable value falls back to the system Gray brush, which WPF already keeps
            // frozen.
            try
            {
                var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                var b = new System.Windows.Media.SolidColorBrush(c);
                b.Freeze();
                return b;
            }
            catch { return System.Windows.Media.Brushes.Gray; }
        }

        #region Lifecycle / Infrastructure

        /// <summary>
        /// Every service is optional: each is resolved with null-conditional calls, and a missing
        /// one only disables the parts that need it.
        /// </summary>
        public InGameOverlayViewModel()
        {
            _coordinator = App.Services?.GetService<GameSessionCoordinator>();
            _playtime = App.Services?.GetService<GamePlaytimeService>();
            _cache = App.Services?.GetService<L6DB2Cache>();
            _controller = App.Services?.GetService<Services.Core.OverlayWindowController>();
            _remoteConfig = App.Services?.GetService<IRemoteConfigProvider>();

            LanguageChangeListener.Attach(this, () =>
            {
                // Refresh every binding, then the challenge rows' localized text.
                Raise(string.Empty);
                RefreshChallengeTextsForLanguage();
            });
            // Ensure the per-game playtime store is loaded.
            try { _playtime?.LoadAsync(); } catch { }

            // Each subscription made here has a matching unsubscribe in Dispose; a new one must be
            // added to both.
            if (_coordinator != null)
            {
                _coordinator.NowPlayingChanged += OnNowPlayingChanged;
                _coordinator.SessionStarted += OnSessionStarted;
                _coordinator.SessionEnded += OnSessionEnded;
                _coordinator.IdleStateChanged += OnIdleStateChanged;
            }
            // A snapshot change refreshes career, daily and profile fields together.
            if (_cache != null) _cache.SnapshotChanged += OnSnapshotChanged;
            // Re-evaluate the profile's Pro state when the view-as override changes.
            try { _viewAsForProfile = App.Services?.GetService<Services.Economy.ViewAsService>(); if (_viewAsForProfile != null) _viewAsForProfile.Changed += OnViewAsChangedForProfile; } catch { }
            if (_remoteConfig != null) _remoteConfig.ConfigChanged += OnConfigChanged;
            // Forward NowPlayingViewModel earnings (countdowns, session totals) to the overlay view.
            _nowPlaying = App.Services?.GetService<ViewModels.NowPlaying.NowPlayingViewModel>();
            // The overlay reads this view model's counters directly and re-raises its changes
            // under its own property names.
            if (_nowPlaying != null) _nowPlaying.PropertyChanged += OnNowPlayingEarningsChanged;
            // These are static events, so their handlers keep this instance reachable until
            // Dispose removes them.
            OverlayPreferences.Changed += OnOverlayPrefsChanged;
            AccountPreferences.Changed += OnPrivacyChanged;

            // The tick uses the application dispatcher when there is one, so OnTick runs on the UI
            // thread.
            var dispatcher = System.Windows.Application.Current?.Dispatcher
                ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
            // This DispatcherTimer constructor starts the timer at once; it runs until Dispose
            // stops it.
            _tick = new System.Windows.Threading.DispatcherTimer(
                TimeSpan.FromSeconds(1), System.Windows.Threading.DispatcherPriority.Normal, OnTick, dispatcher);

            // These commands raise events for the window to handle and swallow subscriber
            // exceptions. MarkComplete and OpenGamePage pass CurrentGame, which is null while a
            // retro game is in the spotlight.
            MarkCompleteCommand = new RelayCommand(() =>
            {
                try { MarkCompleteRequested?.Invoke(CurrentGame); }
                catch { }
            });
            OpenGamePageCommand = new RelayCommand(() =>
            {
                try { OpenGamePageRequested?.Invoke(CurrentGame); }
                catch { }
            });
            CloseCommand = new RelayCommand(() =>
            {
                try { CloseRequested?.Invoke(); }
                catch { }
            });
            MuteCommand = new RelayCommand(() =>
            {
                try { Sfx.ToggleMute(); }
                catch { }
            });
            StickyNoteCommand = new RelayCommand(() =>
            {
                try { StickyNoteRequested?.Invoke(GameTitle); }
                catch { }
            });
            // The retro rating and favorite commands start their work without awaiting it; each
            // method catches its own exceptions.
            RetroFavoriteCommand = new RelayCommand(() => { _ = ToggleRetroFavoriteAsync(); });
            RetroRateCommand = new RelayCommand(() => { _ = CycleRetroRatingAsync(); });
            RetroJournalCommand = new RelayCommand(() =>
            {
                try { RetroJournalRequested?.Invoke(CurrentRetroGame); }
                catch { }
            });
            OpenRomFolderCommand = new RelayCommand(() => OpenRomFolder());
            RetroMarkCompleteCommand = new RelayCommand(() =>
            {
                try { RetroMarkCompleteRequested?.Invoke(CurrentRetroGame); }
                catch { }
            });

            // RefreshSpotlight runs before InitSocial, so the game title is set when InitSocial
            // first builds the rich-presence line.
            RefreshSpotlight();
            InitSocial();
            InitFriends();
            InitSections();
            InitProfile();
            InitFeed();
        }
        #endregion

        #region Event Payloads + INotifyPropertyChanged

        public event Action<GameData> MarkCompleteRequested;
        public event Action<GameData> OpenGamePageRequested;
        public event Action CloseRequested;
        public event Action<string> StickyNoteRequested;

        public ICommand MarkCompleteCommand { get; }
        public ICommand StickyNoteCommand { get; }
        public ICommand MuteCommand { get; }
        public ICommand OpenGamePageCommand { get; }
        public ICommand CloseCommand { get; }
        public string MarkCompleteLabel => string.Format(LocalizationManager.Tr("Mark Complete  ·  {0} CR"), Services.Economy.ActionFeeService.MarkComplete);
        /// <summary>
        /// Uses the same fee value as the PC label.
        /// </summary>
        public string RetroMarkCompleteLabel =>
            string.Format(LocalizationManager.Tr("Mark Completed  ·  {0} CR"), Services.Economy.ActionFeeService.MarkComplete);

        public event Action<RetroGame> RetroMarkCompleteRequested;
        public event Action<RetroGame> RetroJournalRequested;
        public ICommand RetroFavoriteCommand { get; }
        public ICommand RetroRateCommand { get; }
        public ICommand RetroJournalCommand { get; }
        public ICommand OpenRomFolderCommand { get; }
        public ICommand RetroMarkCompleteCommand { get; }
        /// <summary>
        /// Coordinator events can come from any thread, so OnUi moves them onto the dispatcher
        /// before bound state changes.
        /// </summary>
        private void OnNowPlayingChanged() => OnUi(RefreshSpotlightIfChanged);

        /// <summary>
        /// Earnings are raised before the full refresh, so the strip updates as soon as a session
        /// starts.
        /// </summary>
        private void OnSessionStarted(GamePlaySession session) => OnUi(() =>
        {
            Raise(nameof(SessionEarningsCr));
            Raise(nameof(SessionEarningsText));
            Raise(nameof(SessionEarningsGs));
            Raise(nameof(SessionEarningsGsText));
            Raise(nameof(SessionEarningsXp));
            Raise(nameof(SessionEarningsXpText));
            RefreshSpotlight();
        });

        /// <summary>
        /// A session ending triggers the same full refresh as a start, which clears the spotlight
        /// if nothing is left running.
        /// </summary>
        private void OnSessionEnded(GamePlaySession session) => OnUi(RefreshSpotlight);

        private void OnIdleStateChanged(string gameId, bool isIdle) => OnUi(() =>
        {
            // Idle changes for games other than the spotlight game are ignored.
            if (string.Equals(gameId, _spotlightGameId, StringComparison.OrdinalIgnoreCase))
            {
                IsIdle = isIdle;
                Raise(nameof(IsIdle));
                Raise(nameof(LiveStateText));
            }
        });

        /// <summary>
        /// Each refresh reads _cache.Current itself rather than the event payload.
        /// </summary>
        private void OnSnapshotChanged(L6DB2Cache.Snapshot snap) => OnUi(() =>
        {
            RefreshCareer();
            RefreshDaily();
            RefreshProfile();
        });

        // Keep overlay's NowPlaying-sourced strings fresh: NowPlayingViewModel's
        // Elapsed/Session/AllTime countdowns change every tick, but its own
        // PropertyChanged doesn't bubble to us — forward the relevant ones.
        private void OnNowPlayingEarningsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Each now-playing name is mapped to the overlay pair that wraps it; names not listed
            // are ignored.
            switch (e.PropertyName)
            {
                case "ElapsedTotalSeconds":
                case "ElapsedTotalText":
                    OnUi(() => { Raise(nameof(ElapsedTotalSeconds)); Raise(nameof(ElapsedTotalText)); });
                    break;
                case "ElapsedActiveSeconds":
                case "ElapsedActiveText":
                    OnUi(() => { Raise(nameof(ElapsedActiveSeconds)); Raise(nameof(ElapsedActiveText)); });
                    break;
                case "SessionEarningsCr":
                case "SessionEarningsText":
                    OnUi(() => { Raise(nameof(SessionEarningsCr)); Raise(nameof(SessionEarningsText)); });
                    break;
                case "SessionEarningsGs":
                case "SessionEarningsGsText":
                    OnUi(() => { Raise(nameof(SessionEarningsGs)); Raise(nameof(SessionEarningsGsText)); });
                    break;
                case "SessionEarningsXp":
                case "SessionEarningsXpText":
                    OnUi(() => { Raise(nameof(SessionEarningsXp)); Raise(nameof(SessionEarningsXpText)); });
                    break;
                case "AllTimeCrText":
                    OnUi(() => Raise(nameof(GameAllTimeCrText)));
                    break;
                case "AllTimeGsText":
                    OnUi(() => Raise(nameof(GameAllTimeGsText)));
                    break;
                case "AllTimeXpText":
                    OnUi(() => Raise(nameof(GameAllTimeXpText)));
                    break;
            }
        }

        private void OnTick(object sender, EventArgs e)
        {
            try
            {
                // Raised on every tick, even with no game running, so the reset countdown keeps
                // moving.
                Raise(nameof(DailyCapResetText));
                if (!IsAnyGameRunning) return;
                if (IsRetro && _currentRetroGame != null)
                {
                    // Retro playtime is recomputed each tick from the game object and the console
                    // totals.
                    RetroPlaytimeText = PlaytimeDisplayResolver.FormatHoursMinutes(
                        PlaytimeDisplayResolver.EffectiveRetroMinutes(_currentRetroGame));
                    RetroConsolePlaytimeText = PlaytimeDisplayResolver.FormatHoursMinutes(
                        PlaytimeDisplayResolver.ConsolePlaytimeMinutes(_currentRetroGame.PlatformId));
                    Raise(nameof(RetroPlaytimeText));
                    Raise(nameof(RetroConsolePlaytimeText));
                }
                // The elapsed values are re-read from their sources in the getters; raising them
                // is enough to refresh them.
                Raise(nameof(ElapsedTotalSeconds));
                Raise(nameof(ElapsedActiveSeconds));
                Raise(nameof(ElapsedTotalText));
                Raise(nameof(ElapsedActiveText));
            }
            catch (Exception ex)
            {
                // Exceptions are logged as breadcrumbs instead of escaping the timer callback.
                CrashLogger.Breadcrumb("InGameOverlayViewModel.OnTick (suppressed): " + ex.Message);
            }
        }
        #endregion

        #region Refresh Pipeline (spotlight/career/retro/daily)

        // Full refresh only when the spotlight game changed; otherwise just the
        // running count and idle state.
        private void RefreshSpotlightIfChanged()
        {
            if (!string.Equals(_coordinator?.SpotlightGameId ?? string.Empty, _lastSpotlightId, StringComparison.OrdinalIgnoreCase))
            {
                RefreshSpotlight();
                return;
            }

            // The count and idle flag are raised only when they actually differ.
            int running = _coordinator?.RunningCount ?? 0;
            if (running != RunningCount)
            {
                RunningCount = running;
                Raise(nameof(RunningCount));
                Raise(nameof(MoreCountText));
            }

            // Idle requires a non-empty spotlight id and the coordinator's confirmation.
            bool idle = !string.IsNullOrEmpty(_spotlightGameId) && (_coordinator?.IsIdle(_spotlightGameId) ?? false);
            if (idle != IsIdle)
            {
                IsIdle = idle;
                Raise(nameof(IsIdle));
                Raise(nameof(LiveStateText));
            }
        }

        /// <summary>
        /// Resets the spotlight identity and recomputes every value derived from it, then raises
        /// them all at the end. The setters are plain auto-properties, so nothing reaches the view
        /// until those raises.
        /// </summary>
        private void RefreshSpotlight()
        {
            // Both ids take the same value, so RefreshSpotlightIfChanged sees no change until the
            // coordinator's id moves.
            string nowId = _coordinator?.SpotlightGameId ?? string.Empty;
            _spotlightGameId = nowId;
            _lastSpotlightId = nowId;

            RunningCount = _coordinator?.RunningCount ?? 0;

            CurrentGame = null;
            CurrentRetroGame = null;
            IsRetro = false;
            // The resolved object's type decides between PC and retro. A failed lookup leaves both
            // games null and IsRetro false, which is the empty state.
            if (_controller != null &&
                _controller.TryResolveLibraryGame(_spotlightGameId, out var resolved) &&
                resolved != null)
            {
                if (resolved is RetroGame rg)
                {
                    CurrentRetroGame = rg;
                    IsRetro = true;
                }
                else if (resolved is GameData g)
                {
                    CurrentGame = g;
                }
            }

            IsIdle = !string.IsNullOrEmpty(_spotlightGameId) && (_coordinator?.IsIdle(_spotlightGameId) ?? false);

            // PC timing is the GamePlaytimeService seconds; retro timing comes from the
            // ROM library's minute-based record.
            var record = string.IsNullOrEmpty(_spotlightGameId) ? null : _playtime?.GetRecord(_spotlightGameId);
            long bestSession = record?.BestSessionSeconds ?? 0;
            long totalSeconds = record?.TotalSeconds ?? 0;
            int launches = record?.LaunchCount ?? 0;
            if (IsRetro && !string.IsNullOrEmpty(_spotlightGameId))
            {
                var retroRecord = SessionDisplayResolver.ResolveRetroGame(_spotlightGameId);
                if (retroRecord != null)
                {
                    // Retro minutes are converted to seconds and truncated, and PlayCount replaces
                    // the launch count. For example, 12.5 minutes gives 750 seconds.
                    bestSession = (long)(retroRecord.BestSessionMinutes * 60.0);
                    totalSeconds = (long)(retroRecord.TotalPlaytimeMinutes * 60.0);
                    launches = retroRecord.PlayCount;
                }
            }

            var liveSeconds = IsAnyGameRunning ? ElapsedActiveSeconds : 0L;
            // A live session longer than the stored best counts as best. For example, a stored
            // best of 40 minutes and 55 minutes active now shows "55m".
            BestSessionText = FormatHoursMinutes(Math.Max(bestSession, liveSeconds));

            // Uncommitted seconds are added only on the retro or no-game path; a PC game uses
            // EffectiveGameMinutes instead.
            var liveCurrent = (IsAnyGameRunning && _coordinator != null && !string.IsNullOrEmpty(_spotlightGameId))
                ? _coordinator.GetUncommittedSeconds(_spotlightGameId) : 0L;
            LifetimePlaytimeText = IsRetro || CurrentGame == null
                ? FormatHoursMinutes(totalSeconds + liveCurrent)
                : PlaytimeDisplayResolver.FormatHoursMinutes(
                    PlaytimeDisplayResolver.EffectiveGameMinutes(CurrentGame));
            LaunchCountText = launches.ToString();
            // A default first-played time counts as missing; while a game runs, today's date is
            // shown instead of "—".
            FirstPlayedText = (record?.FirstPlayedUtc is { } f && f != default)
                ? DateDisplayHelper.Date(f.ToLocalTime())
                : (IsAnyGameRunning ? DateDisplayHelper.Date(DateTime.Now.ToLocalTime()) : "—");
            // Shows today while any game runs, otherwise the stored last-played date.
            LastPlayedText = IsAnyGameRunning
                ? DateDisplayHelper.Date(DateTime.Now.ToLocalTime())
                : (record?.LastPlayedUtc is { } l && l != default)
                    ? DateDisplayHelper.Date(l.ToLocalTime())
                    : "—";
            // Completion text appears only for PC games and is empty for retro or no game.
            CompletionText = (!IsRetro && CurrentGame != null)
                ? (CurrentGame.IsCompleted ? LocalizationManager.Tr("Completed") : LocalizationManager.Tr("In progress"))
                : string.Empty;

            // RefreshRetro updates _currentRetroGame, which OnTick reads from then on.
            RefreshRetro();
            RefreshSpotlightArtAndMeta();
            // ComputeFunFact reads BestSessionText, FirstPlayedText and LifetimePlaytimeText, so
            // it must run after they are set above.
            FunFactText = ComputeFunFact(record);
            RefreshCareer();
            RefreshDaily();
            // Both loads are started without awaiting them and apply their text through OnUi.
            _ = LoadRecentUnlockAsync();
            _ = LoadDailyAsync();

            Raise(nameof(IsRetro));
            Raise(nameof(PcLayoutVisibility));
            Raise(nameof(RetroLayoutVisibility));
            Raise(nameof(CurrentGame));
            Raise(nameof(CurrentRetroGame));
            Raise(nameof(IsAnyGameRunning));
            Raise(nameof(GameTitle));
            Raise(nameof(PlatformText));
            Raise(nameof(RunningCount));
            Raise(nameof(MoreCountText));
            Raise(nameof(IsIdle));
            Raise(nameof(LiveStateText));
            Raise(nameof(ElapsedTotalSeconds));
            Raise(nameof(ElapsedActiveSeconds));
            Raise(nameof(ElapsedTotalText));
            Raise(nameof(ElapsedActiveText));
            Raise(nameof(BestSessionText));
            Raise(nameof(LifetimePlaytimeText));
            Raise(nameof(LaunchCountText));
            Raise(nameof(FirstPlayedText));
            Raise(nameof(LastPlayedText));
            Raise(nameof(CompletionText));
            Raise(nameof(FunFactText));
            // Section visibilities are raised last because a PC/retro switch changes which
            // sections apply.
            RaiseVisibilities();
        }

        /// <summary>
        /// Rotates among three facts by launch count modulo 3. For example, 3 launches gives the
        /// launch count, 4 gives the best session, and 5 gives the first-played date, or lifetime
        /// playtime when there is no first-played date.
        /// </summary>
        private string ComputeFunFact(GamePlaytimeRecord record)
        {
            if (string.IsNullOrEmpty(GameTitle)) return string.Empty;
            int launches = record?.LaunchCount ?? 0;
            switch (Math.Abs(launches) % 3)
            {
                case 0: return launches == 1
                    ? string.Format(LocalizationManager.Tr("You've launched {0} {1} time."), GameTitle, launches)
                    : string.Format(LocalizationManager.Tr("You've launched {0} {1} times."), GameTitle, launches);
                case 1: return string.Format(LocalizationManager.Tr("Your best session on {0}: {1}."), GameTitle, BestSessionText);
                default: return (record != null && record.FirstPlayedUtc != default)
                    ? string.Format(LocalizationManager.Tr("First played {0} on {1}."), GameTitle, FirstPlayedText)
                    : string.Format(LocalizationManager.Tr("Lifetime on {0}: {1}."), GameTitle, LifetimePlaytimeText);
            }
        }

        private void RefreshRetro()
        {
            var rg = CurrentRetroGame;
            var previousId = _currentRetroGame?.Id;
            _currentRetroGame = rg;
            // Outside retro mode, every retro field returns to its empty default and is raised
            // before returning.
            if (!IsRetro || rg == null)
            {
                RetroConsoleName = string.Empty;
                RetroConsoleLogoPath = string.Empty;
                RetroDeveloperPublisher = string.Empty;
                RetroYear = string.Empty;
                RetroGenresText = string.Empty;
                RetroPlayCountText = "0";
                RetroPlaytimeText = "0m";
                RetroConsolePlaytimeText = "0m";
                RetroLastPlayedText = LocalizationManager.Tr("Never");
                RetroRating = 0;
                RetroIsFavorite = false;
                RaCompatText = string.Empty;
                RaProgressText = string.Empty;
                RaPercent = 0;
                RaPointsText = string.Empty;
                RaiseRetro();
                return;
            }

            try
            {
                var catalog = App.Services?.GetService<Services.Retro.RetroPlatformCatalog>();
                var pf = catalog?.GetById(rg.PlatformId);
                // Falls back to the raw platform id when the catalog is missing or does not know
                // the platform.
                RetroConsoleName = pf?.Name ?? rg.PlatformId;
                // The console's clear logo; empty when none, so the view falls back to the text mark.
                var artResolver = App.Services?.GetService<Services.Retro.IConsoleArtResolver>();
                // Empty when there is no resolver, no platform entry or no logo.
                RetroConsoleLogoPath = (artResolver != null && pf != null)
                    ? artResolver.ResolveClearLogo(pf) ?? string.Empty
                    : string.Empty;
            }
            catch
            {
                RetroConsoleName = rg.PlatformId;
                RetroConsoleLogoPath = string.Empty;
            }

            // Blank parts are skipped. For example, a developer with no publisher shows only the
            // developer, without a separator.
            RetroDeveloperPublisher = string.Join(" • ", new[] { rg.Developer, rg.Publisher }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            // Takes the first four characters; for example, "1994-11-21" gives "1994", while a
            // shorter value such as "94" is shown unchanged.
            RetroYear = string.IsNullOrWhiteSpace(rg.ReleaseDate) || rg.ReleaseDate.Length < 4
                ? (rg.ReleaseDate ?? string.Empty)
                : rg.ReleaseDate.Substring(0, 4);
            RetroGenresText = rg.Genres != null ? string.Join(", ", rg.Genres) : string.Empty;
            RetroPlayCountText = rg.PlayCount.ToString();
            RetroPlaytimeText = PlaytimeDisplayResolver.FormatHoursMinutes(
                PlaytimeDisplayResolver.EffectiveRetroMinutes(rg));
            RetroConsolePlaytimeText = PlaytimeDisplayResolver.FormatHoursMinutes(
                PlaytimeDisplayResolver.ConsolePlaytimeMinutes(rg.PlatformId));
            RetroLastPlayedText = rg.LastPlayed.HasValue
                ? DateDisplayHelper.Date(rg.LastPlayed.Value.ToLocalTime())
                : LocalizationManager.Tr("Never");
            RetroRating = rg.PersonalRating;
            RetroIsFavorite = rg.IsFavorite;
            // The three states of RaCompatible map to compatible, incompatible and unknown.
            RaCompatText = rg.RaCompatible == true ? LocalizationManager.Tr("RA Compatible") : (rg.RaCompatible == false ? LocalizationManager.Tr("RA Incompatible") : LocalizationManager.Tr("RA Unknown"));

            // A refresh of the same game keeps the old progress visible while
            // LoadRetroAchievementsAsync reloads it; only a different game clears it first.
            if (!string.Equals(previousId, rg.Id, StringComparison.Ordinal))
            {
                RaProgressText = string.Empty;
                RaPercent = 0;
                RaPointsText = string.Empty;
            }
            // Raises the cleared or kept progress before the asynchronous load starts.
            RaiseRetro();
            _ = LoadRetroAchievementsAsync(rg);
        }

        private void RaiseRetro()
        {
            Raise(nameof(RetroConsoleName));
            Raise(nameof(RetroConsoleLogoPath));
            Raise(nameof(RetroDeveloperPublisher));
            Raise(nameof(RetroYear));
            Raise(nameof(RetroGenresText));
            Raise(nameof(RetroPlayCountText));
            Raise(nameof(RetroPlaytimeText));
            Raise(nameof(RetroConsolePlaytimeText));
            Raise(nameof(RetroLastPlayedText));
            Raise(nameof(RetroRating));
            Raise(nameof(RetroRatingText));
            Raise(nameof(RetroIsFavorite));
            Raise(nameof(RetroFavoriteText));
            Raise(nameof(RaCompatText));
            Raise(nameof(RaProgressText));
            Raise(nameof(RaPercent));
            Raise(nameof(RaPointsText));
        }

        /// <summary>
        /// A missing service or null progress shows "Not tracked", and a game with zero
        /// achievements shows nothing. For example, 12 of 40 earned shows "12 / 40" with the
        /// service's percent, and a hardcore count is appended only when it is above zero.
        /// </summary>
        private async Task LoadRetroAchievementsAsync(RetroGame rg)
        {
            try
            {
                var ra = App.Services?.GetService<Services.Retro.IRetroAchievementsService>();
                if (ra == null)
                {
                    OnUi(() => { RaProgressText = LocalizationManager.Tr("Not tracked"); Raise(nameof(RaProgressText)); });
                    return;
                }
                var prog = await ra.GetProgressAsync(rg, CancellationToken.None);
                OnUi(() =>
                {
                    if (prog == null)
                    {
                        RaProgressText = LocalizationManager.Tr("Not tracked");
                        RaPercent = 0;
                        RaPointsText = string.Empty;
                    }
                    else if (prog.AchievementsTotal == 0)
                    {
                        RaProgressText = string.Empty;
                        RaPercent = 0;
                        RaPointsText = string.Empty;
                    }
                    else
                    {
                        RaProgressText = $"{prog.AchievementsEarned} / {prog.AchievementsTotal}";
                        RaPercent = prog.CompletionPercent;
                        RaPointsText = string.Format(LocalizationManager.Tr("{0} / {1} pts"), prog.PointsEarned, prog.PointsTotal) +
                            (prog.HardcoreEarned > 0 ? "  •  " + string.Format(LocalizationManager.Tr("{0} hardcore"), prog.HardcoreEarned) : string.Empty);
                    }
                    Raise(nameof(RaProgressText));
                    Raise(nameof(RaPercent));
                    Raise(nameof(RaPointsText));
                });
            }
            catch { }
        }

        private async Task ToggleRetroFavoriteAsync()
        {
            var rg = CurrentRetroGame;
            if (rg == null) return;
            try
            {
                var lib = App.Services?.GetService<Services.Retro.IRomLibraryService>();
                if (lib == null) return;
                // The library is updated first; the in-memory game and the displayed flag change
                // only if that call succeeds.
                bool nv = !rg.IsFavorite;
                await lib.SetFavoriteAsync(rg.Id, nv);
                rg.IsFavorite = nv;
                RetroIsFavorite = nv;
                OnUi(() => { Raise(nameof(RetroIsFavorite)); Raise(nameof(RetroFavoriteText)); });
            }
            catch { }
        }

        private async Task CycleRetroRatingAsync()
        {
            var rg = CurrentRetroGame;
            if (rg == null) return;
            try
            {
                var lib = App.Services?.GetService<Services.Retro.IRomLibraryService>();
                if (lib == null) return;
                // Ratings cycle 0, 1, … 5 and back to 0; any value of 5 or more becomes 0.
                int nv = rg.PersonalRating >= 5 ? 0 : rg.PersonalRating + 1;
                await lib.SetRatingAsync(rg.Id, nv);
                rg.PersonalRating = nv;
                RetroRating = nv;
                OnUi(() => { Raise(nameof(RetroRating)); Raise(nameof(RetroRatingText)); });
            }
            catch { }
        }

        private void OpenRomFolder()
        {
            try
            {
                var rg = CurrentRetroGame;
                if (rg == null || string.IsNullOrEmpty(rg.RomPath)) return;
                // Opens Explorer with the ROM file selected; the path is quoted so spaces in it
                // survive.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + rg.RomPath + "\"",
                    UseShellExecute = true
                });
            }
            catch { }
        }

        private void RefreshCareer()
        {
            var snap = _cache?.Current;
            CareerCr = snap?.Cr ?? 0;
            CareerLevel = snap?.Level ?? 1;
            Prestige = snap?.Prestige ?? 0;
            CareerGs = snap?.Gs ?? 0;

            // Uses the snapshot's band size when positive, otherwise computes it from prestige. XP
            // into the band is total XP minus the prestige base, never below zero.
            long band = (snap?.XpTo55 ?? 0) > 0 ? snap!.XpTo55 : CareerXpHelper.XpTo55(snap?.Prestige ?? 0);
            long xpInto = Math.Max(0, (snap?.Xp ?? 0) - (snap?.PrestigeXpBase ?? 0));
            long floorXp = CareerXpHelper.XpForLevelInBand(CareerLevel, band);
            long ceilXp = CareerXpHelper.XpForLevelInBand(CareerLevel + 1, band);
            // Progress is the position between this level's threshold and the next. For example,
            // thresholds 1,000 and 1,500 with 1,200 XP give 40%. When the next threshold is not
            // above this one, progress is 0.
            XpProgressPct = ceilXp > floorXp
                ? Math.Clamp(100.0 * (xpInto - floorXp) / (ceilXp - floorXp), 0, 100)
                : 0;
            // Shows XP into the band against the next level's threshold, not the amount remaining.
            _xpToNextText = $"{xpInto.ToString("N0")} / {ceilXp.ToString("N0")} XP";

            // A null rank in the snapshot shows the localized "Unranked" text.
            _globalRankText = snap?.GlobalRank is { } rank
                ? string.Format(LocalizationManager.Tr("GLOBAL #{0}"), rank.ToString("N0"))
                : LocalizationManager.Tr("Unranked").ToUpperInvariant();
            LeaderboardScore = snap?.LeaderboardScore ?? 0;
            _leaderboardRankText = snap?.LeaderboardRank is { } lbRank
                ? string.Format(LocalizationManager.Tr("Rank #{0}"), lbRank.ToString("N0"))
                : LocalizationManager.Tr("Unranked");

            Raise(nameof(CareerCr));
            Raise(nameof(CareerCrText));
            Raise(nameof(CareerLevel));
            Raise(nameof(CareerLevelText));
            Raise(nameof(Prestige));
            Raise(nameof(PrestigeBadgeText));
            Raise(nameof(HasPrestige));
            Raise(nameof(XpProgressPct));
            Raise(nameof(XpToNextText));
            Raise(nameof(CareerGs));
            Raise(nameof(CareerGsText));
            Raise(nameof(GlobalRankText));
            Raise(nameof(LeaderboardScore));
            Raise(nameof(LeaderboardScoreText));
            Raise(nameof(LeaderboardRankText));
            // Raised here too, because the readiness flag flips when the first server snapshot
            // arrives.
            Raise(nameof(CareerValuesReady));
            Raise(nameof(CareerNumbersReadyVisible));
            Raise(nameof(CareerNumbersLoadingVisible));
        }

        private async Task LoadRecentUnlockAsync()
        {
            try
            {
                var engine = App.Services?.GetService<AchievementEngine>();
                if (engine == null) return;
                // Takes only the newest unlock; with none, the localized "None yet" is shown.
                var recent = await engine.GetRecentUnlocks(1);
                string txt = (recent != null && recent.Count > 0)
                    ? recent[0].Name
                    : LocalizationManager.Tr("None yet");
                OnUi(() => { RecentUnlockText = txt; Raise(nameof(RecentUnlockText)); });
            }
            catch { }
        }

        private void RefreshDaily()
        {
            var snap = _cache?.Current;
            // With no snapshot the remaining cap shows 0.
            DailyCapRemaining = snap?.DailyCapRemainingToday ?? 0;

            int weeklyMinutes = 0;
            try
            {
                var coaching = App.Services?.GetService<Services.Career.GoalCoachingService>();
                // Weekly minutes belong to the spotlight game; with no spotlight or no coaching
                // service the text reads "0m".
                if (coaching != null && !string.IsNullOrEmpty(_spotlightGameId))
                    weeklyMinutes = coaching.GetWeeklyProgressMinutes(_spotlightGameId);
            }
            catch { }
            WeeklyGoalText = string.Format(LocalizationManager.Tr("{0}m this week"), weeklyMinutes);

            Raise(nameof(DailyCapRemaining));
            Raise(nameof(DailyCapRemainingText));
            Raise(nameof(DailyCapResetText));
            Raise(nameof(WeeklyGoalText));
        }

        /// <summary>
        /// Builds "title — progress/required" for the first two of today's challenges; a missing
        /// challenge leaves its text empty. Progress is shown as returned, without the cap used by
        /// LoadTodaysChallengesAsync.
        /// </summary>
        private async Task LoadDailyAsync()
        {
            try
            {
                var challenges = App.Services?.GetService<ChallengeService>();
                if (challenges != null)
                {
                    var list = await challenges.GetTodaysChallengesAsync();
                    string c1 = string.Empty;
                    string c2 = string.Empty;
                    if (list != null)
                    {
                        if (list.Count > 0)
                        {
                            // The progress for the second challenge is fetched only after the
                            // first returns.
                            int p = await challenges.GetChallengeProgressAsync(list[0].Id);
                            c1 = $"{list[0].Title} — {p}/{list[0].RequiredCount}";
                        }
                        if (list.Count > 1)
                        {
                            int p = await challenges.GetChallengeProgressAsync(list[1].Id);
                            c2 = $"{list[1].Title} — {p}/{list[1].RequiredCount}";
                        }
                    }
                    OnUi(() => { Challenge1Text = c1; Challenge2Text = c2; Raise(nameof(Challenge1Text)); Raise(nameof(Challenge2Text)); });
                }
            }
            catch { }
        }
        #endregion

        #region Disposal

        public void Dispose()
        {
            // Each detach sits in its own try, so one failure does not leave later handlers
            // attached.
            try { _tick.Stop(); _tick.Tick -= OnTick; } catch { }
            // Symmetric unsubscribe from the process-lifetime services.
            try { if (_coordinator != null) { _coordinator.NowPlayingChanged -= OnNowPlayingChanged; _coordinator.SessionStarted -= OnSessionStarted; _coordinator.SessionEnded -= OnSessionEnded; _coordinator.IdleStateChanged -= OnIdleStateChanged; } } catch { }
            try { if (_cache != null) _cache.SnapshotChanged -= OnSnapshotChanged; } catch { }
            try { if (_viewAsForProfile != null) _viewAsForProfile.Changed -= OnViewAsChangedForProfile; } catch { }
            try { if (_nowPlaying != null) _nowPlaying.PropertyChanged -= OnNowPlayingEarningsChanged; } catch { }
            try { if (_remoteConfig != null) _remoteConfig.ConfigChanged -= OnConfigChanged; } catch { }
            try { OverlayPreferences.Changed -= OnOverlayPrefsChanged; } catch { }
            try { AccountPreferences.Changed -= OnPrivacyChanged; } catch { }
            // The partial-file teardowns run last, each isolated like the detaches above.
            try { DisposeSocial(); } catch { }
            try { DisposeFriends(); } catch { }
            try { DisposeFeed(); } catch { }
        }

        /// <summary>
        /// Negative input shows as zero. For example, 3,725 seconds gives "1:02:05", and 125 gives
        /// "02:05".
        /// </summary>
        private static string FormatDuration(long seconds)
        {
            if (seconds < 0) seconds = 0;
            long h = seconds / 3600;
            long m = (seconds % 3600) / 60;
            long s = seconds % 60;
            return h > 0 ? $"{h}:{m:D2}:{s:D2}" : $"{m:D2}:{s:D2}";
        }

        /// <summary>
        /// Seconds are dropped. For example, 3,725 seconds gives "1h 2m", and 59 gives "0m".
        /// </summary>
        private static string FormatHoursMinutes(long seconds)
        {
            if (seconds < 0) seconds = 0;
            long h = seconds / 3600;
            long m = (seconds % 3600) / 60;
            return h > 0 ? $"{h}h {m}m" : $"{m}m";
        }
        #endregion

        #region UI Dispatch + INPC

        /// <summary>
        /// Runs the action inline on the UI thread or when there is no application. Otherwise it
        /// queues the action with BeginInvoke, so it runs later and the caller does not wait.
        /// </summary>
        private static void OnUi(Action action)
        {
            var d = System.Windows.Application.Current?.Dispatcher;
            if (d != null && !d.CheckAccess()) d.BeginInvoke(action); else action();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// An empty name, as raised on a language change, makes WPF bindings refresh every
        /// property.
        /// </summary>
        private void Raise([System.Runtime.CompilerServices.CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        #endregion
    }
}
