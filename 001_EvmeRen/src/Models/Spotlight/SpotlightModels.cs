/*
 * Turns color strings into frozen WPF brushes, caching each parsed string, and defines small
 * read-only records for spotlight rarities, rooms, steps and store artifacts. Rarity records get
 * their accent and border brushes through that cache, each with a fixed fallback color. Step
 * records look up their art as a resource of the running application.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Models.Spotlight
{
    internal static class SpotlightBrush
    {
        /// <summary>
        /// Keyed by the exact input string, so "#fff" and "#FFF" are cached apart; failed parses
        /// are not stored and are parsed again on each call.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Brush> _cache = new();

        /// <summary>
        /// Falls through primary, then fallback, then gray: From("bad", "#2E3540") returns the
        /// fallback's brush.
        /// </summary>
        public static Brush From(string hex, string fallbackHex)
        {
            var brush = TryMake(hex);
            if (brush != null) return brush;
            return TryMake(fallbackHex) ?? Brushes.Gray;
        }

        private static Brush? TryMake(string hex)
        {
            // Blank input returns before the lookup, which would throw on a null key.
            if (string.IsNullOrWhiteSpace(hex)) return null;
            if (_cache.TryGetValue(hex, out var existing)) return existing;
            try
            {
                var color = (Color)ColorConverter.ConvertFromString(hex);
                var brush = new SolidColorBrush(color);
                // Freezing makes the shared brush immutable and usable across threads, as one
                // cached instance reaches many callers.
                brush.Freeze();
                _cache[hex] = brush;
                return brush;
            }
            catch
            {
                // Any parse failure yields null, so From moves on to the fallback.
                return null;
            }
        }
    }

    public readonly record struct SpotlightRarity(string Name, string Payout, string AccentHex, string BorderHex)
    {
        public Brush AccentBrush => SpotlightBrush.From(AccentHex, "#C9D4E8");
        public Brush BorderBrush => SpotlightBrush.From(BorderHex, "#2E3540");
    }

    public readonly record struct SpotlightRoom(string Title, string Blurb, bool IsOpen)
    {
        public bool IsLocked => !IsOpen;
    }

    public readonly record struct SpotlightStep(int Number, string Title, string Detail, string ArtKey)
    {
        /// <summary>
        /// Null when there is no current Application, the key is missing or the resource is not a
        /// DrawingImage; looked up again on each access.
        /// </summary>
        public DrawingImage? Art => Application.Current?.TryFindResource(ArtKey) as DrawingImage;
    }

    public readonly record struct SpotlightStoreArtifact(
        string StoreItemId,
        string Name,
        Career.ArtifactTier Tier,
        int FallbackPrice,
        string ArtKey);
}
