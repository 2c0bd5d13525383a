using System;
using System.IO;
using System.Windows.Media.Imaging;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;

namespace EvmeRen.Helpers.Imaging
{
    /// <summary>
    /// Loads artwork for the SOCIAL surfaces. Each surface needs different art
    /// (banner for the Friends player cards, logo for their platform badges,
    /// banner for the Live tab) and all of them cache per-surface at the size
    /// that surface needs.
    ///
    /// Nothing here touches the network. The caller checks <see cref="FindGameArt"/>
    /// first and only goes downloading when there's genuinely nothing to show.
    ///
    /// Note: The Profile page uses AvatarUrlToImageConverter directly (not this class).
    /// SocialArtLoader is used by non-Profile pages like Friends and Live.
    /// Use FindGameArtByTitle when querying store-cached art to ensure folder safety.
    /// </summary>
    public static class SocialArtLoader
    {
        // Decode widths for the banner and logo surfaces; the small variant
        // decodes at 128px.
        private const int BannerDecodeWidth = 700;
        private const int LogoDecodeWidth   = 320;

        /// <summary>
        /// Looks for &lt;global data&gt;/img/&lt;gameFolderName&gt;/&lt;baseName&gt; with each
        /// extension in turn and returns the first file that exists. A missing folder, a missing
        /// file or any IO error gives null, so callers only have to null-check.
        /// </summary>
        public static string FindGameArt(string gameFolderName, string baseName)
        {
            if (string.IsNullOrWhiteSpace(gameFolderName)) return null;
            try
            {
                string folder = Path.Combine(SettingsService.GetGlobalDataFolderPath(),
                                             "img", gameFolderName);
                if (!Directory.Exists(folder)) return null;
                // The order sets the priority. If both a .png and a .jpg exist, the .png is
                // returned.
                foreach (string ext in new[] { ".png", ".jpg", ".jpeg", ".webp" })
                {
                    string p = Path.Combine(folder, baseName + ext);
                    if (File.Exists(p)) return p;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Prefer this for store-cached art. Applies the filesystem-safety step
        /// (invalid characters become '_', trailing dots and spaces are trimmed)
        /// so that punctuation-only deviations (e.g. 'Car?' vs 'Car_') can't
        /// create wrong or missing folder lookups. Falls back gracefully.
        /// </summary>
        public static string FindGameArtByTitle(string gameTitle, string baseName)
        {
            if (string.IsNullOrWhiteSpace(gameTitle)) return null;
            try
            {
                // Replicate ONLY the filesystem-safety step from StoreCacheService
                string safe = gameTitle.Trim();
                // Every invalid file-name character becomes '_', so "Car?" looks in the folder
                // "Car_".
                foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
                // Trailing dots and spaces are trimmed as well. A title made only of invalid
                // characters, dots or spaces ends up empty and gives null without touching the
                // disk.
                safe = safe.TrimEnd('.', ' ');
                return string.IsNullOrWhiteSpace(safe) ? null : FindGameArt(safe, baseName);
            }
            catch { return null; }
        }

        /// <summary>
        /// Every small surface decodes at 128px wide. That includes the SocialImage attached
        /// property, which uses this for all local paths.
        /// </summary>
        public static BitmapImage LoadSmall(string fullPath)  => Load(fullPath, 128, "socialsmall_");
        public static BitmapImage LoadBanner(string fullPath) => Load(fullPath, BannerDecodeWidth, "socialbanner_");
        public static BitmapImage LoadLogo(string fullPath)   => Load(fullPath, LogoDecodeWidth, "sociallogo_");

        // cachePrefix keeps a 700px banner and a 320px logo from overwriting one
        // another in the shared cache.
        //
        // The whole load runs through ImageDecodeGate. These are local files, but
        // none of them can say how big the picture is until it's decoded, so many
        // card images arriving at once would otherwise spike memory. A file that
        // isn't there isn't a decode, so it doesn't use a slot.
        private static BitmapImage Load(string fullPath, int decodeWidth, string cachePrefix)
        {
            if (string.IsNullOrWhiteSpace(fullPath)) return null;
            try
            {
                // This check runs before the cache and the gate, so a missing file never takes a
                // decode slot and never creates a cache entry.
                if (!File.Exists(fullPath)) return null;

                // The key is the prefix plus the full path, so the same file loaded for two
                // surfaces is cached once per surface. decodeWidth goes to the cache alongside the
                // key.
                return ImageCacheService.GetOrLoad(cachePrefix + fullPath, () =>
                    ImageDecodeGate.Run(() =>
                    {
                        try
                        {
                            var bmp = new BitmapImage();
                            // OnLoad + FileStream so the file isn't held open
                            using (var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
                            {
                                bmp.BeginInit();
                                // Skipping the embedded colour profile keeps decode cost down;
                                // colours may shift slightly for profiled images.
                                bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                                // OnLoad reads every pixel during EndInit, which is why the stream
                                // can be disposed right after the using block.
                                bmp.CacheOption   = BitmapCacheOption.OnLoad;
                                // Only the width is set, so WPF scales the height to keep the
                                // aspect ratio.
                                bmp.DecodePixelWidth = decodeWidth;
                                bmp.StreamSource  = fs;
                                bmp.EndInit();
                            }
                            // Freezing makes the bitmap shareable across threads and safe to hand
                            // out from the shared cache.
                            bmp.Freeze();
                            return bmp;
                        }
                        catch { return null; }
                    }), decodeWidth);
            }
            catch { return null; }
        }
    }
}
