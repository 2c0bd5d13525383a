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

    /// <summary>The path stored for one media type; Screenshot reads the first screenshot.</summary>
    public string? GetPath(MediaType type) => type switch
    {
        MediaType.BoxFront => BoxFront,
        MediaType.BoxBack => BoxBack,
        MediaType.BoxSpine => BoxSpine,
        MediaType.Box3DRender => Box3DRender,
        MediaType.Cartridge => Cartridge,
        MediaType.Disc => Disc,
        MediaType.ClearLogo => ClearLogo,
        MediaType.TitleSnap => TitleSnap,
        MediaType.GameplaySnap => GameplaySnap,
        MediaType.Screenshot => Screenshots.FirstOrDefault(),
        MediaType.Fanart => Fanart,
        MediaType.Marquee => Marquee,
        MediaType.BannerWide => BannerWide,
        MediaType.Manual => Manual,
        MediaType.VideoSnap => VideoSnapPath,
        MediaType.StartupVideo => StartupVideoPath,
        _ => null,
    };

    /// <summary>Stores (or, with null, clears) the path of one media type; Screenshot adds or clears screenshots.</summary>
    public void SetPath(MediaType type, string? path)
    {
        switch (type)
        {
            case MediaType.BoxFront: BoxFront = path; break;
            case MediaType.BoxBack: BoxBack = path; break;
            case MediaType.BoxSpine: BoxSpine = path; break;
            case MediaType.Box3DRender: Box3DRender = path; break;
            case MediaType.Cartridge: Cartridge = path; break;
            case MediaType.Disc: Disc = path; break;
            case MediaType.ClearLogo: ClearLogo = path; break;
            case MediaType.TitleSnap: TitleSnap = path; break;
            case MediaType.GameplaySnap: GameplaySnap = path; break;
            case MediaType.Screenshot:
                if (path == null) Screenshots.Clear();
                else if (!Screenshots.Contains(path)) Screenshots.Add(path);
                break;
            case MediaType.Fanart: Fanart = path; break;
            case MediaType.Marquee: Marquee = path; break;
            case MediaType.BannerWide: BannerWide = path; break;
            case MediaType.Manual: Manual = path; break;
            case MediaType.VideoSnap: VideoSnapPath = path; break;
            case MediaType.StartupVideo: StartupVideoPath = path; break;
        }
        if (path == null) SourceByType.Remove(type);
    }

    [JsonIgnore]
    public bool HasBoxFront => !string.IsNullOrEmpty(BoxFront);
    [JsonIgnore]
    public bool HasFanart => !string.IsNullOrEmpty(Fanart);
}
