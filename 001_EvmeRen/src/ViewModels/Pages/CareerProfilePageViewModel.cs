using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Commands;
using EvmeRen.Models;
using EvmeRen.Models.Career;
using EvmeRen.Models.Social;
using EvmeRen.Services.Career;
using LiveChartsCore;
using LiveChartsCore.Geo;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using EvmeRen.Helpers.Localization;
using System.Windows.Threading;
using EvmeRen.Services.Completion;
using EvmeRen.Services.Server;
using EvmeRen.Models.Economy;
using EvmeRen.Helpers;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Social;
using EvmeRen.Services.Help;
using EvmeRen.Services.Retro;
using EvmeRen.ViewModels.Windows;
using EvmeRen.Views.Pages;
using ScreenRecorderLib;
using EvmeRen.Models.Playtime;
using AppGamePlaytimeService = EvmeRen.Services.Career.GamePlaytimeService;

namespace EvmeRen.ViewModels.Pages;

/// <summary>
/// Achievements tab surface.
/// </summary>
public sealed partial class CareerProfilePageViewModel : INotifyPropertyChanged, IDisposable
{
    #region ACHIEVEMENT DETAIL (lightbox backdrop)

    /// <summary>Raised when the detail backdrop opens.</summary>
    public event Action? AchievementDetailRequested;
    /// <summary>Raised when the detail backdrop closes.</summary>
    public event Action? AchievementDetailClosed;

    /// <summary>The tile backing the open detail panel.</summary>
    private AchievementTile? _selectedAchievement;

    /// <summary>The achievement tile backing the open detail panel.</summary>
    public AchievementTile? SelectedAchievement
    {
        get => _selectedAchievement;
        private set { _selectedAchievement = value; OnChanged(nameof(SelectedAchievement)); RaiseDetailDerived(); }
    }

    private bool _isAchievementDetailOpen;
    /// <summary>True while the achievement-detail backdrop is up.</summary>
    public bool IsAchievementDetailOpen
    {
        get => _isAchievementDetailOpen;
        private set { _isAchievementDetailOpen = value; OnChanged(nameof(IsAchievementDetailOpen)); }
    }

    private AchievementStatsClient.AchievementStats? _selectedAchievementStats;
    /// <summary>The selected achievement's public stats, fetched when the panel opens.
    /// Null until the fetch has returned a result.</summary>
    public AchievementStatsClient.AchievementStats? SelectedAchievementStats
    {
        get => _selectedAchievementStats;
        private set { _selectedAchievementStats = value; OnChanged(nameof(SelectedAchievementStats)); RaiseDetailDerived(); }
    }

    /// <summary>Wire the detail commands. Called from the ctor.</summary>
    private void InitAchievementDetail()
    {
        // The task is discarded; OpenAchievementDetailAsync has no try/catch, so a fault in
        // FetchAsync is unobserved and the panel just stays without stats.
        OpenAchievementDetailCommand = new RelayCommand(p => _ = OpenAchievementDetailAsync(p));
        CloseAchievementDetailCommand = new RelayCommand(_ => CloseAchievementDetail());
        ShareAchievementTileCommand = new RelayCommand(p => ShareAchievementTile(p));
        ShareAchievementCommand = new RelayCommand(_ => ShareSelectedAchievement());
    }

