using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// Stand-in art for games the stores gave no images for: a cover, a row thumbnail and a
    /// background drawn from the game's name on a colour picked from that name. Every generated
    /// file gets a ".gsgen" sidecar so real art fetched later can replace it. Also turns an opaque
    /// logo into a PNG with its flat background keyed out.
    /// </summary>
    public static class GeneratedGameArtService
    {
        public const string MarkerSuffix = ".gsgen";
        private const int CoverWidth = 600, CoverHeight = 900;
        private const int HeroWidth = 1920, HeroHeight = 620;

        private static string BaseDir => AppDomain.CurrentDomain.BaseDirectory;

        public static bool IsGenerated(string? path)
        {
            try { return !string.IsNullOrWhiteSpace(path) && File.Exists(path + MarkerSuffix); }
            catch { return false; }
        }

        public static void ClearGeneratedMarker(string? path)
        {
            try { if (!string.IsNullOrWhiteSpace(path) && File.Exists(path + MarkerSuffix)) File.Delete(path + MarkerSuffix); }
            catch { }
        }

        /// <summary>
        /// Fills in a missing cover, row thumbnail and background. True when the game ends with
        /// all three on disk (real or generated).
        /// </summary>
        public static bool EnsureRequiredArt(GameData game)
        {
            if (game == null || string.IsNullOrWhiteSpace(game.Name)) return false;
            string safe = ImageStorageService.MakeSafeFolderName(game.Name);

            if (!Exists(game.CoverImagePath))
            {
                string? rel = SaveGenerated(RenderPng(game.Name, CoverWidth, CoverHeight), safe, "coverart");
                if (rel != null) game.CoverImagePath = rel;
            }
            if (!Exists(game.RowThumbnailPath) && Exists(game.CoverImagePath))
            {
                string? thumb = ImageStorageService.GenerateAndSaveRowThumbnail(Absolute(game.CoverImagePath), game.Name);
                if (thumb != null) game.RowThumbnailPath = thumb;
            }
            if (!Exists(game.BackgroundImagePath))
            {
                string? rel = SaveGenerated(RenderPng(game.Name, HeroWidth, HeroHeight), safe, "background");
                if (rel != null) game.BackgroundImagePath = rel;
            }
            return Exists(game.CoverImagePath) && Exists(game.RowThumbnailPath) && Exists(game.BackgroundImagePath);
        }

        /// <summary>A wide generated background for the detail hero, rendered in memory only.</summary>
        public static BitmapImage? RenderHeroBitmap(GameData game)
        {
            if (game == null || string.IsNullOrWhiteSpace(game.Name)) return null;
            byte[]? png = RenderPng(game.Name, HeroWidth, HeroHeight);
            if (png == null) return null;
            var bmp = new BitmapImage();
            using (var ms = new MemoryStream(png))
            {
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
            }
            bmp.Freeze();
            return bmp;
        }

        /// <summary>
        /// When the game's logo is not a PNG, writes a PNG copy whose flat background (the colour
        /// of the corners) is made transparent, and points LogoImagePath at it.
        /// </summary>
        public static Task EnsureTransparentLogoPngAsync(GameData game)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (game == null || !Exists(game.LogoImagePath)) return;
                    string source = Absolute(game.LogoImagePath);
                    if (string.Equals(Path.GetExtension(source), ".png", StringComparison.OrdinalIgnoreCase)) return;
                    byte[]? png = OnSta(() => KeyOutBackground(source));
                    if (png == null) return;
                    string target = Path.ChangeExtension(source, ".png");
                    File.WriteAllBytes(target, png);
                    string rel = game.LogoImagePath;
                    game.LogoImagePath = Path.IsPathRooted(rel) ? target : Path.ChangeExtension(rel, ".png");
                }
                catch { }
            });
        }

        private static byte[]? KeyOutBackground(string path)
        {
            var src = new FormatConvertedBitmap(new BitmapImage(new Uri(path)), PixelFormats.Bgra32, null, 0);
            int w = src.PixelWidth, h = src.PixelHeight, stride = w * 4;
            var px = new byte[stride * h];
            src.CopyPixels(px, stride, 0);
            byte b0 = px[0], g0 = px[1], r0 = px[2];
            const int tolerance = 24;
            for (int i = 0; i < px.Length; i += 4)
            {
                if (Math.Abs(px[i] - b0) <= tolerance && Math.Abs(px[i + 1] - g0) <= tolerance && Math.Abs(px[i + 2] - r0) <= tolerance)
                    px[i + 3] = 0;
            }
            var outBmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, stride);
            return Encode(outBmp);
        }

        private static string? SaveGenerated(byte[]? png, string safeName, string imageType)
        {
            if (png == null || string.IsNullOrEmpty(safeName)) return null;
            try
            {
                string rel = Path.Combine("Data", "img", safeName, imageType, safeName + "_generated.png");
                string abs = Path.Combine(BaseDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(abs)!);
                File.WriteAllBytes(abs, png);
                File.WriteAllText(abs + MarkerSuffix, "generated");
                return rel;
            }
            catch { return null; }
        }

        private static byte[]? RenderPng(string name, int width, int height)
            => OnSta(() =>
            {
                var (top, bottom) = ColoursFor(name);
                var visual = new DrawingVisual();
                using (DrawingContext dc = visual.RenderOpen())
                {
                    dc.DrawRectangle(new LinearGradientBrush(top, bottom, 90), null, new Rect(0, 0, width, height));
                    var text = new FormattedText(name, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                        new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                        Math.Max(24, Math.Min(width, height) / 9.0), Brushes.White, 1.0)
                    {
                        MaxTextWidth = width * 0.84,
                        TextAlignment = TextAlignment.Center,
                    };
                    dc.DrawText(text, new Point(width * 0.08, (height - text.Height) / 2));
                }
                var rtb = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(visual);
                return Encode(rtb);
            });

        private static (Color Top, Color Bottom) ColoursFor(string name)
        {
            int hash = 17;
            foreach (char c in name.ToLowerInvariant()) hash = unchecked(hash * 31 + c);
            double hue = (uint)hash % 360;
            return (FromHsv(hue, 0.55, 0.55), FromHsv((hue + 40) % 360, 0.65, 0.22));
        }

        private static Color FromHsv(double h, double s, double v)
        {
            double c = v * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - c;
            var (r, g, b) = h < 60 ? (c, x, 0.0) : h < 120 ? (x, c, 0.0) : h < 180 ? (0.0, c, x)
                          : h < 240 ? (0.0, x, c) : h < 300 ? (x, 0.0, c) : (c, 0.0, x);
            return Color.FromRgb((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
        }

        private static byte[] Encode(BitmapSource source)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }

        /// <summary>WPF drawing needs an STA thread; callers come from the pool as often as from the UI.</summary>
        private static T? OnSta<T>(Func<T?> work) where T : class
        {
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                try { return work(); } catch { return null; }
            }
            T? result = null;
            var thread = new Thread(() => { try { result = work(); } catch { result = null; } });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            thread.Join();
            return result;
        }

        private static bool Exists(string? path)
        {
            try { return !string.IsNullOrWhiteSpace(path) && File.Exists(Absolute(path)); }
            catch { return false; }
        }

        private static string Absolute(string path) => Path.IsPathRooted(path) ? path : Path.Combine(BaseDir, path);
    }
}
