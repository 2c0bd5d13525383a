using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Shared rarity-tier vocabulary + color map, so the same drop-% value
    /// reads as the same rarity level across every surface.
    /// </summary>
    public static class RarityTier
    {
        // Lowest → highest drop-% tier.
        public static readonly string[] Order = new[] { "Common", "Widespread", "Uncommon", "Rare", "Very Rare", "Extremely Rare" };

        // Rarity-tier -> colour resource name. "Uncommon" uses the metallic
        // green brush; "Rare" / "Very Rare" / "Extremely Rare" use the gold
        // metal brush. Other recognized tiers get the plain brush.
        private const string PlainHex = "#CCCCCC"; // Widespread + Common
        private const string GreenResourceKey = "MetallicGreenBrush";
        private const string GoldResourceKey = "GsMetalGoldTextBrush";
        private const string GreenFallbackHex = "#3FBF6F";
        private const string GoldFallbackHex = "#E6A81E";

        private static readonly System.Collections.Generic.Dictionary<string, string> ResourceKeyFor =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["Uncommon"] = GreenResourceKey,
                ["Rare"] = GoldResourceKey,
                ["Very Rare"] = GoldResourceKey,
                ["Extremely Rare"] = GoldResourceKey,
            };

        /// <summary>
        /// Grey for empty or unknown tiers, distinct from the plain brush used by recognized low
        /// tiers.
        /// </summary>
        private static readonly System.Windows.Media.Brush DefaultBrush = Freeze("#777777");
        private static readonly System.Windows.Media.Brush PlainBrush = Freeze(PlainHex);

        private static readonly System.Collections.Generic.Dictionary<string, System.Windows.Media.Brush> ResolvedCache =
            new System.Collections.Generic.Dictionary<string, System.Windows.Media.Brush>(System.StringComparer.Ordinal);
        private static readonly object CacheLock = new();

        /// <summary>
        /// The resolved brush, or its fallback, is cached per key for the process lifetime. A theme
        /// resource found later is not picked up.
        /// </summary>
        private static System.Windows.Media.Brush MetalBrush(string resourceKey)
        {
            // Fall back to a fixed metallic-ish brush if the theme resource
            // isn't loadable in the current context.
            lock (CacheLock)
            {
                // The cache is a plain Dictionary, so both the lookup and the insert must stay
                // under CacheLock.
                if (ResolvedCache.TryGetValue(resourceKey, out var cached)) return cached;
                System.Windows.Media.Brush brush = null;
                try
                {
                    brush = System.Windows.Application.Current?.TryFindResource(resourceKey) as System.Windows.Media.Brush;
                }
                catch { brush = null; }
                // The fallback is chosen by key: gold for the gold resource, green for anything
                // else.
                if (brush == null) brush = Freeze(resourceKey == GoldResourceKey ? GoldFallbackHex : GreenFallbackHex);
                ResolvedCache[resourceKey] = brush;
                return brush;
            }
        }

        private static System.Windows.Media.Brush Freeze(string hex)
        {
            var b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        /// <summary>Index into <see cref="Order"/> (0 = lowest tier), or -1 when undefined/unrecognized.</summary>
        public static int IndexOf(string rarity)
        {
            if (string.IsNullOrWhiteSpace(rarity)) return -1;
            for (int i = 0; i < Order.Length; i++)
                if (string.Equals(Order[i], rarity.Trim(), StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>Colour for a rarity tier.</summary>
        public static System.Windows.Media.Brush ColorFor(string rarity)
        {
            string canonical = (rarity ?? string.Empty).Trim();
            if (canonical.Length == 0) return DefaultBrush;
            // Lookup is case-insensitive, so "very rare" also maps to gold.
            if (ResourceKeyFor.TryGetValue(canonical, out var key)) return MetalBrush(key);
            if (IndexOf(canonical) >= 0) return PlainBrush;
            return DefaultBrush;
        }
    }
}
