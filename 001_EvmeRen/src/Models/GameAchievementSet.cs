using System.Collections.Generic;

namespace EvmeRen.Models
{
    /// <summary>
    /// One game's achievements as a store reports them (Steam, Xbox, PSN trophies, ...). The counts
    /// can stand without entries, e.g. when a summary arrived but the detail list did not.
    /// </summary>
    public class GameAchievementSet
    {
        public string Platform { get; set; } = string.Empty;
        public GameAchievementStatus Status { get; set; }
        public List<GameAchievementEntry> Entries { get; set; } = new List<GameAchievementEntry>();
        public int EarnedCount { get; set; }
        public int TotalCount { get; set; }

        /// <summary>A set with no achievements, carrying why there are none.</summary>
        public static GameAchievementSet Empty(string platform, GameAchievementStatus status = default)
            => new GameAchievementSet { Platform = platform, Status = status };
    }

    public class GameAchievementEntry
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string EarnedIconUrl { get; set; } = string.Empty;
        public string LockedIconUrl { get; set; } = string.Empty;
        public bool IsEarned { get; set; }
        public bool IsHidden { get; set; }
        /// <summary>Null while locked or when the store gives no date.</summary>
        public DateTime? UnlockedAt { get; set; }
    }
}
