/*
 * Downloads profile pictures from a fixed HTTPS host pair and path prefix into a local cache
 * folder, naming each file by a hash of its URL. TryGetCached reports a file already on disk.
 * EnsureDownloaded runs at most one background download per URL at a time and, when the file
 * lands, posts the caller's callback to the UI dispatcher. URLs that the server answers with 403,
 * 404 or 410, or that exceed MaxBytes, are kept in Gone for the life of the process and never
 * tried again. Other failures can be retried on a later call.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers.Profile;

public static class ProfileImageDownloadCache
{
    public const string FolderName = "profile";

    private const long MaxBytes = 12L * 1024 * 1024;

    /// <summary>
    /// One client is shared by all downloads, and each request is limited to 60 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Used as a concurrent set keyed by the exact URL; only the keys matter.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> InFlight =
        new(StringComparer.Ordinal);

    private static readonly ConcurrentDictionary<string, byte> Gone =
        new(StringComparer.Ordinal);

    public static string GetCacheFolder()
    {
        // Creates the folder on every call if it is missing, so a returned path never points into
        // a non-existent directory.
        var folder = Path.Combine(SettingsService.GetDataFolderPath(), "img", FolderName);
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string? TryGetCached(string url)
    {
        if (!IsHttpUrl(url)) return null;
        try
        {
            var path = PathForUrl(url);
            return File.Exists(path) ? path : null;
        }
        catch
        {
            return null;
        }
    }

    public static void EnsureDownloaded(string url, Action? onReady)
    {
        if (!IsHttpUrl(url)) return;
        string key = url;

        // An existing file, a URL known to be gone, or a download already running each return
        // without starting work. TryAdd is the atomic claim that lets only one caller per URL
        // proceed.
        if (TryGetCached(key) != null) return;
        if (Gone.ContainsKey(key)) return;
        if (!InFlight.TryAdd(key, 0)) return;

        _ = Task.Run(async () =>
        {
            var outcome = Result.Transient;
            try
            {
                outcome = await DownloadAsync(key).ConfigureAwait(false);
            }
            catch
            {

            }
            finally
            {
                // The claim is released before the outcome is handled, so after a transient
                // failure the next call can try again.
                InFlight.TryRemove(key, out _);
            }

            if (outcome == Result.Gone)
            {
                Gone.TryAdd(key, 0);
                return;
            }
            // The callback runs only when a file landed, never for gone or transient results.
            if (outcome != Result.Landed) return;
            if (onReady is null) return;
            try
            {
                var app = System.Windows.Application.Current;
                // BeginInvoke queues onReady on the UI thread without waiting; with no current
                // application nothing is called.
                app?.Dispatcher?.BeginInvoke(onReady);
            }
            catch  
            {
            }
        });
    }

    private enum Result
    {
        Landed,   
        Gone,     
        Transient 
    }

    private static async Task<Result> DownloadAsync(string url, CancellationToken ct = default)
    {
        try
        {
            var path = PathForUrl(url);
            if (File.Exists(path)) return Result.Landed;

            using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
                                       .ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                int code = (int)resp.StatusCode;
                // Only 403, 404 and 410 are treated as permanent. Any other error status, such as
                // 500 or 429, counts as transient.
                return (code == 403 || code == 404 || code == 410) ? Result.Gone : Result.Transient;
            }

            // A declared length above 12 MiB is refused before the body is read. The length is
            // checked again after reading because the header may be absent.
            if (resp.Content.Headers.ContentLength is long len && len > MaxBytes)
                return Result.Gone;

            byte[] bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            if (bytes.Length == 0) return Result.Transient;   
            if (bytes.Length > MaxBytes) return Result.Gone;  

            // The bytes are written to a .part file and then moved into place, so TryGetCached
            // never finds a half-written image at the final path.
            string temp = path + ".part";
            await File.WriteAllBytesAsync(temp, bytes, ct).ConfigureAwait(false);
            try
            {
                File.Move(temp, path, overwrite: true);
            }
            catch
            {
                TryDelete(temp);
                // If the move fails but the target file exists, the image is already present and
                // the result still counts as landed.
                return File.Exists(path) ? Result.Landed : Result.Transient;
            }
            return Result.Landed;
        }
        catch
        {
            return Result.Transient; 
        }
    }

    private static string PathForUrl(string url)
    {
        // The file name is the first 24 hex characters of the SHA-256 of the URL's UTF-8 bytes,
        // lowercased, plus an extension taken from the URL.
        string name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))
                             .Substring(0, 24).ToLowerInvariant();
        return Path.Combine(GetCacheFolder(), name + ExtFromUrl(url));
    }

    public static bool IsHttpUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttps) return false;

        string host = uri.Host;
        bool goodHost = host.Equals("playerhub.example", StringComparison.OrdinalIgnoreCase)
                        || host.Equals("www.playerhub.example", StringComparison.OrdinalIgnoreCase);
        if (!goodHost) return false;

        // The comparison is ordinal, so the path prefix must match in exact case.
        return uri.AbsolutePath.StartsWith("/profile-images/", StringComparison.Ordinal);
    }

    private static string ExtFromUrl(string url)
    {
        try
        {
            string ext = Path.GetExtension(new Uri(url).AbsolutePath).ToLowerInvariant();
            // Only these four extensions are kept; any other extension, or none, maps to .webp.
            return ext is ".webp" or ".png" or ".jpg" or ".jpeg" ? ext : ".webp";
        }
        catch
        {
            return ".webp";
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
