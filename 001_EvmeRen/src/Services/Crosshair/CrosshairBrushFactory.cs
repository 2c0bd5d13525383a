using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Models.Crosshair;

namespace EvmeRen.Services.Crosshair
{
    /// <summary>
    /// The brushes a crosshair is painted with. Solid and gradient brushes are frozen; the
    /// animated-cycle brush walks the hue wheel once every <see cref="CrosshairSpec.CycleSeconds"/>
    /// (starting from the primary colour's hue and keeping its alpha) until
    /// <see cref="StopAnimations"/> is called on it.
    /// </summary>
    public static class CrosshairBrushFactory
    {
        private static readonly Color FallbackFill = Color.FromArgb(0xFF, 0x00, 0xFF, 0x00);
        private static readonly Color FallbackOutline = Color.FromArgb(0xFF, 0x00, 0x00, 0x00);

        public static Brush Create(CrosshairSpec spec)
        {
            spec ??= new CrosshairSpec();
            var primary = ParseColor(spec.PrimaryColorHex, FallbackFill);
            switch (spec.ColorMode)
            {
                case CrosshairColorMode.LinearGradient:
                {
                    var secondary = ParseColor(spec.SecondaryColorHex, primary);
                    // The gradient runs across the reticle's box at GradientAngle degrees
                    // (0 = left to right, 90 = top to bottom).
                    double rad = spec.GradientAngle * Math.PI / 180.0;
                    double dx = Math.Cos(rad) / 2, dy = Math.Sin(rad) / 2;
                    var g = new LinearGradientBrush(primary, secondary, new Point(0.5 - dx, 0.5 - dy), new Point(0.5 + dx, 0.5 + dy));
                    g.Freeze();
                    return g;
                }
                case CrosshairColorMode.AnimatedCycle:
                {
                    var brush = new SolidColorBrush(primary);
                    var anim = new ColorAnimationUsingKeyFrames
                    {
                        Duration = TimeSpan.FromSeconds(Math.Max(0.5, spec.CycleSeconds)),
                        RepeatBehavior = RepeatBehavior.Forever,
                    };
                    const int steps = 6;
                    double startHue = Hue(primary);
                    for (int i = 0; i <= steps; i++)
                    {
                        var c = FromHue((startHue + 360.0 * i / steps) % 360.0, primary.A);
                        anim.KeyFrames.Add(new LinearColorKeyFrame(c, KeyTime.FromPercent((double)i / steps)));
                    }
                    brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
                    return brush;
                }
                default:
                {
                    var b = new SolidColorBrush(primary);
                    b.Freeze();
                    return b;
                }
            }
        }

        /// <summary>The outline tint at the outline's own opacity.</summary>
        public static Brush CreateOutline(CrosshairSpec spec)
        {
            spec ??= new CrosshairSpec();
            var b = new SolidColorBrush(ParseColor(spec.OutlineColorHex, FallbackOutline))
            {
                Opacity = Math.Clamp(double.IsNaN(spec.OutlineOpacity) ? 1 : spec.OutlineOpacity, 0, 1),
            };
            b.Freeze();
            return b;
        }

        /// <summary>Stop the hue cycle of a brush from <see cref="Create"/>; anything else is left alone.</summary>
        public static void StopAnimations(Brush? brush)
        {
            if (brush is SolidColorBrush s && !s.IsFrozen)
            {
                try { s.BeginAnimation(SolidColorBrush.ColorProperty, null); } catch { }
            }
        }

        private static Color ParseColor(string? hex, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            try { return (Color)ColorConverter.ConvertFromString(hex.Trim()); }
            catch { return fallback; }
        }

        private static double Hue(Color c)
        {
            double r = c.R / 255.0, g = c.G / 255.0, b = c.B / 255.0;
            double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), d = max - min;
            if (d == 0) return 0;
            double h = max == r ? ((g - b) / d) % 6 : max == g ? (b - r) / d + 2 : (r - g) / d + 4;
            h *= 60;
            return h < 0 ? h + 360 : h;
        }

        /// <summary>Fully saturated, full-value colour of the given hue.</summary>
        private static Color FromHue(double hue, byte alpha)
        {
            double x = 1 - Math.Abs((hue / 60.0) % 2 - 1);
            (double r, double g, double b) = (int)(hue / 60) switch
            {
                0 => (1d, x, 0d), 1 => (x, 1d, 0d), 2 => (0d, 1d, x), 3 => (0d, x, 1d), 4 => (x, 0d, 1d), _ => (1d, 0d, x),
            };
            return Color.FromArgb(alpha, (byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));
        }
    }
}
