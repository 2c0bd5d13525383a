using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers.Imaging
{
    /// <summary>
    /// Loads video thumbnails the user can actually see.
    ///
    /// The caller passes candidate URLs in order of preference and we take the
    /// first that downloads and decodes to a real picture.
    ///
    /// Downloaded stills are kept on disk under the global data folder, and
    /// decoded stills are kept in memory, so a page that is opened again
    /// doesn't download or decode the same URLs twice.
    /// </summary>
    public static class VideoStillLoader
    {
        // A decoded frame narrower than this is treated as a placeholder,
        // not a real still.
        private const int MinimumRealWidthPx = 200;

        // A body smaller than this is treated as an error page rather than
        // an image.
        private const int MinimumRealBytes = 3000;

        /// <summary>
        /// Keys are the exact URL string, so URLs differing only in case are cached separately.
        /// Entries are never removed here.
        /// </summary>
        private static readonly Dictionary<string, ImageSource> Cache =
            new Dictionary<string, ImageSource>(StringComparer.Ordinal);
        private static readonly object Gate = new object();

        // Downloads run one at a time. The in-memory cache keeps hits off
        // this path.
        private static readonly SemaphoreSlim Throttle = new SemaphoreSlim(1, 1);

        /// <summary>
        /// One shared client for every download. A response slower than 15 seconds throws and
        /// counts as a failed candidate.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        private static string CacheDir =>
            Path.Combine(SettingsService.GetGlobalDataFolderPath(), "img", "jpg");

        /// <summary>First of the candidates that resolves to a real picture.</summary>
        public static async Task<ImageSource> LoadFirstAsync(IReadOnlyList<string> candidates)
        {
            if (candidates == null) return null;
            foreach (var url in candidates)
            {
                // Candidates are tried one after another, never in parallel. This continuation
                // resumes on the caller's context, so the returned image can be used there
                // directly.
                var image = await LoadAsync(url).ConfigureAwait(true);
                if (image != null) return image;
            }
            return null;
        }

        public static async Task<ImageSource> LoadAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;

            // The cache is checked before waiting on the throttle, so a hit never queues behind a
            // download. Two concurrent misses for one URL both fetch, and the later store wins.
            lock (Gate)
                if (Cache.TryGetValue(url, out var hit)) return hit;

            ImageSource image = null;
            // Taken on every miss, including stills that are already on disk and only need
            // decoding.
            await Throttle.WaitAsync().ConfigureAwait(false);
            try
            {
                image = await FetchAndDecodeAsync(url).ConfigureAwait(false);
            }
            catch
            {
                image = null;
            }
            finally
            {
                Throttle.Release();
            }

            // Only real pictures are cached; a URL that failed is tried again
            // the next time it is asked for.
            if (image != null)
            {
                // Only real pictures are stored; a URL that failed is tried again the next time it
                // is asked for.
                lock (Gate) { Cache[url] = image; }
            }
            return image;
        }

        private static async Task<ImageSource> FetchAndDecodeAsync(string url)
        {
            // Anything that isn't an absolute URI counts as a failed candidate.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;

            // The disk name comes from the URL alone. The same URL always maps to the same file,
            // however many pages ask for it.
            string file = Path.Combine(CacheDir, HashName(url));

            // A file already on disk skips the download, but it is still decoded and width-checked
            // below.
            if (!File.Exists(file))
            {
                byte[] bytes;
                try { bytes = await Http.GetByteArrayAsync(uri).ConfigureAwait(false); }
                catch { return null; }

                // A too-small body is never written to disk, so it doesn't stick and is downloaded
                // again next time.
                if (bytes == null || bytes.Length < MinimumRealBytes) return null;

                try
                {
                    Directory.CreateDirectory(CacheDir);
                    await File.WriteAllBytesAsync(file, bytes).ConfigureAwait(false);
                }
                catch { return null; }
            }

            ImageSource decoded;
            try
            {
                decoded = ImageDecodeGate.Run<ImageSource>(() =>
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // The still is read from the cached file rather than from the downloaded
                    // bytes, so the disk path and the download path decode the same way.
                    bmp.UriSource = new Uri(file, UriKind.Absolute);
                    // OnLoad so the file can be replaced or cleared underneath us.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    // No DecodePixelWidth: the width check below needs the
                    // native size of the still.
                    bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    bmp.EndInit();
                    // Frozen so the image can be used from any thread.
                    bmp.Freeze();
                    return bmp;
                });
            }
            catch { TryDelete(file); return null; }

            // Null or a non-bitmap result from the gate counts as a failure.
            if (decoded is not BitmapSource bitmap) { TryDelete(file); return null; }

            // A body can decode and still be a tiny placeholder, so the decoded
            // frame is measured too.
            if (bitmap.PixelWidth < MinimumRealWidthPx) { TryDelete(file); return null; }

            return decoded;
        }

        private static string HashName(string url)
        {
            try
            {
                byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(url));
                // The first 12 bytes of the SHA-256 hash give a 24-character hex name, for example
                // "3FA9…" followed by ".jpg".
                return Convert.ToHexString(h, 0, 12) + ".jpg";
            }
            catch { return Math.Abs(url.GetHashCode()) + ".jpg"; }
        }

        private static void TryDelete(string file)
        {
            try { File.Delete(file); } catch { }
        }
    }
}
