namespace EvmeRen.Helpers;

using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers.Imaging;

/// <summary>
/// WCAG contrast-and-decision math behind the dashboard hero's adaptive dim.
/// </summary>
/// <remarks>
/// Samples the backdrop behind the hero text, either an accent-colored glow
/// over the panel background or a decoded background image, as relative
/// luminances, then decides whether to use dark or light text and how much
/// wash (white for dark text, black for light text) keeps the muted text at
/// or above 4.5:1, capped at <see cref="MaxScrim"/>.
/// </remarks>
public static class HeroContrast
{
    // Panel background - the dominant field the hero text sits on.
    private static readonly Color PanelBase = Color.FromRgb(0x0D, 0x0D, 0x0E);

    // The hero text tones.
    public static readonly Color LightBody  = Color.FromRgb(0xF5, 0xF5, 0xF5);
    /// <summary>
    /// Secondary text tone for light text; Decide tests this muted tone, not the body tone, so the
    /// wash is sized for the weaker-contrast text.
    /// </summary>
    public static readonly Color LightMuted = Color.FromRgb(0xD2, 0xD2, 0xD2);
    public static readonly Color DarkBody   = Color.FromRgb(0x0F, 0x0F, 0x10);
    public static readonly Color DarkMuted  = Color.FromRgb(0x33, 0x33, 0x3A);

    // WCAG 1.4.3 normal-text minimum.
    private const double LegibleRatio = 4.5;

    // Upper bound on the wash: if the ratio still fails at this opacity,
    // this opacity is returned anyway.
    private const double MaxScrim = 0.35;

    // Sample window, as 0..1 fractions of the full frame.
    private const double TextX0 = 0.08;
    /// <summary>
    /// The text window spans x 0.08..0.97 and y 0.30..0.72; SampleColorMode hard-codes the widths
    /// 0.89 and 0.42 from these bounds.
    /// </summary>
    private const double TextX1 = 0.97;
    private const double TextY0 = 0.30;
    private const double TextY1 = 0.72;

    /// <summary>
    /// Relative luminance of an sRGB color per WCAG 2.x: linearize each 8-bit
    /// channel, weight 0.2126 R + 0.7152 G + 0.0722 B. Returned value is
    /// 0 (black) to 1 (white), linear-light.
    /// </summary>
    public static double RelativeLuminance(Color c)
    {
        double Ch(byte v)
        {
            double x = v / 255.0;
            // Below 0.04045 the sRGB curve is linear, so the power curve is only applied above it.
            return x <= 0.04045 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Ch(c.R) + 0.7152 * Ch(c.G) + 0.0722 * Ch(c.B);
    }

    /// <summary>
    /// WCAG 2.x contrast ratio of two relative luminances:
    /// (lighter + 0.05) / (darker + 0.05), in 1..21.
    /// </summary>
    public static double ContrastRatio(double a, double b)
    {
        double lighter = Math.Max(a, b);
        double darker = Math.Min(a, b);
        return (lighter + 0.05) / (darker + 0.05);
    }

    // Opaque sRGB result of compositing fg over bg at fg's own alpha
    // (standard "over" compositing).
    private static Color Over(Color fg, Color bg)
    {
        double a = fg.A / 255.0;
        // Fully opaque or fully transparent foregrounds skip the blend, so no rounding can shift
        // those colors.
        if (a >= 1.0)
            return Color.FromRgb(fg.R, fg.G, fg.B);
        if (a <= 0.0)
            return Color.FromRgb(bg.R, bg.G, bg.B);

        return Color.FromRgb(
            (byte)Math.Round(fg.R * a + bg.R * (1.0 - a)),
            (byte)Math.Round(fg.G * a + bg.G * (1.0 - a)),
            (byte)Math.Round(fg.B * a + bg.B * (1.0 - a)));
    }

    // Accent glow alpha (0..255) at a normalized distance g from the center
    // (0 = center, 1 = edge): piecewise-linear ramp 180 -> 98 at g=0.5 -> 30 at g=1.
    private static double WashAlpha(double g)
    {
        // Example: g = 0.25 gives 180 - 82 * 0.5 = 139; g = 0.75 gives 98 - 68 * 0.5 = 64.
        if (g <= 0.0)
            return 180;
        if (g >= 1.0)
            return 30;
        if (g <= 0.5)
            return 180 + -82 * (g / 0.5);
        return 98 + -68 * ((g - 0.5) / 0.5);
    }

    /// <summary>
    /// Relative luminances of an 11x5 sweep over the text region for a
    /// color-mode backdrop: the accent glow, faded by distance from the
    /// center, composited over the panel background.
    /// </summary>
    public static double[] SampleColorMode(Color accent)
    {
        var luminances = new double[11 * 5];
        int n = 0;
        for (int x = 0; x < 11; x++)
        {
            for (int y = 0; y < 5; y++)
            {
                // Cell centers of an 11x5 grid inside the text window; x = 0 gives 0.08 + 0.89 *
                // (0.5 / 11), about 0.12.
                double cx = TextX0 + 0.89 * ((x + 0.5) / 11.0);
                double cy = TextY0 + 0.42 * ((y + 0.5) / 5.0);

                // Distance from the frame center scaled by 0.78, so a point 0.78 away reaches g =
                // 1 and the faintest glow; the Min clamps farther points.
                double gx = (cx - 0.5) / 0.78;
                double gy = (cy - 0.5) / 0.78;
                double a = WashAlpha(Math.Min(1.0, Math.Sqrt(gx * gx + gy * gy)));

                // Rounded to a byte because the composite works on 8-bit alpha, the same as the
                // rendered glow.
                byte alpha = (byte)Math.Round(a);
                luminances[n++] = RelativeLuminance(Over(Color.FromArgb(alpha, accent.R, accent.G, accent.B), PanelBase));
            }
        }
        return luminances;
    }

    /// <summary>
    /// Relative luminances of a decoded backdrop image, with the overall dim
    /// already applied, for a background-image mode backdrop. The image is
    /// decoded at a height of 32 pixels behind <c>ImageDecodeGate</c> and the
    /// middle half of its rows is sampled. <see langword="null"/> on an empty
    /// path, a missing file or an undecodable image.
    /// </summary>
    public static double[]? SampleImage(string path, double dim = 0)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        try
        {
            // Any exception from the gate or the decode gives null, the same as a missing image.
            return ImageDecodeGate.Run(() => DecodeAndSample(path, dim));
        }
        catch
        {
            return null;
        }
    }

