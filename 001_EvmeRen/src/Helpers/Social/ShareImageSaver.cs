using System;
using System.Diagnostics;
using System.IO;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// Saves a captured share PNG to the Pictures folder and reveals files in
/// Windows Explorer.
/// </summary>
public static class ShareImageSaver
{
    /// <summary>
    /// Copy <paramref name="pngPath"/> into <c>Pictures\EvmeRen Cards</c> with a
    /// local-time stamp. Returns the destination path on success or null if the
    /// source is missing or the copy fails.
    /// </summary>
    public static string? SaveToPictures(string? pngPath)
    {
        // Checked outside the try so a missing source returns null without touching Pictures.
        if (string.IsNullOrWhiteSpace(pngPath) || !File.Exists(pngPath)) return null;
        try
        {
            var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            var dir = Path.Combine(pictures, "EvmeRen Cards");
            Directory.CreateDirectory(dir);
            // One-second stamp; two saves in the same second overwrite each other because of
            // overwrite: true.
            var dest = Path.Combine(dir, $"EvmeRen_Share_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            File.Copy(pngPath, dest, overwrite: true);
            return dest;
        }
        catch { return null; }
    }

    /// <summary>
    /// Reveal <paramref name="path"/> in Windows Explorer with the file
    /// pre-selected. When the path no longer exists, opens the parent folder so
    /// the user still lands somewhere meaningful. No-op when the path is empty
    /// or both the file and its parent folder are gone.
    /// </summary>
    public static void RevealInExplorer(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            // "/select," opens the folder with the file highlighted; the quotes keep paths with
            // spaces intact.
            if (File.Exists(path))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{path}\"",
                    UseShellExecute = true,
                });
                return;
            }
            // Falls back to the parent folder when the file has been moved or deleted.
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
            }
        }
        catch { /* explorer/browser host missing — non-fatal */ }
    }
}
