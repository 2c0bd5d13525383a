using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Data;
using EvmeRen.Services.Retro;

namespace EvmeRen.Helpers
{
    [System.Windows.Markup.MarkupExtensionReturnType(typeof(BoxArtConverter))]
    public class BoxArtConverter : IValueConverter
    {
        /// <summary>
        /// Decode width in physical pixels. The cache key carries the width and a "boxart"
        /// prefix, so box tiles never share entries with other art.
        /// </summary>
        public int DecodeWidth { get; set; } = 200;

        /// <summary>
        /// Negative-result cache. When an art file exists on disk but fails to decode (truncated
        /// download, WPF codec quirk, ERROR_ACCESS_DENIED on a locked file, …) we used to re-probe
        /// it from disk on every virtualized re-materialization, which kept the log full of
        /// ThumbnailDecodeFailed/Warning entries and amplified the disk I/O during scroll.
        ///
        /// We now remember the failure for a short cooldown. After it expires we let it retry — the
        /// file may have finished syncing or been replaced. Pure in-memory.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _failedAtUtc = new();
        private static readonly object _failLock = new();

        /// <summary>How long a failed path stays on the negative cache before we re-probe it.</summary>
        private static readonly TimeSpan RetryCooldown = TimeSpan.FromSeconds(10);

        private static IConsoleArtResolver? _resolver;

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not RetroGame game) return null;

            // The resolver is fetched lazily and cached; when it is unavailable every call returns
            // null and retries the lookup next time.
            if (_resolver == null) _resolver = App.Services.GetService<IConsoleArtResolver>();
            if (_resolver is null) return null;

            string? artPath = _resolver.ResolveBox(game);
            if (string.IsNullOrEmpty(artPath)) return null;

            // Path plus width make the key, so one file decoded at two widths is cached and marked
            // failed independently.
            string cacheKey = $"boxart::{artPath}_{DecodeWidth}";

            // Negative-result cache: skip the disk probe if we recently failed to load this
            // exact file. The cooldown is short so a file that finishes writing later
            // (download completed, file replaced) will retry within seconds.
            lock (_failLock)
            {
                if (_failedAtUtc.TryGetValue(cacheKey, out var failedAt))
                {
                    // Within the cooldown the converter returns null with no disk access; an
                    // expired entry is removed before retrying.
                    if (DateTime.UtcNow - failedAt < RetryCooldown)
                        return null;
                    _failedAtUtc.Remove(cacheKey);
                }
            }

            // Captured into a local so the deferred loader uses the width read at this call.
            int decodeWidth = DecodeWidth;
            var image = ImageCacheService.GetOrLoad(cacheKey, () =>
                GatedBitmap.FromUri(artPath, decodeWidth, 0), decodeWidth);

            // Only a null result is recorded; a successful load leaves no entry, and ClearCache
            // drops all entries at once.
            if (image is null)
            {
                // Mark this file as failed so the next virtualized re-materialization doesn't
                // re-probe. After RetryCooldown expires we'll try once more.
                lock (_failLock)
                {
                    _failedAtUtc[cacheKey] = DateTime.UtcNow;
                }
            }

            return image;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return null;
        }

        /// <summary>
        /// Drop all negative cache entries so a freshly copied art file gets a full retry.
        /// </summary>
        public static void ClearCache()
        {
            lock (_failLock)
            {
                _failedAtUtc.Clear();
            }
        }
    }
}
