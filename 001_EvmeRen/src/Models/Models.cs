/*
 * Plain data shapes for scores, levels, library statistics, launcher slots, challenges, and queued
 * celebrations and toasts, with no behavior beyond defaults and two computed properties. Most are
 * mutable property bags whose initializers give a usable state as soon as they are constructed. A
 * record deserialized with some fields missing therefore keeps those defaults. Event args classes
 * carry level-up and challenge-completion results to subscribers, and the pending classes hold
 * items waiting to be shown. The only derived values are GSLauncherSlot.IsConfigured and
 * LevelUpEventArgs.GiftUnlocked, which are recomputed from other properties on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace EvmeRen.Models
{
    /// <summary>
    /// Running totals and per-period counters for the scoring system. Every counter starts at zero
    /// and every timestamp except LastChallengeCompletionDate takes the clock at construction, so a
    /// new instance looks like a brand-new profile.
    /// </summary>
    public class GameScoreData
    {
        /// <summary>
        /// The score, click, credit and time totals are long, while most counters are int, whose
        /// range ends at 2,147,483,647.
        /// </summary>
        public long TotalGameScore { get; set; } = 0;
        public long AllTimePointsEarned { get; set; } = 0;
        public int TotalGamesAdded { get; set; } = 0;
        public int TotalGamesUninstalled { get; set; } = 0;
        public int TotalBacklogGamesAdded { get; set; } = 0;
        public int TotalBacklogGamesCompleted { get; set; } = 0;
        public int TotalGamesCompleted { get; set; } = 0;
        public int TotalGamesLaunched { get; set; } = 0;
        public int TotalMetadataEdits { get; set; } = 0;
        public int TotalSearchesPerformed { get; set; } = 0;
        public int TotalImportOperations { get; set; } = 0;
        public int TotalSettingsChanged { get; set; } = 0;
        public int TotalBacklogItemsMoved { get; set; } = 0;
        public int TotalScreenshotsTaken { get; set; } = 0;
        public int TotalThemesApplied { get; set; } = 0;
        public int TotalExportsPerformed { get; set; } = 0;
        public long TotalMouseClicks { get; set; } = 0;
        public int TotalPlatformsConnected { get; set; } = 0;
        public int TotalBackgroundsApplied { get; set; } = 0;
        public int TotalStorePurchases { get; set; } = 0;
        public long TotalCreditsSpent { get; set; } = 0;
        public int CrossPlatformDuplicatesAdded { get; set; } = 0;
        /// <summary>
        /// These three sets store string identifiers with the default ordinal, case-sensitive
        /// comparer. Adding an entry that is already present leaves the set unchanged, so "abc" and
        /// "ABC" count as two entries.
        /// </summary>
        public HashSet<string> GamesAwardedForAdd { get; set; } = new();
        public HashSet<string> AwardedGameHashes { get; set; } = new();
        public HashSet<string> AwardedAppIds { get; set; } = new();
        public int TotalAppSessions { get; set; } = 0;
        public long TotalAppOpenTimeMinutes { get; set; } = 0;
        public long MaxSingleGameLifetimeHours { get; set; } = 0;
        public long TotalActivePlayMinutes { get; set; } = 0;
        public int MaxSingleGameLaunchCount { get; set; } = 0;
        public int TotalJournalEntriesCreated { get; set; } = 0;
        public int TotalStickyNotesCreated { get; set; } = 0;
        /// <summary>
        /// DateTime.UtcNow in an initializer is read once for each new instance. Two objects built
        /// at different moments get different values, and a deserialized object keeps this value
        /// for any missing field.
        /// </summary>
        public DateTime FirstLaunchDate { get; set; } = DateTime.UtcNow;
        public int LargestSingleDayAdd { get; set; } = 0;
        public int GamesAddedThisWeek { get; set; } = 0;
        public int UninstallsThisMonth { get; set; } = 0;
        public int BacklogCompletedThisWeek { get; set; } = 0;
        public long BestSingleDayPoints { get; set; } = 0;
        public DateTime LastActivityDate { get; set; } = DateTime.UtcNow;
        public int TotalChallengesCompleted { get; set; } = 0;
        public int EasyChallengesCompleted { get; set; } = 0;
        public int MediumChallengesCompleted { get; set; } = 0;
        public int HardChallengesCompleted { get; set; } = 0;
        /// <summary>
        /// Starts at DateTime.MinValue rather than the current time, so a fresh instance records no
        /// challenge completion.
        /// </summary>
        public DateTime LastChallengeCompletionDate { get; set; } = DateTime.MinValue;
        /// <summary>
        /// The version tag is a plain string that defaults to "1.0" and is not parsed here.
        /// </summary>
        public string SchemaVersion { get; set; } = "1.0";
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime LastModifiedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Empty until a checksum is assigned; nothing in this class computes or checks it.
        /// </summary>
        public string DataChecksum { get; set; } = string.Empty;
    }
    /// <summary>
    /// Aggregated completion figures. The percentage fields are stored as already-formatted text
    /// such as "0.0%", and the preferred platform uses "—" as its placeholder, so callers display
    /// these values rather than compute with them.
    /// </summary>
    public class GlobalCompletionStats
    {
        public int TotalGamesCompleted { get; set; }
        public decimal TotalGameValue { get; set; }
        public int TotalYearsLate { get; set; }
        public int TotalTimesCompleted { get; set; }
        public int TotalHundredPercent { get; set; }
        public int TotalBeatInFirstYear { get; set; }
        public int TotalEmulatedGames { get; set; }
        public string FirstYearFinishingPercentage { get; set; } = "0.0%";
        public string AverageCheatingPercentage { get; set; } = "0.0%";
        public string AverageSaveStatesPercentage { get; set; } = "0.0%";
        public string PreferredPlatform { get; set; } = "—";
        /// <summary>
        /// Defaults to an empty array rather than null, so a fresh instance can be enumerated
        /// without a null check.
        /// </summary>
        public IReadOnlyList<SystemCompletionStats> PerSystemBreakdown { get; set; } = Array.Empty<SystemCompletionStats>();
    }
    /// <summary>
    /// One launcher slot, identified by a direction that defaults to Up, pointing at a game by
    /// executable, game id or launch URI.
    /// </summary>
    public class GSLauncherSlot
    {
        public LauncherSlotDirection Direction { get; set; } = LauncherSlotDirection.Up;
        /// <summary>
        /// A slot counts as configured when ExePath or GameId holds non-blank text, or when
        /// LaunchUri does. For example, with ExePath and GameId blank and LaunchUri set, the result
        /// is true; with all three empty or whitespace-only, it is false.
        /// </summary>
        public bool IsConfigured { get => !(string.IsNullOrWhiteSpace(this.ExePath) && string.IsNullOrWhiteSpace(this.GameId)) || !string.IsNullOrWhiteSpace(this.LaunchUri); }
        /// <summary>RA console id, async game-bridge id, or empty for UWP / PC-internal Play.</summary>
        public string SourceKind { get; set; } = string.Empty;
        public string GameId { get; set; } = string.Empty;
        public string ExePath { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
        public string AppId { get; set; } = string.Empty;
        public string LaunchUri { get; set; } = string.Empty;
        public string ThumbnailPath { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
    }
    /// <summary>
    /// Library-wide statistics built from installation history. Counts and totals default to zero
    /// and every breakdown map or list starts empty, so an empty history yields zeros rather than
    /// nulls.
    /// </summary>
    public class HistoryAnalytics
    {
        public int TotalInstallations { get; set; }               // total installations in history
        public int UniqueGames { get; set; }                      // distinct games in history
        public int CurrentlyInstalled { get; set; }
        public int TotalCompleted { get; set; }                   // aggregated across all products
        public double CompletionPercent { get; set; }
        public double TotalPlaytimeMinutes { get; set; }          // total across all products
        public string TotalPlaytimeFormatted { get; set; } = string.Empty;
        public double TotalLibraryValue { get; set; }
        /// <summary>
        /// Each breakdown maps a category label, such as a genre, platform, month or developer, to
        /// a count or an amount; a label that is absent simply has no entry.
        /// </summary>
        public Dictionary<string, int> GamesByGenre { get; set; } = new();
        public Dictionary<string, int> GamesByPlatform { get; set; } = new();
        public Dictionary<string, double> CompletionByGenre { get; set; } = new();
        public Dictionary<string, int> GamesByMonth { get; set; } = new();
        public Dictionary<string, double> PlaytimeByGenre { get; set; } = new();
        public Dictionary<string, int> GamesByDeveloper { get; set; } = new();

        // Enhanced Stats
        public double AverageRating { get; set; }

        // Fun/Intelligent Stats
        public string MostPlayedGameName { get; set; } = string.Empty;
        public double MostPlayedPlaytime { get; set; }
        public string FirstGameName { get; set; } = string.Empty;
        public string FirstGameDate { get; set; } = string.Empty;
        public string MostRecentGameName { get; set; } = string.Empty;
        public string MostRecentGameDate { get; set; } = string.Empty;
        public int HallOfFameCount { get; set; }
        public int FreeToPlayCount { get; set; }
        public int TaggedGamesCount { get; set; }
        public int HealthScore { get; set; }
        /// <summary>
        /// Per-game cost figures, holding one GameValueEntry per listed game.
        /// </summary>
        public List<GameValueEntry> ValueAnalysis { get; set; } = new();
    }
    /// <summary>
    /// One row of value analysis, holding a game's total price, its playtime in hours and a
    /// price-per-hour figure that are all supplied by the caller.
    /// </summary>
    public class GameValueEntry
    {
        public string GameName { get; set; } = string.Empty;
        public double PricePerHour { get; set; }
        public double TotalPrice { get; set; }
        public double PlaytimeHours { get; set; }
    }
    /// <summary>
    /// Home "recent activity" row: glyph + text + how long ago.
    /// </summary>
    public sealed class HomeActivityLine
    {
        /// <summary>
        /// The icon, text and relative-time fields default to empty strings, so an unset row
        /// renders blank rather than failing on null.
        /// </summary>
        public string IconGlyph { get; set; } = "";
        public string DisplayText { get; set; } = "";
        public string RelativeTime { get; set; } = "";

        /// <summary>"achievement" (amber), "crate" (emerald), "generic" (muted).</summary>
        public string AccentKind { get; set; } = "generic";
    }
    /// <summary>
    /// Persisted journal entries together with the last time the collection changed.
    /// </summary>
    public class JournalData
    {
        public List<JournalEntry> Entries { get; set; } = new();
        public DateTime LastModifiedAt { get; set; } = DateTime.UtcNow;
    }
    /// <summary>
    /// Persisted level data
    /// </summary>
    public class LevelData
    {
        /// <summary>
        /// A new profile starts at level 1 with 0 XP and needs 100 XP for the next level.
        /// </summary>
        public int CurrentLevel { get; set; } = 1;
        public long CurrentXP { get; set; } = 0;
        public long XPForNextLevel { get; set; } = 100;
        /// <summary>
        /// With no initializer this is default(DateTime), which is DateTime.MinValue, until a
        /// level-up sets it.
        /// </summary>
        public DateTime LastLevelUpAt { get; set; }
        public List<int> LevelHistory { get; set; } = new();
        /// <summary>
        /// Highest level the user has seen a celebration for.
        /// Starts at 0.
        /// </summary>
        public int HighestLevelCelebrated { get; set; } = 0;
        /// <summary>
        /// Like HighestLevelCelebrated, this starts at 0, so no prestige counts as celebrated yet.
        /// </summary>
        public int HighestPrestigeCelebrated { get; set; } = 0;
        public string SchemaVersion { get; set; } = "1.0";
    }
    /// <summary>
    /// Specialized event args for level up events.
    /// </summary>
    public class LevelUpEventArgs : EventArgs
    {
        public int OldLevel { get; set; }
        public int NewLevel { get; set; }
        /// <summary>
        /// GiftUnlocked reads this list, so adding any reward here makes it true.
        /// </summary>
        public List<LevelReward> UnlocksGranted { get; set; } = new();
        public long XPEarned { get; set; } = 0;
        public long GameScoreAwarded { get; set; } = 0;
        /// <summary>CR the server granted for this level.</summary>
        public long GrantedCurrency { get; set; }
        /// <summary>True when the level unlocked a feature reward.</summary>
        public bool GiftUnlocked => UnlocksGranted.Count > 0;
    }
    public class LifetimeMilestoneData
    {
        /// <summary>
        /// Milestone keys that have already paid out. Being a set, each key is held at most once.
        /// </summary>
        public HashSet<string> AwardedMilestones { get; set; } = new();
        public long TotalCRAwarded { get; set; } = 0;
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
        public string SchemaVersion { get; set; } = "1.0";
    }
    /// <summary>
    /// A game completion waiting to be celebrated, with the UTC time it was queued.
    /// </summary>
    public class PendingCompletionCelebration
    {
        public string GameId { get; set; } = string.Empty;
        public DateTime QueuedAtUtc { get; set; }
    }
    /// <summary>
    /// A level-up celebration waiting to be shown, carrying the credits and score granted with it.
    /// </summary>
    public sealed class PendingLevelUpCelebration
    {
        public int NewLevel { get; set; }
        public long CreditsAwarded { get; set; }
        public long GameScoreAwarded { get; set; }
    }
    /// <summary>
    /// A stipend celebration waiting to be shown, identified by Id, with the UTC time of the grant.
    /// </summary>
    public class PendingStipendCelebration
    {
        public string Id { get; set; } = string.Empty;
        public DateTime GrantedAtUtc { get; set; }
    }
    /// <summary>
    /// Serializable toast data for persistence.
    /// </summary>
    public class PendingToastData
    {
        /// <summary>
        /// Text and icon fields default to empty strings, while the header text, kind, category and
        /// colors have concrete defaults, so a minimal toast still has a complete appearance.
        /// </summary>
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Icon { get; set; } = "";
        public string RarityColor { get; set; } = "";
        public string HeaderText { get; set; } = "ACHIEVEMENT UNLOCKED!";
        public DateTime QueuedAt { get; set; } = DateTime.UtcNow;
        public string AchievementKey { get; set; } = "";
        public string IconKey { get; set; } = "";
        public int PointsAwarded { get; set; }
        public int CreditsAwarded { get; set; }
        public int XpAwarded { get; set; }
        public string Kind { get; set; } = "achievement";
        public string Category { get; set; } = "Achievements";
        public string ArtifactTier { get; set; } = "";
        public string KindLabel { get; set; } = "";
        public string ThumbnailPath { get; set; } = "";
        public string AccentColor { get; set; } = "#00C853";
        public string BackgroundColor { get; set; } = "#0C140C";
        public string BorderColor { get; set; } = "#1E331E";
        /// <summary>
        /// The corner radius defaults to 24.0 and is carried as a double for the UI layer.
        /// </summary>
        public double IconCornerRadius { get; set; } = 24.0;
        public bool Persist { get; set; } = true;
        public bool UseDarkTextPlates { get; set; } = false;
        /// <summary>
        /// The click delegate is excluded from JSON, so a toast restored from disk has a null
        /// ClickAction even if the original toast had one.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public System.Action ClickAction { get; set; }
        /// <summary>
        /// The dismissal settings default to 0 seconds and no manual dismissal; how these values
        /// are interpreted is left to the consumer.
        /// </summary>
        public int AutoDismissSeconds { get; set; } = 0;
        public bool RequireManualDismiss { get; set; } = false;
        public bool UseGalaxyBackground { get; set; } = false;

    }
    /// <summary>
    /// Single persisted queue snapshot for active + overflow toasts.
    /// </summary>
    public class ToastQueueData
    {
        /// <summary>
        /// Active and overflow toasts are saved as two separate lists in one object, so a single
        /// save or load covers both queues.
        /// </summary>
        public List<PendingToastData> ActiveToasts { get; set; } = new();
        public List<PendingToastData> OverflowToasts { get; set; } = new();
    }
    /// <summary>
    /// Permanent challenge completion record, one per challenge Key.
    /// </summary>
    public class PermanentChallengeCompletion
    {
        /// <summary>
        /// Key identifies the challenge; the class summary allows one completion record per key.
        /// </summary>
        public string Key { get; set; } = string.Empty;
        public DateTime CompletedAtUtc { get; set; } = DateTime.UtcNow;
        public long RewardXp { get; set; }
        public long RewardGs { get; set; }
    }
    public class PermanentChallengeCompletionHistory
    {
        public List<PermanentChallengeCompletion> Completions { get; set; } = new();
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    }
    public class PermanentChallengeCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// The challenge defaults to a new instance rather than null.
        /// </summary>
        public PermanentChallenge Challenge { get; set; } = new();
        public long AwardedXp { get; set; }
        public long AwardedGs { get; set; }
        public DateTime CompletedAt { get; set; } = DateTime.UtcNow;
    }
    public class PermanentChallengeProgress
    {
        /// <summary>
        /// Maps a challenge key to its progress count, and starts empty.
        /// </summary>
        public Dictionary<string, int> Counts { get; set; } = new();
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    }
    /// <summary>
    /// Player rank result from the leaderboard API.
    /// </summary>
    public sealed record PlayerRanksResult(
        string PublicId,
        string DisplayName,
        string AvatarPath,
        bool Private,
        IReadOnlyDictionary<string, long> Ranks);
    /// <summary>
    /// The result of one point award: the score and wallet credits granted, the reason, whether a
    /// cap limited it, and the multiplier used.
    /// </summary>
    public class PointAward
    {
        public long GameScore { get; set; } = 0;
        public long WalletCredits { get; set; } = 0;
        public string Reason { get; set; } = string.Empty;
        public bool WasCapLimited { get; set; } = false;
        /// <summary>
        /// The multiplier defaults to 1.0, the neutral value, for awards that do not record a
        /// multiplier.
        /// </summary>
        public double MultiplierApplied { get; set; } = 1.0;
    }
}
