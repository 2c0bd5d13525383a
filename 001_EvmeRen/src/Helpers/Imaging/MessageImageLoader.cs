using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers.Imaging;

/// <summary>
/// Local copies of the images in team messages (banners and pictures inside broadcast HTML), kept
/// under the data folder's img/msg so an opened message shows them without waiting on the network
/// and the message view can map them to a local host.
/// </summary>
public static class MessageImageLoader
{
    private const long MaxBytes = 10 * 1024 * 1024;
    private static readonly Regex ImgSrc = new("<img\\b[^>]*?\\bsrc\\s*=\\s*[\"'](https?://[^\"']+)[\"']",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly string[] KnownExts = { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp" };
    private static readonly ConcurrentDictionary<string, Task<string?>> InFlight = new(StringComparer.Ordinal);

    public static string CacheFolder()
    {
        var dir = Path.Combine(SettingsService.GetDataFolderPath(), "img", "msg");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A stable file name for the address: its hash plus the image's own extension
    /// (.png when the address shows none).</summary>
    public static string CacheFileName(string url)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url ?? ""))).Substring(0, 32).ToLowerInvariant();
        string ext = ".png";
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            var e = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
            if (Array.IndexOf(KnownExts, e) >= 0) ext = e;
        }
        return hash + ext;
    }

    /// <summary>The local copy's path, downloading it first when needed; null for anything but an
    /// http(s) image that could be fetched (at most 10 MB).</summary>
    public static Task<string?> EnsureLocalAsync(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return Task.FromResult<string?>(null);
        string path;
        try { path = Path.Combine(CacheFolder(), CacheFileName(url)); }
        catch { return Task.FromResult<string?>(null); }
        if (File.Exists(path)) return Task.FromResult<string?>(path);
        // Callers asking for the same address at once share one download.
        var task = InFlight.GetOrAdd(url, u => DownloadAsync(u, path));
        _ = task.ContinueWith(_ => InFlight.TryRemove(url, out Task<string?>? _), TaskScheduler.Default);
        return task;
    }

    private static async Task<string?> DownloadAsync(string url, string path)
    {
        try
        {
            using var resp = await HttpClientService.Client.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            if (resp.Content.Headers.ContentLength is long len && len > MaxBytes) return null;
            var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            if (bytes.Length == 0 || bytes.Length > MaxBytes) return null;
            var tmp = path + ".tmp";
            await File.WriteAllBytesAsync(tmp, bytes).ConfigureAwait(false);
            File.Move(tmp, path, overwrite: true);
            return path;
        }
        catch { return null; }
    }

    /// <summary>Starts fetching every remote image an HTML body shows, without waiting.</summary>
    public static void PrefetchFromHtml(string? html)
    {
        if (string.IsNullOrEmpty(html)) return;
        foreach (Match m in ImgSrc.Matches(html)) _ = EnsureLocalAsync(m.Groups[1].Value);
    }

    /// <summary>The file as a frozen bitmap, read fully so the file stays free; null when it isn't
    /// an image.</summary>
    public static BitmapSource? LoadFromFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bmp.UriSource = new Uri(path, UriKind.Absolute);
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }
}
