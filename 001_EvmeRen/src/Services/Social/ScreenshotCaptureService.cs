using System.IO;

namespace EvmeRen.Services.Social;

/// <summary>
/// Takes a screenshot of the primary screen into the Windows screenshots folder
/// (Pictures\Screenshots), which the capture scan already covers, so Spotlight finds it on its
/// next scan.
/// </summary>
public sealed class ScreenshotCaptureService
{
    /// <summary>The saved PNG's path, or null when the capture fails. <paramref name="label"/>
    /// goes into the file name.</summary>
    public Task<string?> CapturePrimaryScreenAsync(string label) => Task.Run(() => Capture(label));

    private static string? Capture(string label)
    {
        try
        {
            var bounds = System.Windows.Forms.Screen.PrimaryScreen?.Bounds;
            if (bounds is not { Width: > 0, Height: > 0 } b) return null;
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots");
            Directory.CreateDirectory(dir);
            var safe = string.Concat((label ?? "Capture").Where(c => char.IsLetterOrDigit(c) || c is '-' or '_'));
            var path = Path.Combine(dir, $"EvmeRen_{(safe.Length > 0 ? safe : "Capture")}_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            using var bitmap = new System.Drawing.Bitmap(b.Width, b.Height);
            using (var g = System.Drawing.Graphics.FromImage(bitmap))
                g.CopyFromScreen(b.Left, b.Top, 0, 0, b.Size);
            bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            return path;
        }
        catch { return null; }
    }
}
