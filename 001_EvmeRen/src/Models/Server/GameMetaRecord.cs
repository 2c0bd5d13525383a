namespace EvmeRen.Models.Server;

/// <summary>
/// One game's metadata in the crowd-sourced catalog, keyed by platform and app id.
/// </summary>
public sealed class GameMetaRecord
{
    public string Platform { get; set; } = string.Empty;
    public string AppId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Genres { get; set; }
    public string? Developer { get; set; }
    public string? Publisher { get; set; }
    public DateTime? ReleaseDateUtc { get; set; }
    public string? PortraitUrl { get; set; }
    public string? WideUrl { get; set; }
    public string? HeroUrl { get; set; }
    public string? LogoUrl { get; set; }
    /// <summary>Where the record came from, e.g. "igdb".</summary>
    public string Source { get; set; } = string.Empty;
    public DateTime UpdatedUtc { get; set; }
}