    private static double[]? DecodeAndSample(string path, double dim)
    {
        var img = GatedBitmap.FromUri(path, 32, 0);
        if (img is null)
            return null;
        // Converted to Bgra32 so the byte reads below can assume B, G, R, A order at 4 bytes per
        // pixel.
        var bgra = new FormatConvertedBitmap(img, PixelFormats.Bgra32, null, 0);
        bgra.Freeze();

        int w = bgra.PixelWidth;
        int h = bgra.PixelHeight;
        if (w <= 0 || h <= 0)
            return null;

        int stride = w * 4;
        var pixels = new byte[stride * h];
        bgra.CopyPixels(pixels, stride, 0);

        // Middle half of the rows.
        int y0 = h >= 4 ? h / 4 : 0;
        int y1 = h >= 4 ? h - h / 4 : h;
        if (y1 <= y0)
        {
            y0 = 0;
            y1 = h;
        }

        // dim is a 0..1 opacity; out-of-range values are clamped so the byte cast cannot wrap.
        byte dimAlpha = (byte)Math.Clamp(Math.Round(dim * 255.0), 0, 255);

        var luminances = new double[(y1 - y0) * w];
        int n = 0;
        for (int py = y0; py < y1; py++)
        {
            int row = py * stride;
            for (int px = 0; px < w; px++)
            {
                int i = row + px * 4;
                var photo = Color.FromArgb(pixels[i + 3], pixels[i + 2], pixels[i + 1], pixels[i]);
                // Transparent photo pixels show the panel background, as on screen, before the dim
                // is applied.
                var backdrop = Over(photo, PanelBase);

                var color = dimAlpha > 0
                    ? Over(Color.FromArgb(dimAlpha, 0, 0, 0), backdrop)
                    : backdrop;

                luminances[n++] = RelativeLuminance(color);
            }
        }

        return n > 0 ? luminances : null;
    }

    // Linear-light luminance of a backdrop of the given linear luminance after
    // a white or black wash at the given opacity, blended in gamma-encoded space.
    private static double Washed(double luminance, double opacity, bool white)
    {
        // Re-encodes the linear luminance to gamma space so the wash mixes the way the rendered
        // overlay blends.
        double lin = luminance <= 0.0031308
            ? luminance * 12.92
            : 1.055 * Math.Pow(luminance, 1.0 / 2.4) - 0.055;
        double mixed = lin * (1.0 - opacity) + (white ? 1.0 : 0.0) * opacity;
        mixed = Math.Clamp(mixed, 0.0, 1.0);
        return mixed <= 0.04045 ? mixed / 12.92 : Math.Pow((mixed + 0.055) / 1.055, 2.4);
    }

    /// <summary>
    /// Picks dark-vs-light text against the mean luminance, then the smallest
    /// wash opacity (in steps of 0.01, up to MaxScrim) at which the muted text
    /// clears 4.5:1 against every washed sample. Returns (bright, MaxScrim)
    /// when nothing up to MaxScrim passes.
    /// </summary>
    public static (bool Bright, double Opacity) Decide(double[] luminances)
    {
        // With no samples this gives light text and no wash.
        if (luminances is null || luminances.Length == 0)
            return (false, 0.0);

        double sum = 0;
        foreach (double lin in luminances)
            sum += lin;
        double mean = sum / luminances.Length;

        double crLight = ContrastRatio(mean, RelativeLuminance(DarkBody));
        double crDark = ContrastRatio(mean, RelativeLuminance(LightBody));
        // Dark text wins when it contrasts more with the mean; ties go to light text.
        bool bright = crLight > crDark;

        double mutedLuminance = RelativeLuminance(bright ? DarkMuted : LightMuted);

        // Steps 0.00..0.35 inclusive, 36 candidates; the first passing step is the smallest
        // opacity that works.
        for (int step = 0; step <= (int)Math.Round(MaxScrim * 100); step++)
        {
            double candidate = step / 100.0;

            double worstRatio = double.MaxValue;
            foreach (double lin in luminances)
            {
                // A white wash goes with dark text and a black wash with light text, both pushing
                // the backdrop away from the text.
                double ratio = ContrastRatio(Washed(lin, candidate, bright), mutedLuminance);

                if (ratio < worstRatio)
                    worstRatio = ratio;
            }

            if (worstRatio >= LegibleRatio)
                return (bright, candidate);
        }

        // At MaxScrim the worst sample can still be below 4.5:1.
        return (bright, MaxScrim);
    }
}
