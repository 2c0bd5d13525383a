using System;
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EvmeRen.Helpers.Imaging;

/// <summary>
/// Loads the platform and brand marks shown on cards, chips and badges. A source is a pack or
/// file URI, a file path, or a bare key naming an image of the app's img folder ("psbox" is
/// pack://application:,,,/img/psbox.png). Images are decoded once per size, frozen and cached;
/// an image that cannot be loaded gives null so callers can hide the mark or draw a fallback.
/// </summary>
public static class PlatformMarkImage
{
    private const string ImgPackRoot = "pack://application:,,,/img/";
    private static readonly ConcurrentDictionary<string, ImageSource?> _cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The PlayStation connect-button mark.</summary>
    public static ImageSource? PlayStationMark => Resolve(ImgPackRoot + "psbuttoncolored.png");

    /// <param name="decodePixelWidth">Decode width in pixels; 0 keeps the image's own size.</param>
    public static ImageSource? Resolve(string? source, int decodePixelWidth = 0)
    {
        if (string.IsNullOrWhiteSpace(source)) return null;
        string uri = ToUri(source.Trim());
        string key = uri + "|" + decodePixelWidth;
        if (_cache.TryGetValue(key, out var cached)) return cached;
        ImageSource? image = Load(uri, decodePixelWidth);
        _cache[key] = image;
        return image;
    }

    /// <summary>How much taller than the badge's logo size a mark is drawn; every bundled mark uses 1.</summary>
    public static double HeightMultiplierFor(string? source) => 1.0;

    private static string ToUri(string source)
    {
        if (source.Contains("://", StringComparison.Ordinal)) return source;
        if (Path.IsPathRooted(source)) return new Uri(source).AbsoluteUri;
        string name = source.Replace('\\', '/').TrimStart('/');
        if (!Path.HasExtension(name)) name += ".png";
        return ImgPackRoot + name;
    }

    private static ImageSource? Load(string uri, int decodePixelWidth)
    {
        try
        {
            return ImageDecodeGate.Run(() =>
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                if (decodePixelWidth > 0) bmp.DecodePixelWidth = decodePixelWidth;
                bmp.UriSource = new Uri(uri, UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();
                return (ImageSource)bmp;
            });
        }
        catch { return null; }
    }
}
