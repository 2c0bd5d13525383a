/*
 * Keeps decoded bitmaps in a process-wide concurrent map keyed by path and maximum dimension, so
 * one file at two sizes gives two entries; null decodes are not stored, so the next call retries.
 */
using System.Collections.Concurrent;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers.Imaging;

namespace EvmeRen.Helpers.Speedrun
{
    public static class DecodedBitmapCache
    {
        private static readonly ConcurrentDictionary<string, BitmapImage> _cache =
            new ConcurrentDictionary<string, BitmapImage>();

        public static BitmapImage Get(string path, int maxDim)
        {
            if (string.IsNullOrWhiteSpace(path)) return null!;
            string key = path + "|" + maxDim;
            if (_cache.TryGetValue(key, out var cached) && cached != null) return cached;

            var bmp = GatedBitmap.FromFile(path, maxDim);
            if (bmp != null) _cache[key] = bmp;
            return bmp!;
        }
    }
}
