/*
 * Renders a brand name as vector text for use where no logo image exists: upper-cased, bold Segoe
 * UI at 64 units, and cropped to the ink. Results are cached per trimmed, upper-cased name under a
 * lock, so each name is built once. The cache also holds null for text that yields no glyphs or
 * whose build throws.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Media;

namespace EvmeRen.Helpers.Rig;

public static class RigBrandWordmark
{
    private static readonly Dictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();
    private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(237, 237, 237));
    private const double EmSize = 64;

    /// <summary>
    /// Freezing the shared brush lets the frozen drawings that use it be used on any thread.
    /// </summary>
    static RigBrandWordmark() => Ink.Freeze();

    public static ImageSource? For(string? brandName)
    {
        if (string.IsNullOrWhiteSpace(brandName)) return null;
        var key = brandName.Trim().ToUpperInvariant();
        if (key.Length == 0) return null;

        lock (Gate)
        {
            if (Cache.TryGetValue(key, out var known)) return known;
            ImageSource? built = null;
            try
            {
                built = Build(key);
            }
            catch
            {
                built = null;
            }
            Cache[key] = built;
            return built;
        }
    }

    private static ImageSource? Build(string text)
    {
        var typeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
            FontWeights.Bold, FontStretches.Normal);
        var formatted = new FormattedText(text, CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, typeface, EmSize, Ink, 1.0);

        var glyphs = formatted.BuildGeometry(new Point(0, 0));
        if (glyphs == null || glyphs.IsEmpty()) return null;

        var bounds = glyphs.Bounds;
        if (bounds.Width <= 0 || bounds.Height <= 0) return null;

        // Tight-crop so the image is exactly the ink, the same shape a logo PNG has.
        var group = new TransformGroup();
        // Moving the top-left of the bounds to the origin drops the space the font's line box
        // leaves above and beside the glyphs.
        group.Children.Add(new TranslateTransform(-bounds.X, -bounds.Y));
        glyphs.Transform = group;

        var drawing = new GeometryDrawing(Ink, null, glyphs);
        drawing.Freeze();
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }
}
