/*
 * WPF value converters that turn view-model values (strings, percentages, amounts, enum states,
 * dates, platform keys) into visibilities, widths, star lengths, brushes, text and geometries for
 * XAML bindings. Each type exposes a static Instance, and bindings call Convert again whenever the
 * source changes. Every ConvertBack returns UnsetValue or an empty array, so none of these
 * bindings write back. The geometry converters look keys up in Application.Current resources, try
 * a fallback key next, and return Geometry.Empty last. The logo converter keeps a static image
 * cache that every binding shares.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;


namespace EvmeRen.ViewModels.Pages;

// ══════════════════════════════════════════════════════════════════════════
//  Converters
// ══════════════════════════════════════════════════════════════════════════

/// <summary>String-enum → Visibility. Parameter is the expected enum name.</summary>
public sealed class StringEqualsToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Shared instance; the converter holds no state, so one object can serve every binding.
    /// </summary>
    public static readonly StringEqualsToVisibilityConverter Instance = new();
    /// <summary>
    /// Compares the ToString forms with ordinal case-sensitive matching: enum value Edit with
    /// parameter "Edit" gives Visible, with "edit" gives Collapsed, and a null value with a null
    /// parameter also gives Visible because both sides are null.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.Ordinal)
            ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// UnsetValue tells the binding engine there is nothing to push back to the source.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => System.Windows.DependencyProperty.UnsetValue;
}

/// <summary>
/// Percent (0..100) → pixel width against a fixed reference column.
/// Parameter is the reference width in px (defaults to 120).
/// </summary>
public sealed class PercentToWidthConverter : IValueConverter
{
    public static readonly PercentToWidthConverter Instance = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed double is accepted, so an int percent such as 50 falls through and gives a
        // width of 0.
        if (value is not double pct) return 0d;
        double max = 120d;
        // The parameter is parsed with the invariant culture, so "150.5" reads the same under any
        // UI culture; a parameter that fails to parse keeps the 120 default.
        if (parameter != null && double.TryParse(parameter.ToString(),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var explicitMax))
            max = explicitMax;
        // Clamp 0..100 so slightly-over-completion caps cleanly at the reference width.
        double clamped = Math.Clamp(pct, 0, 100);
        // Example: pct 75 with parameter "200" gives 0.75 × 200 = 150; pct 130 clamps to 100 and
        // gives the full 200.
        return (clamped / 100d) * max;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => System.Windows.DependencyProperty.UnsetValue;
}

/// <summary>
/// Percent (0..100) → GridStar length for Grid.ColumnDefinition.Width.
/// Supports the progress-strip layout where the achieved portion is Rest-compensated.
/// </summary>
public sealed class PercentToStarConverter : IValueConverter
{
    public static readonly PercentToStarConverter Instance = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Accepts double, int, float and long; null or any other type counts as 0.
        double pct = value switch
        {
            double d => d,
            int i    => i,
            float f  => f,
            long l   => l,
            _        => 0.0
        };
        pct = Math.Clamp(pct, 0, 100);
        var rest = parameter as string;
        // With "Rest" (any casing) the complement is returned, so one column bound plainly and one
        // bound with Rest always total 100 stars: 30 gives 30* and 70*.
        double p = string.Equals(rest, "Rest", StringComparison.OrdinalIgnoreCase) ? 100.0 - pct : pct;
        // Star lengths are proportional, so the result does not depend on the grid's actual pixel
        // width.
        return new GridLength(p, GridUnitType.Star);
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => System.Windows.DependencyProperty.UnsetValue;
}

/// <summary>
/// Fraction (0..1) → pixel width against an explicit reference.
/// Parameter is the reference width in px (defaults to 200).
/// </summary>
public sealed class FractionToWidthConverter : IValueConverter
{
    public static readonly FractionToWidthConverter Instance = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Same pattern as the percent converter, but the input is a fraction from 0 to 1; a
        // non-double input gives 0.
        if (value is not double pct) return 0d;
        double max = 200d;
        if (parameter != null && double.TryParse(parameter.ToString(),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var explicitMax))
            max = explicitMax;
        double clamped = Math.Clamp(pct, 0, 1);
        // Example: 0.4 with the default 200 gives 80; 1.5 clamps to 1 and gives 200.
        return clamped * max;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => System.Windows.DependencyProperty.UnsetValue;
}

/// <summary>Positive/negative long → emerald/rose brush.</summary>
public sealed class AmountToBrushConverter : IValueConverter
{
    public static readonly AmountToBrushConverter Instance = new();
    private static readonly Brush Positive = new SolidColorBrush(Color.FromRgb(0x3F, 0xBF, 0x6F));
    private static readonly Brush Negative = new SolidColorBrush(Color.FromRgb(0xE4, 0x5B, 0x5B));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Unsupported or null values leave amt at 0, which picks the positive brush.
        long amt = 0L;
        if (value is long l) amt = l;
        else if (value is int i) amt = i;
        else if (value is double d) amt = (long)d;
        // Zero counts as positive; only strictly negative amounts get the rose brush.
        return amt < 0 ? Negative : Positive;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => System.Windows.DependencyProperty.UnsetValue;
}

/// <summary>Positive → "+123", negative → "-123".</summary>
public sealed class AmountToSignedTextConverter : IValueConverter
{
    public static readonly AmountToSignedTextConverter Instance = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        long amt = 0L;
        if (value is long l) amt = l;
        else if (value is int i) amt = i;
        // N0 adds group separators and no decimals: in en-US, 1234 gives "+1,234", -1234 gives
        // "-1,234" with the minus from ToString itself, and 0 or a double input gives "+0".
        return (amt >= 0 ? "+" : "") + amt.ToString("N0", CultureInfo.CurrentCulture);
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => System.Windows.DependencyProperty.UnsetValue;
}

/// <summary>PlatformCardState → Visibility matching the parameter state name.</summary>
public sealed class PlatformStateToVisibilityConverter : IValueConverter
{
    public static readonly PlatformStateToVisibilityConverter Instance = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null value or any value that is not PlatformCardState is hidden.
        if (value is not PlatformCardState state) return Visibility.Collapsed;
        string? expected = parameter?.ToString();
        // A missing parameter hides the element instead of matching anything.
        if (string.IsNullOrEmpty(expected)) return Visibility.Collapsed;
        // Case-insensitive, unlike StringEqualsToVisibilityConverter, so "linked" matches a state
        // named Linked.
        return string.Equals(state.ToString(), expected, StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => System.Windows.DependencyProperty.UnsetValue;
}

/// <summary>Relative "Linked {time} ago" string from a nullable DateTime.</summary>
public sealed class LinkedRelativeConverter : IValueConverter
{
    public static readonly LinkedRelativeConverter Instance = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or non-DateTime values give an empty string rather than a placeholder.
        if (value is not DateTime when) return "";
        // The localized template is looked up by its English text as the key.
        var fmt = LocalizationManager.Instance["Linked {0}"];
        // If the localized format is malformed or null, string.Format throws and the catch builds
        // the English sentence directly.
        try { return string.Format(fmt, RelativeTimeFormatter.Format(when)); }
        catch { return $"Linked {RelativeTimeFormatter.Format(when)}"; }
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => System.Windows.DependencyProperty.UnsetValue;
}

/// <summary>String icon key → Geometry resource (Icon.*); falls back to Icon.Trophy.</summary>
public sealed class IconKeyToGeometryConverter : IValueConverter
{
    public static readonly IconKeyToGeometryConverter Instance = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var key = value?.ToString();
        // Short names match case-sensitively: "Flame" is not mapped and does not start with
        // "Icon.", so it ends as Icon.Trophy. Keys already written as "Icon.X" pass through
        // unchanged.
        var resourceKey = string.IsNullOrWhiteSpace(key) ? "Icon.Trophy" : key switch
        {
            "flame" => "Icon.Flame",
            "trophy" => "Icon.Trophy",
            "link" => "Icon.Link",
            "medal" => "Icon.Medal",
            "star" => "Icon.Star",
            "coin" => "Icon.Coin",
            "bolt" => "Icon.Bolt",
            "shield" => "Icon.Shield",
            "clock" => "Icon.Clock",
            "calendar" => "Icon.Calendar",
            "people" => "Icon.People",
            "globe" => "Icon.Globe",
            "controller" => "Icon.Controller",
            "check" => "Icon.Check",
            "chart" => "Icon.Chart",
            "wallet" => "Icon.Wallet",
            "bell" => "Icon.Bell",
            _ when key.StartsWith("Icon.", StringComparison.Ordinal) => key,
            _ => "Icon.Trophy"
        };

        // Application.Current can be null when no WPF application is running; the null-conditional
        // then skips the lookup and falls through to Geometry.Empty.
        if (Application.Current?.TryFindResource(resourceKey) is Geometry g) return g;
        // A second lookup for the trophy covers a mapped key whose resource is missing, and
        // Geometry.Empty ensures the result is never null.
        return Application.Current?.TryFindResource("Icon.Trophy") as Geometry ?? Geometry.Empty;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => System.Windows.DependencyProperty.UnsetValue;
}

/// <summary>
/// Activity type string (e.g., "credits", "xp", "gs", "achievement") →
/// context-aware glyph geometry. Used by Activity list rows so trophies look
/// like trophies instead of generic stars.
/// </summary>
public sealed class ActivityTypeToGeometryConverter : IValueConverter
{
    public static readonly ActivityTypeToGeometryConverter Instance = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Lowercase substring tests run in order and the first hit wins: "credits" contains "cr"
        // and gives Coin, and "daily_xp" meets the "xp" test before the "daily" one and gives Bolt
        // rather than Calendar.
        var t = (value?.ToString() ?? "").ToLowerInvariant();
        var key = t.Contains("cr") || t.Contains("wealth") ? "Icon.Coin"
                : t.Contains("xp") ? "Icon.Bolt"
                : (t.Contains("gs") || t.Contains("gamescore")) ? "Icon.Shield"
                : t.Contains("achiev") ? "Icon.Medal"
                : t.Contains("purchase") || t.Contains("store") ? "Icon.Wallet"
                : t.Contains("daily") ? "Icon.Calendar"
                : t.Contains("admin") ? "Icon.Shield"
                : "Icon.Star";
        // Same two-step resolution as the icon-key converter, with Icon.Star as the fallback.
        if (Application.Current?.TryFindResource(key) is Geometry g) return g;
        return Application.Current?.TryFindResource("Icon.Star") as Geometry ?? Geometry.Empty;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => System.Windows.DependencyProperty.UnsetValue;
}

/// <summary>
/// Platform key → brand image source. Returns an <see cref="ImageSource"/>
/// for <c>Image.Source</c> or <c>ImageBrush</c> bindings, or null for unknown
/// keys. With the parameter "logoVis" / "letterVis" it returns the Visibility
/// of the logo or of the letter-badge fallback instead.
/// </summary>
public sealed class PlatformKeyToLogoConverter : System.Windows.Data.IValueConverter
{
    public static readonly PlatformKeyToLogoConverter Instance = new();

    // Image file name (without extension) keyed by platform key; unmapped
    // keys keep the letter-badge fallback.
    private static readonly Dictionary<string, string> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["steam"]           = "steam_square",
        ["gog"]             = "goglogo",
        ["epic"]            = "epiclogo",
        ["xbox"]            = "xboxlogo",
        ["ea"]              = "EAgold",
        ["itch"]            = "itchbutton",
        ["valdemex"]         = "oldVallaraButton",
        ["battlenet"]       = "BNET",
        ["riot"]            = "riotbutton",
        ["psn"]             = "psbuttoncolored",
        ["retro"]           = "retroachievements_logo",
        ["retroachievements"] = "retroachievements_logo",
        ["discord"]         = "discord_logo",
        ["evmeren"]        = "ssbuttonlogo_blended"
    };

    // Resolved images cached by file name so repeated conversions don't decode again.
    private static readonly Dictionary<string, ImageSource> Cache = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null value becomes an empty key, which is never in Map, so it is treated as unknown.
        var key = (value?.ToString() ?? "");
        bool known = Map.ContainsKey(key);
        // Optional parameter — "logoVis" / "letterVis" lets the caller pull
        // visibility directly from this converter instead of binding two
        // visibility converters next to it.
        var p = parameter?.ToString();
        // Both visibility modes depend only on whether the key is in Map, not on whether its image
        // actually loads.
        if (string.Equals(p, "logoVis", StringComparison.OrdinalIgnoreCase))
            return known ? Visibility.Visible : Visibility.Collapsed;
        if (string.Equals(p, "letterVis", StringComparison.OrdinalIgnoreCase))
            return known ? Visibility.Collapsed : Visibility.Visible;
        // Unknown keys with no parameter return null, so the bound Image shows nothing.
        if (!known) return null;

        var disk = Map[key];
        // The cache is keyed by file name, so "retro" and "retroachievements" share one decoded
        // image.
        if (!Cache.TryGetValue(disk, out var src))
        {
            // Null when the packed image can't be resolved.
            src = PlatformMarkImage.Resolve($"pack://application:,,,/img/{disk}.png");
            // A failed resolve is not cached, so the next conversion for that key tries again.
            if (src is null) return null;
            Cache[disk] = src;
        }
        return src;
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => System.Windows.DependencyProperty.UnsetValue;
}

/// <summary>
/// Multi-value platform-tile equality gate.
/// Values[0] is the selected platform key, Values[1] is this tile's key.
/// `parameter`: bg returns the selected-tile background brush; anything else
/// returns a Visibility.
/// </summary>
public sealed class PlatformSelectedConverter : IMultiValueConverter
{
    public static readonly PlatformSelectedConverter Instance = new();
    /// <summary>
    /// Freezing makes the brush immutable, so WPF needs no change tracking on it and one instance
    /// can be used from any thread.
    /// </summary>
    private static Brush Freeze(Brush b) { b.Freeze(); return b; }
    private static readonly Brush SelectedBg = Freeze(new SolidColorBrush(
        Color.FromRgb(0x1F, 0x1F, 0x1F)));

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Both keys must be non-null and Equals must hold; for string keys that is an ordinal
        // case-sensitive compare, so two null keys never count as selected.
        bool match = values != null
                  && values.Length >= 2
                  && values[0] != null
                  && values[1] != null
                  && Equals(values[0], values[1]);
        // A missing parameter defaults to "bar"; any value other than "bg" returns a Visibility.
        var which = (parameter?.ToString() ?? "bar").ToLowerInvariant();
        return which == "bg" ? (match ? SelectedBg : System.Windows.Media.Brushes.Transparent)
                             : (match ? Visibility.Visible : Visibility.Collapsed);
    }
    /// <summary>
    /// An empty array means nothing is written back to either source.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => Array.Empty<object>();
}

/// <summary>Integer/long → Visibility; hides when <= 0.</summary>
public sealed class CountToVisibilityConverter : IValueConverter
{
    public static readonly CountToVisibilityConverter Instance = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A long is cast down to int; null, double and any other type count as 0 and are therefore
        // hidden.
        int n = value switch
        {
            int i  => i,
            long l => (int)l,
            _      => 0
        };
        // "inverse" flips the result so empty-state content can bind to the same count: 3 gives
        // Visible normally and Collapsed with inverse, and 0 does the opposite.
        bool inverse = string.Equals(parameter?.ToString(), "inverse", StringComparison.OrdinalIgnoreCase);
        bool empty   = n <= 0;
        return (inverse ? empty : !empty) ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => System.Windows.DependencyProperty.UnsetValue;
}

/// <summary>Local date display; UTC or unspecified DateTime → local first.</summary>
public sealed class LocalDateTimeDisplayConverter : IValueConverter
{
    public static readonly LocalDateTimeDisplayConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not DateTime utcOrLocal)
            return string.Empty;

        // An Unspecified kind is treated as UTC, so 12:00 Unspecified shows as 14:00 on a UTC+2
        // machine; Local values are left as they are.
        var u = utcOrLocal.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(utcOrLocal, DateTimeKind.Utc)
            : utcOrLocal;
        var local = u.Kind == DateTimeKind.Utc ? u.ToLocalTime() : u;
        // Final formatting is left to DateDisplayHelper, which receives a local time.
        return DateDisplayHelper.DateTime(local);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        System.Windows.DependencyProperty.UnsetValue;
}
