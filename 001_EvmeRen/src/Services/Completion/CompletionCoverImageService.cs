/*
 * Stores a cover image chosen for a game as data/img/<title>/portrait.jpg under the application
 * base directory, re-encoded as a JPEG decoded at 600 pixels wide. It then asks
 * ImageStorageService for a row thumbnail and clears cached bitmaps for the affected paths so the
 * new image is shown. Missing input or a failed re-encode returns null, while errors from the
 * thumbnail or the cache are ignored.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Platform;

namespace EvmeRen.Services.Completion;

/// <summary>
/// Persists portrait sidebar covers for <see cref="GameCompletionService"/>: saved under
/// data/img/{title}/portrait.jpg together with a library row thumbnail.
/// </summary>
public static class CompletionCoverImageService
{
    /// <summary>
    /// Only the width is set when decoding, so the height follows the source's aspect ratio.
    /// </summary>
    private const int CoverDecodeWidth = 600;

    /// <summary>
    /// Re-encodes the source image to the sidebar decode width, creates its row thumbnail
    /// and returns the relative display path, or null on failure.
    /// </summary>
    public static string? SaveCoverForTitle(string gameTitle, string sourceImagePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(gameTitle)) return null;
            if (string.IsNullOrWhiteSpace(sourceImagePath)) return null;
            if (!File.Exists(sourceImagePath)) return null;

            var trimmed = gameTitle.Trim();
            var safeName = ToSafeName(trimmed);
            // Rooted at the application base directory, not at SettingsService's data folder,
            // which the web search covers use.
            var bootBase = AppDomain.CurrentDomain.BaseDirectory;
            var gameFolder = Path.Combine(bootBase, "data", "img", safeName);
            Directory.CreateDirectory(gameFolder);

            var destPath = Path.Combine(gameFolder, "portrait.jpg");
            // Overwrites any existing portrait.jpg; if re-encoding fails, null is returned before
            // any thumbnail or cache work.
            if (!SaveReencodedJpeg(sourceImagePath, destPath, CoverDecodeWidth))
                return null;

            // This relative path is both the return value and a cache key.
            var displayPath = Path.Combine("data", "img", safeName, "portrait.jpg");
            string? rowPath = null;

            // register the portrait as the library row grid thumbnail
            try
            {
                // A thumbnail failure does not fail the save: rowPath stays null and its
                // invalidation is skipped.
                rowPath = ImageStorageService.GenerateAndSaveRowThumbnail(destPath, trimmed);
            }
            catch { }

            // Invalidate cached bitmaps for the changed path (display + row thumbnail).
            InvalidateCached(displayPath);
            // Both the relative and the absolute path are invalidated as prefixes.
            InvalidateCached(destPath);
            if (!string.IsNullOrWhiteSpace(rowPath)) InvalidateCached(rowPath);

            return displayPath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Cache errors are swallowed so that they cannot undo a save that succeeded.
    /// </summary>
    private static void InvalidateCached(string pathKeyPrefix)
    {
        try { ImageCacheService.InvalidateByPrefix(pathKeyPrefix); } catch { }
    }

    private static bool SaveReencodedJpeg(string sourcePath, string destFullPath, int decodePixelWidth)
    {
        try
        {
            return ImageDecodeGate.Run(() =>
            {
                try
                {
                    var src = new System.Windows.Media.Imaging.BitmapImage();
                    using (var fs = new FileStream(sourcePath, FileMode.Open, FileAccess.Read))
                    {
                        src.BeginInit();
                        src.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions
                            .IgnoreColorProfile;
                        // OnLoad reads the whole image during EndInit, so the file stream can
                        // close at the end of the using block; Freeze then lets the bitmap be used
                        // off its creating thread.
                        src.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        if (decodePixelWidth > 0) src.DecodePixelWidth = decodePixelWidth;
                        src.StreamSource = fs;
                        src.EndInit();
                    }
                    src.Freeze();

                    // Quality 90 on the 0–100 JPEG scale.
                    var enc = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 90 };
                    enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
                    // FileMode.Create truncates an existing file.
                    using (var fsOut = new FileStream(destFullPath, FileMode.Create))
                        enc.Save(fsOut);
                    return true;
                }
                catch { return false; }
            });
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Replaces each invalid file-name character with "_", so "Doom: Eternal" becomes "Doom_
    /// Eternal" on Windows. Path separators are among these characters, so a title cannot create
    /// subfolders.
    /// </summary>
    private static string ToSafeName(string gameName)
    {
        if (string.IsNullOrWhiteSpace(gameName)) return "game";
        string safe = gameName;
        foreach (char c in Path.GetInvalidFileNameChars())
            safe = safe.Replace(c.ToString(), "_");
        return safe;
    }
}
