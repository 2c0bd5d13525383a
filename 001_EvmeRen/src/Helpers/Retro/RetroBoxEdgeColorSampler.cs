/*
 * Derives colours for the sides and back of a 3D box from the edges of its front cover image.
 * Sample checks a per-image cache, runs Compute through ImageDecodeGate and stores only non-null
 * results. Compute averages the outermost pixel column or row on each side. It fills any fully
 * transparent side with the mean of the others, then darkens every colour.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers.Imaging;

namespace EvmeRen.Helpers.Retro;

public static class RetroBoxEdgeColorSampler
{
    private const double SideFactor = 0.55;
    private const double BackFactor = 0.63;
    private const byte MinUsableAlpha = 24;

    /// <summary>
    /// Keyed weakly on the ImageSource, so an entry lasts only while that image object is alive and
    /// nothing has to remove it.
    /// </summary>
    private static readonly ConditionalWeakTable<ImageSource, Result> _cache = new();

    /// <summary>
    /// Every colour here is already darkened and fully opaque, since it is built with
    /// Color.FromRgb.
    /// </summary>
    public sealed class Result
    {
        public Color Left;
        public Color Right;
        public Color Top;
        public Color Bottom;
        public Color Back;
    }

    public static Result? Sample(ImageSource? front)
    {
        // Only BitmapSource images can be sampled; null and other ImageSource kinds return null.
        if (front is not BitmapSource bitmap) return null;
        if (_cache.TryGetValue(front!, out var cached)) return cached;

        Result? computed;
        try
        {
            computed = ImageDecodeGate.Run(() => Compute(bitmap));
        }
        catch
        {
            // Any failure during decode or sampling gives null, which is not cached, so a later
            // call tries again.
            computed = null;
        }

        if (computed != null)
        {
            // Add throws ArgumentException when another thread cached the same image first; that
            // stored result is then returned instead.
            try { _cache.Add(front!, computed); }
            catch (ArgumentException) { _cache.TryGetValue(front!, out computed); }
        }

        return computed;
    }

    private static Result? Compute(BitmapSource bitmap)
    {
        int width = bitmap.PixelWidth;
        int height = bitmap.PixelHeight;
        if (width <= 0 || height <= 0) return null;

        // Normalise to BGRA32 ONCE rather than setting an octet stride on the source: a 24bpp source's
        // scanline is DWORD-aligned (width*3 padded up to a multiple of 4), so a 3-byte-per-pixel stride
        // would misread every row past the first whenever width*3 isn't already 4-aligned.
        var converted = new FormatConvertedBitmap();
        converted.BeginInit();
        converted.Source = bitmap;
        converted.DestinationFormat = PixelFormats.Bgra32;
        converted.EndInit();
        if (converted.CanFreeze) converted.Freeze();

        // One BGRA pixel per row of the 1-pixel-wide strip, so a stride of 4 bytes fits exactly;
        // Row's buffer likewise holds one full scanline.
        var columnBuffer = new byte[4 * height];
        Color? Column(int x)
        {
            converted.CopyPixels(new Int32Rect(x, 0, 1, height), columnBuffer, 4, 0);
            return AverageBgra(columnBuffer, height);
        }

        var rowBuffer = new byte[4 * width];
        Color? Row(int y)
        {
            converted.CopyPixels(new Int32Rect(0, y, width, 1), rowBuffer, width * 4, 0);
            return AverageBgra(rowBuffer, width);
        }

        var facingLeft = Column(0);
        var facingRight = Column(width - 1);
        var facingTop = Row(0);
        var facingBottom = Row(height - 1);

        var candidates = new List<Color>(4);
        if (facingLeft != null) candidates.Add(facingLeft.Value);
        if (facingRight != null) candidates.Add(facingRight.Value);
        if (facingTop != null) candidates.Add(facingTop.Value);
        if (facingBottom != null) candidates.Add(facingBottom.Value);
        // If all four edges are transparent there is no colour to start from, and the whole result
        // is null.
        if (candidates.Count == 0) return null;

        // A side whose whole strip is transparent has no colour to sample - fall back to the art's
        // overall average rather than leaving black.
        var overall = AverageOf(candidates);

        var left = facingLeft ?? overall;
        var right = facingRight ?? overall;
        var top = facingTop ?? overall;
        var bottom = facingBottom ?? overall;

        // Sides keep 55% of each channel and the back keeps 63% of the four-edge mean, with the
        // byte casts truncating. Example: edge reds of 100, 200, 100 and 200 average 150, and 150
        // × 0.63 = 94.5 gives a back red of 94.
        return new Result
        {
            Left = Darken(left, SideFactor),
            Right = Darken(right, SideFactor),
            Top = Darken(top, SideFactor),
            Bottom = Darken(bottom, SideFactor),
            Back = Darken(AverageFour(left, right, top, bottom), BackFactor),
        };
    }

    private static Color? AverageBgra(byte[] buffer, int pixelCount)
    {
        if (pixelCount <= 0) return null;

        long sumB = 0, sumG = 0, sumR = 0;
        int opaqueCount = 0;
        for (int i = 0; i < pixelCount; i++)
        {
            int offset = i * 4;
            // Pixels with alpha below 24 are left out; the kept pixels count equally whatever
            // their alpha.
            if (buffer[offset + 3] < MinUsableAlpha) continue;
            sumB += buffer[offset];
            sumG += buffer[offset + 1];
            sumR += buffer[offset + 2];
            opaqueCount++;
        }

        // A strip with no kept pixel returns null, so Compute can substitute the overall colour.
        if (opaqueCount == 0) return null;
        return Color.FromRgb((byte)(sumR / opaqueCount), (byte)(sumG / opaqueCount), (byte)(sumB / opaqueCount));
    }

    private static Color AverageOf(List<Color> colors)
    {
        long r = 0, g = 0, b = 0;
        foreach (var c in colors)
        {
            r += c.R;
            g += c.G;
            b += c.B;
        }
        int n = colors.Count;
        // The list is never empty here, because Compute returns early when there are no
        // candidates; integer division truncates each channel.
        return Color.FromRgb((byte)(r / n), (byte)(g / n), (byte)(b / n));
    }

    private static Color AverageFour(Color a, Color b, Color c, Color d) => Color.FromRgb(
        (byte)((a.R + b.R + c.R + d.R) / 4),
        (byte)((a.G + b.G + c.G + d.G) / 4),
        (byte)((a.B + b.B + c.B + d.B) / 4));

    private static Color Darken(Color color, double factor) => Color.FromRgb(
        (byte)(color.R * factor),
        (byte)(color.G * factor),
        (byte)(color.B * factor));
}
