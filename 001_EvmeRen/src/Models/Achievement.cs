namespace EvmeRen.Models
{
    public enum AchievementRarity
    {
        Common,
        Uncommon,
        Rare,
        Epic,
        Legendary,
    }

    public enum AchievementTier
    {
        Bronze,
        Silver,
        Gold,
        Platinum,
    }

    /// <summary>
    /// One app achievement of the catalog: what it awards and, for a progressive one, which
    /// tracked counter (ProgressTrackingField) must reach ProgressTarget.
    /// </summary>
    public class Achievement
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        public AchievementRarity Rarity { get; set; }
        public AchievementTier Tier { get; set; }
        public string Category { get; set; } = string.Empty;
        public long PointsAwarded { get; set; }
        public long GameScoreAwarded { get; set; }
        public long WalletCreditsAwarded { get; set; }
        public bool IsHidden { get; set; }
        public bool IsProgressive { get; set; }
        public long ProgressTarget { get; set; }
        public string ProgressTrackingField { get; set; } = string.Empty;
    }

    /// <summary>An unlock as recorded in <see cref="AchievementData.UnlockHistory"/>, with the awards it gave.</summary>
    public class AchievementUnlockRecord
    {
        public string AchievementId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        public AchievementRarity Rarity { get; set; }
        public AchievementTier Tier { get; set; }
        public string Category { get; set; } = string.Empty;
        public long XPAwarded { get; set; }
        public long GameScoreAwarded { get; set; }
        public long WalletCreditsAwarded { get; set; }
        public DateTime UnlockedAt { get; set; }
    }
}
