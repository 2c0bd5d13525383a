/*
 * Holds plain row and option types for page lists and charts, plus two one-way WPF converters. One
 * converter maps a two-letter country code to a translated country name through .NET region data
 * and the localization table. The other picks brushes for challenge cards. The bound value selects
 * a tier, and the converter parameter selects which part of the card is painted. Each call builds
 * a new frozen brush from fixed color strings.
 */
using System.Windows.Media;

namespace EvmeRen.ViewModels.Pages;

public sealed record LeaderboardCatalogEntry(
    string Key,
    string Title,
    string Category,
    bool Enabled,
    IReadOnlyList<string> Periods,
    IReadOnlyList<string> Scopes);

/// <summary>
/// The fraction fields in these rows are stored as given; nothing here computes or clamps them.
/// </summary>
public sealed record PlaytimeBarRow(
    string Label,
    double Hours,
    double FractionOfMax);

public sealed record BreakdownRow(
    string Label,
    long Amount,
    double FractionOfTotal);

public sealed class CountryCodeToCountryNameConverter : System.Windows.Data.IValueConverter
{
    public static readonly CountryCodeToCountryNameConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        var code = value?.ToString();
        // Only codes of exactly two characters go on, so three-letter codes return null before
        // RegionInfo is tried.
        if (string.IsNullOrWhiteSpace(code) || code.Length != 2)
            return null;

        string? englishName;
        // RegionInfo throws for names it does not recognize, so any exception here becomes a null
        // result instead of breaking the binding.
        try
        {
            englishName = new System.Globalization.RegionInfo(code.ToUpperInvariant()).EnglishName;
        }
        catch
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(englishName))
            return null;

        // The uppercased English name is the localization key: "de" becomes "DE", RegionInfo gives
        // "Germany", and Tr is asked for "GERMANY".
        var key = englishName.ToUpperInvariant();
        var translated = EvmeRen.Helpers.Localization.LocalizationManager.Tr(key);
        return translated;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => System.Windows.DependencyProperty.UnsetValue;
}

public sealed class ChallengeTierBrushConverter : System.Windows.Data.IValueConverter
{
    public static readonly ChallengeTierBrushConverter Instance = new();

    /// <summary>
    /// Parses a color string through ColorConverter, which throws on a malformed string, so every
    /// literal passed to the helpers below must be a valid color.
    /// </summary>
    private static System.Windows.Media.Color C(string hex) =>
        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// Diagonal five-stop gradient from top-left to bottom-right, with stops at 0, 0.30, 0.50, 0.72
    /// and 1. Freezing makes each brush read-only, which lets WPF use it across threads without
    /// change tracking.
    /// </summary>
    private static System.Windows.Media.LinearGradientBrush MetalBase(
        string edge, string shadow, string mid, string light, string hi)
    {
        var b = new System.Windows.Media.LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(1, 1)
        };
        b.GradientStops.Add(new System.Windows.Media.GradientStop(C(edge), 0.00));
        b.GradientStops.Add(new System.Windows.Media.GradientStop(C(shadow), 0.30));
        b.GradientStops.Add(new System.Windows.Media.GradientStop(C(mid), 0.50));
        b.GradientStops.Add(new System.Windows.Media.GradientStop(C(light), 0.72));
        b.GradientStops.Add(new System.Windows.Media.GradientStop(C(hi), 1.00));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Three-stop diagonal gradient, used for both the icon and the ring part.
    /// </summary>
    private static System.Windows.Media.LinearGradientBrush IconMetal(string hi, string mid, string lo)
    {
        var b = new System.Windows.Media.LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(1, 1)
        };
        b.GradientStops.Add(new System.Windows.Media.GradientStop(C(hi), 0.00));
        b.GradientStops.Add(new System.Windows.Media.GradientStop(C(mid), 0.55));
        b.GradientStops.Add(new System.Windows.Media.GradientStop(C(lo), 1.00));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Radial gradient from the center color out to the edge color.
    /// </summary>
    private static System.Windows.Media.RadialGradientBrush Medallion(string inner, string outer)
    {
        var b = new System.Windows.Media.RadialGradientBrush();
        b.GradientStops.Add(new System.Windows.Media.GradientStop(C(inner), 0.0));
        b.GradientStops.Add(new System.Windows.Media.GradientStop(C(outer), 1.0));
        b.Freeze();
        return b;
    }

