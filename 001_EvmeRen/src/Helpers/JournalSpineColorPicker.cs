/*
 * Derives a spine color from a cover image. It decodes a small copy through ImageDecodeGate,
 * averages its pixels, then raises the saturation and clamps the lightness in HSL before returning
 * "#RRGGBB". Returns null for a missing path, an empty image or any error.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers.Imaging;

namespace EvmeRen.Helpers;

public static class JournalSpineColorPicker
{
    public static string? PickSpineHex(string? coverPath)
    {
        if (string.IsNullOrEmpty(coverPath) || !File.Exists(coverPath)) return null;
        try
        {
            var avg = ImageDecodeGate.Run<Color?>(() =>
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bi.UriSource = new Uri(coverPath, UriKind.Absolute);
                // Decoding only 32 pixels wide keeps the averaging loop small; the height scales
                // to match.
                bi.DecodePixelWidth = 32;
                // OnLoad reads the whole image during EndInit, so the file is not held open
                // afterwards.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.EndInit();
                bi.Freeze();

                // Bgra32 gives 4 bytes per pixel in B, G, R, A order, which the loop below
                // indexes. Alpha is left out of the average.
                var converted = new FormatConvertedBitmap(bi, PixelFormats.Bgra32, null, 0);
                var stride = converted.PixelWidth * 4;
                var pixels = new byte[stride * converted.PixelHeight];
                converted.CopyPixels(pixels, stride, 0);

                long r = 0, g = 0, b = 0;
                var count = pixels.Length / 4;
                if (count == 0) return (Color?)null;
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    b += pixels[i + 0];
                    g += pixels[i + 1];
                    r += pixels[i + 2];
                }
                return Color.FromRgb((byte)(r / count), (byte)(g / count), (byte)(b / count));
            });

            if (avg is null) return null;
            var c = avg.Value;
            RgbToHsl(c.R, c.G, c.B, out var h, out var s, out var l);
            // A neutral average has zero saturation, which is raised to 0.40 with hue 0. Gray
            // 128,128,128 has lightness of about 0.502, and comes out as #B24D4D, a muted red.
            s = Math.Max(s, 0.40f);
            l = Math.Clamp(l, 0.30f, 0.55f);
            var tinted = HslToRgb(h, s, l);
            return $"#{tinted.R:X2}{tinted.G:X2}{tinted.B:X2}";
        }
        catch { return null; }
    }

    private static void RgbToHsl(byte r, byte g, byte b, out float h, out float s, out float l)
    {
        float R = r / 255f, G = g / 255f, B = b / 255f;
        float max = Math.Max(R, Math.Max(G, B));
        float min = Math.Min(R, Math.Min(G, B));
        l = (max + min) / 2f;
        h = 0f; s = 0f;
        if (max != min)
        {
            var d = max - min;
            s = l > 0.5f ? d / (2f - max - min) : d / (max + min);
            // Hue is counted in sixths. Adding 6 when G < B wraps negative values, so dividing by
            // 6 gives a value from 0 to 1.
            if (max == R) h = (G - B) / d + (G < B ? 6 : 0);
            else if (max == G) h = (B - R) / d + 2;
            else h = (R - G) / d + 4;
            h /= 6f;
        }
    }

    private static Color HslToRgb(float h, float s, float l)
    {
        float r, g, b;
        if (s == 0f)
        {
            r = g = b = l;
        }
        else
        {
            float q = l < 0.5f ? l * (1f + s) : l + s - l * s;
            float p = 2f * l - q;
            r = HueToRgb(p, q, h + 1f / 3f);
            g = HueToRgb(p, q, h);
            b = HueToRgb(p, q, h - 1f / 3f);
        }
        // The casts truncate rather than round; 0.7012 × 255 = 178.8 becomes 178.
        return Color.FromRgb(
            (byte)(r * 255f),
            (byte)(g * 255f),
            (byte)(b * 255f));
    }

    /// <summary>
    /// Shifts t into range once, then reads the piecewise HSL ramp between p and q.
    /// </summary>
    private static float HueToRgb(float p, float q, float t)
    {
        if (t < 0f) t += 1f;
        if (t > 1f) t -= 1f;
        if (t < 1f / 6f) return p + (q - p) * 6f * t;
        if (t < 1f / 2f) return q;
        if (t < 2f / 3f) return p + (q - p) * (2f / 3f - t) * 6f;
        return p;
    }
}
