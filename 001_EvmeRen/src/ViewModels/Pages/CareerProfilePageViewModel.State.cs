using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Models.Career;
using EvmeRen.Models.Playtime;
using EvmeRen.Services.Career;
using EvmeRen.Services.Profile;
using EvmeRen.Services.Server;

namespace EvmeRen.ViewModels.Pages;

// The state the other pieces read and write: snapshot values, derived texts, the loaders'
// collections, event handles and the helpers they call.
public sealed partial class CareerProfilePageViewModel
{
    private readonly L6DB2Cache _cache;
    private readonly System.Windows.Threading.Dispatcher _ui;

    /// <summary>Rows per activity page and the size of every trophy room but the Armory.</summary>
    private const int ArtifactsPerRoom = 50;
    /// <summary>The level from which the avatar wears the gold ring; also the dashboard's recent-activity row count.</summary>
    private const int GoldRingMinLevel = 10;
    private static int LevelMax => RankIconResolver.MaxLevel;
    private static int PrestigeMaxTier => PrestigeEmblemVisual.MasterTier;

    // ---- Snapshot values ----
    public long Cr { get; private set; }
    public long Xp { get; private set; }
    public long Gs { get; private set; }
    public long GsSeasonal { get; private set; }
    public long AllTimeGameScore { get; private set; }
    public bool ShowAllTimeGameScore => AllTimeGameScore > 0;
    public long LifetimeCrEarned { get; private set; }
    public long LifetimeCrSpent { get; private set; }
    public long? GlobalRank { get; private set; }
    public int PrestigeTier { get; private set; }
    public bool CanPrestige { get; private set; }
    public long LeaderboardScore { get; private set; }
    public long? LeaderboardRankValue { get; private set; }
    public bool IsAllTimeNo1 { get; private set; }
    public bool IsProSkin { get; private set; }
    public bool IsFounderSkin { get; private set; }
    public bool IsAdmin { get; private set; }
    public bool IsModerator { get; private set; }
    public long DailyCapEarnedToday { get; private set; }
    public long DailyCapRolloverBank { get; private set; }
    public long DailyCapRemainingToday { get; private set; }
    public long DailyCapBankBalance { get; private set; }
    public DateTime? MemberSinceUtc { get; private set; }
    public int EntitlementCount { get; private set; }
    public bool BannedOrSuspended { get; private set; }
    public long XpForCurrent { get; private set; }
    public long XpForNext { get; private set; }
    public double XpProgressPct { get; private set; }
    public System.Windows.Media.Imaging.BitmapImage? AvatarImage { get; private set; }

    // ---- Library stats ----
    public int TotalGamesAdded { get; private set; }
    public int GamesLaunched { get; private set; }
    public int BacklogCompleted { get; private set; }
    public long TimeInAppMinutes { get; private set; }
    public TopPlayedSummary? TopPlayed { get; private set; }
    public ObservableCollection<PlaytimeBarRow> PlaytimeByPlatform { get; }
    public ObservableCollection<PlaytimeBarRow> PlaytimeByGenre { get; }
    public ObservableCollection<BreakdownRow> EarnedByReason { get; }
    public ObservableCollection<BreakdownRow> SpentByReason { get; }

    // ---- Leaderboards ----
    public long? GameScoreRank { get; private set; }
    public long? WealthRank { get; private set; }
    public long? GamesRank { get; private set; }
    public long? FriendsRank { get; private set; }
    public long? RegionalRank { get; private set; }
    public double? YourPercentile { get; private set; }
    public LeaderboardRow? RankingsPodiumFirst { get; private set; }
    public LeaderboardRow? RankingsPodiumSecond { get; private set; }
    public LeaderboardRow? RankingsPodiumThird { get; private set; }
    public bool HasPodiumFirst => RankingsPodiumFirst != null;
    public bool HasPodiumSecond => RankingsPodiumSecond != null;
    public bool HasPodiumThird => RankingsPodiumThird != null;
    public LeaderboardRow? YourRow { get; private set; }
    public bool HasYourRow => YourRow != null;
    public bool HasLegacyAwards => LegacyAwards.Count > 0;