    private static System.Windows.Media.SolidColorBrush Solid(string hex)
    {
        var b = new System.Windows.Media.SolidColorBrush(C(hex));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Vertical overlay: the two given colors cover the top 45 percent, and fixed stops at 0.50 and
    /// 1.0 color the lower half.
    /// </summary>
    private static System.Windows.Media.LinearGradientBrush Gloss(string top, string mid)
    {
        var b = new System.Windows.Media.LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(0, 1)
        };
        b.GradientStops.Add(new System.Windows.Media.GradientStop(C(top), 0.0));
        b.GradientStops.Add(new System.Windows.Media.GradientStop(C(mid), 0.45));
        b.GradientStops.Add(new System.Windows.Media.GradientStop(C("#00FFFFFF"), 0.50));
        b.GradientStops.Add(new System.Windows.Media.GradientStop(C("#40000000"), 1.0));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Maps alternate tier names onto the four names the switches below handle. Any other name
    /// passes through unchanged and, unless it is already one of those four, falls to the default
    /// style.
    /// </summary>
    private static string Normalize(string tier) => tier switch
    {
        "silver" => "hard",
        "gold" => "legendary",
        "dark" => "confidential",
        "darklocked" => "confidentiallocked",
        _ => tier
    };

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // A null or non-string value counts as "normal", which has no case of its own and so gets
        // the default style. Example: "Gold" lowercases to "gold" and normalizes to "legendary".
        var raw = (value as string ?? "normal").ToLowerInvariant();
        var tier = Normalize(raw);
        // A missing parameter means "base", which no arm names, so each part switch returns the
        // background brush from its discard arm.
        var part = (parameter as string ?? "base").ToLowerInvariant();

        // Checked before any tier test, so every tier gets the same medallion.
        if (part == "medallion") return Medallion("#0F3034", "#050F10");

        // Icon and ring return before the part switches, so they get the same brush for a given
        // tier.
        if (part == "icon" || part == "ring")
        {
            return tier switch
            {
                "legendary" => IconMetal("#F8EEB0", "#D8B85A", "#8A7E40"),
                "hard" => IconMetal("#F4FFFD", "#C2ECE6", "#78A29C"),
                "confidential" => IconMetal("#7FFFEF", "#14B8A6", "#0B6A60"),
                "confidentiallocked" => IconMetal("#6E6E6E", "#4A4A4A", "#2C2C2C"),
                _ => IconMetal("#8CFFEE", "#22D3C4", "#0E8279")
            };
        }

        switch (tier)
        {
            case "legendary":
                return part switch
                {
                    "edge" => Solid("#9FE6DE"),
                    "name" => Solid("#2A2606"),
                    "sub" => Solid("#4C440F"),
                    "gloss" => Gloss("#5066F0E8", "#1422D3C4"),
                    _ => MetalBase("#544413", "#AE9136", "#EAD06A", "#9C7E22", "#42360E")
                };
            case "hard":
                return part switch
                {
                    "edge" => Solid("#D8F2EE"),
                    "name" => Solid("#16282A"),
                    "sub" => Solid("#37585A"),
                    "gloss" => Gloss("#66E6FFF8", "#1133D3C4"),
                    _ => MetalBase("#5C7472", "#A9C8C4", "#E6F7F4", "#98BAB6", "#4C6462")
                };
            // The two confidential tiers use solid colors instead of gradients, and their gloss
            // part is a fully transparent solid brush.
            case "confidential":
                return part switch
                {
                    "edge" => Solid("#14B8A6"),
                    "name" => Solid("#D6F5F1"),
                    "sub" => Solid("#70A8A2"),
                    "gloss" => Solid("#00000000"),
                    _ => Solid("#080A0A")
                };
            case "confidentiallocked":
                return part switch
                {
                    "edge" => Solid("#333333"),
                    "name" => Solid("#8A8A8A"),
                    "sub" => Solid("#5E5E5E"),
                    "gloss" => Solid("#00000000"),
                    _ => Solid("#151517")
                };
            default:
                return part switch
                {
                    "edge" => Solid("#1C7E76"),
                    "name" => Solid("#E6FFFB"),
                    "sub" => Solid("#7FC4BC"),
                    "gloss" => Gloss("#2238E0D5", "#0A22CFC0"),
                    _ => MetalBase("#06171A", "#0A2F33", "#0E4348", "#0A2E32", "#041416")
                };
        }
    }

    /// <summary>
    /// Binding.DoNothing tells the binding engine to leave the source untouched when the target
    /// changes.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}

/// <summary>
/// Values are preformatted strings; YouAhead and Tie are independent flags with no check between
/// them.
/// </summary>
public sealed class CompareStatRow
{
    public string Label { get; init; } = "";
    public string YourValue { get; init; } = "";
    public string TheirValue { get; init; } = "";
    public bool YouAhead { get; init; }
    public bool Tie { get; init; }
}

public sealed class CompareTargetOption
{
    public string Key { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public bool IsGlobal { get; init; }

    /// <summary>
    /// Returning DisplayName lets item controls without a template show the readable name instead
    /// of the type name.
    /// </summary>
    public override string ToString() => DisplayName;
}
