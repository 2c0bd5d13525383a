using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeRen.Controls.Pulse;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Pulse
{
    /// <summary>
    /// Art for a news story row: the story's image as a local file (downloaded once into the
    /// data folder's art cache), or, for a story without one, the article page's own share image.
    /// When no cover is there yet the outlet's brand mark stands in. Raises <see cref="Refreshed"/>
    /// when a background fetch lands so rows repaint.
    /// </summary>
    public static class PulseStoryArtResolver
    {
        /// <summary>Resolved art: a local cover file, else the outlet's mark (either may be absent).</summary>
        public readonly struct Resolution
        {
            public Resolution(string coverPath, ImageSource? brandMark, bool brandMarkIsDark = false)
            {
                CoverPath = coverPath ?? string.Empty;
                BrandMark = brandMark;
                BrandMarkIsDark = brandMarkIsDark;
            }

            public string CoverPath { get; }
            public ImageSource? BrandMark { get; }
            /// <summary>True for a mostly dark mark, which needs a light plate behind it.</summary>
            public bool BrandMarkIsDark { get; }
            public bool HasCover => CoverPath.Length > 0;
            public bool HasBrandMark => BrandMark != null;
        }

        public static event EventHandler? Refreshed;

        private static readonly HttpClient Http = CreateClient();
        private static readonly ConcurrentDictionary<string, string> PageImageById = new(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, byte> Asked = new(StringComparer.Ordinal);
        private static readonly Regex ShareImage = new(
            "<meta[^>]+(?:property|name)\\s*=\\s*[\"'](?:og:image|twitter:image)[\"'][^>]*>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex ContentAttr = new("content\\s*=\\s*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static string CacheFolder => Path.Combine(SettingsService.GetDataFolderPath(), "PulseArt");

        private static HttpClient CreateClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "EvmeRen/1.0");
            return client;
        }

        /// <summary>
        /// The cover: a local image file as it is, a remote image once it is cached, or the
        /// cached share image of the story's page. Without a cover, the outlet's mark decoded for
        /// the art box. <paramref name="gameName"/> names the art for a later request only.
        /// </summary>
        public static Resolution Resolve(string id, string imagePath, string gameName, string sourceName, double width, double height)
        {
            string cover = LocalCover(imagePath);
            if (cover.Length == 0 && !string.IsNullOrEmpty(id) && PageImageById.TryGetValue(id, out var pageImage))
                cover = LocalCover(pageImage);
            if (cover.Length > 0) return new Resolution(cover, null);

            ImageSource? mark = null;
            bool dark = false;
            try
            {
                string markPath = PulseSourceBadge.ArtPathFor(sourceName);
                if (markPath.Length > 0) mark = PlatformMarkImage.Resolve(markPath, (int)Math.Max(0, Math.Round(width)));
                // Bundled marks are drawn for the dark plate; downloaded ones are measured.
                if (mark != null && !markPath.StartsWith("pack:", StringComparison.OrdinalIgnoreCase))
                    dark = IsMostlyDark(mark as BitmapSource);
            }
            catch { }
            return new Resolution(string.Empty, mark, dark);
        }

        /// <summary>Average luminance of the visible pixels below one half.</summary>
        internal static bool IsMostlyDark(BitmapSource? bitmap)
        {
            if (bitmap == null || bitmap.PixelWidth == 0 || bitmap.PixelHeight == 0) return false;
            var bgra = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
            int stride = bgra.PixelWidth * 4;
            var pixels = new byte[stride * bgra.PixelHeight];
            bgra.CopyPixels(pixels, stride, 0);
            double sum = 0, weight = 0;
            for (int i = 0; i < pixels.Length; i += 4)
            {
                double alpha = pixels[i + 3] / 255.0;
                if (alpha < 0.1) continue;
                sum += alpha * (0.0722 * pixels[i] + 0.7152 * pixels[i + 1] + 0.2126 * pixels[i + 2]) / 255.0;
                weight += alpha;
            }
            return weight > 0 && sum / weight < 0.5;
        }

        /// <summary>
        /// Fetches the missing cover once per story: the remote image, or first the page's share
        /// image when the story has none. Raises <see cref="Refreshed"/> when something landed.
        /// </summary>
        public static void RequestInBackground(string id, string imagePath, string link, string gameName, string sourceName)
        {
            string key = !string.IsNullOrEmpty(id) ? id : (imagePath ?? string.Empty) + "|" + (link ?? string.Empty);
            if (key == "|" || !Asked.TryAdd(key, 0)) return;
            _ = Task.Run(async () =>
            {
                try
                {
                    string remote = IsRemote(imagePath) ? imagePath.Trim() : string.Empty;
                    if (remote.Length == 0 && string.IsNullOrWhiteSpace(imagePath) && IsRemote(link))
                    {
                        remote = await PageShareImageAsync(link.Trim()).ConfigureAwait(false);
                        if (remote.Length > 0 && !string.IsNullOrEmpty(id)) PageImageById[id] = remote;
                    }
                    if (remote.Length == 0) return;
                    if (await DownloadAsync(remote).ConfigureAwait(false))
                        Refreshed?.Invoke(null, EventArgs.Empty);
                }
                catch { /* the row keeps its mark */ }
            });
        }

        /// <summary>An existing local file, or the cache file of a remote image once downloaded; else empty.</summary>
        internal static string LocalCover(string? imagePath)
        {
            if (string.IsNullOrWhiteSpace(imagePath)) return string.Empty;
            string path = imagePath.Trim();
            if (IsRemote(path))
            {
                string cached = CachePathFor(path);
                return File.Exists(cached) ? cached : string.Empty;
            }
            return File.Exists(path) ? path : string.Empty;
        }

        internal static string CachePathFor(string url)
        {
            byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(url));
            return Path.Combine(CacheFolder, Convert.ToHexString(digest, 0, 12).ToLowerInvariant() + ".img");
        }

        /// <summary>The og:image / twitter:image of a page's head; empty when it has none.</summary>
        internal static string ShareImageOf(string html, string pageUrl)
        {
            foreach (Match meta in ShareImage.Matches(html ?? string.Empty))
            {
                var content = ContentAttr.Match(meta.Value);
                if (!content.Success) continue;
                string value = System.Net.WebUtility.HtmlDecode(content.Groups[1].Value.Trim());
                if (Uri.TryCreate(new Uri(pageUrl), value, out var absolute) && IsRemote(absolute.AbsoluteUri))
                    return absolute.AbsoluteUri;
            }
            return string.Empty;
        }

        private static async Task<string> PageShareImageAsync(string link)
        {
            using var resp = await Http.GetAsync(link, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return string.Empty;
            // The head is enough; at most 256 KB of the page is read.
            await using var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
            var buffer = new char[256 * 1024];
            using var reader = new StreamReader(stream);
            int read = await reader.ReadBlockAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
            return ShareImageOf(new string(buffer, 0, read), link);
        }

        private static async Task<bool> DownloadAsync(string url)
        {
            string target = CachePathFor(url);
            if (File.Exists(target)) return true;
            byte[] bytes = await Http.GetByteArrayAsync(url).ConfigureAwait(false);
            if (bytes.Length == 0) return false;
            Directory.CreateDirectory(CacheFolder);
            string tmp = target + ".tmp";
            await File.WriteAllBytesAsync(tmp, bytes).ConfigureAwait(false);
            File.Move(tmp, target, overwrite: true);
            return true;
        }

        private static bool IsRemote(string? path) =>
            !string.IsNullOrWhiteSpace(path)
            && (path.TrimStart().StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || path.TrimStart().StartsWith("https://", StringComparison.OrdinalIgnoreCase));
    }
}
