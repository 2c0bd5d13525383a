using System.Windows;
using System.Windows.Media;

namespace EvmeRen.Helpers.Overlay;

/// <summary>
/// Builds the wash surface brushes for overlay widgets. With Metal on, returns a vertical stepped
/// highlight gradient of the accent colour, bright in the middle with levels falling off to shadow
/// at the edges. The shadow and highlight stops are derived from the accent colour itself via lerp
/// toward black or white, so each palette stays in its own hue. With Metal off, returns a flat
/// colour brush.
/// </summary>
public static class MetalBrushFactory
{
    public static Brush Build(Color baseColor, bool metal)
    {
        if (!metal)
        {
            var flat = new SolidColorBrush(baseColor);
            // Frozen brushes can be shared across threads and skip change tracking.
            flat.Freeze();
            return flat;
        }
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
        };
        // Stops are symmetric around 0.5: shadow, base, highlight, peak, highlight, base, shadow,
        // with the bottom edge darker (0.55) than the top (0.45).
        brush.GradientStops.Add(new GradientStop(Darken(baseColor, 0.45), 0));
        brush.GradientStops.Add(new GradientStop(baseColor, 0.16));
        brush.GradientStops.Add(new GradientStop(Lighten(baseColor, 0.70), 0.42));
        brush.GradientStops.Add(new GradientStop(Lighten(baseColor, 0.95), 0.50));
        brush.GradientStops.Add(new GradientStop(Lighten(baseColor, 0.70), 0.58));
        brush.GradientStops.Add(new GradientStop(baseColor, 0.84));
        brush.GradientStops.Add(new GradientStop(Darken(baseColor, 0.55), 1));
        brush.Freeze();
        return brush;
    }

    private static Color Lighten(Color c, double t) => Lerp(c, 255, 255, 255, t);

    private static Color Darken(Color c, double t) => Lerp(c, 0, 0, 0, t);

    /// <summary>
    /// t is the fraction of the way toward the target channel; alpha is kept. Example: R 100
    /// lightened by 0.70 gives 100 + 155 * 0.70 = 208 (truncated).
    /// </summary>
    private static Color Lerp(Color c, int tr, int tg, int tb, double t)
    {
        byte r = (byte)(c.R + (tr - c.R) * t);
        byte g = (byte)(c.G + (tg - c.G) * t);
        byte b = (byte)(c.B + (tb - c.B) * t);
        return Color.FromArgb(c.A, r, g, b);
    }
}
