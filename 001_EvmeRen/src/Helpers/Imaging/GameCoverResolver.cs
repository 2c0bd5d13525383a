using System;
using System.IO;
using EvmeRen.Models;

namespace EvmeRen.Helpers.Imaging;

/// <summary>
/// Picks the local picture that fits a cover box: the game's own art first (custom cover, cover,
/// capsule, row thumbnail), or by name the game's art folder (data/img/NAME, where the image
/// fetcher stores portrait.* and wide.*). A picture fits when its shape is within
/// <c>tolerance</c> of the box's (1.15 allows 15% either way); an unreadable size counts as fitting.
/// Null when no local file fits.
/// </summary>
public static class GameCoverResolver
{
    private static readonly string[] Extensions = { ".png", ".jpg", ".webp" };

    public static string? Resolve(GameData? game, double boxWidth, double boxHeight, double tolerance)
    {
        if (game == null) return null;
        foreach (var path in new[] { game.CustomCoverImagePath, game.CoverImagePath, game.CapsuleImagePath, game.RowThumbnailPath })
        {
            if (Fits(path, boxWidth, boxHeight, tolerance)) return path;
        }
        return null;
    }

    public static string? ResolveByName(string? name, double boxWidth, double boxHeight, double tolerance)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        string safeName = string.Join("_", name.Split(Path.GetInvalidFileNameChars())).Trim();
        string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img", safeName);
        // A tall box looks for the portrait art first, a wide one for the wide art.
        string[] slots = boxHeight >= boxWidth ? new[] { "portrait", "wide" } : new[] { "wide", "portrait" };
        foreach (var slot in slots)
        {
            foreach (var ext in Extensions)
            {
                var path = Path.Combine(folder, slot + ext);
                if (Fits(path, boxWidth, boxHeight, tolerance)) return path;
            }
        }
        return null;
    }

    /// <summary>True for an existing local file whose width/height ratio is within tolerance of the box's.</summary>
    public static bool Fits(string? path, double boxWidth, double boxHeight, double tolerance)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
        if (boxWidth <= 0 || boxHeight <= 0) return true;
        var (w, h) = ImageHeaderReader.GetPixelSize(path);
        if (w <= 0 || h <= 0) return true;
        double ratio = (w / (double)h) / (boxWidth / boxHeight);
        return ratio <= tolerance && ratio >= 1 / tolerance;
    }
}