    // ---- Achievements, activity, year in review ----
    public int TotalAchievements { get; private set; }
    public int UnlockedAchievements { get; private set; }
    public int AchievementPercent => TotalAchievements > 0 ? (int)Math.Round(100.0 * UnlockedAchievements / TotalAchievements) : 0;
    public int FilterAllCount { get; private set; }
    public int FilterUnlockedCount { get; private set; }
    public int FilterClaimableCount { get; private set; }
    public int FilterLockedCount { get; private set; }
    public string FilterAllText => string.Format(L("All ({0})"), FilterAllCount);
    public string FilterUnlockedText => string.Format(L("Unlocked ({0})"), FilterUnlockedCount);
    public string FilterClaimableText => string.Format(L("Claimable ({0})"), FilterClaimableCount);
    public string FilterLockedText => string.Format(L("Locked ({0})"), FilterLockedCount);
    public ObservableCollection<ActivityEntry> ActivityEntries { get; }
    public ObservableCollection<ActivityEntry> RecentActivityEntries { get; }
    public ObservableCollection<ActivityEntry> FilteredActivityEntries { get; }
    public int ActivityCount { get; private set; }
    public bool HasNoActivity => ActivityEntries.Count == 0;
    public bool HasNoFilteredActivity => FilteredActivityEntries.Count == 0;
    public bool HasLevelHistory => LevelHistory.Count > 0;
    public double YirTotalHours { get; private set; }
    public int YirGamesCompleted { get; private set; }
    private string? _yirTopGenreRaw;
    public string YirTopGenre => string.IsNullOrWhiteSpace(_yirTopGenreRaw) ? "—" : L(_yirTopGenreRaw);

    // ---- Platforms ----
    public ObservableCollection<PlatformCard> Platforms { get; }
    public string ClaimStatus { get => _claimStatus; private set { _claimStatus = value; OnChanged(); } }
    public string PlatformStatus { get => _platformStatus; private set { _platformStatus = value; OnChanged(); } }
    public string EditStatus { get => _editStatus; private set => _editStatus = value; }

    // ---- Commands set in the constructor ----
    public ICommand CopyPublicIdCommand { get; }
    public ICommand SaveProfileCommand { get; }
    public ICommand OpenChangePasswordCommand { get; }
    public ICommand RevokeAllSessionsCommand { get; }
    public ICommand ClaimAchievementCommand { get; }
    public ICommand ClaimChallengeCommand { get; }
    public ICommand ClaimPermanentChallengeCommand { get; }
    public ICommand LinkPlatformCommand { get; }
    public ICommand UnlinkPlatformCommand { get; }
    public ICommand NotifyPlatformCommand { get; }
    public ICommand LoadOlderActivityCommand { get; }

    // ---- Lazily built commands ----
    private ICommand? _setStatsSectionCommand, _setRangeCommand, _donutClickCommand, _clearFilterCommand, _openClosestGameCommand;
    private ICommand? _showAllHeroStatsCommand, _hideAllHeroStatsCommand, _setPermanentChallengeFilterCommand, _clearPermanentChallengeSearchCommand;
    private ICommand? _resetPermanentChallengeFiltersCommand, _showMorePermanentChallengesCommand, _recommendationActionCommand;
    private ICommand? _openShowcasePickerCommand, _closeShowcasePickerCommand, _pickShowcaseEntryCommand, _unpinShowcaseCommand;
    private RelayCommand? _openRoomCommand, _closeRoomCommand;

    // ---- Plain state ----
    private string? _activeReasonFilter;
    private List<EconomyDayPoint>? _economyOverride;
    private bool _isEditingEmail, _isEmblemPickerOpen, _isShowcasePickerOpen, _isThemePickerOpen;
    private int _completedGamesCount, _perfectGames;
    private int _permanentMatchCount, _permanentShownCount, _permanentChallengeTotal, _permanentChallengeCompletedTotal;
    private bool _backlogStatsLoaded, _rankingsLoaded, _reloadingForAccountNames, _questHintSubscribed;
    private bool _playPatternsFeatureSubscribed, _recommendationsFeatureSubscribed, _recommendationsLanguageSubscribed;
    private bool _showcaseLoading, _showcaseReloadQueued;
    private PlayPatterns? _playPatterns;
    private TrophyRoomId? _activeRoom;
    private ObservableCollection<TrophyRoomDoor>? _trophyRoomDoors;
    private ObservableCollection<TrophyCabinet>? _trophyCabinets, _trophyGridCabinets;
    private ObservableCollection<TrophyShowcaseSlot>? _showcaseAchievements, _showcaseChallenges, _showcaseRanks;
    private ObservableCollection<NonGameRemovalRow>? _nonGameRemovals;
    private Brush _heroBgGlowBrush = Brushes.Transparent;
    private ImageSource? _heroBgImage;
    private bool _heroBgIsLight, _heroAdaptiveText;
    private Brush _heroScrimBrush = Brushes.Transparent;
    private double _heroScrimOpacity;

