/*
 * Turns an executable's associated icon into PNG bytes on a thread-pool thread, then hands the
 * bytes to DecodeAndSave, which rebuilds a bitmap and stores it through ImageStorageService. When
 * a WPF application dispatcher exists and the caller is off its thread, the save runs through a
 * blocking Dispatcher.Invoke; otherwise it runs inline. Every failure returns null, including a
 * missing file or empty icon data.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using Application = System.Windows.Application;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// Extracts the embedded icon from a Windows executable, saves it as a PNG into the
    /// standard image folder layout (gslauncher/{name}.png), and returns the saved filename.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class ExeIconExtractor
    {
        public static async Task<string?> ExtractAndSaveAsync(string exePath, string displayName)
        {
            if (string.IsNullOrWhiteSpace(exePath)) return null;
            try
            {
                if (!File.Exists(exePath)) return null;

                // Icon extraction and PNG encoding run off the calling thread. The inner catch
                // turns any failure there into null bytes, which the check below ends as null.
                byte[]? pngBytes = await Task.Run(() =>
                {
                    try
                    {
                        using var icon = Icon.ExtractAssociatedIcon(exePath);
                        if (icon == null) return null;
                        using var bmp = icon.ToBitmap();
                        using var ms = new MemoryStream();
                        bmp.Save(ms, ImageFormat.Png);
                        return ms.ToArray();
                    }
                    catch { return null; }
                });

                if (pngBytes == null || pngBytes.Length == 0) return null;

                // A blank display name falls back to "game" as the base of the saved file name.
                var name = string.IsNullOrWhiteSpace(displayName) ? "game" : displayName;

                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    return dispatcher.Invoke(() => DecodeAndSave(pngBytes, name));
                }

                return DecodeAndSave(pngBytes, name);
            }
            catch { return null; }
        }

        private static string? DecodeAndSave(byte[] pngBytes, string name)
        {
            try
            {
                // Bytes that cannot be decoded give null, and the save is skipped.
                var bmp = Helpers.Imaging.GatedBitmap.FromBytes(pngBytes);

                if (bmp == null) return null;

                return ImageStorageService.SaveImageToTypeFolder(bmp, name, "gslauncher", "png", "gsl");
            }
            catch { return null; }
        }
    }
}
