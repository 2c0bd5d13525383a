using System.ComponentModel;
using EvmeRen.Services.Core;

namespace EvmeRen.Models.Career
{
    /// <summary>
    /// The metric a trophy-room grant reads off the viewer.
    /// </summary>
    public enum TrophyEarnMetric
    {
        /// <summary>Reserved: not yet tracked on the profile.</summary>
        [Description("Not yet tracked on the profile")] NotYetTracked,

        /// <summary>Current CareerOverallLevel.</summary>
        [Description("Profile level")] Level,

        /// <summary>Current highest PrestigeTier (rebirth count).</summary>
        [Description("Prestige tier (rebirths)")] PrestigeTier,

        /// <summary>Total games in the library.</summary>
        [Description("Games in library")] GamesAdded,

        /// <summary>Games with at least one recorded launch.</summary>
        [Description("Games launched")] GamesLaunched,

        /// <summary>Games with 100% completion status.</summary>
        [Description("Games completed")] GamesCompleted,

        /// <summary>Total Playtime across the library, in whole hours.</summary>
        [Description("Total playtime (hours)")] PlaytimeHours,

        /// <summary>Total in-app active engagement, in whole hours.</summary>
        [Description("App activity (hours)")] AppHours,

        /// <summary>Lifetime Credits earned.</summary>
        [Description("Lifetime Credits Earned")] LifetimeCrEarned,

        /// <summary>Lifetime Credits Spent.</summary>
        [Description("Lifetime Credits Spent")] LifetimeCrSpent,

        /// <summary>Current Credits balance.</summary>
        [Description("Credits held")] CreditsHeld,

        /// <summary>Sum of every library game's score.</summary>
        [Description("Total library Game Score")] GameScore,

        /// <summary>Distinct linked launchers.</summary>
        [Description("Launchers linked")] PlatformsLinked,

        /// <summary>Steam achievements unlocked.</summary>
        [Description("Steam achievements unlocked")] GameAchievements,

        /// <summary>The viewer's global leaderboard rank is at or below the threshold (a lower rank number is better).</summary>
        [Description("Global leaderboard rank at most")] GlobalRankAtMost,
    }
}
