/*
 * Maps an achievement tier string (the bound value) and a part name (the converter parameter) to a
 * frozen WPF brush. Both strings are lowercased, a null or non-string value counts as "normal", a
 * missing parameter counts as "base", and unknown names fall to the default arms. The "medallion"
 * part ignores the tier, "icon" and "ring" share one three-stop gradient per tier, and the other
 * parts pick a solid colour, a gloss gradient or a five-stop metal gradient. Each call builds new
 * brushes through the private helpers, and every helper freezes its brush before returning it.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace EvmeRen.ViewModels.Pages;

public sealed class AchievementTierBrushConverter : IValueConverter
{
    public static readonly AchievementTierBrushConverter Instance = new();

    /// <summary>
    /// The hex string is parsed again on every call, because nothing here caches colours or
    /// brushes.
    /// </summary>
    private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// Runs diagonally from the top-left corner to the bottom-right corner, with stops at 0, 0.30,
    /// 0.50, 0.72 and 1, so the third colour sits exactly at the centre.
    /// </summary>
    private static LinearGradientBrush MetalBase(string a, string b, string c, string d, string e)
    {
        var lgb = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(1, 1) };
        lgb.GradientStops.Add(new GradientStop(C(a), 0.00));
        lgb.GradientStops.Add(new GradientStop(C(b), 0.30));
        lgb.GradientStops.Add(new GradientStop(C(c), 0.50));
        lgb.GradientStops.Add(new GradientStop(C(d), 0.72));
        lgb.GradientStops.Add(new GradientStop(C(e), 1.00));
        // A frozen brush is read-only and can be shared across threads.
        lgb.Freeze();
        return lgb;
    }

    private static LinearGradientBrush IconMetal(string hi, string mid, string lo)
    {
        var lgb = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(1, 1) };
        lgb.GradientStops.Add(new GradientStop(C(hi), 0.0));
        lgb.GradientStops.Add(new GradientStop(C(mid), 0.55));
        lgb.GradientStops.Add(new GradientStop(C(lo), 1.0));
        lgb.Freeze();
        return lgb;
    }

    /// <summary>
    /// Keeps the default centre and radius, so the inner colour at the centre blends to the outer
    /// colour at the edge.
    /// </summary>
    private static RadialGradientBrush Medallion(string inner, string outer)
    {
        var rgb = new RadialGradientBrush();
        rgb.GradientStops.Add(new GradientStop(C(inner), 0.0));
        rgb.GradientStops.Add(new GradientStop(C(outer), 1.0));
        rgb.Freeze();
        return rgb;
    }

    private static SolidColorBrush Solid(string hex)
    {
        var sb = new SolidColorBrush(C(hex));
        sb.Freeze();
        return sb;
    }

    /// <summary>
    /// Runs vertically, reaching mid at 0.45 and then full transparency at 0.50, which gives a
    /// sharp change halfway down; the bottom stop is black at alpha 0x40 (64 of 255).
    /// </summary>
    private static LinearGradientBrush Gloss(string top, string mid)
    {
        var lgb = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(0, 1) };
        lgb.GradientStops.Add(new GradientStop(C(top), 0.0));
        lgb.GradientStops.Add(new GradientStop(C(mid), 0.45));
        lgb.GradientStops.Add(new GradientStop(C("#00FFFFFF"), 0.50));
        lgb.GradientStops.Add(new GradientStop(C("#40000000"), 1.0));
        lgb.Freeze();
        return lgb;
    }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var theme = (value as string ?? "normal").ToLowerInvariant();
        var part = (parameter as string ?? "base").ToLowerInvariant();

        // This check comes first, so the medallion looks the same for every tier.
        if (part == "medallion") return Medallion("#2E2E2E", "#0A0A0A");

        // Icon and ring get identical brushes; a tier such as "normal" or any unknown tier gets
        // the grey default.
        if (part == "icon" || part == "ring")
        {
            return theme switch
            {
                "gold"       => IconMetal("#FFE486", "#E0AE36", "#996B10"),
                "silver"     => IconMetal("#FFFFFF", "#CFCFCF", "#8A8A8A"),
                "dark"       => IconMetal("#FF7A7A", "#C23030", "#7A1414"),
                "darklocked" => IconMetal("#8A8A8A", "#5E5E5E", "#3A3A3A"),
                _            => IconMetal("#DADADA", "#A8A8A8", "#7C7C7C"),
            };
        }

        // Any part that is not edge, name, sub or gloss gets the background brush for the tier,
        // and "base" is one of those parts.
        switch (theme)
        {
            case "gold":
                return part switch
                {
                    "edge" => Solid("#FFD86A"),
                    "name" => Solid("#3A2905"),
                    "sub"  => Solid("#5A430F"),
                    "gloss"=> Gloss("#3CFFFFFF", "#0CFFFFFF"),
                    _      => MetalBase("#5A3F0A", "#B5851F", "#F4CB45", "#A6760F", "#4A3308"),
                };
            case "silver":
                return part switch
                {
                    "edge" => Solid("#EDEDED"),
                    "name" => Solid("#2A2A2A"),
                    "sub"  => Solid("#4A4A4A"),
                    "gloss"=> Gloss("#66FFFFFF", "#11FFFFFF"),
                    _      => MetalBase("#6E6E6E", "#BFBFBF", "#FAFAFA", "#A8A8A8", "#5A5A5A"),
                };
            // The dark tiers use flat solid backgrounds instead of MetalBase, and their gloss is a
            // fully transparent solid brush rather than a Gloss gradient.
            case "dark":
                return part switch
                {
                    "edge" => Solid("#6E1212"),
                    "name" => Solid("#F2D6D6"),
                    "sub"  => Solid("#A87070"),
                    "gloss"=> Solid("#00000000"),
                    _      => Solid("#08080A"),
                };
            case "darklocked":
                return part switch
                {
                    "edge" => Solid("#333333"),
                    "name" => Solid("#8A8A8A"),
                    "sub"  => Solid("#5E5E5E"),
                    "gloss"=> Solid("#00000000"),
                    _      => Solid("#151517"),
                };
            default:
                return part switch
                {
                    "edge" => Solid("#262626"),
                    "name" => Solid("#E8E8E8"),
                    "sub"  => Solid("#8A8A8A"),
                    "gloss"=> Gloss("#10FFFFFF", "#05FFFFFF"),
                    _      => MetalBase("#0B0B0B", "#131313", "#1A1A1A", "#0E0E0E", "#050505"),
                };
        }
    }

    /// <summary>
    /// Binding.DoNothing leaves the source untouched, so the converter only works one way.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
