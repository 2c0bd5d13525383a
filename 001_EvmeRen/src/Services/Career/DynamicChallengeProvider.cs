/*
 * Turns the user's game library and an entitlement predicate into lists of Challenge objects, one
 * list per day and one per week. BuildDailyDynamic folds the date into an integer key. That key
 * picks today's platform from the sorted set of library platforms, alternates between 30- and
 * 60-minute goals, and rotates through the entitlement-filtered FeaturePool. BuildWeeklyDynamic
 * does the same with the week start and WeeklyPool, and always adds a fixed 300-minute goal first.
 * Every entitlement lookup goes through SafeEntitled, and every reward triple comes from
 * ChallengeCatalogGenerator.RewardsFor by difficulty. The same inputs give the same challenges and
 * Ids, so regenerating within a day or week reproduces the same set.
 */
using EvmeRen.Models;

namespace EvmeRen.Services.Career;

/// <summary>
/// Builds "behaviour + library" challenges from the user's real catalog and entitlements at
/// regen time, instead of fixed "Launch game N"-style targets. Feature challenges are only
/// drawn from entitlements the user has (or from ungated features).
/// </summary>
public static class DynamicChallengeProvider
{
    // Platforms that don't represent deliberately picking and playing a game, excluded from the variety rotation.
    private static readonly HashSet<string> ExcludedPlatforms = new(StringComparer.OrdinalIgnoreCase) { "Discord", "PSN", "" };

