using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Server;

/// <summary>
/// Logos of hardware brands the program doesn't ship, fetched from the program's server by brand
/// key and kept under the data folder's "img/brands". A key the server doesn't know is not asked
/// for again in this run; until a logo lands the caller draws a wordmark.
/// </summary>
public static class BrandLogoClient
{
    private const string LogoPath = "/api/brand-logos/";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly ConcurrentDictionary<string, ImageSource> Loaded = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, byte> Asked = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Raised, possibly off the UI thread, after a fetched logo has been saved.</summary>
    public static event EventHandler? Refreshed;

    /// <summary>A cached logo and whether its mark is dark (so it needs a light plate).</summary>
    public sealed record BrandArt(ImageSource Image, bool MarkIsDark);

    private static readonly ConcurrentDictionary<string, bool> DarkMarks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The cached logo with its darkness; null when it is neither in memory nor on disk.</summary>
    public static BrandArt? TryGetCachedArt(string key)
    {
        var img = TryGetCached(key);
        return img == null ? null : new BrandArt(img, DarkMarks.GetOrAdd(key, _ => IsDarkMark(img)));
    }

    /// <summary>The logo's file on disk, or "" when none has been saved.</summary>
    public static string TryGetCachedFilePath(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return string.Empty;
        try { var path = PathFor(key); return File.Exists(path) ? path : string.Empty; }
        catch { return string.Empty; }
    }

    // Dark when the visible pixels average under about a third of full luminance.
    private static bool IsDarkMark(ImageSource img)
    {
        try
        {
            if (img is not BitmapSource src) return false;
            var bgra = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            int stride = bgra.PixelWidth * 4;
            var px = new byte[stride * bgra.PixelHeight];
            bgra.CopyPixels(px, stride, 0);
            double sum = 0, weight = 0;
            for (int i = 0; i < px.Length; i += 4)
            {
                double a = px[i + 3] / 255.0;
                if (a < 0.1) continue;
                sum += a * (0.0722 * px[i] + 0.7152 * px[i + 1] + 0.2126 * px[i + 2]) / 255.0;
                weight += a;
            }
            return weight > 0 && sum / weight < 0.35;
        }
        catch { return false; }
    }

    /// <summary>The logo when it is in memory or on disk; null otherwise (nothing is fetched).</summary>
    public static ImageSource? TryGetCached(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        if (Loaded.TryGetValue(key, out var img)) return img;
        try
        {
            var path = PathFor(key);
            if (!File.Exists(path)) return null;
            var bmp = GatedBitmap.FromFile(path, 256);
            if (bmp == null) return null;
            if (bmp.CanFreeze && !bmp.IsFrozen) bmp.Freeze();
            Loaded[key] = bmp;
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>Fetches the brand's logo once per run, off the calling thread; failures are silent.</summary>
    public static void RequestInBackground(string key, string? name)
    {
        if (string.IsNullOrWhiteSpace(key) || !Asked.TryAdd(key, 0)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var url = ServerAuthBridge.BaseUrl + LogoPath + Uri.EscapeDataString(key.ToLowerInvariant())
                    + (string.IsNullOrWhiteSpace(name) ? string.Empty : "?name=" + Uri.EscapeDataString(name));
                using var resp = await Http.GetAsync(url).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return;
                var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (bytes.Length == 0) return;
                var path = PathFor(key);
                await File.WriteAllBytesAsync(path + ".part", bytes).ConfigureAwait(false);
                File.Move(path + ".part", path, overwrite: true);
                try { Refreshed?.Invoke(null, EventArgs.Empty); } catch { }
            }
            catch { }
        });
    }

    private static string PathFor(string key)
    {
        var folder = Path.Combine(SettingsService.GetDataFolderPath(), "img", "brands");
        Directory.CreateDirectory(folder);
        var safe = new string(key.Where(char.IsAsciiLetterOrDigit).ToArray()).ToLowerInvariant();
        return Path.Combine(folder, (safe.Length == 0 ? "brand" : safe) + ".png");
    }
}
