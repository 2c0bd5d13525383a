using System;
using System.IO;

namespace EvmeRen.Helpers.Speedrun;

/// <summary>
/// Single copy helper for imported speedrun backgrounds &amp; stream
/// side-art. Copies live under
/// <c>data/img/{ext}/&lt;prefix&gt;+guid.&lt;ext&gt;</c>; the folder is
/// created on first call via <see cref="Directory.CreateDirectory(string)"/>.
/// </summary>
public static class SpeedrunImageImporter
{
    /// <summary>
    /// Copies <paramref name="sourcePath"/> into <c>{exeDir}/data/img/{ext}/</c>
    /// with a filesystem-safe GUID filename and returns the new full path.
    /// Returns null when the source is missing or the copy fails — the caller
    /// must skip the property assignment so we never write a dead path to JSON.
    /// </summary>
    public static string CopyIntoDataImg(string sourcePath, string prefix)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return null;

            string ext = Path.GetExtension(sourcePath);
            // An extensionless source still gets a real extension, so it lands in data/img/png
            // with a .png suffix.
            if (string.IsNullOrWhiteSpace(ext)) ext = ".png";

            // The folder name drops the dot and is lower-cased, so ".PNG" and ".png" share one
            // folder while the file keeps the original casing of its extension.
            string extDir = ext.TrimStart('.').ToLowerInvariant();
            string dir    = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img", extDir);
            Directory.CreateDirectory(dir);

            // An empty or blank prefix falls back to "img_", giving names like img_3f2a...c1.png.
            string base_ = string.IsNullOrWhiteSpace(prefix) ? "img_" : prefix;
            string dest  = Path.Combine(dir, $"{base_}{Guid.NewGuid():N}{ext}");
            // overwrite is false, but the fresh GUID makes a name clash practically impossible;
            // any IO failure falls through to the catch and returns null.
            File.Copy(sourcePath, dest, overwrite: false);
            return dest;
        }
        catch { return null; }
    }
}
