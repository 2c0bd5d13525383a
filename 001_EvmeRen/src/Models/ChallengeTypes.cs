namespace EvmeRen.Models
{
    /// <summary>
    /// A permanent (one-time) challenge of the catalog: done when RequiredActivity has been
    /// tracked RequiredCount times; some need an entitlement before they are offered.
    /// </summary>
    public class PermanentChallenge
    {
        public string Key { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>"normal" or a harder tier name.</summary>
        public string Tier { get; set; } = string.Empty;
        public string ThemeKey { get; set; } = string.Empty;
        public string IconKey { get; set; } = string.Empty;
        public ActivityType RequiredActivity { get; set; }
        public int RequiredCount { get; set; }
        public long RewardXp { get; set; }
        public long RewardGs { get; set; }
        public string? RequiresEntitlementKey { get; set; }
        public bool IsConfidential { get; set; }
    }

    /// <summary>A challenge toast waiting for the server's award, replayed with the real numbers.</summary>
    public class ChallengePendingNotice
    {
        public string ChallengeId { get; set; } = string.Empty;
        public string TitleKey { get; set; } = string.Empty;
        public string DescriptionKey { get; set; } = string.Empty;
        public string KindLabelKey { get; set; } = string.Empty;
        public DateTime QueuedAt { get; set; }
    }

    /// <summary>A feature unlocked on reaching a level.</summary>
    public class LevelReward
    {
        public int Level { get; set; }
        public string FeatureId { get; set; } = string.Empty;
        public string FeatureName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public DateTime UnlockedAt { get; set; }
    }

    /// <summary>Saved place and state of one movable panel.</summary>
    public class ContainerPosition
    {
        public string ContainerName { get; set; } = string.Empty;
        // A panel never placed on the Canvas has NaN here, which is written out as is.
        [System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals)]
        public double CanvasLeft { get; set; }
        [System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals)]
        public double CanvasTop { get; set; }
        [System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals)]
        public double Width { get; set; }
        [System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals)]
        public double Height { get; set; }
        public int ZIndex { get; set; }
        public bool IsVisible { get; set; }
    }
}
