using System.Text.Json.Serialization;

namespace EvmeRen.Models.Retro;

/// <summary>
/// Paths of the scraped art and video of one retro game, one path per media type, and the id of
/// the source each type came from.
/// </summary>
public class RetroMediaSet
{
    public string? BoxFront { get; set; }
    public string? BoxBack { get; set; }
    public string? BoxSpine { get; set; }
    public string? Box3DRender { get; set; }
    public string? Cartridge { get; set; }
    public string? Disc { get; set; }
    public string? ClearLogo { get; set; }
    public string? TitleSnap { get; set; }
    public string? GameplaySnap { get; set; }
    public List<string> Screenshots { get; set; } = new();
    public string? Fanart { get; set; }
    public string? Marquee { get; set; }
    public string? BannerWide { get; set; }
    public string? Manual { get; set; }
    public string? VideoSnapPath { get; set; }
    public string? StartupVideoPath { get; set; }
    public Dictionary<MediaType, string> SourceByType { get; set; } = new();

    [JsonIgnore]
    public bool HasBoxFront => !string.IsNullOrEmpty(BoxFront);
}
