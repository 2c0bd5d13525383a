namespace EvmeRen.Models.Server;

/// <summary>
/// Per-user (PC-side) override for a single library entry: pin, hide,
/// favorite, tags, notes and review.
/// </summary>
public sealed class UserGamePref
{
    /// <summary>
    /// Platform and AppId together identify the library entry.
    /// </summary>
    public string Platform { get; set; } = string.Empty;
    public string AppId { get; set; } = string.Empty;
    public bool IsPinned { get; set; }
    public bool IsHidden { get; set; }
    public bool IsFavorite { get; set; }
    /// <summary>
    /// Tags are held in one string rather than a list.
    /// </summary>
    public string CustomTags { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string PersonalReview { get; set; } = string.Empty;
    /// <summary>
    /// Last change time of this preference.
    /// </summary>
    public DateTime UpdatedUtc { get; set; }
}
