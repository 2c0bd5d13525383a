/*
 * Plain data shapes for achievements: a persisted record of unlock, progress, claim and award
 * state keyed by achievement string, a per-achievement progress tracker, and an aggregate stats
 * summary. Every collection starts empty and timestamps default to UtcNow at construction, so a
 * new instance can be read without null checks.
 */
using System;
using System.Collections.Generic;

namespace EvmeRen.Models
{
    /// <summary>
    /// Unlock, claim and award times sit in separate dictionaries that share the same achievement
    /// key, so a key can be unlocked without being claimed. TotalUnlocked and the point totals are
    /// stored counters, not computed from those dictionaries.
    /// </summary>
    public class AchievementData
    {
        public Dictionary<string, DateTime> UnlockedAchievements { get; set; } = new Dictionary<string, DateTime>();
        public Dictionary<string, long> AchievementProgress { get; set; } = new Dictionary<string, long>();
        public Dictionary<string, DateTime> ClaimedAchievements { get; set; } = new Dictionary<string, DateTime>();
        public Dictionary<string, DateTime> PointsAwarded { get; set; } = new Dictionary<string, DateTime>();
        /// <summary>
        /// Set to construction time in UTC, so a new instance reads as just updated until this is
        /// overwritten.
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
        public string SchemaVersion { get; set; } = "1.0";

        public int TotalUnlocked { get; set; } = 0;
        public long TotalPointsEarned { get; set; } = 0;
        public long TotalPointsClaimed { get; set; } = 0;
        public List<string> RecentUnlocks { get; set; } = new List<string>();
        public List<AchievementUnlockRecord> UnlockHistory { get; set; } = new List<AchievementUnlockRecord>();
    }

    /// <summary>
    /// Tracks progress toward unlocking an achievement
    /// </summary>
    public class AchievementProgress
    {
        public string AchievementId { get; set; } = string.Empty;
        public long CurrentProgress { get; set; } = 0;
        public long TargetProgress { get; set; } = 0;
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
        public bool IsCompleted { get; set; } = false;
        public DateTime? CompletedAt { get; set; }
    }

    /// <summary>
    /// CompletionPercentage is a stored value, not derived from the counts here. LastUnlock has no
    /// initializer and stays DateTime.MinValue until set.
    /// </summary>
    public class AchievementStats
    {
        public int TotalAchievements { get; set; } = 0;
        public int UnlockedAchievements { get; set; } = 0;
        public int HiddenAchievements { get; set; } = 0;
        public int UnlockedHiddenAchievements { get; set; } = 0;
        public long TotalPointsEarned { get; set; } = 0;
        public Dictionary<string, int> CategoryProgress { get; set; } = new Dictionary<string, int>();
        public Dictionary<AchievementRarity, int> RarityProgress { get; set; } = new Dictionary<AchievementRarity, int>();
        public Dictionary<AchievementTier, int> TierProgress { get; set; } = new Dictionary<AchievementTier, int>();
        public double CompletionPercentage { get; set; } = 0;
        public DateTime LastUnlock { get; set; }
    }
}
