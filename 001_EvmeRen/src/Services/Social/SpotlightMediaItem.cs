namespace EvmeRen.Services.Social;

/// <summary>
/// One screenshot or clip found in a capture folder. Width and Height stay 0 until the page
/// decodes the file (or the player opens it) and fills them in.
/// </summary>
public class SpotlightMediaItem
{
    public string FilePath { get; set; } = string.Empty;
    public string GameName { get; set; } = string.Empty;
    public SpotlightMediaType MediaType { get; set; }
    /// <summary>Local time the file was last written, which is when the tool saved the capture.</summary>
    public DateTime CaptureDate { get; set; }
    public long FileSize { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>The capture tool whose folder held the file (the discovered folder's source).</summary>
    public string Source { get; set; } = string.Empty;
}