    /// <summary>Build the achievement share card and open the share popup.</summary>
    private void ShareAchievementTile(object? param)
    {
        // Accepts either the raw key or the tile itself, because the command parameter may come
        // from different bindings; the lookup is case-insensitive like the detail open path.
        string? key = param as string ?? (param as AchievementTile)?.Key;
        if (string.IsNullOrEmpty(key)) return;
        AchievementTile? tile = _allAchievements?.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase));
        if (tile != null) ShareAchievementCard(tile);
    }

    /// <summary>Share the open achievement detail panel.</summary>
    private void ShareSelectedAchievement()
    {
        // Sharing is refused for sealed badges, matching the panel, which hides the share action
        // when SelectedShowFullDetail is false.
        if (SelectedAchievement != null && SelectedShowFullDetail) ShareAchievementCard(SelectedAchievement);
    }

    private static void ShareAchievementCard(AchievementTile tile)
    {
        var content = new ShareContent
        {
            Kind = ShareCardKind.Achievement,
            Title = tile.Name,
            Subtitle = LocalizationManager.Tr("Share_Subtitle_AchievementUnlocked"),
            IconKey = tile.Key,
            AccentColorHex = TierAccentHex(tile.Tier),
            CaptionKey = "Share_Caption_Achievement"
        };
        content.CaptionArgs.Add(tile.Name);
        // Only non-zero rewards become stat lines; a badge with no rewards shares a card with just
        // title and caption.
        if (tile.RewardCr != 0) content.Stats.Add(new ShareStatLine("CR", "+" + tile.RewardCr));
        if (tile.RewardXp != 0) content.Stats.Add(new ShareStatLine("XP", "+" + tile.RewardXp));
        if (tile.RewardGs != 0) content.Stats.Add(new ShareStatLine("GS", "+" + tile.RewardGs));
        // Without a registered ShareService the share is silently dropped.
        App.Services?.GetService<ShareService>()?.RequestShare(content);
    }

    /// <summary>Tier ⇒ the hex the share card tints with. Matches the achievement tier palette.</summary>
    private static string TierAccentHex(string tier) => tier switch
    {
        "gold" => "#D4AF37",
        "silver" => "#C0C0C0",
        "dark" => "#7A1414",
        _ => "#00C853"
    };

    /// <summary>Open the detail panel for the achievement keyed by `key` (may arrive boxed by the
    /// command binding) and fire the public-stat fetch. Unknown keys are ignored — the tile list
    /// is the source of truth.</summary>
    private async System.Threading.Tasks.Task OpenAchievementDetailAsync(object? param)
    {
        string? key = param as string ?? (param as AchievementTile)?.Key;
        if (string.IsNullOrEmpty(key)) return;
        AchievementTile? tile = _allAchievements?.FirstOrDefault(t =>
            string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase));
        if (tile is null) return;
        // Clear first so a second badge's panel can never briefly show the previous badge's stats.
        SelectedAchievementStats = null;
        // The stats are nulled before the tile is swapped, so each setter's RaiseDetailDerived
        // pass sees either no stats or the stats that belong to the new tile, never a mix.
        SelectedAchievement = tile;
        IsAchievementDetailOpen = true;
        AchievementDetailRequested?.Invoke();

        // A confidential tile never reaches the stats client: the panel gets a synthetic sealed
        // result at once, which makes SelectedIsSealed true and suppresses every stat, friend and
        // share row.
        if (tile.IsConfidentialLocked)
        {
            // Confidential achievements get a sealed result without a fetch.
            SelectedAchievementStats = new AchievementStatsClient.AchievementStats(
                Sealed: true, UnlockedCount: 0, TotalUsers: 0, Percent: 0,
                AvgMinuteOfDayUtc: null, Friends: Array.Empty<AchievementStatsClient.AchievementStatsFriend>());
            return;
        }
        var client = App.Services?.GetService<AchievementStatsClient>();
        // Without a registered stats client the panel stays open with null stats, so
        // SelectedHasStats is false and the stat rows render empty rather than failing.
        if (client is null) return;
        // The await resumes on the captured UI context, so the key check and the setter below run
        // on the dispatcher thread; a slow fetch for an earlier badge is dropped if another badge
        // was opened meanwhile.
        var stats = await client.FetchAsync(key);
        // Only apply if the badge is still the open one (user may have switched while we waited).
        if (string.Equals(SelectedAchievement?.Key, key, StringComparison.OrdinalIgnoreCase))
            SelectedAchievementStats = stats;
    }

    private void CloseAchievementDetail()
    {
        // Closing leaves SelectedAchievement and its stats in place; only the next open replaces
        // them, and a fetch still running may still apply if the key matches the last opened tile.
        IsAchievementDetailOpen = false;
        AchievementDetailClosed?.Invoke();
    }

    // ── Derived block rules (centralized here so Grid code-behind stays thin) ──

    public bool SelectedIsSealed => SelectedAchievement?.IsConfidentialLocked == true
        || SelectedAchievementStats?.Sealed == true;

    /// <summary>
    /// Sealed is checked twice because it can come from either side: the tile's own confidential
    /// flag, or a stats result the server marked sealed even for a tile that is not flagged
    /// locally.
    /// </summary>
    public bool SelectedHasStats => !SelectedIsSealed && SelectedAchievementStats is not null
        && !SelectedAchievementStats.Sealed;

    /// <summary>Full detail (class chip, unlock date, sharing) only for a selected, non-sealed tile.</summary>
    public bool SelectedShowFullDetail => SelectedAchievement is not null && !SelectedIsSealed;

    /// <summary>Tier → class label through the shared converter, so it matches the grid tiles exactly.</summary>
    public string SelectedClassLabel => SelectedAchievement is null
        ? ""
        : (string)TierToClassLabelConverter.Instance.Convert(SelectedAchievement.Tier, typeof(string), null!, System.Globalization.CultureInfo.CurrentCulture)!;

    /// <summary>True when the full detail shows and the tile has a UTC unlock timestamp.</summary>
    public bool SelectedHasUnlockDate => SelectedShowFullDetail && SelectedAchievement?.UnlockedUtc is not null;

    /// <summary>The UTC unlock timestamp in the user's local time, wrapped in the localized "Unlocked on {0}" text.</summary>
    public string SelectedUnlockedLocalText => SelectedHasUnlockDate
        ? string.Format(L("AchStats_UnlockedOn"), (string)LocalDateTimeDisplayConverter.Instance.Convert(SelectedAchievement!.UnlockedUtc!.Value, typeof(string), null!, System.Globalization.CultureInfo.CurrentCulture)!)
        : "";

    /// <summary>L10n dict value — {0} = percent with at most one decimal. Empty when the stat row must not render.</summary>
    public string SelectedPercentText => SelectedHasStats
        ? string.Format(L("AchStats_PercentUnlocked"), SelectedAchievementStats!.Percent.ToString("0.#"))
        : "";

    /// <summary>L10n dict value — {0} = unlocked count in the user's locale.</summary>
    public string SelectedPlayersUnlockedText => SelectedHasStats
        ? string.Format(L("AchStats_PlayersUnlocked"), SelectedAchievementStats!.UnlockedCount.ToString("N0"))
        : "";

    /// <summary>
    /// The average time is optional inside a valid result, so its row is gated separately from the
    /// percent and count rows.
    /// </summary>
    public bool SelectedHasAvgTime => SelectedHasStats && SelectedAchievementStats!.AvgMinuteOfDayUtc is not null;

    /// <summary>UTC minute-of-day → the viewer's own clock via the shared converter; L() for the prose wrapper.</summary>
    public string SelectedAvgTimeText => SelectedHasAvgTime
        ? string.Format(L("AchStats_AvgTime"), MinuteOfDayToLocalTimeConverter.Format(SelectedAchievementStats!.AvgMinuteOfDayUtc))
        : "";

    /// <summary>
    /// Friends are exposed only with real stats; the empty array otherwise keeps SelectedHasFriends
    /// and SelectedShowNoFriends both false while stats are loading or sealed.
    /// </summary>
    public IReadOnlyList<AchievementStatsClient.AchievementStatsFriend> SelectedFriends => SelectedHasStats
        ? SelectedAchievementStats!.Friends
        : Array.Empty<AchievementStatsClient.AchievementStatsFriend>();

    public bool SelectedHasFriends => SelectedFriends.Count > 0;
    /// <summary>
    /// Shows the "no friends" line only after stats have arrived, so a loading panel does not
    /// briefly claim no friend has unlocked the badge.
    /// </summary>
    public bool SelectedShowNoFriends => SelectedHasStats && SelectedFriends.Count == 0;

    /// <summary>One notify point for every detail-panel binding when the tile or stats change.</summary>
    private void RaiseDetailDerived()
    {
        // Every computed Selected* property reads SelectedAchievement or SelectedAchievementStats,
        // so any new derived property must be added here too or its binding will go stale.
        OnChanged(nameof(SelectedIsSealed)); OnChanged(nameof(SelectedHasStats)); OnChanged(nameof(SelectedShowFullDetail));
        OnChanged(nameof(SelectedClassLabel));
        OnChanged(nameof(SelectedHasUnlockDate)); OnChanged(nameof(SelectedUnlockedLocalText));
        OnChanged(nameof(SelectedPercentText)); OnChanged(nameof(SelectedPlayersUnlockedText));
        OnChanged(nameof(SelectedHasAvgTime)); OnChanged(nameof(SelectedAvgTimeText));
        OnChanged(nameof(SelectedFriends)); OnChanged(nameof(SelectedHasFriends)); OnChanged(nameof(SelectedShowNoFriends));
    }

    #endregion

    #region ACHIEVEMENT FILTERS (redesign 2026-05-05 §4.5)

    private int _achievementMatchCount;
    private int _achievementTotalCount;

    /// <summary>Free-text filter on name + description.</summary>
    public string AchievementSearch
    {
        get => _achievementSearch;
        set
        {
            string v = value ?? string.Empty;
            // Null is normalized to empty before the equality check, so setting null after empty
            // causes no refresh or notifications.
            if (_achievementSearch == v) return;
            _achievementSearch = v;
            // The list is refiltered before AchievementSearch is raised, so anything reacting to
            // the notification already sees the filtered result and the updated counts.
            RefreshFilteredAchievements();
            OnChanged(nameof(AchievementSearch));
            OnChanged(nameof(HasAchievementSearch));
        }
    }

    /// <summary>True when the search box has real (non-whitespace) text.</summary>
    public bool HasAchievementSearch => !string.IsNullOrWhiteSpace(_achievementSearch);

    /// <summary>Clears the search box.</summary>
    private ICommand? _clearAchievementSearchCommand;
    public ICommand ClearAchievementSearchCommand =>
        _clearAchievementSearchCommand ??= new RelayCommand(_ => AchievementSearch = string.Empty);

    /// <summary>Resets search + filter chips to default.</summary>
    private ICommand? _resetAchievementFiltersCommand;
    public ICommand ResetAchievementFiltersCommand =>
        _resetAchievementFiltersCommand ??= new RelayCommand(_ =>
        {
            // The backing field is written directly to skip the setter's own refresh;
            // SetAchievementFilter is expected to do the single refilter with the cleared search.
            _achievementSearch = string.Empty;
            SetAchievementFilter("All");            // already raises the chip-state notifications
            OnChanged(nameof(AchievementSearch));
            OnChanged(nameof(HasAchievementSearch));
        });

    /// <summary>Human-readable count line — "Showing 12 of 248".</summary>
    public string AchievementFilterSummary =>
        string.Format(L("Showing {0} of {1}"), _achievementMatchCount, _achievementTotalCount);

    /// <summary>True when there are tiles but none passes the current filters.</summary>
    public bool HasNoMatchingAchievements =>
        _achievementTotalCount > 0 && _achievementMatchCount == 0;

    /// <summary>True when the source collection is empty.</summary>
    public bool HasNoAchievementsAtAll => _achievementTotalCount == 0;

    /// <summary>Free-text match on name and description.</summary>
    private bool MatchesAchievementSearch(AchievementTile tile)
    {
        // The query is trimmed per tile, so a whitespace-only search matches everything,
        // consistent with HasAchievementSearch being false for it.
        string q = _achievementSearch.Trim();
        if (q.Length == 0) return true;
        // Sealed badges hide their text; they also have no description to search.
        if (tile.IsConfidentialLocked) return false;
        return tile.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || tile.Description.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Re-raise the three derived counter properties together.</summary>
    private void NotifyAchievementSearchState()
    {
        OnChanged(nameof(AchievementFilterSummary));
        OnChanged(nameof(HasNoMatchingAchievements));
        OnChanged(nameof(HasNoAchievementsAtAll));
    }
    #endregion

    #region ARMORY (Bundle 6 proper — REAL unlock conditions)

    /// <summary>One Armory trinket: display name + PNG stem + tier + unlock semantics +
    /// human hint sentence shown when the player hovers a still-locked slot. <paramref name="helpArticleId"/>
    /// — when non-empty, the locked tooltip gets a "Learn more" hyperlink to that in-app Help article.</summary>
    private static ArtifactSlot A(string name, string key, ArtifactTier tier, string hint, string linkText = "", string helpArticleId = "") =>
        new(name, "Trinket." + key, tier,
            ArtifactOwnershipService.Instance.IsOwned(key),
            hint, linkText, helpArticleId);

    /// <summary>The Armory: 7 themed display furniture sets, ALL unlocked by in-app action.
    /// Each set renders as one trophy-room furniture piece, never one per trinket.
    /// Built per access: unlock state is READ from <see cref="ArtifactOwnershipService"/>, so this
    /// is NOT a static — a static captured once at first touch would show a stale Armory for the
    /// rest of the session.</summary>
    public ObservableCollection<ArtifactSet> ArmorySets => _armorySets ??= BuildArmoryRoom();

    private ObservableCollection<ArtifactSet>? _armorySets;

    /// <summary>Ask the artifact progress service for fresh state and rebuild the room, so
    /// a grant from the server shows without waiting for the next full career refresh.</summary>
    public void RefreshArmoryFromServer()
    {
        // RefreshAsync is not awaited, so the rebuild below reads ownership as it stands now; the
        // catch only covers a synchronous throw when starting the refresh.
        try { ArtifactProgressService.Instance.RefreshAsync(force: true); } catch { /* best-effort */ }
        // Dropping the cache makes the next ArmorySets read rebuild the room from the current
        // ownership state.
        _armorySets = null;
        OnChanged(nameof(ArmorySets));
        OnChanged(nameof(ActiveRoomCountText));
        OnChanged(nameof(ActiveRoomSetsText));
        RefreshRoomDoors();
        // The artifacts are part of the same trophy-room total, so the
        // remaining figure must follow — otherwise the totals visibly disagree.
        OnChanged(nameof(TrophyTotalCountText));
        OnChanged(nameof(TrophyRemainingText));
        OnChanged(nameof(HasArtifactsWaiting));
        OnChanged(nameof(ArtifactQueueText));
    }

    /// <summary>The 7 sets in their natural order, before any user layout is applied.</summary>
    internal static List<ArtifactSet> BuildArmorySetsNatural() => new()
    {
        BuildLoadoutSet(),
        BuildOpticsSet(),
        BuildProtectionSet(),
        BuildCloseQuartersSet(),
        BuildInsigniaSet(),
        BuildQuartermasterSet(),
        BuildRequisitionSet()
    };

    /// <summary>The Armory room's furniture, in the shared layout order applied on top of
    /// the natural order like every other room.</summary>
    private static ObservableCollection<ArtifactSet> BuildArmoryRoom()
    {
        var sets = BuildArmorySetsNatural();
        // Seed the seen-list from what is ALREADY owned BEFORE any "new" glow is computed —
        // upgrading users would otherwise light up their entire existing Armory.
        try
        {
            // Collects already-owned keys so the seen store can mark them as seen on its first
            // run, before any new-item glow is computed.
            var ownedNow = new List<string>();
            foreach (var s in sets)
                foreach (var sl in s.Slots)
                    if (sl.IsFound) ownedNow.Add(sl.ArtKey);
            // Seeding happens on every build; SeedIfFirstRun is relied on to act only once, so
            // later builds cannot wipe newly gained items from the unseen list.
            ArtifactSeenStore.SeedIfFirstRun(ownedNow);
        }
        catch { /* seeding is best-effort; never block the room build */ }
        // Ordering is applied by set Id through the shared layout store under the Armory room id,
        // so renaming a set's Id loses its saved position.
        var ordered = RoomLayoutStore.Instance.ApplyOrder(
            Models.Career.TrophyRoomId.Armory.ToString(), sets,
            set => set.Id);
        return new ObservableCollection<ArtifactSet>(ordered);
    }

    /// <summary>Owned-artifact count derived from the live unlock state.</summary>
    private int ArmoryFoundCount => ArtifactOwnershipService.Instance.ArmoryOwnedCount;

    /// <summary>THE LOADOUT — wall mount. Keys are the existing assets.</summary>
    private static ArtifactSet BuildLoadoutSet() => new(
        "armory.loadout",
        Tr("THE LOADOUT"),
        Tr("One complete fighting load, hung the way it comes off the wall."),
        TrophyFurnitureType.WallMount, RoomArmoryAccent,
        new ObservableCollection<ArtifactSlot>
        {
            A(Tr("Assault Rifle"),     "AssaultRifle",  ArtifactTier.Gold,    Tr("Add 20 games to your library.")),
            A(Tr("Bullpup Rifle"),     "BullpupRifle",  ArtifactTier.Gold,    Tr("Reach 50 hours of tracked playtime.")),
            A(Tr("Service Pistol"),    "ServicePistol", ArtifactTier.Normal, Tr("Add five games to your library.")),
            A(Tr("Grenade Launcher"),  "GrenadeLauncher", ArtifactTier.Legendary, Tr("Reach level 25 and finish five games.")),
            A(Tr("Frag Grenade"),      "FragGrenade",    ArtifactTier.Normal, Tr("Launch five games from EvmeRen.")),
            A(Tr("Semtex Grenade"),    "SemtexGrenade",  ArtifactTier.Normal, Tr("Launch 15 games from EvmeRen.")),
            A(Tr("C4 Charge"),         "C4Charge",   ArtifactTier.Legendary, Tr("Finish five games.")),
            A(Tr("Smoke Canister"),    "SmokeCanister",  ArtifactTier.Normal, Tr("Spend five hours in EvmeRen.")),
            A(Tr("Stun Grenade"),      "StunGrenade",    ArtifactTier.Normal, Tr("Open the PC GAMES page 15 times.")),
            A(Tr("Flash Grenade"),     "FlashGrenade",   ArtifactTier.Normal, Tr("Run five game searches.")),
            A(Tr("Plate Carrier"),     "PlateCarrier",  ArtifactTier.Gold,    Tr("Launch 40 games from EvmeRen.")),
            A(Tr("Combat Knife"),      "CombatKnife",   ArtifactTier.Normal, Tr("Reach level 5."))
        });

    /// <summary>OPTICS & ATTACHMENTS — display case.</summary>
    private static ArtifactSet BuildOpticsSet() => new(
        "armory.optics",
        Tr("OPTICS & ATTACHMENTS"),
        Tr("The small parts that decide whether any of the rest of it hits."),
        TrophyFurnitureType.DisplayCase, RoomArmoryAccent,
        new ObservableCollection<ArtifactSlot>
        {
            A(Tr("Red Dot Sight"),     "RedDotSight",   ArtifactTier.Normal, Tr("Open the Pulse page five times.")),
            A(Tr("Holographic Sight"), "HolographicSight", ArtifactTier.Normal, Tr("Edit the details on three games.")),
            A(Tr("Muzzle Brake"),      "MuzzleBrake",   ArtifactTier.Normal, Tr("Change 15 settings.")),
            A(Tr("Laser Module"),      "LaserModule",    ArtifactTier.Normal, Tr("Write five journal entries.")),
            A(Tr("Angled Foregrip"),   "AngledForegrip",ArtifactTier.Normal, Tr("Add five items to your backlog.")),
            A(Tr("Bipod"),             "Bipod",         ArtifactTier.Normal, Tr("Create three sticky notes.")),
            A(Tr("Extended Mag"),      "ExtendedMag",   ArtifactTier.Normal, Tr("Open EvmeRen 50 times.")),
            A(Tr("Rifle Scope"),       "RifleScope",    ArtifactTier.Gold,    Tr("Write five journal entries and open the Journal page five times.")),
            A(Tr("Suppressor"),        "Suppressor",     ArtifactTier.Gold,    Tr("Find three hidden easter eggs.")),
            A(Tr("Drum Mag"),          "DrumMag",        ArtifactTier.Gold,    Tr("Open EvmeRen 100 times."))
        });

    /// <summary>PROTECTION — what keeps you running when things go wrong.
    /// One Ultra slot (BakaSentinel).</summary>
    private static ArtifactSet BuildProtectionSet() => new(
        "armory.protection",
        Tr("PROTECTION"),
        Tr("Everything worn rather than carried. The gear that gets you back."),
        TrophyFurnitureType.Cabinet, RoomArmoryAccent,
        new ObservableCollection<ArtifactSlot>
        {
            A(Tr("Ballistic Helmet"), "BallisticHelmet", ArtifactTier.Normal, Tr("Reach level 10.")),
            A(Tr("Armor Plate"),      "ArmorPlate",      ArtifactTier.Normal, Tr("Open EvmeRen 30 times.")),
            A(Tr("Knee Pad"),         "KneePad",         ArtifactTier.Normal, Tr("Change 10 settings.")),
            A(Tr("Tactical Goggles"), "TacticalGoggles", ArtifactTier.Normal, Tr("Open the Home page five times.")),
            A(Tr("Combat Gloves"),    "CombatGloves",    ArtifactTier.Normal, Tr("Set a background image or a background color.")),
            A(Tr("Balaclava"),        "Balaclava",       ArtifactTier.Normal, Tr("Change your background color three times.")),
            A(Tr("Gas Mask"),         "GasMask",         ArtifactTier.Gold,    Tr("In Settings, turn on Background image and pick a background color.")),
            A(Tr("Riot Shield"),      "RiotShield",      ArtifactTier.Gold,    Tr("Reach level 30.")),
            A(Tr("Tactical Visor"),   "TacticalVisor",   ArtifactTier.Gold,    Tr("Unlock a locked page.")),
            A(Tr("Baka Sentinel"),    "BakaSentinel",    ArtifactTier.Ultra,   Tr("Complete three of the seven Armory sets."))
        });

    /// <summary>CLOSE QUARTERS — blades, breaching gear and one Store-only Platinum slot.</summary>
    private static ArtifactSet BuildCloseQuartersSet() => new(
        "armory.closequarters",
        Tr("CLOSE QUARTERS"),
        Tr("Getting through the door, and whatever is waiting on the other side."),
        TrophyFurnitureType.WallMount, RoomArmoryAccent,
        new ObservableCollection<ArtifactSlot>
        {
            A(Tr("Combat Dagger"),  "CombatDagger",  ArtifactTier.Normal, Tr("Complete a backlog item.")),
            A(Tr("Machete"),        "Machete",       ArtifactTier.Normal, Tr("Open the Retro page 25 times.")),
            A(Tr("Kukri"),          "Kukri",         ArtifactTier.Normal, Tr("Complete three backlog items.")),
            A(Tr("Karambit"),       "Karambit",      ArtifactTier.Normal, Tr("Add 10 items to your backlog.")),
            A(Tr("Stiletto"),       "Stiletto",      ArtifactTier.Normal, Tr("Install three games through EvmeRen.")),
            A(Tr("Tomahawk"),       "Tomahawk",      ArtifactTier.Gold,    Tr("Finish 20 games.")),
            A(Tr("Breach Charge"),  "BreachCharge",  ArtifactTier.Gold,    Tr("Uninstall three games through EvmeRen.")),
            A(Tr("Weapon Light"),   "WeaponLight",   ArtifactTier.Gold,    Tr("Launch 25 games and open the Rankings page five times.")),
            A(Tr("Recon Drone"),    "ReconDrone",    ArtifactTier.Platinum, Tr("Bought from the Artifacts shelf in the Store. It cannot be found any other way."))
        });

    #endregion
}
