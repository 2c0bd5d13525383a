/*
 * Wraps an achievement with per-view display state (unlock time, progress, icon, rarity color,
 * awarded amounts). It also maps each rarity level to a hex color string for display.
 */
using System;

namespace EvmeRen.Models
{
    public class AchievementItem
    {
        public Achievement Achievement { get; set; } = new Achievement();
        public bool IsUnlocked { get; set; } = false;

        /// <summary>null when the achievement is still locked</summary>
        public DateTime? UnlockedAt
        {
            get => _unlockedAt;
            set => _unlockedAt = value;
        }

        private DateTime? _unlockedAt;
        public long Progress { get; set; } = 0;
        /// <summary>
        /// Not clamped: Progress 150 with target 100 gives 150. A target of zero or less gives 0
        /// instead of dividing by zero.
        /// </summary>
        public double ProgressPercentage => Achievement.ProgressTarget > 0
            ? (double)Progress / Achievement.ProgressTarget * 100
            : 0;
        public string Icon { get; set; } = "🏆";
        public string Name { get; set; } = "";
        public AchievementRarity Rarity { get; set; }
        /// <summary>
        /// This default gray differs from the helper's Common gray, so a view shows it until a
        /// color is assigned.
        /// </summary>
        public string RarityColor { get; set; } = "#6A6A6A";
        public bool ShowProgress { get; set; } = false;
        public long PointsAwarded { get; set; }
        public long CreditsAwarded { get; set; }
    }

    public static class AchievementColorHelper
    {
        public static string GetRarityColor(AchievementRarity rarity)
        {
            // Any rarity outside the five listed, such as an undefined cast value, falls back to
            // the Common gray.
            return rarity switch
            {
                AchievementRarity.Common => "#9E9E9E",  // Gray
                AchievementRarity.Uncommon => "#4CAF50",  // Green
                AchievementRarity.Rare => "#2196F3",  // Blue
                AchievementRarity.Epic => "#9C27B0",  // Purple
                AchievementRarity.Legendary => "#FF9800",  // Orange
                _ => "#9E9E9E"
            };
        }
    }
}
