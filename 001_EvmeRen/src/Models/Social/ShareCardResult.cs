using System.Windows.Media.Imaging;

namespace EvmeRen.Models.Social;

/// <summary>Output of <see cref="Services.Social.ShareCardService"/>.</summary>
public sealed class ShareCardResult
{
    /// <summary>Absolute path of the rendered PNG.</summary>
    public string? PngPath { get; set; }

    /// <summary>The same image rendered as a <see cref="BitmapSource"/>.</summary>
    public BitmapSource? Image { get; set; }
}
