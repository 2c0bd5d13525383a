/*
 * Turns PC game entries and ROM library entries into SpeedrunTarget records that share one id
 * space by prefixing ids with "pc:" or "rom:". Artwork is chosen as the first non-blank path from
 * an ordered list of candidates. FromRom does not compute the ROM identity key itself: the caller
 * supplies it, usually from ComputeRomIdentityAsync, which hashes the file and falls back to a
 * path-based key.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Models.Speedrun;
using EvmeRen.Helpers;

namespace EvmeRen.Services.Speedrun;

public static class SpeedrunTargetMapper
{
    public static SpeedrunTarget FromGame(GameData g)
    {
        bool installed = string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase);
        // A game with neither AppId nor executable path gets the bare key "pc:exe:", so all such
        // games share one identity and GetTargets keeps only the first of them.
        string identity = !string.IsNullOrWhiteSpace(g.AppId)
            ? "pc:appid:" + g.AppId
            : "pc:exe:" + (g.PrimaryExecutablePath ?? string.Empty);
        // The id falls back from ID to AppId, then to executable path, then to name; for example,
        // an empty ID with AppId "440" gives Id "pc:appid:440".
        string rawId = !string.IsNullOrWhiteSpace(g.ID) ? g.ID
            : !string.IsNullOrWhiteSpace(g.AppId) ? "appid:" + g.AppId
            : !string.IsNullOrWhiteSpace(g.PrimaryExecutablePath) ? "exe:" + g.PrimaryExecutablePath
            : "name:" + (g.Name ?? string.Empty);

        return new SpeedrunTarget
        {
            Id = "pc:" + rawId,
            Kind = SpeedrunTargetKind.Pc,
            Title = g.Name ?? string.Empty,
            PlatformKey = string.IsNullOrWhiteSpace(g.Platform) ? "EvmeRen" : g.Platform,
            CoverPath = g.CoverImagePath,
            RowThumbPath = string.IsNullOrEmpty(g.RowThumbnailPath) ? g.CoverImagePath : g.RowThumbnailPath,
            LogoPath = g.LogoImagePath,
            HeroPath = g.HeroImagePath,
            IsInstalled = installed,
            LaunchCount = g.LaunchCount,
            IdentityKey = identity,
            Source = g
        };
    }

    public static SpeedrunTarget FromRom(RetroGame r, string platformName, string identityKey)
    {
        // This hits the file system on every mapping, so the flag reflects the disk when the list
        // is built, not when the ROM was scanned.
        bool installed = !r.IsMissing && !string.IsNullOrEmpty(r.RomPath) && File.Exists(r.RomPath);
        var m = r.Media;
        // Cover prefers box art, then media and snaps, and only then the logo; RowThumbPath reuses
        // the same value because ROM media has no separate thumbnail.
        string? cover = Coalesce(m?.BoxFront, m?.Box3DRender, m?.Cartridge, m?.Disc, m?.TitleSnap, FirstScreenshot(m), m?.GameplaySnap, m?.ClearLogo);
        string? hero = Coalesce(m?.Fanart, m?.BannerWide, m?.Marquee, FirstScreenshot(m), m?.GameplaySnap, m?.TitleSnap);
        return new SpeedrunTarget
        {
            Id = "rom:" + r.Id,
            Kind = SpeedrunTargetKind.Rom,
            Title = r.Title ?? string.Empty,
            PlatformKey = string.IsNullOrWhiteSpace(platformName) ? r.PlatformId : platformName,
            CoverPath = cover,
            RowThumbPath = cover,
            LogoPath = m?.ClearLogo,
            HeroPath = hero,
            IsInstalled = installed,
            LaunchCount = r.PlayCount,
            IdentityKey = identityKey,
            Source = r
        };
    }

    /// <summary>
    /// Empty and whitespace-only paths are skipped, and null is returned when every candidate is
    /// blank.
    /// </summary>
    private static string? Coalesce(params string?[] paths)
    {
        foreach (var p in paths)
            if (!string.IsNullOrWhiteSpace(p)) return p;
        return null;
    }

    private static string? FirstScreenshot(RetroMediaSet? m) => m?.Screenshots is { Count: > 0 } s ? s[0] : null;

    /// <summary>
    /// Because the key is the content hash, the same ROM stored at two paths gets one identity; a
    /// missing file or any hashing exception gives the "rom:path:" form instead.
    /// </summary>
    public static async Task<string> ComputeRomIdentityAsync(string romPath)
    {
        if (string.IsNullOrEmpty(romPath) || !File.Exists(romPath)) return "rom:path:" + (romPath ?? string.Empty);
        try
        {
            string sha1 = await HashUtil.ComputeSha1Async(romPath).ConfigureAwait(false);
            return "rom:sha1:" + sha1;
        }
        catch
        {
            return "rom:path:" + romPath;
        }
    }
}
