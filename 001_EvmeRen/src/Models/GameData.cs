using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers;
using EvmeRen.Services.Platform.Psn;

namespace EvmeRen.Models
{
    /// <summary>
    /// One row of the game library: a store, local or retro game, with its install state,
    /// metadata, art, backlog fields, playtime and the per-platform account that owns it.
    /// Stored as JSON (System.Text.Json, property names as they are); members marked
    /// <see cref="JsonIgnoreAttribute"/> are view state or worked out from the stored ones.
    /// Every settable member raises <see cref="PropertyChanged"/>, together with the computed
    /// members that read it.
    /// </summary>
    public partial class GameData : INotifyPropertyChanged
    {
        // ---- Identity ----
        public string ID { get; set => Set(ref field, value); }
        public string Name { get; set => Set(ref field, value); }
        public string AppId { get; set => Set(ref field, value); }
        public string Platform { get; set => Set(ref field, value); }
        public string PlatformEdition { get; set => Set(ref field, value); }
        public string InternalHistoryId { get; set => Set(ref field, value); }
        public string RetroId { get; set => Set(ref field, value); }
        public string StoreContentType { get; set => Set(ref field, value); }
        public string EpicNamespace { get; set => Set(ref field, value); }
        public string EpicCatalogItemId { get; set => Set(ref field, value); }
        public string PackageFamilyName { get; set => Set(ref field, value); }
        public string BattleNetProductId { get; set => Set(ref field, value); }
        public string RiotProductId { get; set => Set(ref field, value); }
        public string RiotPatchline { get; set => Set(ref field, value); }
        public string EaGameSlug { get; set => Set(ref field, value); }
        public string GogClientId { get; set => Set(ref field, value); }
        public string ValdemexSpaceId { get; set => Set(ref field, value); }
        public string ItchGamePageUrl { get; set => Set(ref field, value); }
        public string LocalSuspectedPlatform { get; set => Set(ref field, value); }
        public string LocalSuspectedAppId { get; set => Set(ref field, value); }

        // ---- Install state and executables ----
        /// <summary>
        /// "INSTALLED" or "NOT INSTALLED" (upper case once loaded). A change, ignoring case, from
        /// an earlier value raises <see cref="StatusChanged"/>; the first value set does not.
        /// </summary>
        public string Status
        {
            get;
            set
            {
                string old = field;
                if (!Set(ref field, value)) return;
                if (old != null && !string.Equals(old, value, StringComparison.OrdinalIgnoreCase))
                    StatusChanged?.Invoke(this, new GameStatusChangedEventArgs(this, value));
            }
        }
        public string Action { get; set => Set(ref field, value); }
        public string Path { get; set => Set(ref field, value); }
        public string PrimaryExecutablePath { get; set => Set(ref field, value); }
        public string ExecutablePath { get; set => Set(ref field, value); }
        public string UninstallerPath { get; set => Set(ref field, value); }
        public string SizeInGB { get; set => Set(ref field, value); }
        public string DateInstalled { get; set => Set(ref field, value); }
        public string TimeInstalled { get; set => Set(ref field, value); }
        public string DeletedOn { get; set => Set(ref field, value); }
        public string WhyUninstalled { get; set => Set(ref field, value); }
        public List<string> ExecutablePaths { get; set => Set(ref field, value); } = new List<string>();
        public bool ExeConfirmed { get; set => Set(ref field, value); }
        public bool WatchEnabled { get; set => Set(ref field, value); } = true;
        public bool RunAsAdmin { get; set => Set(ref field, value); }
        public long SizeBytes { get; set => Set(ref field, value); }
        public bool IsRemovedFromLibrary { get; set => Set(ref field, value); }
        public bool AddedByInstalledScanner { get; set => Set(ref field, value); }
        public bool AddedAsLocalUnsigned { get; set => Set(ref field, value); }
        public bool IsSteamGame { get; set => Set(ref field, value); }
        public bool IsXboxGame { get; set => Set(ref field, value); }
        public bool IsRetro { get; set => Set(ref field, value); }
        public DateTime? AddedTimestampUtc { get; set => Set(ref field, value); }

