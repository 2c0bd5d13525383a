using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace EvmeRen.ViewModels.Pages;

/// <summary>
/// Platform key → brand brush.
/// `parameter`: band (gradient BandStart → BandEnd), accentdim (Accent at
/// reduced opacity), anything else the solid Accent. Unknown keys use a
/// neutral fallback palette. Brushes are frozen and cached per key and scope.
/// </summary>
public sealed class PlatformBrandBrushConverter : IValueConverter
{
    /// <summary>
    /// A single shared instance lets XAML reference the converter through x:Static.
    /// </summary>
    public static readonly PlatformBrandBrushConverter Instance = new();

    /// <summary>Brand tones: band gradient stops plus accent.</summary>
    private readonly record struct Palette(string BandStart, string BandEnd, string Accent);

    private static readonly Dictionary<string, Palette> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["steam"]    = new Palette("#2A475E", "#1B2838", "#66C0F4"),
        ["gog"]      = new Palette("#86328A", "#4E1B52", "#C46BC8"),
        ["epic"]     = new Palette("#3A5A8A", "#1C1C1C", "#8AB4F0"),
        ["xbox"]     = new Palette("#107C10", "#0A4F0A", "#6BD86B"),
        ["discord"]  = new Palette("#5865F2", "#3C45A5", "#8C93F0"),
        ["psn"]      = new Palette("#2E6BD1", "#14306A", "#5B9BFF"),
        ["valdemex"]  = new Palette("#1F6FB2", "#0E2F4D", "#4FA8E0"),
        ["ea"]       = new Palette("#B5202E", "#5A0E15", "#FF6B78"),
        ["itch"]     = new Palette("#FA5C5C", "#8A2020", "#FF8A8A"),
        ["battlenet"]= new Palette("#148EFF", "#0A3E7A", "#5AACFF"),
        ["riot"]     = new Palette("#B5292C", "#5A1315", "#FF6F72"),
        ["nintendo"] = new Palette("#C21A12", "#5E0C08", "#FF6B63"),
        ["retro"]    = new Palette("#8C5523", "#432910", "#D08A45"),
        ["retroachievements"] = new Palette("#8C5523", "#432910", "#D08A45")
    };

    // Neutral when the key isn't in Map (manual accounts, unknown platform keys).
    private static readonly Palette Fallback = new("#2A2A2A", "#161616", "#3FBF6F");

    /// <summary>
    /// The cache is keyed on "key|scope", so each key and scope pair builds its brush once. Unknown
    /// keys are cached too, each under its own entry.
    /// </summary>
    private static readonly Dictionary<string, Brush> Cache = new();

    private static Color Hex(string s) => (Color)ColorConverter.ConvertFromString(s);

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The key is lowercased but not trimmed. A key with surrounding spaces therefore misses
        // Map and gets the fallback palette.
        var key   = (value?.ToString() ?? "").ToLowerInvariant();
        var scope = (parameter?.ToString() ?? "accent").ToLowerInvariant();

        var cacheKey = key + "|" + scope;
        if (Cache.TryGetValue(cacheKey, out var cached)) return cached;

        var p = Map.TryGetValue(key, out var hit) ? hit : Fallback;
        // An unrecognised scope string uses the solid accent, the same as the default "accent".
        Brush b = scope switch
        {
            "band"      => new LinearGradientBrush(Hex(p.BandStart), Hex(p.BandEnd), 0),
            "accentdim" => new SolidColorBrush(Color.FromArgb(0x59, Hex(p.Accent).R, Hex(p.Accent).G, Hex(p.Accent).B)),
            _           => new SolidColorBrush(Hex(p.Accent))
        };

        // The brush is frozen before it is cached, because one instance is handed to every
        // binding.
        b.Freeze();
        Cache[cacheKey] = b;
        return b;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => System.Windows.DependencyProperty.UnsetValue;

    /// <summary>Looks up the brand tones for a platform key; empty strings when unknown.</summary>
    public static bool TryGetBrandTones(string? platformKey, out string bandStart, out string bandEnd, out string accent)
    {
        // Unlike Convert, this trims the key. It does not apply the fallback palette: unknown keys
        // return false with empty strings.
        if (!string.IsNullOrWhiteSpace(platformKey) && Map.TryGetValue(platformKey.Trim(), out var p))
        {
            bandStart = p.BandStart;
            bandEnd = p.BandEnd;
            accent = p.Accent;
            return true;
        }

        bandStart = bandEnd = accent = string.Empty;
        return false;
    }
}
