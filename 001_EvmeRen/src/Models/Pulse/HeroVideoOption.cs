namespace EvmeRen.Models.Pulse;

/// <summary>
/// One row of the hero-video picker: a candidate video for a game's hero area, flagged when it
/// is the one playing now.
/// </summary>
public sealed class HeroVideoOption
{
    public string YouTubeId { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string ChannelName { get; init; } = string.Empty;
    public string ThumbnailUrl { get; init; } = string.Empty;
    public long? ViewCount { get; init; }
    public bool IsCurrent { get; init; }
}
