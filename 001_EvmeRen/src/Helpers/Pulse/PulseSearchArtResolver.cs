using System.Collections.Generic;
using System.IO;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.Helpers.Pulse;

/// <summary>
/// Best cover art a merged game or a ROM can offer, in a fixed precedence,
/// resolved at search time rather than baked onto the data model.
/// Returns a static placeholder path when there is no art to offer.
/// </summary>
public static class PulseSearchArtResolver
{
    public const string GenericPlaceholder = "pack://application:,,,/img/placeholder_portrait.png";

    /// <summary>
    /// Looked up lazily on first use and kept; a null lookup is retried on the next call because
    /// ??= only assigns once non-null.
    /// </summary>
    private static RetroPlatformCatalog? _catalog;

    /// <summary>
    /// Precedence: custom cover; cover; custom background; background; hero;
    /// Steam header; landscape strip; portrait capsule; row thumbnail.
    /// The placeholder if none exist.
    /// </summary>
    public static string ResolveForGame(GameData? game)
    {
        if (game == null)
        {
            return GenericPlaceholder;
        }
        if (!string.IsNullOrWhiteSpace(game.CustomCoverImagePath))
        {
            return game.CustomCoverImagePath;
        }
        if (!string.IsNullOrWhiteSpace(game.CoverImagePath))
        {
            return game.CoverImagePath;
        }
        if (!string.IsNullOrWhiteSpace(game.CustomBackgroundImagePath))
        {
            return game.CustomBackgroundImagePath;
        }
        if (!string.IsNullOrWhiteSpace(game.BackgroundImagePath))
        {
            return game.BackgroundImagePath;
        }
        if (!string.IsNullOrWhiteSpace(game.HeroImagePath))
        {
            return game.HeroImagePath;
        }
        if (!string.IsNullOrWhiteSpace(game.HeaderImagePath))
        {
            return game.HeaderImagePath;
        }
        if (!string.IsNullOrWhiteSpace(game.LandscapeImagePath))
        {
            return game.LandscapeImagePath;
        }
        if (!string.IsNullOrWhiteSpace(game.CapsuleImagePath))
        {
            return game.CapsuleImagePath;
        }
        if (!string.IsNullOrWhiteSpace(game.RowThumbnailPath))
        {
            return game.RowThumbnailPath;
        }
        return GenericPlaceholder;
    }

    /// <summary>
    /// Box front first, then the physical media, then the screenshots, then
    /// marquee/logo, then banner/fanart; falling back to the ROM's console art
    /// when no existing artwork file is found.
    /// </summary>
    public static string ResolveForRom(RetroGame? rom)
    {
        if (rom == null)
        {
            return GenericPlaceholder;
        }
        RetroMediaSet? media = rom.Media;
        if (media != null)
        {
            // Order sets precedence: box art, then physical media, title and gameplay snaps, the
            // first screenshot, logos, then wide art. Only files that exist on disk win.
            string? hit = FirstExisting(
                media.BoxFront, media.Box3DRender, media.Cartridge, media.Disc,
                media.TitleSnap, media.GameplaySnap, FirstScreenshot(media.Screenshots),
                media.Marquee, media.ClearLogo, media.BannerWide, media.Fanart);
            if (hit != null)
            {
                return hit;
            }
        }
        // An empty result means no console art, so the generic placeholder follows.
        string console = ResolveConsoleArt(rom.PlatformId);
        if (!string.IsNullOrEmpty(console))
        {
            return console;
        }
        return GenericPlaceholder;
    }

    private static string? FirstScreenshot(List<string>? shots)
    {
        return shots is { Count: > 0 } ? shots[0] : null;
    }

    private static string? FirstExisting(params string?[] candidates)
    {
        foreach (string? c in candidates)
        {
            // Blank entries are skipped, so missing media fields or a null first screenshot cost
            // nothing.
            if (string.IsNullOrWhiteSpace(c))
            {
                continue;
            }
            // A malformed path or access error counts as missing and the search moves on to the
            // next candidate.
            try
            {
                if (File.Exists(c))
                {
                    return c;
                }
            }
            catch
            {
            }
        }
        return null;
    }

    private static string ResolveConsoleArt(string? platformId)
    {
        if (string.IsNullOrEmpty(platformId))
        {
            return string.Empty;
        }
        _catalog ??= App.Services?.GetService<RetroPlatformCatalog>();
        RetroPlatform? platform = _catalog?.GetById(platformId);
        if (platform == null || string.IsNullOrEmpty(platform.ConsoleArtKey))
        {
            return string.Empty;
        }
        // The art key is joined into the pack URI as is; the resource lookup happens later, when
        // the image is loaded.
        return "pack://application:,,,/img/consoles/" + platform.ConsoleArtKey + ".png";
    }
}
