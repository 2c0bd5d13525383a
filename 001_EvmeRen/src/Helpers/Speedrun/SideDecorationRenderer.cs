/*
 * Turns side-decoration settings into WPF visuals. An image decoration becomes an Image sized from
 * a base width, and a text decoration becomes a bold TextBlock whose brush and shadow follow the
 * decoration's effect name. A separate helper builds a uniformly stretched background brush. Image
 * files go through the shared decoded-bitmap cache, capped at 1600 pixels for backgrounds and 1200
 * for decorations, and a load failure yields null instead of throwing. ApplyDecorScale resizes an
 * already built visual with the same formulas used at construction.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Helpers.Speedrun
{
    public static class SideDecorationRenderer
    {
        public const double DecorImageBaseWidth = 160.0;
        /// <summary>
        /// Returns null for a blank path, a missing file, a failed decode or any exception; the
        /// brush is frozen so it is read-only and usable from other threads.
        /// </summary>
        public static Brush? BuildBackgroundBrush(string path, double scale)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                var bmp = DecodedBitmapCache.Get(path, 1600);
                if (bmp == null) return null;
                var brush = new ImageBrush(bmp)
                {
                    Stretch = Stretch.Uniform,
                    AlignmentX = AlignmentX.Center,
                    AlignmentY = AlignmentY.Center
                };
                // Scale 1.5 enlarges the image 1.5 times about the brush center; zero, negative or
                // values within 0.001 of 1 keep the plain uniform fit.
                if (scale > 0 && Math.Abs(scale - 1.0) > 0.001)
                    brush.RelativeTransform = new ScaleTransform(scale, scale, 0.5, 0.5);
                brush.Freeze();
                return brush;
            }
            catch { return null; }
        }
        /// <summary>
        /// Kind "text" in any case goes to the text builder; every other kind is treated as an
        /// image and returns null when that image can't be loaded.
        /// </summary>
        public static FrameworkElement? BuildDecorationVisual(SideDecoration? d)
        {
            if (d == null) return null;
            if (string.Equals(d.Kind, "text", StringComparison.OrdinalIgnoreCase))
                return BuildTextVisual(d);

            var bmp = BuildDecorBitmap(d.ImagePath);
            if (bmp == null) return null;
            // Width is the 160 base times the scale floored at 0.05, so scale 2 gives 320 and
            // scale 0 gives 8; height follows from the uniform stretch.
            return new Image
            {
                Source = bmp,
                Width = DecorImageBaseWidth * Math.Max(0.05, d.Scale),
                Stretch = Stretch.Uniform
            };
        }

        /// <summary>
        /// Elements that are neither Image nor TextBlock are left unchanged.
        /// </summary>
        public static void ApplyDecorScale(FrameworkElement? el, SideDecoration d)
        {
            if (el == null || d == null) return;
            if (el is Image img)
            {
                img.Width = DecorImageBaseWidth * Math.Max(0.05, d.Scale);
            }
            else if (el is TextBlock tb)
            {
                // Font size 20 at scale 0.5 becomes 10, and the result never drops below 4.
                tb.FontSize = Math.Max(4.0, d.FontSize * Math.Max(0.05, d.Scale));
            }
        }

        public static ImageSource? BuildDecorBitmap(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                return DecodedBitmapCache.Get(path, 1200);
            }
            catch { return null; }
        }

        public static TextBlock BuildTextVisual(SideDecoration d)
        {
            var tb = new TextBlock
            {
                Text = d.Text ?? "",
                FontSize = Math.Max(4.0, d.FontSize * Math.Max(0.05, d.Scale)),
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.NoWrap,
                Foreground = BuildTextBrush(d)
            };
            // A blank family name goes straight to the default font, and if building the requested
            // family throws, the default is used instead.
            try
            {
                tb.FontFamily = new FontFamily(string.IsNullOrWhiteSpace(d.FontFamily) ? "Segoe UI" : d.FontFamily);
            }
            catch
            {
                tb.FontFamily = new FontFamily("Segoe UI");
            }
            var effect = BuildTextEffect(d);
            if (effect != null) tb.Effect = effect;
            return tb;
        }

        public static Brush BuildTextBrush(SideDecoration d)
        {
            // Effect names are lowercased, with null treated as "none". "metal" ignores ColorHex
            // and uses a fixed four-stop vertical gradient, "gradient" fades from the parsed color
            // at the top to white at the bottom, and anything else is a solid brush of the parsed
            // color.
            string kind = (d.Effect ?? "none").ToLowerInvariant();
            if (kind == "metal")
            {
                var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
                g.GradientStops.Add(new GradientStop(Color.FromRgb(0xF7, 0xF9, 0xFC), 0.0));
                g.GradientStops.Add(new GradientStop(Color.FromRgb(0xB8, 0xBE, 0xC8), 0.45));
                g.GradientStops.Add(new GradientStop(Color.FromRgb(0x6E, 0x76, 0x82), 0.55));
                g.GradientStops.Add(new GradientStop(Color.FromRgb(0xD7, 0xDD, 0xE6), 1.0));
                g.Freeze();
                return g;
            }
            Color baseColor = ParseColor(d.ColorHex, Colors.White);
            if (kind == "gradient")
            {
                var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
                g.GradientStops.Add(new GradientStop(baseColor, 0.0));
                g.GradientStops.Add(new GradientStop(Colors.White, 1.0));
                g.Freeze();
                return g;
            }
            var sb = new SolidColorBrush(baseColor);
            sb.Freeze();
            return sb;
        }

        public static Effect BuildTextEffect(SideDecoration d)
        {
            string kind = (d.Effect ?? "none").ToLowerInvariant();
            // "3d" casts a tight black shadow 3 units toward the lower right (direction 315);
            // "outline" uses zero depth, so a blur of 4 surrounds each glyph evenly.
            switch (kind)
            {
                case "3d":
                    return new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = Colors.Black,
                        ShadowDepth = 3,
                        BlurRadius = 2,
                        Opacity = 0.85,
                        Direction = 315
                    };
                case "outline":
                    return new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = Colors.Black,
                        ShadowDepth = 0,
                        BlurRadius = 4,
                        Opacity = 1.0
                    };
                default:
                    return null;
            }
        }

        /// <summary>
        /// Accepts any string the WPF ColorConverter understands, such as "#FF8800" or a named
        /// color; blank input, a parse exception or a non-Color result gives the fallback.
        /// </summary>
        public static Color ParseColor(string? hex, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            try
            {
                var c = System.Windows.Media.ColorConverter.ConvertFromString(hex);
                if (c is Color col) return col;
            }
            catch { }
            return fallback;
        }
    }
}
