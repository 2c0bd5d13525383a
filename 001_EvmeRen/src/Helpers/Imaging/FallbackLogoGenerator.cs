using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace EvmeRen.Helpers.Imaging;

/// <summary>
/// A stand-in logo for games without one: the name in bold white on a transparent PNG, sized
/// against the background art when there is one, written as logo.png in the game's image folder
/// with a ".gsgen" marker so a real logo fetched later replaces it. Null when nothing was written.
/// </summary>
public static class FallbackLogoGenerator
{
    public static string? Generate(string? backgroundPath, string gameName, string imgFolder)
    {
        if (string.IsNullOrWhiteSpace(gameName) || string.IsNullOrWhiteSpace(imgFolder)) return null;
        try
        {
            int width = 800;
            if (!string.IsNullOrWhiteSpace(backgroundPath) && File.Exists(backgroundPath))
            {
                var (bw, _) = ImageHeaderReader.GetPixelSize(backgroundPath);
                if (bw > 0) width = Math.Clamp(bw / 2, 400, 1200);
            }
            byte[]? png = Render(gameName.Trim(), width);
            if (png == null) return null;
            Directory.CreateDirectory(imgFolder);
            string path = Path.Combine(imgFolder, "logo.png");
            File.WriteAllBytes(path, png);
            try { File.WriteAllText(path + ".gsgen", "generated"); } catch { }
            return path;
        }
        catch { return null; }
    }

    private static byte[]? Render(string name, int width)
    {
        byte[]? result = null;
        void Work()
        {
            try
            {
                var text = new FormattedText(name.ToUpperInvariant(), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Black, FontStretches.Normal),
                    width / 10.0, Brushes.White, 1.0)
                { MaxTextWidth = width, TextAlignment = TextAlignment.Center };
                int height = (int)Math.Ceiling(text.Height) + 16;
                var visual = new DrawingVisual { Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 2, Opacity = 0.6 } };
                using (var dc = visual.RenderOpen()) dc.DrawText(text, new Point(0, 8));
                var rtb = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(visual);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(rtb));
                using var ms = new MemoryStream();
                encoder.Save(ms);
                result = ms.ToArray();
            }
            catch { result = null; }
        }
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA) Work();
        else
        {
            var t = new Thread(Work) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
        }
        return result;
    }
}