        // ---- Metadata ----
        public string Description { get; set => Set(ref field, value); }
        public string LongDescription { get; set => Set(ref field, value); }
        public string BlurbDescription { get; set => Set(ref field, value); }
        public string Developer { get; set => Set(ref field, value); }
        public string Publisher { get; set => Set(ref field, value); }
        public string Genre { get; set => Set(ref field, value); }
        public string ReleaseDate { get; set => Set(ref field, value); }
        public string ReleaseYear { get; set => Set(ref field, value); }
        public string MetacriticScore { get; set => Set(ref field, value); }
        public string MetacriticUrl { get; set => Set(ref field, value); }
        public string GamePrice { get; set => Set(ref field, value); }
        public string GameWebsite { get; set => Set(ref field, value); }
        public string ControllerSupport { get; set => Set(ref field, value); }
        public string GameMode { get; set => Set(ref field, value); }
        public string GameModes { get; set => Set(ref field, value); }
        public string SteamCloudSupport { get; set => Set(ref field, value); }
        public string VacSupportedStatus { get; set => Set(ref field, value); }
        public string CompletionTime { get; set => Set(ref field, value); }
        public string NewsHeadline { get; set => Set(ref field, value); }
        public string NewsLink { get; set => Set(ref field, value); }
        public string LatestNewsDescription { get; set => Set(ref field, value); }
        public string LatestArticleHeadline { get; set => Set(ref field, value); }
        public string LatestArticleLink { get; set => Set(ref field, value); }
        public string LatestArticleDescription { get; set => Set(ref field, value); }
        public string GameModeHealStamp { get; set => Set(ref field, value); }
        public string MetadataFillFailureStamp { get; set => Set(ref field, value); }
        public bool SupportsPlayingTogether { get; set => Set(ref field, value); }
        public DateTime NewsDate { get; set => Set(ref field, value); }
        public DateTime LatestArticleDate { get; set => Set(ref field, value); }
        public int TotalAchievements { get; set => Set(ref field, value); }
        public int UnlockedAchievements { get; set => Set(ref field, value); }
        public DateTime? AchievementsFetchedUtc { get; set => Set(ref field, value); }
        public DateTime? MetacriticCheckedUtc { get; set => Set(ref field, value); }
        public List<GameVideoLink> Videos { get; set => Set(ref field, value); }
        public DateTime? VideosFetchedUtc { get; set => Set(ref field, value); }
        public int VideoFillAttempts { get; set => Set(ref field, value); }
        public bool HasCustomDescription { get; set => Set(ref field, value); }
        public bool MetadataEnrichmentAttempted { get; set => Set(ref field, value); }
        public int MetadataFillFailures { get; set => Set(ref field, value); }
        public bool LogoFetchAttempted { get; set => Set(ref field, value); }
        public bool HeroArtHealAttempted { get; set => Set(ref field, value); }

        // ---- Images ----
        public string CoverImagePath { get; set => Set(ref field, value); }
        public string CustomCoverImagePath { get; set => Set(ref field, value); }
        public string RowThumbnailPath { get; set => Set(ref field, value); }
        public string HeaderImagePath { get; set => Set(ref field, value); }
        public string HeroImagePath { get; set => Set(ref field, value); }
        public string CapsuleImagePath { get; set => Set(ref field, value); }
        public string LandscapeImagePath { get; set => Set(ref field, value); }
        public string BackgroundImagePath { get; set => Set(ref field, value); }
        public string CustomBackgroundImagePath { get; set => Set(ref field, value); }
        public string LogoImagePath { get; set => Set(ref field, value); }
        public string DeveloperLogoImagePath { get; set => Set(ref field, value); }
        public string PublisherLogoImagePath { get; set => Set(ref field, value); }
        /// <summary>True while the shown background is one the user picked (see <see cref="ApplyUserChosenBackground"/>).</summary>
        public bool HasCustomBackgroundImage { get; set => Set(ref field, value); }
        public bool HideDetailLogo { get; set => Set(ref field, value); }
        public List<string> HiddenImageHashes { get; set => Set(ref field, value); }

        // ---- User data: history, rating, tags, completion ----
        public string Notes { get; set => Set(ref field, value); }
        public string PersonalRating { get; set => Set(ref field, value); }
        public string PersonalReview { get; set => Set(ref field, value); }
        public string CustomTags { get; set => Set(ref field, value); }
        public string DateCompleted { get; set => Set(ref field, value); }
        public string JournalEntriesJson { get; set => Set(ref field, value); }
        public bool IsCompleted { get; set => Set(ref field, value); }
        public bool IsHallOfFame { get; set => Set(ref field, value); }
        public bool IsHidden { get; set => Set(ref field, value); }
        public bool IsPinned { get; set => Set(ref field, value); }
        public bool PartyUpEnabled { get; set => Set(ref field, value); }
        public DateTime? PartyUpMutedUntilUtc { get; set => Set(ref field, value); }

