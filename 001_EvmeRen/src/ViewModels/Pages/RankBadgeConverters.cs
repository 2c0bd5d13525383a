/*
 * Value converters for leaderboard and profile visuals: rank numbers become medal visibility and
 * colour, tier names and ring keys become brushes, trend signs become glyphs and colours, and
 * season bands become badge text. The brush converters look up named application resources on
 * every conversion, so the colours follow whichever theme dictionary is loaded. Fixed-colour
 * brushes are used when a key is missing or its resource is not a Brush. Every converter exposes a
 * static Instance, and ConvertBack returns UnsetValue or an empty array, so all of them are
 * one-way.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using static EvmeRen.App;

namespace EvmeRen.ViewModels.Pages
{
    public sealed class RankToMedalVisibilityConverter : IValueConverter
    {
        public static readonly RankToMedalVisibilityConverter Instance = new();
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Only long and int values are read. Any other type, such as a string "1", becomes
            // rank 0 and counts as no medal.
            var rank = value is long l ? l : value is int i ? i : 0L;
            var inverse = string.Equals(parameter?.ToString(), "inverse", StringComparison.OrdinalIgnoreCase);
            var isMedal = rank >= 1 && rank <= 3;
            // The XOR lets the "inverse" parameter flip the result. For example, rank 2 with
            // "inverse" gives Collapsed, and rank 7 with "inverse" gives Visible.
            return (isMedal ^ inverse) ? Visibility.Visible : Visibility.Collapsed;
        }
        public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => System.Windows.DependencyProperty.UnsetValue;
    }

    public sealed class RankToMedalBrushConverter : IValueConverter
    {
        public static readonly RankToMedalBrushConverter Instance = new();

        // Leaderboard ranks 1-3 use medal colours (gold > silver > bronze).
        // Resolved at runtime so the palette follows the active theme; the hard-coded values
        // are only a last-resort fallback if the theme dictionary is not loaded.
        private static readonly Brush GoldFallback = new SolidColorBrush(Color.FromRgb(0xFF, 0xD7, 0x00));
        private static readonly Brush SilverFallback = new SolidColorBrush(Color.FromRgb(0xC0, 0xC0, 0xC0));
        private static readonly Brush BronzeFallback = new SolidColorBrush(Color.FromRgb(0xCD, 0x7F, 0x32));

        /// <summary>
        /// The "as Brush" cast means a resource of another type under this key also falls back. A
        /// null Application.Current falls back as well.
        /// </summary>
        private static Brush Resolve(string key, Brush fallback) =>
            Application.Current?.TryFindResource(key) as Brush ?? fallback;

        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            var rank = value is long l ? l : value is int i ? i : 0L;
            // Ranks outside 1 to 3, including 0 for unsupported types, get a transparent brush
            // rather than a dim one.
            return rank switch
            {
                1 => Resolve("LeaderboardMedalGold", GoldFallback),
                2 => Resolve("LeaderboardMedalSilver", SilverFallback),
                3 => Resolve("LeaderboardMedalBronze", BronzeFallback),
                _ => Brushes.Transparent
            };
        }
        public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => System.Windows.DependencyProperty.UnsetValue;
    }

    /// <summary>
    /// Maps a competitive tier to its emblem colour: APEX, DIAMOND, PLATINUM, GOLD, SILVER, BRONZE.
    /// Unknown tiers fall back to the dim ring colour.
    /// </summary>
    public sealed class RankTierBrushConverter : IValueConverter
    {
        public static readonly RankTierBrushConverter Instance = new();

        // Fallback mirrors CareerProfileRingDim #2A2A2A (0x2A2A2A) if the resource is missing.
        private static readonly Brush DimFallback = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2A));

        private static Brush Resolve(string key, Brush fallback) =>
            Application.Current?.TryFindResource(key) as Brush ?? fallback;

        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Trimming and lower-casing let " Gold " match "gold". A null value becomes an empty
            // string and ends up dim.
            string raw = value?.ToString()?.Trim().ToLowerInvariant() ?? "";

            // Dim is resolved first and passed as the fallback for every tier key. A missing tier
            // brush therefore shows dim rather than the hard-coded medal colours used by
            // RankToMedalBrushConverter.
            var dim = Resolve("CareerProfileRingDim", DimFallback);

            // Unknown / hidden tiers stay dim.
            return raw switch
            {
                "apex" => Resolve("LeaderboardTierApex", dim),
                "diamond" => Resolve("LeaderboardMedalDiamond", dim),
                "platinum" => Resolve("LeaderboardMedalPlatinum", dim),
                "gold" => Resolve("LeaderboardMedalGold", dim),
                "silver" => Resolve("LeaderboardMedalSilver", dim),
                "bronze" => Resolve("LeaderboardMedalBronze", dim),
                _ => dim,
            };
        }

        public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => System.Windows.DependencyProperty.UnsetValue;
    }

    /// <summary>
    /// Maps an equipped-ring key (the "ring" cosmetic) to its avatar-ring colour.
    /// Resolves to a theme brush at runtime so the palette follows the active theme;
    /// falls back to the dim ring if unknown/empty.
    /// </summary>
    public sealed class RingKeyToBrushConverter : IValueConverter
    {
        public static readonly RingKeyToBrushConverter Instance = new();

        // Fallback mirrors CareerProfileRingDim #3A3A3A (0x3A3A3A) if the resource is missing.
        private static readonly Brush DimFallback = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3A));

        private static Brush Resolve(string key, Brush fallback) =>
            Application.Current?.TryFindResource(key) as Brush ?? fallback;

        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            var dim = Resolve("CareerProfileRingDim", DimFallback);
            // The key is normalised the same way as in RankTierBrushConverter, so matching ignores
            // case and surrounding spaces.
            string raw = value?.ToString()?.Trim().ToLowerInvariant() ?? "";

            return raw switch
            {
                "ring_gold_filigree" => Resolve("LeaderboardTierApex", Resolve("CareerProfileLegendary", dim)),
                "ring_gold" => Resolve("LeaderboardMedalGold", dim),
                "ring_challenger" => Resolve("LeaderboardMedalDiamond", dim),
                "ring_silver" => Resolve("LeaderboardMedalSilver", dim),
                "ring_bronze" => Resolve("LeaderboardMedalBronze", dim),
                // Prestige rings
                "prestige_ring_1" => LevelTitleHelper.GetPrestigeBrush(1),
                "prestige_ring_5" => LevelTitleHelper.GetPrestigeBrush(5),
                "prestige_ring_master" => LevelTitleHelper.GetPrestigeBrush(10),
                _ => dim,
            };
        }

        public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => System.Windows.DependencyProperty.UnsetValue;
    }

    public sealed class TrendToGlyphConverter : System.Windows.Data.IValueConverter
    {
        public static readonly TrendToGlyphConverter Instance = new();
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Accepts int or long trend values.
            int n = value is int i ? i : value is long l ? (int)l : 0;
            // Positive maps to an up triangle, negative to a down triangle, and zero or an
            // unsupported type to an em dash.
            return n > 0 ? "▲" : n < 0 ? "▼" : "—";
        }

        public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => System.Windows.DependencyProperty.UnsetValue;
    }

    public sealed class TrendToBrushConverter : System.Windows.Data.IValueConverter
    {
        public static readonly TrendToBrushConverter Instance = new();

        /// <summary>
        /// These trend colours are fixed and are not resolved from the theme, unlike the ring and
        /// medal brushes.
        /// </summary>
        private static readonly System.Windows.Media.Brush Up = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3F, 0xBF, 0x6F));
        private static readonly System.Windows.Media.Brush Down = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEF, 0x53, 0x50));
        private static readonly System.Windows.Media.Brush Flat = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x5A, 0x5A, 0x5A));

        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Accepts int or long trend values.
            int n = value is int i ? i : value is long l ? (int)l : 0;
            return n > 0 ? Up : n < 0 ? Down : Flat;
        }

        public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => System.Windows.DependencyProperty.UnsetValue;
    }

    /// <summary>
    /// Maps a leaderboard season tier band (100/500) to its badge text (TOP 100, TOP 500).
    /// Returns an empty string for unknown/missing tiers so no badge is shown.
    /// </summary>
    public sealed class SeasonBadgeTierToTextConverter : System.Windows.Data.IValueConverter
    {
        public static readonly SeasonBadgeTierToTextConverter Instance = new();
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            int tier = value is int i ? i : value is long l ? (int)l : 0;
            // Only exactly 100 or 500 produce text. For example, 500 is formatted into the
            // localized "TOP {0}" string, while 250 or 0 yields an empty string and so no badge.
            return tier is 100 or 500
                ? string.Format(LocalizationManager.Tr("TOP {0}"), tier.ToString(System.Globalization.CultureInfo.CurrentCulture))
                : "";
        }
        public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => System.Windows.DependencyProperty.UnsetValue;
    }

    /// <summary>
    /// MULTI-VALUE: maps (equippedRingKey, equippedRingValue) → colour. Prefers the actual
    /// ring cosmetic key (e.g. "ring_gold"); falls back to the ringValue value
    /// ("legendary"/"gold"/"accent") when only that is available. Resolves to theme brushes.
    /// </summary>
    public sealed class EquippedRingToBrushConverter : IMultiValueConverter
    {
        public static readonly EquippedRingToBrushConverter Instance = new();

        private static readonly Brush DimFallback = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2A));

        private static Brush Resolve(string key, Brush fallback) =>
            Application.Current?.TryFindResource(key) as Brush ?? fallback;

        public object Convert(object[] values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            var dim = Resolve("CareerProfileRingDim", DimFallback);
            // Missing or null entries become null, which sends the conversion down the fallback
            // path.
            string? ringKey = values != null && values.Length > 0 ? values[0]?.ToString() : null;
            string? ringValue = values != null && values.Length > 1 ? values[1]?.ToString() : null;

            // Any non-blank key takes precedence. An unrecognised key returns dim without ever
            // consulting ringValue.
            if (!string.IsNullOrWhiteSpace(ringKey))
            {
                // This mapping duplicates RingKeyToBrushConverter's table, so a new ring must be
                // added in both places to colour consistently.
                return ringKey.Trim().ToLowerInvariant() switch
                {
                    "ring_gold_filigree" => Resolve("LeaderboardTierApex", Resolve("CareerProfileLegendary", dim)),
                    "ring_gold" => Resolve("LeaderboardMedalGold", dim),
                    "ring_challenger" => Resolve("LeaderboardMedalDiamond", dim),
                    "ring_silver" => Resolve("LeaderboardMedalSilver", dim),
                    "ring_bronze" => Resolve("LeaderboardMedalBronze", dim),
                    "prestige_ring_1" => LevelTitleHelper.GetPrestigeBrush(1),
                    "prestige_ring_5" => LevelTitleHelper.GetPrestigeBrush(5),
                    "prestige_ring_master" => LevelTitleHelper.GetPrestigeBrush(10),
                    _ => dim,
                };
            }

            // Fallback: map the ring value (legendary / gold / accent).
            return (ringValue?.Trim().ToLowerInvariant() ?? "dim") switch
            {
                "legendary" => Resolve("CareerProfileLegendary", dim),
                "gold" => Resolve("CareerProfileGold", dim),
                "accent" => Resolve("CareerProfileAccent", dim),
                _ => dim,
            };
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture)
            => Array.Empty<object>();
    }
}