    // ---- Services and handlers kept so Dispose can detach them ----
    private EvmeRen.Services.Economy.ViewAsService? _viewAsForSkin;
    private AchievementEngine? _achievementEngine;
    private EventHandler<AchievementUnlockedEventArgs>? _achievementUnlockedHandler;
    private EvmeRen.Services.Retro.IRetroAchievementsService? _raServiceForCard;
    private EventHandler? _raSessionChangedHandler;
    private EventHandler? _accountAvatarChangedHandler;
    private EvmeRen.Services.Completion.CompletedGameService? _completedSvcForHero;
    private EventHandler? _completedDataChangedHandler;
    private EvmeRen.Services.Career.GamePlaytimeService? _playtimeServiceForStats;
    private EventHandler<GamePlaytimeRecord>? _playtimeUpdatedHandler;
    private Action? _permanentProgressChangedHandler;
    private Action? _challengeProgressChangedHandler;
    private EventHandler? _ownershipChangedHandler;
    private CareerStats? _careerStatsForLive;
    private System.ComponentModel.PropertyChangedEventHandler? _careerStatsChangedHandler;

    public string AchievementFilter
    {
        get => _achievementFilter;
        private set
        {
            _achievementFilter = value;
            OnChanged();
            RefreshFilteredAchievements();
        }
    }

    public string ActivityFilter { get => _activityFilter; private set { _activityFilter = value; OnChanged(); } }

    public int AnalyticsRangeDays { get => _analyticsRangeDays; private set { _analyticsRangeDays = value; OnChanged(); } }

    public string EditDisplayName { get => _editDisplayName; set { _editDisplayName = value ?? ""; OnChanged(); NotifyProfileEditChanged(); } }
    public string EditBio { get => _editBio; set { _editBio = value ?? ""; OnChanged(); NotifyProfileEditChanged(); } }
    public string EditCountryCode { get => _editCountryCode; set { _editCountryCode = value ?? ""; OnChanged(); NotifyProfileEditChanged(); } }

    // ---- Derived texts ----
    private string Masked(string text) => StreamerModeActive ? MaskText : text;
    private string RankPill(long? rank) => Masked(rank is > 0 ? "#" + rank.Value.ToString("N0") : L("Unranked"));

