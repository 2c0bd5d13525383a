using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Models.Career;

namespace EvmeRen.Services.Career
{
    /// <summary>
    /// Evaluation of "has the user earned this trophy object?" against the cached
    /// <see cref="TrophyEarnSnapshot"/>.
    /// </summary>
    public static class TrophyObjectEarnEvaluator
    {
        private static TrophyEarnSnapshot _snapshot = TrophyEarnSnapshot.Empty;

        /// <summary>The snapshot most recently handed to <see cref="SetSnapshot"/>.</summary>
        public static TrophyEarnSnapshot Snapshot => _snapshot;

        /// <summary>
        /// Null becomes Empty, so Meets never has to check for a null snapshot.
        /// </summary>
        public static void SetSnapshot(TrophyEarnSnapshot? snapshot) => _snapshot = snapshot ?? TrophyEarnSnapshot.Empty;

        /// <summary>True when the given artKey's condition is met by the cached snapshot.</summary>
        public static bool IsEarned(string artKey)
        {
            var rule = TrophyEarnRules.For(artKey);
            return rule != null && Meets(rule);
        }

        /// <summary>True when the supplied condition is met by the cached snapshot.</summary>
        public static bool Meets(TrophyEarnCondition condition)
        {
            if (condition == null) return false;
            var s = _snapshot;

            // Every metric except the last is "at least the threshold". GlobalRankAtMost is
            // reversed, since a lower rank is better: threshold 10 is met by rank 7, and never
            // when there is no rank.
            return condition.Metric switch
            {
                TrophyEarnMetric.Level => s.Level >= condition.Threshold,
                TrophyEarnMetric.PrestigeTier => s.PrestigeTier >= condition.Threshold,
                TrophyEarnMetric.GamesAdded => s.GamesAdded >= condition.Threshold,
                TrophyEarnMetric.GamesLaunched => s.GamesLaunched >= condition.Threshold,
                TrophyEarnMetric.GamesCompleted => s.GamesCompleted >= condition.Threshold,
                TrophyEarnMetric.PlaytimeHours => s.PlaytimeHours >= condition.Threshold,
                TrophyEarnMetric.AppHours => s.AppHours >= condition.Threshold,
                TrophyEarnMetric.LifetimeCrEarned => s.LifetimeCrEarned >= condition.Threshold,
                TrophyEarnMetric.LifetimeCrSpent => s.LifetimeCrSpent >= condition.Threshold,
                TrophyEarnMetric.CreditsHeld => s.CreditsHeld >= condition.Threshold,
                TrophyEarnMetric.GameScore => s.GameScore >= condition.Threshold,
                TrophyEarnMetric.PlatformsLinked => s.PlatformsLinked >= condition.Threshold,
                TrophyEarnMetric.GameAchievements => s.GameAchievements >= condition.Threshold,
                TrophyEarnMetric.GlobalRankAtMost => s.BestGlobalRank.HasValue
                                                      && s.BestGlobalRank.Value <= condition.Threshold,
                _ => false
            };
        }

        /// <summary>Earned/total across the whole trophy catalog vs the snapshot.</summary>
        public static (int earned, int total) Tally()
        {
            int earned = 0, total = 0;
            // The total counts every rule, including those IsAnnounceable filters out for toasts.
            foreach (var kvp in TrophyEarnRules.All)
            {
                total++;
                if (Meets(kvp.Value)) earned++;
            }
            return (earned, total);
        }
    }
}
