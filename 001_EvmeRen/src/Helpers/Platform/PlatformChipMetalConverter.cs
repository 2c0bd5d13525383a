/*
 * Turns a bound platform key into a frozen metallic gradient brush for a chip, caching one brush
 * per trimmed key, ignoring case, under a lock. Build looks in a local table of fixed tones first,
 * then asks PlatformBrandBrushConverter.TryGetBrandTones, lifting the brand colour 35% toward its
 * specular tone before shaping the gradient. Unknown keys and any exception fall back to a green
 * metal brush, preferring the application's MetallicGreenBrush resource. ConvertBack returns
 * UnsetValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Helpers.Platform;

/// <summary>
/// Metallic chip brush for a platform key, built from the platform's brand tones and cached per key.
/// </summary>
public sealed class PlatformChipMetalConverter : IValueConverter
{
    public static readonly PlatformChipMetalConverter Instance = new();

    static readonly Dictionary<string, Brush> Cache = new(StringComparer.OrdinalIgnoreCase);
    static readonly object Gate = new();

    static readonly Dictionary<string, (string Brand, string Specular)> AchromaticBrands = new(StringComparer.OrdinalIgnoreCase)
    {
        ["epic"] = ("#D0D0D0", "#FFFFFF")
    };

    const string CrGreenHex = "#00C853";
    const string CrGreenSpecularHex = "#7DF7A8";
    const double AccentLift = 0.35;

    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null becomes an empty key that is cached like any other, and trimming lets keys that
        // differ only by surrounding spaces share one entry.
        var key = (value?.ToString() ?? string.Empty).Trim();
        try
        {
            // Lookup and insert happen under one lock, so concurrent calls build at most one brush
            // per key.
            lock (Gate)
            {
                if (Cache.TryGetValue(key, out var hit))
                    return hit;

                var brush = Build(key);
                Cache[key] = brush;
                return brush;
            }
        }
        catch
        {
            // A brush returned after an exception is not cached, so the next call for that key
            // tries to build again.
            return GreenMetal();
        }
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        DependencyProperty.UnsetValue;

    static Brush Build(string platformKey)
    {
        if (AchromaticBrands.TryGetValue(platformKey, out var tones))
            return Metal(Hex(tones.Brand), Hex(tones.Specular));

        if (!PlatformBrandBrushConverter.TryGetBrandTones(
                platformKey,
                out var normalizedBrand,
                out _,
                out var normalizedSpecular))
            return GreenMetal();

        var brand = Hex(normalizedBrand);
        var specular = Hex(normalizedSpecular);
        // For a brand channel of 100, a specular channel of 200 and a lift of 0.35, the accent
        // channel is 100 + 100 × 0.35 = 135.
        var accent = Blend(brand, specular, AccentLift);
        return Metal(accent, specular);
    }

    static Brush GreenMetal()
    {
        try
        {
            // A theme resource wins over the built-in green, and lookup errors are swallowed so a
            // brush is still returned.
            if (Application.Current?.TryFindResource("MetallicGreenBrush") is Brush fromResource)
                return fromResource;
        }
        catch
        {
        }

        return Metal(Hex(CrGreenHex), Hex(CrGreenSpecularHex));
    }

    static Brush Metal(Color brand, Color specular)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0.15, 1)
        };
        // The stops run from dark (28% of brand) up to the specular highlight at 0.42, then fall
        // back to 32% along a slightly tilted vertical axis.
        brush.GradientStops.Add(new GradientStop(Scale(brand, 0.28), 0));
        brush.GradientStops.Add(new GradientStop(Scale(brand, 0.80), 0.18));
        brush.GradientStops.Add(new GradientStop(specular, 0.42));
        brush.GradientStops.Add(new GradientStop(brand, 0.60));
        brush.GradientStops.Add(new GradientStop(Scale(brand, 0.60), 0.82));
        brush.GradientStops.Add(new GradientStop(Scale(brand, 0.32), 1));
        // A frozen brush can be shared by every binding that reads it from the cache.
        brush.Freeze();
        return brush;
    }

    static Color Hex(string s) => (Color)ColorConverter.ConvertFromString(s);

    /// <summary>
    /// Alpha is kept. A channel of 200 at 0.28 gives 56, and the clamp caps factors above 1 at 255.
    /// </summary>
    static Color Scale(Color c, double factor) => Color.FromArgb(
        c.A,
        (byte)Math.Clamp(Math.Round(c.R * factor), 0, 255),
        (byte)Math.Clamp(Math.Round(c.G * factor), 0, 255),
        (byte)Math.Clamp(Math.Round(c.B * factor), 0, 255));

    static Color Blend(Color from, Color to, double amount)
    {
        // With t clamped to 0..1, each result channel lies between the two inputs, so no byte
        // clamp is needed.
        var t = Math.Clamp(amount, 0, 1);
        return Color.FromArgb(
            from.A,
            (byte)Math.Round(from.R + (to.R - from.R) * t),
            (byte)Math.Round(from.G + (to.G - from.G) * t),
            (byte)Math.Round(from.B + (to.B - from.B) * t));
    }
}
