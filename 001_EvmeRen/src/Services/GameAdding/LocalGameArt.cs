using System;
using System.IO;
using EvmeRen.Services.Platform;

namespace EvmeRen.Services.GameAdding;

/// <summary>
/// The art slots a provider found for a game in its data/img folder once the image fetch ran: a
/// logo generated from the background when none came, and a row thumbnail from the portrait,
/// else the background, else the wide art.
/// </summary>
internal static class LocalGameArt
{
    public static (string? Portrait, string? Wide, string? Background, string? Logo, string? RowThumbnail) Collect(string gameTitle)
    {
        string safeName = string.Join("_", gameTitle.Split(Path.GetInvalidFileNameChars())).Trim();
        string imgFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img", safeName);
        string? portrait = FindImagePath(imgFolder, "portrait");
        string? wide = FindImagePath(imgFolder, "wide");
        string? background = FindImagePath(imgFolder, "background");
        string? logo = FindImagePath(imgFolder, "logo");
        if (logo == null && background != null)
        {
            try { logo = Helpers.Imaging.FallbackLogoGenerator.Generate(background, gameTitle, imgFolder); } catch { }
        }
        string? rowThumbnail = null;
        string? thumbSource = portrait ?? background ?? wide;
        if (thumbSource != null)
        {
            try { rowThumbnail = ImageStorageService.GenerateAndSaveRowThumbnail(thumbSource, gameTitle); } catch { }
        }
        return (portrait, wide, background, logo, rowThumbnail);
    }

    private static string? FindImagePath(string folder, string baseName)
    {
        foreach (var ext in new[] { ".jpg", ".png", ".webp" })
        {
            string path = Path.Combine(folder, baseName + ext);
            if (File.Exists(path)) return path;
        }
        return null;
    }
}
