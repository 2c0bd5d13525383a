namespace EvmeRen.Services.Social;

/// <summary>The captures of one game, newest first.</summary>
public class SpotlightAlbum
{
    public string GameName { get; set; } = string.Empty;
    public List<SpotlightMediaItem> Items { get; set; } = new();
    public int ItemCount => Items.Count;
    public int ScreenshotCount => Items.Count(i => i.MediaType == SpotlightMediaType.Screenshot);
    public int VideoCount => Items.Count(i => i.MediaType == SpotlightMediaType.Video);
    /// <summary>The newest capture's date; the albums are ordered by it.</summary>
    public DateTime LatestCapture => Items.Count == 0 ? DateTime.MinValue : Items.Max(i => i.CaptureDate);
}
