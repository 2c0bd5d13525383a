/*
 * Builds a 600×900 portrait.png in a game's art folder from the largest wide image found there
 * when no tall portrait exists. EnsurePortrait locates the folder, reads any existing portrait's
 * size from its header, picks a source through BestWideSource and Consider, and renders it with
 * Compose on the application's dispatcher. It then writes the PNG and two sidecar marker files and
 * deletes generated portraits with other extensions. Images that GeneratedGameArtService flags as
 * generated are never used as sources, and every failure ends as false or null rather than an
 * exception.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using EvmeRen.Helpers.Imaging;

namespace EvmeRen.Services.Platform
{
    public static class PortraitComposer
    {
        /// <summary>
        /// Output size, a 2:3 frame; PortraitWidth is also the minimum width a source image needs.
        /// </summary>
        private const int PortraitWidth = 600;
        private const int PortraitHeight = 900;

        /// <summary>Sidecar suffix recording that <c>portrait.png</c> was composed by
        /// <see cref="EnsurePortrait"/> from a wide source.</summary>
        public const string ComposedMarkerSuffix = ".gscomposed";

        /// <summary>
        /// Reports whether the marker sidecar sits next to the given path; a blank path or an IO
        /// error gives false.
        /// </summary>
        public static bool IsComposed(string fullPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(fullPath)) return false;
                return File.Exists(fullPath + ComposedMarkerSuffix);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true only when a new portrait.png was written.
        /// </summary>
        public static bool EnsurePortrait(string gameName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(gameName)) return false;
                string folder = ArtFolder(gameName);
                if (!Directory.Exists(folder)) return false;

                string portrait = FindPortrait(folder);

                // An existing portrait that is taller than wide is left untouched.
                if (portrait != null)
                {
                    (int pw, int ph) = ImageHeaderReader.GetPixelSize(portrait);
                    if (pw <= 0 || ph <= 0) return false;   // unreadable native art — leave it
                    if (ph > pw) return false;     // native portraits are never re-composited
                }

                // A square or wide existing portrait is also a candidate, so a 1000×1000
                // portrait.jpg with no other art is recomposed from itself.
                string source = BestWideSource(folder, alsoConsider: portrait);
                if (source == null) return false;

                byte[] bgra = Compose(source);
                if (bgra == null || bgra.Length == 0) return false;

                string outPath = Path.Combine(folder, "portrait.png");
                // Compose already returns encoded PNG bytes, so they are written as they are.
                File.WriteAllBytes(outPath, bgra);
                // Failure to write either sidecar is ignored and the written image stays;
                // IsComposed checks only the ComposedMarkerSuffix file.
                try { File.WriteAllText(outPath + ".gsgen", "composed"); } catch { }
                try { File.WriteAllText(outPath + ComposedMarkerSuffix, "composed"); } catch { }

                // Only portraits that IsGenerated flags are deleted, so other portrait files are
                // kept.
                foreach (var e in new[] { ".jpg", ".jpeg", ".webp" })
                {
                    string stale = Path.Combine(folder, "portrait" + e);
                    try { if (File.Exists(stale) && GeneratedGameArtService.IsGenerated(stale)) File.Delete(stale); } catch { }
                }
                return true;
            }
            catch { return false; }
        }

        private static readonly string[] SourceBaseNames = { "background", "hero", "wide", "landscape" };
        private static readonly string[] Extensions = { ".png", ".jpg", ".jpeg", ".webp" };

        /// <summary>
        /// Keeps a running best by pixel count; the strict comparison means that on a tie the
        /// earlier candidate in SourceBaseNames then Extensions order wins.
        /// </summary>
        private static void Consider(string p, ref string best, ref long bestPixels)
        {
            try
            {
                if (!File.Exists(p)) return;
                if (GeneratedGameArtService.IsGenerated(p)) return;
                (int w, int h) = ImageHeaderReader.GetPixelSize(p);
                // Sources narrower than the portrait, or with an unreadable height, are skipped.
                if (w < PortraitWidth || h <= 0) return;
                // Widened to long so the width times height of a very large image cannot overflow
                // int.
                long px = (long)w * h;
                if (px > bestPixels) { bestPixels = px; best = p; }
            }
            catch { }
        }

        private static string ArtFolder(string gameName)
        {
            // Invalid file-name characters are replaced by underscores, so "A:B" becomes the
            // folder "A_B" under data\img beside the executable.
            string safe = string.Join("_", gameName.Split(Path.GetInvalidFileNameChars())).Trim();
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img", safe);
        }

        /// <summary>
        /// Returns the first existing portrait in Extensions order, so .png is found before the
        /// other formats.
        /// </summary>
        private static string FindPortrait(string folder)
        {
            foreach (var e in Extensions)
            {
                string p = Path.Combine(folder, "portrait" + e);
                if (File.Exists(p)) return p;
            }
            return null;
        }

        /// <summary>The widest acceptable source to compose from: any of the known wide
        /// names (<c>background.*</c>, <c>hero.*</c>, <c>wide.*</c>, <c>landscape.*</c>)
        /// that exists and is at least <c>600 px</c> wide, picking the one with the most
        /// pixels. <paramref name="alsoConsider"/> lets the caller hand in an additional
        /// candidate (typically the existing <c>portrait.png</c>).</summary>
        private static string BestWideSource(string folder, string alsoConsider)
        {
            string best = null;
            long bestPixels = 0;
            foreach (var baseName in SourceBaseNames)
                foreach (var e in Extensions)
                    Consider(Path.Combine(folder, baseName + e), ref best, ref bestPixels);
            if (!string.IsNullOrWhiteSpace(alsoConsider)) Consider(alsoConsider, ref best, ref bestPixels);
            return best;
        }

        /// <summary>
        /// Runs the rendering synchronously on the application's dispatcher through Invoke,
        /// blocking the caller until done; without a running Application it returns null.
        /// </summary>
        private static byte[] Compose(string sourcePath)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return null;

            return dispatcher.Invoke(() =>
            {
                try
                {
                    return ImageDecodeGate.Run(() =>
                    {
                        var bmp = new System.Windows.Media.Imaging.BitmapImage();
                        bmp.BeginInit();
                        bmp.UriSource = new Uri(sourcePath, UriKind.Absolute);
                        // OnLoad reads the whole image during EndInit, so the source file is not
                        // held open after decoding.
                        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
                        // Bound the decode (aspect preserved).
                        bmp.DecodePixelWidth = 1200;
                        bmp.EndInit();
                        bmp.Freeze();

                        if (bmp.PixelWidth <= 0 || bmp.PixelHeight <= 0) return null;

                        double w = bmp.PixelWidth;
                        double h = bmp.PixelHeight;

                        var visual = new DrawingVisual();
                        using (var dc = visual.RenderOpen())
                        {
                            var target = new Rect(0, 0, PortraitWidth, PortraitHeight);

                            dc.DrawRectangle(Brushes.Black, null, target);

                            // Cover-fill scale: a 1200×675 source gives max(0.5, 1.333) = 1.333, a
                            // 1600×900 draw offset −500 in x, centred and cropped by the clip.
                            double scale = Math.Max(PortraitWidth / w, PortraitHeight / h);
                            double dw = w * scale;
                            double dh = h * scale;

                            dc.PushClip(new RectangleGeometry(target));
                            dc.DrawImage(bmp, new Rect((PortraitWidth - dw) / 2.0, (PortraitHeight - dh) / 2.0, dw, dh));

                            // The darkening is stronger at the top and bottom than in the middle,
                            // so the sharp copy drawn next stands out from the cropped backdrop.
                            var vignette = new LinearGradientBrush();
                            vignette.StartPoint = new Point(0, 0);
                            vignette.EndPoint = new Point(0, 1);
                            vignette.GradientStops.Add(new GradientStop(Color.FromArgb(0xE6, 0, 0, 0), 0.0));
                            vignette.GradientStops.Add(new GradientStop(Color.FromArgb(0xA6, 0, 0, 0), 0.5));
                            vignette.GradientStops.Add(new GradientStop(Color.FromArgb(0xE6, 0, 0, 0), 1.0));
                            vignette.Freeze();
                            dc.DrawRectangle(vignette, null, target);

                            // Fit-width copy: 1200×675 becomes 600×337.5 at y = 281.25, showing
                            // the whole wide image undistorted.
                            double sharpW = PortraitWidth;
                            double sharpH = sharpW * (h / w);
                            double sharpY = (PortraitHeight - sharpH) / 2.0;
                            dc.DrawImage(bmp, new Rect(0, sharpY, sharpW, sharpH));

                            // Pops the clip pushed before the first image.
                            dc.Pop();
                        }

                        // At 96 DPI the bitmap's pixel size equals the 600×900 drawing units used
                        // above.
                        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                            PortraitWidth, PortraitHeight, 96, 96, PixelFormats.Pbgra32);
                        rtb.Render(visual);
                        rtb.Freeze();

                        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                        using (var ms = new MemoryStream())
                        {
                            encoder.Save(ms);
                            return ms.ToArray();
                        }
                    });
                }
                catch
                {
                    // Any decode or render error yields null, which EnsurePortrait treats as
                    // failure.
                    return null;
                }
            });
        }
    }
}
