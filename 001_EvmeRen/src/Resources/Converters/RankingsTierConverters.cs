/*
 * Turns boxed rank, percentile and score values into tier labels, brushes, radar polygons, bar
 * widths and dash arrays for the Rankings HUD. RankingsTierLogic sorts a value into one of seven
 * tier names: floating-point values are read as percentiles and integral values as ranks. The
 * label and brush converters map that tier to text, or to a resource brush with a frozen fallback.
 * The radar-points and bar-width converters share RankStrength and ParseRadius, which turn a rank
 * into a 0..1 strength. The score and ring converters build [dash, gap] collections for
 * StrokeDashArray. Several converters catch exceptions and return neutral values, so a bad input
 * renders flat instead of failing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace EvmeRen.Resources.Converters
{
    /// <summary>
    /// The tier names are const strings so the label and brush converters can use them as switch
    /// case labels.
    /// </summary>
    internal static class RankingsTierLogic
    {
        public const string Apex = "Apex";
        public const string Diamond = "Diamond";
        public const string Platinum = "Platinum";
        public const string Gold = "Gold";
        public const string Silver = "Silver";
        public const string Bronze = "Bronze";
        public const string Unranked = "Unranked";

        /// <summary>
        /// Classifies a boxed percentile or rank into a tier.
        /// Percentile semantics (double/float): 0-100 percentage of players
        /// (smaller = better), clamped to that range; NaN/infinite = Unranked.
        /// Rank semantics (integers): 1 = Apex, 2-3 = Diamond, 4-10 = Platinum, 11-50 = Gold,
        /// 51-200 = Silver, 201+ = Bronze. Null/0/non-numeric = Unranked.
        /// </summary>
        public static string Tier(object? value)
        {
            if (value == null) return Unranked;

            // Floating-point types are always read as percentiles, even when they hold whole
            // numbers. For example, double 12.0 gives Platinum (≤15%), while int 12 gives Gold as
            // a rank.
            if (value is double d) return FromPercentile(d);
            if (value is float f) return FromPercentile(f);
            if (value is long l) return FromRank(l);
            if (value is int i) return FromRank(i);
            if (value is short s) return FromRank(s);
            if (value is byte b) return FromRank(b);

            // Any other type falls through to Unranked. That includes strings, decimal, and
            // unsigned types other than byte.
            return Unranked;
        }

        private static string FromPercentile(double p)
        {
            if (double.IsNaN(p) || double.IsInfinity(p)) return Unranked;
            // Out-of-range percentiles are clamped, not rejected: -5 becomes 0 and gives Apex, and
            // 250 becomes 100 and gives Bronze.
            if (p < 0) p = 0;
            if (p > 100) p = 100;

            // Each threshold is an inclusive upper bound: 1.0 is Apex, and 1.01 is Diamond.
            if (p <= 1.0) return Apex;
            if (p <= 5.0) return Diamond;
            if (p <= 15.0) return Platinum;
            if (p <= 35.0) return Gold;
            if (p <= 65.0) return Silver;
            return Bronze;
        }

        private static string FromRank(long r)
        {
            // Zero and negative ranks are treated as no rank at all.
            if (r <= 0) return Unranked;
            if (r == 1) return Apex;
            if (r <= 3) return Diamond;
            if (r <= 10) return Platinum;
            if (r <= 50) return Gold;
            if (r <= 200) return Silver;
            return Bronze;
        }
    }

    /// <summary>
    /// Returns the uppercase tier label exactly as rendered on the Rankings HUD cards.
    /// </summary>
    public sealed class RankingsTierLabelConverter : IValueConverter
    {
        /// <summary>
        /// A shared instance lets one converter object be reused instead of building one per
        /// binding.
        /// </summary>
        public static readonly RankingsTierLabelConverter Instance = new();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var tier = RankingsTierLogic.Tier(value);
            // Every tier without a case of its own, which here is Unranked, falls to the default
            // label.
            return tier switch
            {
                RankingsTierLogic.Apex => "APEX",
                RankingsTierLogic.Diamond => "DIAMOND",
                RankingsTierLogic.Platinum => "PLATINUM",
                RankingsTierLogic.Gold => "GOLD",
                RankingsTierLogic.Silver => "SILVER",
                RankingsTierLogic.Bronze => "BRONZE",
                _ => "UNRANKED"
            };
        }

        /// <summary>
        /// The binding is one-way only. UnsetValue tells WPF that no value was produced for the
        /// source.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => DependencyProperty.UnsetValue;
    }

    /// <summary>
    /// Returns the brush for a Career Rankings tier, looked up from the application
    /// resources (LeaderboardTierApex / LeaderboardMedal* / CareerProfileRingDim) with a
    /// fixed fallback colour per tier.
    /// </summary>
    public sealed class RankingsTierBrushConverter : IValueConverter
    {
        public static readonly RankingsTierBrushConverter Instance = new();

        /// <summary>
        /// Each fallback is used only when its resource key is not found or the lookup throws.
        /// </summary>
        private static readonly SolidColorBrush ApexFallback     = Freeze(Color.FromRgb(0xFF, 0xD7, 0x00));
        private static readonly SolidColorBrush DiamondFallback  = Freeze(Color.FromRgb(0x4F, 0x86, 0xE0));
        private static readonly SolidColorBrush PlatinumFallback = Freeze(Color.FromRgb(0x5F, 0xA9, 0xA9));
        private static readonly SolidColorBrush GoldFallback     = Freeze(Color.FromRgb(0xC9, 0xA2, 0x27));
        private static readonly SolidColorBrush SilverFallback   = Freeze(Color.FromRgb(0xA8, 0xA8, 0xA8));
        private static readonly SolidColorBrush BronzeFallback   = Freeze(Color.FromRgb(0xA8, 0x73, 0x33));
        private static readonly SolidColorBrush UnrankedFallback = Freeze(Color.FromRgb(0x2A, 0x2A, 0x2A));

        private static SolidColorBrush Freeze(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var tier = RankingsTierLogic.Tier(value);

            // The Unranked tier draws from a separate resource key, not from the LeaderboardMedal
            // family.
            return tier switch
            {
                RankingsTierLogic.Apex => Resolve("LeaderboardTierApex", ApexFallback),
                RankingsTierLogic.Diamond => Resolve("LeaderboardMedalDiamond", DiamondFallback),
                RankingsTierLogic.Platinum => Resolve("LeaderboardMedalPlatinum", PlatinumFallback),
                RankingsTierLogic.Gold => Resolve("LeaderboardMedalGold", GoldFallback),
                RankingsTierLogic.Silver => Resolve("LeaderboardMedalSilver", SilverFallback),
                RankingsTierLogic.Bronze => Resolve("LeaderboardMedalBronze", BronzeFallback),
                _ => Resolve("CareerProfileRingDim", UnrankedFallback)
            };
        }

        private static Brush Resolve(string key, Brush fallback)
        {
            try
            {
                // With no running Application, or when the lookup throws, the frozen fallback is
                // returned.
                if (System.Windows.Application.Current is { } app)
                    if (app.TryFindResource(key) is Brush b) return b;
            }
            catch
            {
            }
            return fallback;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => DependencyProperty.UnsetValue;
    }

    /// <summary>
    /// Maps five ranks to the five vertices of a radar polygon that fits inside a square with sides
    /// of twice the radius.
    /// </summary>
    public sealed class RankingsHudRadarPointsConverter : IMultiValueConverter
    {
        public static readonly RankingsHudRadarPointsConverter Instance = new();

        // values: [0..4] = rank for the five arms (null / 0 == unranked).
        // parameter: positive double radius in DIPs (defaults to 70).
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                var radius = ParseRadius(parameter, fallback: 70d);
                // The centre is placed at (radius, radius), so every vertex has coordinates
                // between 0 and twice the radius.
                var center = new System.Windows.Point(radius, radius);

                // With fewer than five values, all five points sit at the centre and the web
                // collapses to a dot. Values beyond the fifth are ignored.
                if (values == null || values.Length < 5) return CenterCollection(center);

                var pc = new PointCollection();
                for (var i = 0; i < 5; i++)
                {
                    var r = RankStrength(values[i]);

                    var dist = r * radius;
                    if (double.IsNaN(dist) || double.IsInfinity(dist)) dist = 0d;

                    // Angles start at -π/2, which is straight up because WPF's Y axis grows
                    // downward, and step by 72°. For example, i=0 with rank 1 and radius 70 gives
                    // strength 1 and distance 70, so the point is (70, 0), at top centre.
                    var theta = -Math.PI / 2d + i * (2d * Math.PI / 5d);
                    var px = radius + dist * Math.Cos(theta);
                    var py = radius + dist * Math.Sin(theta);
                    // These guards keep any non-finite coordinate at the centre, so the
                    // PointCollection never holds NaN.
                    if (double.IsNaN(px) || double.IsInfinity(px)) px = radius;
                    if (double.IsNaN(py) || double.IsInfinity(py)) py = radius;

                    pc.Add(new System.Windows.Point(px, py));
                }
                return pc;
            }
            catch
            {
                // The radius is parsed again here because the try block's local variable is out of
                // scope in the catch.
                var radius = ParseRadius(parameter, fallback: 70d);
                return CenterCollection(new System.Windows.Point(radius, radius));
            }
        }

        private static PointCollection CenterCollection(System.Windows.Point center)
        {
            var pc = new PointCollection();
            for (var i = 0; i < 5; i++) pc.Add(center);
            return pc;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => new object[] { Binding.DoNothing };

        /// <summary>
        /// Reads an invariant-culture number such as "70" or "70.5". Null, unparsable, zero,
        /// negative, NaN or infinite input returns the fallback. The bar and dash converters reuse
        /// it for maximum width and circumference.
        /// </summary>
        internal static double ParseRadius(object? parameter, double fallback)
        {
            if (parameter != null
                && double.TryParse(
                    parameter.ToString()!,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var d)
                && d > 0
                && !double.IsNaN(d)
                && !double.IsInfinity(d)) return d;

            return fallback;
        }

        /// <summary>
        /// Converts a boxed integer rank into a 0..1 strength where Apex (rank 1)
        /// is 1.0 and worse ranks decay smoothly toward 0. Returns 0 for non-positive,
        /// unset or non-numeric values so an unranked portrait reads as a flat web.
        /// </summary>
        internal static double RankStrength(object? boxed)
        {
            if (!TryRank(boxed, out var rank))
                return 0d;

            // This is 1/(1+log10 rank): rank 1 gives 1.0, rank 10 gives 0.5, rank 100 about 0.333,
            // and rank 1000 gives 0.25. Math.Max keeps the logarithm's input at 1 or more.
            var t = 1d / (1d + Math.Log10(Math.Max(1L, rank)));
            if (double.IsNaN(t) || double.IsInfinity(t)) return 0d;
            return Math.Clamp(t, 0d, 1d);
        }

        internal static bool TryRank(object? boxed, out long rank)
        {
            rank = 0;
            // UnsetValue can arrive while a binding has not resolved yet. It is treated like null.
            if (boxed == null || boxed == DependencyProperty.UnsetValue) return false;

            // Types not matched here, such as strings, are parsed from ToString as integers, so
            // "15" becomes 15 and "3.5" fails.
            if (boxed is long l) rank = l;
            else if (boxed is int i) rank = i;
            else if (boxed is short s) rank = s;
            else if (boxed is double d)
            {
                if (double.IsNaN(d) || double.IsInfinity(d)) return false;
                // The cast truncates toward zero: 2.9 becomes rank 2, and 0.5 becomes 0, which
                // then fails the check below.
                rank = (long)d;
            }
            else if (!long.TryParse(boxed.ToString(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out rank)) return false;

            // Only ranks of 1 or more count. Callers ignore the out value when this returns false.
            return rank >= 1;
        }
    }

    /// <summary>
    /// Converts a boxed rank into a bar length in DIPs (0..max), using the same
    /// rank strength as the radar web.
    /// </summary>
    public sealed class RankingsHudRankToBarWidthConverter : IValueConverter
    {
        public static readonly RankingsHudRankToBarWidthConverter Instance = new();

        // value: boxed rank (>=1). parameter: positive double = max bar width (default 120).
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // The maximum width is parsed the same way as the radar radius, defaulting to 120.
                // For example, rank 10 gives strength 0.5, so the width is 60 DIPs.
                var max = RankingsHudRadarPointsConverter.ParseRadius(parameter, fallback: 120d);
                var fraction = RankingsHudRadarPointsConverter.RankStrength(value);
                var width = Math.Clamp(fraction, 0d, 1d) * max;

                if (double.IsNaN(width) || double.IsInfinity(width)) return 0d;
                return width;
            }
            catch
            {
                return 0d;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    /// <summary>
    /// Converts a boxed score (0..1000) into a Shape.StrokeDashArray ([dash, gap]) where
    /// the dash length is the score fraction of the supplied circumference.
    /// Non-numeric or non-positive values collapse to a zero-width dash.
    /// </summary>
    public sealed class RankingsHudScoreFractionDashConverter : IValueConverter
    {
        public static readonly RankingsHudScoreFractionDashConverter Instance = new();

        // value: score (0..1000). parameter: positive double circumference (default 30).
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                double raw = 0d;
                if (value is long l) raw = l;
                else if (value is int i) raw = i;
                else if (value is double f && !double.IsNaN(f) && !double.IsInfinity(f)) raw = f;
                else if (value != null)
                {
                    // If parsing fails, TryParse writes 0 into raw, so unparsable text counts as a
                    // score of 0.
                    double.TryParse(
                        value.ToString()!,
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out raw);
                }

                // For example, a score of 500 gives 0.5; with circumference 30 that makes [15,
                // 30]. Because the gap equals the full circumference, the dash is not repeated
                // around the ring.
                var score = Math.Clamp(raw / 1000d, 0d, 1d);
                // Text that parses to NaN stays NaN through Math.Clamp, so it is forced to 0 here.
                if (double.IsNaN(score) || double.IsInfinity(score)) score = 0d;

                // StrokeDashArray lengths are multiples of the shape's StrokeThickness, so the
                // circumference parameter must be given in those units.
                var circumference = RankingsHudRadarPointsConverter.ParseRadius(parameter, fallback: 30d);

                var collection = new DoubleCollection
                {
                    score * circumference,
                    circumference,
                };
                return collection;
            }
            catch
            {
                // On failure the converter returns a zero-length dash with the default 30 gap.
                return new DoubleCollection { 0d, 30d };
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    /// <summary>
    /// Converts a boxed number (0..1 fraction of the available arc) into a
    /// <see cref="System.Windows.Media.DoubleCollection"/> of two values:
    /// [dashLength, gapLength] where dashLength = fraction * circumference, and
    /// circumference is supplied as the binding's converter parameter (default 30).
    ///
    /// Use this on Shape.StrokeDashArray to render a radial progress meter on
    /// e.g. an Ellipse whose Stroke is the accent track and whose Fill is
    /// transparent.
    /// </summary>
    public sealed class RingFractionToDashConverter : IValueConverter
    {
        public static readonly RingFractionToDashConverter Instance = new();

        // values: fraction (0..1). parameter: positive double circumference.
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double fraction = 0d;
            if (value is double d) fraction = d;
            else if (value != null) double.TryParse(
                value.ToString()!,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out fraction);

            // Fractions are clamped into 0..1, so 1.4 draws the full ring and -0.2 draws nothing.
            fraction = Math.Max(0d, Math.Min(1d, fraction));

            var circumference = 30d;
            if (parameter != null)
            {
                // A failed parse writes 0 into circumference, and the check below then restores
                // 30.
                double.TryParse(
                    parameter.ToString()!,
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out circumference);
            }

            // Zero or negative circumferences fall back to 30, which matches the default.
            if (circumference <= 0) circumference = 30d;

            var collection = new DoubleCollection
            {
                fraction * circumference,
                circumference
            };
            // For example, fraction 0.25 with parameter "40" gives [10, 40].
            return collection;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