    // "Actively keeping a pile" — excludes DROPPED/PLATINUM.
    private static readonly HashSet<string> ActiveBacklogStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "WANT", "NEXT", "PLAYING", "ONHOLD"
    };

    /// <summary>
    /// Public so other code can apply the same backlog test. The status is trimmed and compared
    /// case-insensitively, so " playing " counts; null, blank, DROPPED or any unlisted status
    /// returns false.
    /// </summary>
    public static bool IsActiveBacklog(string? status) =>
        !string.IsNullOrWhiteSpace(status) && ActiveBacklogStatuses.Contains(status.Trim());

    /// <summary>
    /// Platform-native flavour (factual): display title + short name used in the description.
    /// </summary>
    private static (string Title, string Label) PlatformFlavor(string platform) => platform.ToLowerInvariant() switch
    {
        "steam" => ("Steam Session", "Steam"),
        "epic" => ("Epic Quest", "Epic"),
        "gog" => ("GOG Run", "GOG"),
        "xbox" => ("Xbox Hour", "Xbox"),
        "retro" => ("Retro Rewind", "retro"),
        "evmeren" => ("Local Legend", "locally-added"),
        _ => (platform + " Session", platform),
    };

    /// <summary>The entitlement a platform's games live under (reuses existing gates).</summary>
    private static string? PlatformEntitlement(string platform) =>
        string.Equals(platform, "Retro", StringComparison.OrdinalIgnoreCase) ? "retro_page_unlocked" : null;

    /// <summary>
    /// Dynamic daily block:
    ///  • 1 platform rotation: play a game on today's platform (30 or 60 min).
    ///  • 1 backlog OR generic play-time (any game 30/60 min) — WITHOUT duplicating the
    ///    platform play time. Backlog variant only when the entitlement and an active queue exist.
    ///  • up to 2 feature challenges drawn from the entitlements the user HAS.
    /// Ids are keyed by the date.
    /// </summary>
    public static List<Challenge> BuildDailyDynamic(
        DateTime date,
        IReadOnlyList<GameData> games,
        Func<string, bool> isEntitled)
    {
        var result = new List<Challenge>();
        // Year times 1000 plus day-of-year gives each date its own positive key, and the key grows
        // by one per day within a year. That step is what moves the platform and feature rotations
        // forward each day; the modulo results below are never negative.
        var dayKey = date.Year * 1000 + date.DayOfYear;

        // 1) Platform variety — distinct, non-excluded platforms of the library.
        var platforms = (games ?? Array.Empty<GameData>())
            .Select(g => (g.Platform ?? string.Empty).Trim())
            .Where(p => !ExcludedPlatforms.Contains(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Checks every game, including those on excluded platforms. A backlog game on an excluded
        // platform can therefore still enable the backlog variant.
        var anyActiveBacklog = (games ?? Array.Empty<GameData>()).Any(g => IsActiveBacklog(g.BacklogStatus));
        // Resolved once up front; with the backlog flag it decides between the backlog and
        // any-play challenge.
        var backlogEntitled = SafeEntitled(isEntitled, "backlog_page_unlocked");

        // An empty or null library, or one whose games are all on excluded or blank platforms,
        // yields no platform challenge. The day then holds only the second play goal and the
        // feature picks.
        if (platforms.Count > 0)
        {
            // Platforms are sorted, so the choice depends only on the key. With three platforms,
            // remainders 0, 1 and 2 pick the first, second and third, and consecutive days within
            // a year step to the next one.
            var platform = platforms[dayKey % platforms.Count];
            // Parity here is the opposite of the any-play branch below. An even key gives a
            // 60-minute Hard platform goal and a 30-minute any-play goal; an odd key gives 30 and
            // 60. The two time goals on a day therefore never share a length.
            var hard = dayKey % 2 == 0;
            var minutes = hard ? 60 : 30;
            // Matching is case-insensitive via lowercasing. An unlisted platform falls back to its
            // own name plus " Session" as the title and its raw name as the label.
            var (title, label) = PlatformFlavor(platform);

            // The platform is uppercased in the Id suffix, so "Steam" and "steam" yield the same
            // Id. Only Retro gets a required entitlement; every other platform passes null.
            result.Add(MakePlay(
                date,
                idSuffix: "DYN-PLAT-" + platform.ToUpperInvariant(),
                title: title,
                description: $"Play {label} games for {minutes} minutes",
                minutes: minutes,
                difficulty: hard ? ChallengeDifficulty.Hard : ChallengeDifficulty.Medium,
                requiredPlatform: platform,
                requiresBacklog: false,
                icon: "🎮",
                requiredEntitlement: PlatformEntitlement(platform)));
        }

        // 2) Backlog OR generic play time (mutually exclusive per day, no platform duplication).
        if (backlogEntitled && anyActiveBacklog)
        {
            // Takes the place of the any-play goal rather than adding to it. It is fixed at 60
            // minutes and Hard, and requires a backlog game but no platform.
            result.Add(MakePlay(
                date,
                idSuffix: "DYN-BACKLOG",
                title: "Backlog Dive",
                description: "Play a backlog game for 60 minutes",
                minutes: 60,
                difficulty: ChallengeDifficulty.Hard,
                requiredPlatform: null,
                requiresBacklog: true,
                icon: "📚"));
        }
        else
        {
            // An even key gives 30 minutes and an odd key 60, mirroring the platform goal's parity
            // above.
            var minutes = dayKey % 2 == 0 ? 30 : 60;
            // Difficulty follows the minutes: 60 maps to Hard and 30 to Medium.
            result.Add(MakePlay(
                date,
                idSuffix: "DYN-ANYPLAY",
                title: "Time Well Played",
                description: $"Play any game for {minutes} minutes",
                minutes: minutes,
                difficulty: minutes >= 60 ? ChallengeDifficulty.Hard : ChallengeDifficulty.Medium,
                requiredPlatform: null,
                requiresBacklog: false,
                icon: "🕹️"));
        }

        // 3) Up to 2 feature challenges from the entitlements the user has (ungated features always available).
        var pool = FeaturePool
            .Where(t => t.EntitlementKey is null || SafeEntitled(isEntitled, t.EntitlementKey))
            .ToList();
        // With the shown FeaturePool, the two ungated Pulse templates keep the pool non-empty even
        // when no entitlement holds. The guard keeps the modulo below from dividing by zero if the
        // list changes.
        if (pool.Count > 0)
        {
            // Caps the picks at the pool size, so a pool of one template yields a single feature
            // challenge.
            var count = Math.Min(2, pool.Count);
            for (var i = 0; i < count; i++)
            {
                // The second pick sits seven positions after the first, wrapping around. With four
                // eligible templates and a key leaving remainder 1 modulo 4, indices 1 and (1 + 7)
                // % 4 = 0 are chosen.
                var template = pool[(dayKey + i * 7) % pool.Count];
                // The loop index goes into the Id so the two feature slots get distinct Ids.
                result.Add(MakeFeature(date, i, template));
            }
        }

        return result;
    }

    /// <summary>
    /// Short-circuit evaluation turns a null delegate into false without a call, and any exception
    /// from the delegate also becomes false. A failing lookup therefore hides gated content instead
    /// of aborting generation.
    /// </summary>
    private static bool SafeEntitled(Func<string, bool> isEntitled, string key)
    {
        try { return isEntitled != null && isEntitled(key); }
        catch { return false; }
    }

    /// <summary>
    /// Every play-time goal, platform, backlog or generic, counts GameActivePlayTick5Min activity,
    /// with RequiredCount in minutes and Unit set to Minutes. Only the platform variant passes an
    /// entitlement.
    /// </summary>
    private static Challenge MakePlay(
        DateTime date, string idSuffix, string title, string description, int minutes,
        ChallengeDifficulty difficulty, string? requiredPlatform, bool requiresBacklog, string icon,
        string? requiredEntitlement = null)
    {
        // Rewards come only from difficulty, so two challenges of equal difficulty pay the same.
        var (levelXP, credits, score) = ChallengeCatalogGenerator.RewardsFor(difficulty);
        // The Id is the date formatted yyyy-MM-dd plus the suffix. Rebuilding for the same date
        // yields identical Ids, and the suffixes keep the platform, backlog and any-play goals
        // apart.
        return new Challenge
        {
            Id = $"{date:yyyy-MM-dd}-{idSuffix}",
            Date = date,
            Difficulty = difficulty,
            Title = title,
            Description = description,
            RequiredActivity = ActivityType.GameActivePlayTick5Min,
            RequiredCount = minutes,
            Unit = ChallengeProgressUnit.Minutes,
            RequiredPlatform = requiredPlatform,
            RequiresBacklogGame = requiresBacklog,
            RequiredEntitlementKey = requiredEntitlement,
            RewardType = RewardType.All,
            LevelXPReward = levelXP,
            CreditsReward = credits,
            GameScoreReward = score,
            Icon = icon,
            Cadence = ChallengeCadence.Daily,
        };
    }

    /// <summary>
    /// Builds a count-based daily challenge from a template. The Id combines the slot index and the
    /// activity name, and no platform or backlog requirement is set.
    /// </summary>
    private static Challenge MakeFeature(DateTime date, int index, FeatureTemplate t)
    {
        // The template's difficulty, not its Count, decides the rewards.
        var (levelXP, credits, score) = ChallengeCatalogGenerator.RewardsFor(t.Difficulty);
        return new Challenge
        {
            Id = $"{date:yyyy-MM-dd}-DYN-FEAT-{index}-{t.Activity}",
            Date = date,
            Difficulty = t.Difficulty,
            Title = t.Title,
            Description = t.Description,
            RequiredActivity = t.Activity,
            RequiredCount = t.Count,
            Unit = ChallengeProgressUnit.Count,
            RequiredEntitlementKey = t.EntitlementKey,
            RewardType = RewardType.All,
            LevelXPReward = levelXP,
            CreditsReward = credits,
            GameScoreReward = score,
            Icon = t.Icon,
            Cadence = ChallengeCadence.Daily,
        };
    }

    /// <summary>
    /// Dynamic weekly block: one flagship marathon play-time goal + up to 2 longer feature goals
    /// drawn from entitlements the user has. No per-platform weeklies (time is aggregated
    /// across platforms), which keeps this block free of dupes against the daily platform goal.
    /// </summary>
    public static List<Challenge> BuildWeeklyDynamic(
        DateTime weekStart, string weekId, IReadOnlyList<GameData> games, Func<string, bool> isEntitled)
    {
        var result = new List<Challenge>();
        // Same key formula as the daily block, applied to the week start. It changes only when a
        // different weekStart is passed in.
        var weekKey = weekStart.Year * 1000 + weekStart.DayOfYear;

        // Flagship marathon play time (5 hours of any play).
        result.Add(MakeWeeklyPlay(weekStart, weekId, "WK-PLAYHOURS", "Marathon Week",
            "Play for 5 hours this week", 300, ChallengeDifficulty.Hard));

        // The shown WeeklyPool has three ungated templates, so at least two candidates survive the
        // filter here.
        var pool = WeeklyPool
            .Where(t => t.EntitlementKey is null || SafeEntitled(isEntitled, t.EntitlementKey))
            .ToList();
        // If the pool were empty, count would be 0 and the loop would never evaluate the modulo,
        // so no separate guard is needed.
        var count = Math.Min(2, pool.Count);
        for (var i = 0; i < count; i++)
        {
            // The second pick sits five positions after the first, wrapping around. With three
            // eligible templates and a key leaving remainder 2 modulo 3, indices 2 and (2 + 5) % 3
            // = 1 are chosen.
            var t = pool[(weekKey + i * 5) % pool.Count];
            // The index keeps the two weekly feature Ids distinct.
            result.Add(MakeWeekly(weekStart, weekId, i, t));
        }

        return result;
    }

    /// <summary>
    /// The Id is built from weekId rather than the date, so every regeneration in one week gives
    /// the marathon goal the same Id. Backlog and entitlement requirements are left at their
    /// defaults.
    /// </summary>
    private static Challenge MakeWeeklyPlay(
        DateTime weekStart, string weekId, string idSuffix, string title, string description,
        int minutes, ChallengeDifficulty difficulty)
    {
        // The marathon goal is passed Hard, so it takes the Hard reward triple.
        var (levelXP, credits, score) = ChallengeCatalogGenerator.RewardsFor(difficulty);
        return new Challenge
        {
            Id = weekId + "-" + idSuffix,
            Date = weekStart,
            Difficulty = difficulty,
            Title = title,
            Description = description,
            RequiredActivity = ActivityType.GameActivePlayTick5Min,
            RequiredCount = minutes,
            Unit = ChallengeProgressUnit.Minutes,
            RequiredPlatform = null,
            RewardType = RewardType.All,
            LevelXPReward = levelXP,
            CreditsReward = credits,
            GameScoreReward = score,
            Icon = "🎮",
            Cadence = ChallengeCadence.Weekly,
        };
    }

    /// <summary>
    /// Weekly counterpart of MakeFeature. Its Id is weekId, "WK", the slot index and the activity
    /// name, and it carries the template's entitlement key.
    /// </summary>
    private static Challenge MakeWeekly(DateTime weekStart, string weekId, int index, FeatureTemplate t)
    {
        var (levelXP, credits, score) = ChallengeCatalogGenerator.RewardsFor(t.Difficulty);
        return new Challenge
        {
            Id = $"{weekId}-WK-{index}-{t.Activity}",
            Date = weekStart,
            Difficulty = t.Difficulty,
            Title = t.Title,
            Description = t.Description,
            RequiredActivity = t.Activity,
            RequiredCount = t.Count,
            Unit = ChallengeProgressUnit.Count,
            RequiredEntitlementKey = t.EntitlementKey,
            RewardType = RewardType.All,
            LevelXPReward = levelXP,
            CreditsReward = credits,
            GameScoreReward = score,
            Icon = t.Icon,
            Cadence = ChallengeCadence.Weekly,
        };
    }

    // Daily feature challenges; a null entitlement means always available.
    private static readonly List<FeatureTemplate> FeaturePool = new()
    {
        new FeatureTemplate { Title = "Dear Diary", Description = "Write a journal entry", Activity = ActivityType.JournalEntryCreated, Count = 1, Difficulty = ChallengeDifficulty.Easy, EntitlementKey = "journal_page_unlocked", Icon = "📓" },
        new FeatureTemplate { Title = "How You Feel", Description = "Log your mood in the journal", Activity = ActivityType.MoodLogged, Count = 1, Difficulty = ChallengeDifficulty.Easy, EntitlementKey = "journal_page_unlocked", Icon = "🎭" },
        new FeatureTemplate { Title = "Critic's Eye", Description = "Rate a game", Activity = ActivityType.GameRated, Count = 1, Difficulty = ChallengeDifficulty.Easy, EntitlementKey = "history_page_unlocked", Icon = "⭐" },
        new FeatureTemplate { Title = "Two Cents", Description = "Write a review for a game", Activity = ActivityType.GameReviewWritten, Count = 1, Difficulty = ChallengeDifficulty.Medium, EntitlementKey = "history_page_unlocked", Icon = "📝" },
        new FeatureTemplate { Title = "Label Maker", Description = "Add a tag to a game", Activity = ActivityType.GameTagApplied, Count = 1, Difficulty = ChallengeDifficulty.Easy, EntitlementKey = "history_page_unlocked", Icon = "🏷️" },
        new FeatureTemplate { Title = "Say Cheese", Description = "Capture a screenshot", Activity = ActivityType.ScreenshotCaptured, Count = 1, Difficulty = ChallengeDifficulty.Easy, EntitlementKey = "spotlight_page_unlocked", Icon = "📸" },
        new FeatureTemplate { Title = "In The Know", Description = "Read a Pulse news article", Activity = ActivityType.PulseArticleRead, Count = 1, Difficulty = ChallengeDifficulty.Easy, EntitlementKey = null, Icon = "📰" },
        new FeatureTemplate { Title = "Read It Later", Description = "Bookmark a Pulse article", Activity = ActivityType.PulseArticleBookmarked, Count = 1, Difficulty = ChallengeDifficulty.Easy, EntitlementKey = null, Icon = "🔖" },
        new FeatureTemplate { Title = "Fresh Look", Description = "Change your app background", Activity = ActivityType.BackgroundChanged, Count = 1, Difficulty = ChallengeDifficulty.Easy, EntitlementKey = "theme_upgrade", Icon = "🖼️" },
        new FeatureTemplate { Title = "Color Splash", Description = "Change one of your app colors", Activity = ActivityType.AccentColorChanged, Count = 1, Difficulty = ChallengeDifficulty.Easy, EntitlementKey = "theme_upgrade", Icon = "🎨" },
        new FeatureTemplate { Title = "Finish Line", Description = "Mark a game complete", Activity = ActivityType.GameMarkedComplete, Count = 1, Difficulty = ChallengeDifficulty.Medium, EntitlementKey = "completed_page_unlocked", Icon = "✅" },
        new FeatureTemplate { Title = "Speed Demon", Description = "Finish a speedrun", Activity = ActivityType.SpeedrunRunCompleted, Count = 1, Difficulty = ChallengeDifficulty.Medium, EntitlementKey = "speedrun_page_unlocked", Icon = "⏱️" },
    };

    // Weekly feature goals; a null entitlement means always available.
    private static readonly List<FeatureTemplate> WeeklyPool = new()
    {
        new FeatureTemplate { Title = "Launch Party", Description = "Launch 10 games this week", Activity = ActivityType.GameLaunched, Count = 10, Difficulty = ChallengeDifficulty.Medium, EntitlementKey = null, Icon = "🚀" },
        new FeatureTemplate { Title = "On The Hunt", Description = "Search for 15 games this week", Activity = ActivityType.SearchPerformed, Count = 15, Difficulty = ChallengeDifficulty.Easy, EntitlementKey = null, Icon = "🔎" },
        new FeatureTemplate { Title = "Snap Happy", Description = "Capture 3 screenshots this week", Activity = ActivityType.ScreenshotCaptured, Count = 3, Difficulty = ChallengeDifficulty.Medium, EntitlementKey = "spotlight_page_unlocked", Icon = "📸" },
        new FeatureTemplate { Title = "Finish Strong", Description = "Complete 3 games this week", Activity = ActivityType.GameMarkedComplete, Count = 3, Difficulty = ChallengeDifficulty.Hard, EntitlementKey = "completed_page_unlocked", Icon = "🏆" },
        new FeatureTemplate { Title = "Window Shopper", Description = "View details for 15 games this week", Activity = ActivityType.GameDetailsViewed, Count = 15, Difficulty = ChallengeDifficulty.Medium, EntitlementKey = null, Icon = "🔍" },
        new FeatureTemplate { Title = "Prolific Writer", Description = "Write 3 journal entries this week", Activity = ActivityType.JournalEntryCreated, Count = 3, Difficulty = ChallengeDifficulty.Hard, EntitlementKey = "journal_page_unlocked", Icon = "📓" },
        new FeatureTemplate { Title = "Review Crew", Description = "Rate 5 games this week", Activity = ActivityType.GameRated, Count = 5, Difficulty = ChallengeDifficulty.Medium, EntitlementKey = "history_page_unlocked", Icon = "⭐" },
        new FeatureTemplate { Title = "Speed Runner", Description = "Finish 3 speedruns this week", Activity = ActivityType.SpeedrunRunCompleted, Count = 3, Difficulty = ChallengeDifficulty.Hard, EntitlementKey = "speedrun_page_unlocked", Icon = "⏱️" },
    };

    /// <summary>
    /// Plain data holder for both pools. Count is the number of activity events needed, since these
    /// challenges use the Count unit, and a null EntitlementKey marks a template that skips the
    /// entitlement filter.
    /// </summary>
    private sealed class FeatureTemplate
    {
        /// <summary>
        /// Copied into RequiredActivity and also embedded in the generated Id.
        /// </summary>
        public ActivityType Activity;
        /// <summary>
        /// For example, "Launch Party" needs 10 GameLaunched events.
        /// </summary>
        public int Count;
        /// <summary>
        /// Selects both the displayed difficulty and the reward triple.
        /// </summary>
        public ChallengeDifficulty Difficulty;
        /// <summary>
        /// Filtered through SafeEntitled at pool build time and also stored on the challenge as
        /// RequiredEntitlementKey.
        /// </summary>
        public string? EntitlementKey;
        /// <summary>
        /// Defaults to empty so an unset title, description or icon never leaves a null string on
        /// the challenge.
        /// </summary>
        public string Title = "";
        public string Description = "";
        public string Icon = "";
    }
}
