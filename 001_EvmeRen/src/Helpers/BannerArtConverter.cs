using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Data;
using EvmeRen.Services.Retro;

namespace EvmeRen.Helpers
{
    [System.Windows.Markup.MarkupExtensionReturnType(typeof(BannerArtConverter))]
    public class BannerArtConverter : IValueConverter
    {
        /// <summary>
        /// Decode width in physical pixels. The cache key carries the width and a "bannerart"
        /// prefix, so banner tiles never share entries with box art.
        /// </summary>
        public int DecodeWidth { get; set; } = 640;

        /// <summary>
        /// Negative-result cache: a file that failed to load is skipped for a short cooldown.
        /// Kept independent of the box-art cache so a banner miss doesn't taint it.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _failedAtUtc = new();
        private static readonly object _failLock = new();
        private static readonly TimeSpan RetryCooldown = TimeSpan.FromSeconds(10);

        private static IConsoleArtResolver? _resolver;

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not RetroGame game) return null;

            // For wide slots, we strongly prefer actual wide art (banner > fanart > in-game snap).
            // Only as a last resort, load the regular box art.
            string? artPath = ResolveWidePath(game);
            if (string.IsNullOrEmpty(artPath)) return null;

            // The key combines the resolved path and the width, so the same file decoded at two
            // widths is cached and failed separately.
            string cacheKey = $"bannerart::{artPath}_{DecodeWidth}";

            // Negative-result cache: skip the disk probe if we recently failed to load this
            // exact file.
            lock (_failLock)
            {
                if (_failedAtUtc.TryGetValue(cacheKey, out var failedAt))
                {
                    // Entries still inside the ten-second cooldown short-circuit to null; an
                    // expired entry is removed so the load below gets exactly one fresh attempt.
                    if (DateTime.UtcNow - failedAt < RetryCooldown)
                        return null;
                    _failedAtUtc.Remove(cacheKey);
                }
            }

            // Copied to a local so the loader lambda uses the width read at this call, not
            // whatever DecodeWidth holds when the cache invokes it.
            int decodeWidth = DecodeWidth;
            var image = ImageCacheService.GetOrLoad(cacheKey, () =>
                GatedBitmap.FromUri(artPath, decodeWidth, delayCreation: 0), decodeWidth);

            // A null result is recorded under the same key, so for the next ten seconds this card
            // binds to no image instead of reloading.
            if (image is null)
            {
                // Mark as failed so the next virtualized re-materialization of this card
                // doesn't go back to disk for the same broken file.
                lock (_failLock)
                {
                    _failedAtUtc[cacheKey] = DateTime.UtcNow;
                }
            }

            return image;
        }

        /// <summary>
        /// Resolution order: (1) banner art, (2) fan art, (3) gameplay snap, (4) title snap,
        /// and only as a last resort the box art from the shared resolver.
        /// </summary>
        private static string? ResolveWidePath(RetroGame game)
        {
            var media = game.Media;
            if (media is not null)
            {
                // Each candidate is probed on disk in order, so a media entry pointing at a
                // missing file falls through to the next one.
                if (Exists(media.BannerWide)) return media.BannerWide;
                if (Exists(media.Fanart)) return media.Fanart;
                if (Exists(media.GameplaySnap)) return media.GameplaySnap;
                if (Exists(media.TitleSnap)) return media.TitleSnap;
            }

            // Last resort — fall through to the resolver's own box-art priority.
            _resolver ??= App.Services.GetService<IConsoleArtResolver>();
            return _resolver?.ResolveBox(game);
        }

        private static bool Exists(string? path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // Any exception from the file probe counts as "not there", so an odd path never throws
            // out of a binding.
            try { return File.Exists(path); }
            catch { return false; }
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => null;

        /// <summary>Drop all negative cache entries.</summary>
        public static void ClearCache()
        {
            lock (_failLock) { _failedAtUtc.Clear(); }
        }
    }
}