    public string GlobalRankText => Masked(GlobalRank is { } r
        ? string.Format(L("GLOBAL #{0}"), r.ToString("N0"))
        : L("Unranked").ToUpperInvariant());
    public string LeaderboardRankPill => RankPill(LeaderboardRankValue);
    public string GameScoreRankPill => RankPill(GameScoreRank);
    public string WealthRankPill => RankPill(WealthRank);
    public string GamesRankPill => RankPill(GamesRank);
    public string FriendsRankPill => RankPill(FriendsRank);
    public string RegionalRankPill => RankPill(RegionalRank);
    public string YourPercentileDisplay => YourPercentile is { } p
        ? Masked(string.Format(L("Top {0}%"), p.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)))
        : "—";

    public string TimeInAppText
    {
        get
        {
            long minutes = TimeInAppMinutes;
            try
            {
                if (Application.Current?.MainWindow is MainWindow mw && mw.ViewModel?.CareerStats is { } cs)
                    minutes = Math.Max(minutes, cs.TimeSpentInAppSeconds / 60);
            }
            catch { }
            return Masked(minutes >= 60 ? $"{minutes / 60}h {minutes % 60}m" : $"{minutes}m");
        }
    }

    public bool HasBio => !string.IsNullOrWhiteSpace(Bio);
    public bool HasCountry => !string.IsNullOrWhiteSpace(CountryCode) && CountryCode.Trim().Length == 2;
    public string CountryFlagUrl => HasCountry ? $"pack://application:,,,/img/flags/{CountryCode.Trim().ToLowerInvariant()}.png" : "";
    public bool HasEquippedTitle => !string.IsNullOrWhiteSpace(EquippedTitleDisplay);
    public bool HasNoAvatar => AvatarImage is null;
    public bool HasGoldRing => Level >= GoldRingMinLevel;
    public string AvatarRingTier => IsFounderSkin ? "founder" : IsProSkin ? "pro" : HasGoldRing ? "gold" : "none";
    public bool ShowPrestigeCosmeticsPreview => !HasEquippedEmblem;
    public string ProCrestText => IsAdmin ? L("Admin_Badge_Label")
        : IsModerator ? L("Moderator_Badge_Label")
        : IsFounderSkin ? L("Pro_Badge_Founder")
        : IsProSkin ? L("Nav_Pro") : "";
    public string PrestigeButtonTooltip => CanPrestige
        ? L("Prestige now: your rank resets to 1 and you earn the next Prestige badge.")
        : string.Format(L("Reach level {0} to prestige."), CareerXpHelper.LevelForPrestige(PrestigeTier + 1));
    public double DailyCapFraction
    {
        get
        {
            long cap = DailyCapEarnedToday + DailyCapRemainingToday;
            return cap > 0 ? Math.Clamp((double)DailyCapEarnedToday / cap, 0, 1) : 0;
        }
    }

    public string TopGameName => TopPlayed?.Name ?? "—";
    public string? TopGameCoverPath => TopPlayed?.CoverPath;
    public string TopGamePlaytime => $"{TopPlayed?.HoursPlayed ?? 0:0.#}h";
    public string TopGameCompletionText => $"{TopPlayed?.CompletionPercent ?? 0}%";
    public string TopGameLastPlayed => TopPlayed?.LastPlayedRelative ?? "";
    public string PlaytimeByPlatformSummary =>
        string.Join("  ·  ", PlaytimeByPlatform.Take(3).Select(p => $"{p.Label} {p.Hours:0}h"));

    // ---- Snapshot and page lifecycle ----

    /// <summary>Re-applies the cached snapshot (after a theme change or a view-as switch).</summary>
    private void Apply()
    {
        if (_cache.Current is { } snap) Apply(snap);
    }

    /// <summary>Raised on the updater's thread; the page's state is changed on the UI thread.</summary>
    private void OnSnapshotChanged(L6DB2Cache.Snapshot snap) => _ui.BeginInvoke(new Action(() => Apply(snap)));

    private void OnViewAsChangedForSkin() => _ui.BeginInvoke(new Action(Apply));

    private void RefreshServerSnapshot() => _ = RefreshAccountFromServerAsync();

    /// <summary>Called each time the page is shown.</summary>
    public void RefreshOnShow()
    {
        Apply();
        RefreshServerSnapshot();
        _ = LoadRecentActivityAsync();
        _ = LoadChallengesAsync();
    }

    private static bool IsCareerPageActive()
    {
        try
        {
            return Application.Current?.MainWindow is MainWindow mw
                && mw.CareerProfilePageGrid?.Visibility == Visibility.Visible;
        }
        catch { return false; }
    }

    /// <summary>Marks the library stats stale whenever the library changes, so the next apply
    /// while the page shows recomputes them.</summary>
    private void TryWireLibraryDirtyWatch()
    {
        try
        {
            if (Application.Current?.MainWindow is MainWindow mw && mw.ViewModel?.Games is { } games)
                games.CollectionChanged += (_, _) => _libraryStatsDirty = true;
        }
        catch { }
    }

    // ---- Challenges ----

    private async Task LoadChallengesAsync()
    {
        try
        {
            var svc = App.Services?.GetService<ChallengeService>();
            if (svc == null) return;
            var daily = await BuildChallengeRowsAsync(svc, await svc.GetTodaysChallengesAsync(), weekly: false);
            var weekly = await BuildChallengeRowsAsync(svc, await svc.GetThisWeeksChallengesAsync(), weekly: true);
            _ui.Invoke(() =>
            {
                Refill(Challenges, daily);
                Refill(WeeklyChallenges, weekly);
                Refill(DailyChallengeGroups, GroupByTheme(daily));
                Refill(WeeklyChallengeGroups, GroupByTheme(weekly));
                Refill(CurateChallenges, daily.Concat(weekly).Where(c => !c.IsCompleted).Take(3));
                RaiseChallengeMeterPercents();
            });
        }
        catch { }
    }

    private static async Task<List<DailyChallenge>> BuildChallengeRowsAsync(ChallengeService svc, List<Challenge> source, bool weekly)
    {
        var rows = new List<DailyChallenge>();
        foreach (var c in source)
        {
            int progress = await svc.GetChallengeProgressAsync(c.Id);
            bool done = await svc.IsChallengeCompletedAsync(c.Id);
            var destination = EvmeRen.Helpers.Challenges.ChallengeDestination.Resolve(c.RequiredActivity);
            rows.Add(new DailyChallenge(c.Id, L(c.Title), L(c.Description), Math.Min(progress, c.RequiredCount), c.RequiredCount,
                c.LevelXPReward, c.GameScoreReward, done, !done && c.RequiredCount > 0 && progress >= c.RequiredCount,
                $"{Math.Min(progress, c.RequiredCount)} / {c.RequiredCount}", weekly,
                c.Difficulty switch { ChallengeDifficulty.Hard => "hard", ChallengeDifficulty.Medium => "challenging", _ => "normal" },
                IsMinutesUnit: c.Unit == ChallengeProgressUnit.Minutes,
                DestinationPage: destination?.PageToken, DestinationLocKey: destination?.LocKey));
        }
        return rows;
    }

    private static IEnumerable<ChallengeTabGroup> GroupByTheme(List<DailyChallenge> rows) =>
        rows.GroupBy(r => r.ThemeKey).Select(g => new ChallengeTabGroup(g.Key, L("Challenges_Theme_" + g.Key), g.First().IconKey, g.ToList()));

    private static void Refill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var i in items) target.Add(i);
    }

    /// <summary>Challenge texts are localized when the rows are built, so a language switch rebuilds them.</summary>
    private void RefreshChallengeCollectionsForLanguageSwitch()
    {
        _ = LoadChallengesAsync();
        _ = ReloadPermanentChallengesAsync();
    }

    private async Task ClaimChallengeAsync(object p)
    {
        if (p is not string key || string.IsNullOrWhiteSpace(key)) return;
        if (App.FeatureGate != null && !App.FeatureGate.IsEnabled("feature.challenges")) return;
        try
        {
            var svc = App.Services?.GetService<ChallengeService>();
            if (svc == null) return;
            await svc.CompleteChallengeAsync(key);
            await LoadChallengesAsync();
        }
        catch (Exception ex)
        {
            EditStatus = string.Format(L("Claim error: {0}"), FriendlyError.For(ex));
            OnChanged(nameof(EditStatus));
        }
    }

    // ---- Platform cards ----

    private void PopulatePlatformsFallback(string[] activeKeys, (string Key, string Name, string Glyph, string Accent)[] comingSoon,
        Dictionary<string, (string Name, string Glyph, string Accent)> meta)
    {
        Platforms.Clear();
        foreach (var key in activeKeys)
        {
            var (linked, name) = GetLocalPlatformLink(key);
            Platforms.Add(BuildCard(key, meta[key], linked ? PlatformCardState.Linked : PlatformCardState.UnlinkedAvailable, name, null));
        }
        FinishPlatformCards(comingSoon);
    }

    private void BuildLinkedPlatformCards(string[] activeKeys, (string Key, string Name, string Glyph, string Accent)[] comingSoon,
        Dictionary<string, (string Name, string Glyph, string Accent)> meta, List<PlatformLinkClient.Connection> links)
    {
        Platforms.Clear();
        foreach (var key in activeKeys)
        {
            var conn = links.FirstOrDefault(c => string.Equals(c.Provider, key, StringComparison.OrdinalIgnoreCase));
            var (localLinked, localName) = GetLocalPlatformLink(key);
            var state = conn != null
                ? (string.IsNullOrEmpty(conn.Status) || string.Equals(conn.Status, "active", StringComparison.OrdinalIgnoreCase) ? PlatformCardState.Linked : PlatformCardState.NeedsAttention)
                : localLinked ? PlatformCardState.Linked : PlatformCardState.UnlinkedAvailable;
            Platforms.Add(BuildCard(key, meta[key], state,
                string.IsNullOrWhiteSpace(conn?.ProviderUsername) ? localName : conn!.ProviderUsername,
                string.IsNullOrWhiteSpace(conn?.ProviderAvatarUrl) ? null : conn!.ProviderAvatarUrl));
        }
        FinishPlatformCards(comingSoon);
    }

    private PlatformCard BuildCard(string key, (string Name, string Glyph, string Accent) m, PlatformCardState state, string? username, string? avatar)
    {
        bool linked = state != PlatformCardState.UnlinkedAvailable;
        var (games, hours, achievements, topName, topCover) = linked ? ComputePerPlatform(key) : (0, 0.0, 0, null, null);
        bool gaming = !PlatformCard.IsNonGamingKey(key);
        return new PlatformCard(key, m.Name, m.Glyph, m.Accent, state, username, avatar, null, null,
            linked && gaming ? games : null, linked && gaming ? hours : null, linked && gaming ? achievements : null,
            null, null, null, topName, topCover)
        {
            Accounts = linked ? BuildPlatformAccounts(key, username, avatar, games, hours) : Array.Empty<PlatformAccountRow>(),
            CanAddAccount = linked && IsInScopeMultiAccountPlatform(key),
        };
    }

    private void FinishPlatformCards((string Key, string Name, string Glyph, string Accent)[] comingSoon)
    {
        var ra = _raServiceForCard ?? App.Services?.GetService<EvmeRen.Services.Retro.IRetroAchievementsService>();
        bool raLinked = ra?.IsSignedIn == true;
        Platforms.Add(new PlatformCard("retroachievements", "RetroAchievements", "R", "#8C5523",
            raLinked ? PlatformCardState.Linked : PlatformCardState.UnlinkedAvailable,
            raLinked ? ra!.Current?.Username : null, raLinked ? ra!.Current?.AvatarUrl : null,
            null, null, null, null, null, null, null, null, null, null)
        {
            RaPoints = raLinked ? ra!.Current?.TotalPoints : null,
            RaRank = raLinked ? ra!.Current?.Rank : null,
        });
        foreach (var c in comingSoon)
            Platforms.Add(new PlatformCard(c.Key, c.Name, c.Glyph, c.Accent, PlatformCardState.ComingSoon,
                null, null, null, null, null, null, null, null, null, null, null, null, "TBD"));
        IsPlatformsLoading = false;
        ComputeAggregateStrip();
        RebuildPlatformSubCollections();
        OnChanged(nameof(Platforms));
    }

    // ---- Emblem and theme pickers ----

    private void AssignOwnedEmblemsIfChanged(EmblemService.EmblemList? result)
    {
        if (result is null) { EmblemPickerStatus = L("We couldn't load your emblems. Please try again."); return; }
        var owned = result.Emblems.Where(e => e.UnlockedUtc != null)
            .Select(e => new EmblemPickerItem(e.Key, L(e.DisplayName), e.IsEquipped || e.Key == result.EquippedKey)).ToList();
        bool same = owned.Count == OwnedEmblems.Count
            && owned.Zip(OwnedEmblems).All(p => p.First.Key == p.Second.Key && p.First.IsEquipped == p.Second.IsEquipped);
        if (!same) Refill(OwnedEmblems, owned);
        EmblemPickerStatus = owned.Count == 0 ? L("You haven't unlocked any emblems yet.") : "";
    }

    private void ApplyEquippedEmblemFromPicker(EmblemPickerItem item)
    {
        foreach (var e in OwnedEmblems) e.IsEquipped = e.Key == item.Key;
        EquippedEmblemKey = item.Key;
        EquippedEmblemDisplay = item.DisplayName;
        OnChanged(nameof(EquippedEmblemKey));
        OnChanged(nameof(EquippedEmblemDisplay));
        OnChanged(nameof(HasEquippedEmblem));
        OnChanged(nameof(EquippedEmblemTier));
        OnChanged(nameof(ShowPrestigeCosmeticsPreview));
        CloseEmblemPicker();
    }

    private ObservableCollection<ThemePickerItem> Themes => ProfileThemes;

    private void ApplyThemeList(ThemeService.ThemeList list)
    {
        foreach (var t in list.Themes)
            Themes.Add(new ThemePickerItem(t.Key, L(t.DisplayName), t.Accent, t.RequiredPrestige, t.IsUnlocked,
                t.IsEquipped || t.Key == list.EquippedKey,
                t.IsUnlocked || t.RequiredPrestige <= 0 ? "" : string.Format(L("Unlocks at Prestige {0}"), t.RequiredPrestige)));
        if (Themes.Count == 0) ThemePickerStatus = L("You don't own any profile themes yet.");
    }
}
