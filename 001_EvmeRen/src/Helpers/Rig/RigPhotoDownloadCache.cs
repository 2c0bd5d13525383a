using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers.Rig
{
    /// <summary>
    /// Local copies of other players' rig photos, under the data folder's "img/rig". A player has
    /// one current copy, named by player and by the hash of the photo's URL, so a new upload (a new
    /// URL) replaces the old copy and an unchanged one is never fetched again.
    /// </summary>
    public static class RigPhotoDownloadCache
    {
        private const long MaxBytes = 104_857_600; // the upload limit

        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };

        // One download per file at a time; callers for the same file share it.
        private static readonly ConcurrentDictionary<string, Task<string?>> InFlight = new(StringComparer.OrdinalIgnoreCase);

        public static string GetCacheFolder()
        {
            var folder = Path.Combine(SettingsService.GetDataFolderPath(), "img", "rig");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>First 24 hex digits of the SHA-256 of the URL's text; null for a blank URL.</summary>
        public static string? HashFromUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url.Trim())))
                          .Substring(0, 24).ToLowerInvariant();
        }

        /// <summary>The cached copy of this player's photo at this URL, or null when it isn't on disk.</summary>
        public static string? TryGetCurrent(string? userName, string? url)
        {
            try
            {
                var path = PathFor(userName, url, null);
                return path != null && File.Exists(path) ? path : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// The local copy of the photo, downloading it when missing (the player's older copies are
        /// then removed). <paramref name="knownHash"/> names the file when the caller already has
        /// the server's hash. Null when offline, refused or not an http(s) URL.
        /// </summary>
        public static Task<string?> ResolveAsync(string? userName, string? url, string? knownHash, CancellationToken ct = default)
        {
            string? path;
            try { path = PathFor(userName, url, knownHash); }
            catch { return Task.FromResult<string?>(null); }
            if (path == null) return Task.FromResult<string?>(null);
            if (File.Exists(path)) return Task.FromResult<string?>(path);

            var task = InFlight.GetOrAdd(path, p => DownloadAsync(url!.Trim(), p, PlayerKey(userName), ct));
            _ = task.ContinueWith(_ => InFlight.TryRemove(path, out var _), TaskScheduler.Default);
            return task;
        }

        private static async Task<string?> DownloadAsync(string url, string path, string player, CancellationToken ct)
        {
            try
            {
                using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;
                if (resp.Content.Headers.ContentLength is long len && len > MaxBytes) return null;
                byte[] bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                if (bytes.Length == 0 || bytes.Length > MaxBytes) return null;

                // Written beside and moved in, so readers never see half a file.
                string temp = path + ".part";
                await File.WriteAllBytesAsync(temp, bytes, ct).ConfigureAwait(false);
                File.Move(temp, path, overwrite: true);

                // The player's previous photos are stale now.
                foreach (var old in Directory.EnumerateFiles(Path.GetDirectoryName(path)!, player + "_*"))
                {
                    if (string.Equals(old, path, StringComparison.OrdinalIgnoreCase) || old.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) continue;
                    try { File.Delete(old); } catch { }
                }
                return path;
            }
            catch { return null; }
        }

        private static string? PathFor(string? userName, string? url, string? knownHash)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return null;
            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return null;

            string hash = !string.IsNullOrWhiteSpace(knownHash) && knownHash.All(char.IsAsciiLetterOrDigit)
                ? knownHash.ToLowerInvariant()
                : HashFromUrl(url)!;
            string ext = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
            if (ext is not (".webp" or ".png" or ".jpg" or ".jpeg" or ".bmp")) ext = ".webp";
            return Path.Combine(GetCacheFolder(), PlayerKey(userName) + "_" + hash + ext);
        }

        /// <summary>The player's name reduced to letters and digits, lower case; "anon" when none is left.</summary>
        private static string PlayerKey(string? userName)
        {
            var sb = new StringBuilder();
            foreach (var ch in userName ?? string.Empty)
                if (char.IsAsciiLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            return sb.Length == 0 ? "anon" : sb.ToString();
        }
    }
}
