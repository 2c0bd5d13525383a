/*
 * Picks one image path for a Pulse search result from four candidates: the library game's custom
 * cover, its stored cover, the result's thumbnail, then the library row thumbnail. Each candidate
 * is trimmed, and a missing library game leaves its three paths empty. A first pass keeps only
 * paths that LooksPortraitOrUnmeasurable accepts. A second pass takes the first non-empty path in
 * the same order, whatever its shape.
 */
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Helpers.Pulse;

/// <summary>
/// Legacy game covers are portrait art. Pulse tiles mirror the other search
/// surfaces: try the pixel-measured local portrait first, then any non-portrait
/// candidates as a measurement/fallback edge case.
/// </summary>
public static class PulseCoverArtResolver
{
    public static string ResolvePortrait(PulseSearchResult? result)
    {
        if (result == null)
            return string.Empty;

        try
        {
            var library = result.LibraryGame;
            var custom = (library?.CustomCoverImagePath ?? string.Empty).Trim();
            var cover = (library?.CoverImagePath ?? string.Empty).Trim();
            var row = (result.ThumbnailPath ?? string.Empty).Trim();
            var rowThumb = (library?.RowThumbnailPath ?? string.Empty).Trim();

            // A 600x900 custom cover returns here before any later candidate is checked.
            if (custom.Length > 0 && LooksPortraitOrUnmeasurable(custom))
                return custom;
            if (cover.Length > 0 && LooksPortraitOrUnmeasurable(cover))
                return cover;
            if (row.Length > 0 && LooksPortraitOrUnmeasurable(row))
                return row;
            if (rowThumb.Length > 0 && LooksPortraitOrUnmeasurable(rowThumb))
                return rowThumb;

            // Reached only when every non-empty candidate measured landscape or square.
            if (custom.Length > 0)
                return custom;
            if (cover.Length > 0)
                return cover;
            if (row.Length > 0)
                return row;
            if (rowThumb.Length > 0)
                return rowThumb;

            return string.Empty;
        }
        catch
        {
            return (result.ThumbnailPath ?? string.Empty).Trim();
        }
    }

    public static bool LooksPortraitOrUnmeasurable(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;
            // Web and pack paths aren't read from disk, so they pass without measuring.
            if (path.StartsWith("http", System.StringComparison.OrdinalIgnoreCase))
                return true;
            if (path.StartsWith("pack://", System.StringComparison.OrdinalIgnoreCase))
                return true;

            var resolved = path;
            if (!System.IO.Path.IsPathRooted(resolved))
                resolved = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, resolved);

            var (w, h) = ImageHeaderReader.GetPixelSize(resolved);
            // A zero or negative size counts as unmeasurable and passes like a portrait.
            if (w <= 0 || h <= 0)
                return true;
            // Square images fail, e.g. 800x800 returns false.
            return h > w;
        }
        catch
        {
            return true;
        }
    }
}