        // ---- Backlog ----
        public string BacklogType { get; set => Set(ref field, value); }
        public string BacklogStatus { get; set => Set(ref field, value); }
        public string BacklogNotes { get; set => Set(ref field, value); }
        public bool BacklogCompleted { get; set => Set(ref field, value); }
        public DateTime? BacklogDateAdded { get; set => Set(ref field, value); }
        public DateTime? BacklogDeadline { get; set => Set(ref field, value); }
        /// <summary>1 high, 2 medium, 3 low; null for none.</summary>
        public int? BacklogPriority { get; set => Set(ref field, value); }
        public int? BacklogProgressPercent { get; set => Set(ref field, value); }
        public double? MainStoryHours { get; set => Set(ref field, value); }
        public double? CompletionistHours { get; set => Set(ref field, value); }
        /// <summary>A user-entered hours value; backfills leave it alone.</summary>
        public bool HltbUserOverride { get; set => Set(ref field, value); }
        public DateTime? HltbFetchedUtc { get; set => Set(ref field, value); }

        // ---- Playtime ----
        /// <summary>Stored total (snapshots, provider syncs). Reads for display go through EffectivePlaytimeMinutes.</summary>
        public double PlaytimeMinutes { get; set => Set(ref field, value); }
        /// <summary>Minutes per account key, kept by PlaytimeAccountLedger.</summary>
        public Dictionary<string, double> PlaytimeByAccount { get; set => Set(ref field, value); }
        public bool PlaytimeUnavailable { get; set => Set(ref field, value); }
        /// <summary>Local time, "yyyy-MM-dd HH:mm:ss".</summary>
        public string LastPlaySessionDate { get; set => Set(ref field, value); }
        public int WeeklyPlayTime { get; set => Set(ref field, value); }
        public int MonthlyPlayTime { get; set => Set(ref field, value); }
        public int YearlyPlayTime { get; set => Set(ref field, value); }
        public int LaunchCount { get; set => Set(ref field, value); }
        public double RetroBestSessionMinutes { get; set => Set(ref field, value); }

        // ---- Store accounts that own the row ----
        public string SteamAccountId { get; set => Set(ref field, value); }
        public string EpicUserId { get; set => Set(ref field, value); }
        public string GogUserId { get; set => Set(ref field, value); }
        public string XboxAccountId { get; set => Set(ref field, value); }
        public string EaUserId { get; set => Set(ref field, value); }
        public string BattleNetUserId { get; set => Set(ref field, value); }
        public string ItchUserId { get; set => Set(ref field, value); }
        public string ProfileName { get; set => Set(ref field, value); }
        public string AvatarUrl { get; set => Set(ref field, value); }
        public string Country { get; set => Set(ref field, value); }
        public string CountryFlagUrl { get; set => Set(ref field, value); }
        public string MemberSince { get; set => Set(ref field, value); }
        public string PlatformUsername { get; set => Set(ref field, value); }
        public string PlatformAvatar { get; set => Set(ref field, value); }
        public string PlatformCountry { get; set => Set(ref field, value); }
        public string PlatformFlag { get; set => Set(ref field, value); }
        public string PlatformMemberSince { get; set => Set(ref field, value); }

        // ---- View state (not stored) ----
        [JsonIgnore] public BitmapImage Cover { get; set => Set(ref field, value); }
        [JsonIgnore] public BitmapImage RowThumbnail { get; set => Set(ref field, value); }
        [JsonIgnore] public bool IsSelected { get; set => Set(ref field, value); }
        [JsonIgnore] public bool IsBulkSelected { get; set => Set(ref field, value); }
        [JsonIgnore] public bool IsRunning { get; set => Set(ref field, value); }
        [JsonIgnore] public bool IsIdle { get; set => Set(ref field, value); }
        [JsonIgnore] public bool IsConsolePlaying { get; set => Set(ref field, value); }
        [JsonIgnore] public bool IsXboxConsolePlaying { get; set => Set(ref field, value); }
        /// <summary>Set by GameGroupingService: the copies of one title, primary first, one list shared by all.</summary>
        [JsonIgnore] public List<GameData> GroupMembers { get; set => Set(ref field, value); }
        [JsonIgnore] public int GroupMemberCount { get; set => Set(ref field, value); }
        [JsonIgnore] public bool IsGroupPrimary { get; set => Set(ref field, value); }
        [JsonIgnore] public bool IsGroupSecondary { get; set => Set(ref field, value); }
        /// <summary>Set by HistoryGroupingService: the History rows of one title, parent first, one list shared by all.</summary>
        [JsonIgnore] public List<GameData> HistoryGroupMembers { get; set => Set(ref field, value); }
        [JsonIgnore] public bool IsHistoryTreeExpanded { get; set => Set(ref field, value); }
        [JsonIgnore] public bool IsHistoryTreeChild { get; set => Set(ref field, value); }

