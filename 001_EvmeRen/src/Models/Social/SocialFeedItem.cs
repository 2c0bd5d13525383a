namespace EvmeRen.Models.Social;

/// <summary>
/// Friends activity item: someone in the user's circle did something
/// noteworthy (earned an achievement, picked up a trophy, etc.).
/// </summary>
public class SocialFeedItem
{
    public long Id { get; set; }
    public string ActorPublicId { get; set; } = "";
    public string ActorDisplayName { get; set; } = "";
    public string? ActorAvatarPath { get; set; }

    /// <summary>
    /// Raw verb from the server (e.g. "earned", "acquired", "trophy",
    /// "reward").
    /// </summary>
    public string Verb { get; set; } = "";

    /// <summary>
    /// The server's prettified title for the artefact. Useful as a fallback when
    /// <see cref="AchievementKey"/> can't be resolved against the local catalog.
    /// </summary>
    public string ObjectTitle { get; set; } = "";

    /// <summary>Raw Steam <c>apiname</c> for achievement events.</summary>
    public string? AchievementKey { get; set; }

    /// <summary>
    /// Local artwork path; ObjectImageUrl is used when it is missing.
    /// </summary>
    public string? ObjectImagePath { get; set; }

    /// <summary>Fallback artwork URL for the object.</summary>
    public string? ObjectImageUrl { get; set; }

    public string? ObjectLogoPath { get; set; }
    public string? Detail { get; set; }
    /// <summary>
    /// Null when the server gave no rarity, which differs from 0 percent.
    /// </summary>
    public double? RarityPercent { get; set; }
    public DateTime CreatedUtc { get; set; }
    public string? Platform { get; set; }
}
