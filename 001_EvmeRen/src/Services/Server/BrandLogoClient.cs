using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Windows.Media;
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