        // ---- Computed ----
        /// <summary>
        /// The console edition the row stands for: the stored <see cref="PlatformEdition"/>, or for
        /// a PSN row still waiting for its backfill, the console its title id names. Empty when
        /// neither tells.
        /// </summary>
        [JsonIgnore]
        public string EffectivePlatformEdition
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(PlatformEdition)) return PlatformEdition.Trim();
                if (string.Equals(Platform?.Trim(), "PSN", StringComparison.OrdinalIgnoreCase))
                    return PsnEditionLabel.FromTitleId(AppId);
                return string.Empty;
            }
        }

        /// <summary>The same title on another platform or console gets another pill.</summary>
        [JsonIgnore]
        public string PlatformPillKey
        {
            get
            {
                string platform = (Platform ?? string.Empty).Trim();
                string edition = EffectivePlatformEdition;
                return edition.Length == 0 ? platform : platform + "|" + edition.Replace(" ", string.Empty).ToUpperInvariant();
            }
        }

        /// <summary>The console edition when there is one ("PS5", "Xbox 360"), else the platform's display name.</summary>
        [JsonIgnore]
        public string PlatformPillLabel
        {
            get
            {
                string edition = EffectivePlatformEdition;
                return edition.Length > 0 ? edition : PlatformDisplayNameConverter.ToDisplayName(Platform);
            }
        }

        /// <summary>In the library now and installed; History shows the rest as removed and offers to install them.</summary>
        [JsonIgnore]
        public bool IsCurrentlyInPcGames =>
            !IsRemovedFromLibrary && string.Equals((Status ?? string.Empty).Trim(), "INSTALLED", StringComparison.OrdinalIgnoreCase);

        /// <summary>Same value as <see cref="AddedTimestampUtc"/>.</summary>
        [JsonIgnore]
        public DateTime? DateAddedUtc
        {
            get => AddedTimestampUtc;
            set => AddedTimestampUtc = value;
        }

        /// <summary>The add time, or for rows from before it was kept, the install date.</summary>
        [JsonIgnore]
        public DateTime? AddedToLibraryUtc
        {
            get
            {
                if (AddedTimestampUtc.HasValue) return AddedTimestampUtc;
                return DateDisplayHelper.TryParse(DateInstalled, out var installed)
                    ? DateTime.SpecifyKind(installed, DateTimeKind.Local).ToUniversalTime()
                    : null;
            }
        }

        /// <summary>Percent of achievements unlocked, rounded; 0 when the game has none.</summary>
        [JsonIgnore]
        public int AchievementPercentage =>
            TotalAchievements > 0 ? (int)Math.Round(100.0 * Math.Max(0, UnlockedAchievements) / TotalAchievements) : 0;

        /// <summary><see cref="CustomTags"/> split at commas, trimmed, blanks dropped.</summary>
        [JsonIgnore]
        public string[] CustomTagsArray =>
            string.IsNullOrWhiteSpace(CustomTags)
                ? Array.Empty<string>()
                : CustomTags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        /// <summary>Tags column of the History grid.</summary>
        [JsonIgnore]
        public string[] Tags => CustomTagsArray;

        /// <summary>URL column of the History grid.</summary>
        [JsonIgnore]
        public string Url => GameWebsite;

        [JsonIgnore]
        public string BacklogPriorityLabel => BacklogPriority switch
        {
            1 => "HIGH",
            2 => "MEDIUM",
            3 => "LOW",
            _ => "NONE",
        };

        /// <summary>Hex colour of the priority dot.</summary>
        [JsonIgnore]
        public string BacklogPriorityColor => BacklogPriority switch
        {
            1 => "#E0556B",
            2 => "#F4B740",
            3 => "#4CAF50",
            _ => "#5E5E5E",
        };

        /// <summary>Ascending sort puts high priority first and games with none last.</summary>
        [JsonIgnore]
        public int BacklogPrioritySortKey => BacklogPriority ?? 99;

        /// <summary>Ascending sort puts the shortest main story first and unknown lengths last.</summary>
        [JsonIgnore]
        public double BacklogHoursSortKey => MainStoryHours ?? double.MaxValue;

        /// <summary>Main-story hours, else completionist hours, as "12h" or "12.3h"; "—" when neither is known.</summary>
        [JsonIgnore]
        public string EffectiveHoursLabel
        {
            get
            {
                double? hours = MainStoryHours ?? CompletionistHours;
                if (!hours.HasValue) return "—";
                double h = hours.Value;
                return (h % 1 == 0 ? ((long)h).ToString(CultureInfo.InvariantCulture) : h.ToString("0.#", CultureInfo.InvariantCulture)) + "h";
            }
        }

        /// <summary>The other History rows of this title (all but this one).</summary>
        [JsonIgnore]
        public List<GameData> HistorySiblings
        {
            get
            {
                var siblings = new List<GameData>();
                if (HistoryGroupMembers == null) return siblings;
                foreach (var m in HistoryGroupMembers)
                    if (m != null && !ReferenceEquals(m, this)) siblings.Add(m);
                return siblings;
            }
        }

        [JsonIgnore]
        public bool HasHistorySiblings => HistoryGroupMembers != null && HistoryGroupMembers.Exists(m => m != null && !ReferenceEquals(m, this));

        /// <summary>Rows in this title's History group, this one included.</summary>
        [JsonIgnore]
        public int HistoryGroupCount => HistoryGroupMembers == null || HistoryGroupMembers.Count == 0 ? 1 : HistoryGroupMembers.Count;

        // Read by the Pulse "your games" weighting under these names.
        [JsonIgnore] public DateTime? PulseAddedUtc => AddedToLibraryUtc;
        [JsonIgnore] public string PreferredGameName => Name;
        /// <summary>Ids of the other copies of this title in its group.</summary>
        [JsonIgnore]
        public List<string> EquivalenceGroupMemberIds
        {
            get
            {
                var ids = new List<string>();
                if (GroupMembers == null) return ids;
                foreach (var m in GroupMembers)
                    if (m != null && !ReferenceEquals(m, this) && !string.IsNullOrWhiteSpace(m.ID)) ids.Add(m.ID);
                return ids;
            }
        }

        // ---- Methods ----
        /// <summary>
        /// One copy per <see cref="PlatformPillKey"/>, the first in the given order (the group's
        /// primary comes first). Null rows are skipped.
        /// </summary>
        public static List<GameData> BuildPillMembers(IReadOnlyList<GameData> members)
        {
            var pills = new List<GameData>();
            if (members == null) return pills;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in members)
            {
                if (g == null) continue;
                if (seen.Add(g.PlatformPillKey ?? string.Empty)) pills.Add(g);
            }
            return pills;
        }

        /// <summary>A description the user wrote or had translated: it fills all three description fields.</summary>
        public void ApplyCustomDescription(string text)
        {
            LongDescription = text;
            Description = text;
            BlurbDescription = text;
            HasCustomDescription = true;
        }

        /// <summary>A background the user picked; the path is stored as given.</summary>
        public void ApplyUserChosenBackground(string path)
        {
            CustomBackgroundImagePath = path;
            HasCustomBackgroundImage = true;
        }

        /// <summary>Drops the user's pick so automatic artwork is shown again.</summary>
        public void ClearUserChosenBackground()
        {
            HasCustomBackgroundImage = false;
            CustomBackgroundImagePath = string.Empty;
        }

        /// <summary>Rewrites the background path after the image folders moved; whether it was the user's pick stays as it was.</summary>
        public void SetBackgroundImagePathForMigration(string path) => CustomBackgroundImagePath = path;

        public void RaiseGroupingChanged()
        {
            OnPropertyChanged(nameof(GroupMembers));
            OnPropertyChanged(nameof(GroupMemberCount));
            OnPropertyChanged(nameof(IsGroupPrimary));
            OnPropertyChanged(nameof(IsGroupSecondary));
            OnPropertyChanged(nameof(EquivalenceGroupMemberIds));
        }

        public void RaiseHistoryGroupingChanged() => OnPropertyChanged(nameof(HistoryGroupMembers));

        // ---- Change notification ----
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raised for any game whose <see cref="Status"/> changes after it was first set.</summary>
        public static event EventHandler<GameStatusChangedEventArgs> StatusChanged;

        /// <summary>
        /// Computed members and the stored members they read. Members of GameData.Resolved.cs are
        /// named by string, so this part builds without that one.
        /// </summary>
        private static readonly Dictionary<string, string[]> Dependents = new Dictionary<string, string[]>
        {
            [nameof(Status)] = new[] { nameof(IsCurrentlyInPcGames) },
            [nameof(IsRemovedFromLibrary)] = new[] { nameof(IsCurrentlyInPcGames) },
            [nameof(Platform)] = new[] { nameof(EffectivePlatformEdition), nameof(PlatformPillKey), nameof(PlatformPillLabel) },
            [nameof(PlatformEdition)] = new[] { nameof(EffectivePlatformEdition), nameof(PlatformPillKey), nameof(PlatformPillLabel) },
            [nameof(AppId)] = new[] { nameof(EffectivePlatformEdition), nameof(PlatformPillKey), nameof(PlatformPillLabel), "SpeedrunTargetId" },
            [nameof(ID)] = new[] { "SpeedrunTargetId" },
            [nameof(PlaytimeMinutes)] = new[] { "EffectivePlaytimeMinutes", "TotalTimePlayed" },
            [nameof(LastPlaySessionDate)] = new[] { "LastPlayedUtcResolved", "LastPlayed" },
            [nameof(AddedTimestampUtc)] = new[] { nameof(DateAddedUtc), nameof(AddedToLibraryUtc), nameof(PulseAddedUtc) },
            [nameof(DateInstalled)] = new[] { nameof(AddedToLibraryUtc), nameof(PulseAddedUtc) },
            [nameof(UnlockedAchievements)] = new[] { nameof(AchievementPercentage) },
            [nameof(TotalAchievements)] = new[] { nameof(AchievementPercentage) },
            [nameof(CustomTags)] = new[] { nameof(CustomTagsArray), nameof(Tags) },
            [nameof(GameWebsite)] = new[] { nameof(Url) },
            [nameof(BacklogPriority)] = new[] { nameof(BacklogPriorityLabel), "BacklogPriorityLabelLocalized", nameof(BacklogPriorityColor), nameof(BacklogPrioritySortKey) },
            [nameof(MainStoryHours)] = new[] { nameof(EffectiveHoursLabel), nameof(BacklogHoursSortKey) },
            [nameof(CompletionistHours)] = new[] { nameof(EffectiveHoursLabel) },
            [nameof(BacklogDateAdded)] = new[] { "BacklogTimelineLabel" },
            [nameof(HistoryGroupMembers)] = new[] { nameof(HistorySiblings), nameof(HasHistorySiblings), nameof(HistoryGroupCount) },
            [nameof(GroupMembers)] = new[] { nameof(EquivalenceGroupMemberIds) },
            [nameof(IsRetro)] = new[] { "SpeedrunTargetId" },
            [nameof(RetroId)] = new[] { "SpeedrunTargetId" },
        };

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            var handler = PropertyChanged;
            if (handler == null) return;
            handler(this, new PropertyChangedEventArgs(name));
            if (name != null && Dependents.TryGetValue(name, out var dependents))
                foreach (var d in dependents) handler(this, new PropertyChangedEventArgs(d));
        }

        /// <summary>Stores the value and raises the change; false when it was already equal.</summary>
        private bool Set<T>(ref T storage, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            OnPropertyChanged(name);
            return true;
        }
    }

    /// <summary>
    /// How a game's completed status was set.
    /// </summary>
    public enum CompletionSource
    {
        Manual,
        AutoDetected,
        SearchAdded,
        CrowdVerified,
    }

    /// <summary>
    /// Platform grouping used for completions.
    /// </summary>
    public enum CompletionCategory
    {
        PcConsole,
        Handheld,
        Vr,
        Retro,
        CouchCoOp,
        Standard,
        HomeConsole,
    }

    /// <summary>
    /// How game art is arranged on a collage tile.
    /// </summary>
    public enum GameArtCollageLayout
    {
        None,
        Hero,
        Mosaic,
        Single,
    }
}
