using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.Helpers;

/// <summary>
/// Maps a <see cref="RetroGame"/> (retro library entry) into a flat <see cref="GameData"/> row
/// for the history surfaces. The row gets a STABLE identity derived from the ROM, so callbacks
/// that act on an id can resolve it.
/// </summary>
public static class RetroHistoryMapper
{
    /// <summary>
    /// Build a history GameData for this ROM. The id is deterministic ("retro:" + the ROM's
    /// id) so re-logging the same ROM updates one history row instead of duplicating.
    /// Returns null for a null ROM.
    /// </summary>
    public static GameData? ToHistoryGameData(RetroGame? rom)
    {
        if (rom == null) return null;

        // Deterministic id: the same ROM always maps to the same history row, e.g. Id "abc" gives
        // "retro:abc" for both ID and InternalHistoryId.
        var historyId = "retro:" + rom.Id;
        var data = new GameData
        {
            ID = historyId,
            InternalHistoryId = historyId,
            Name = string.IsNullOrWhiteSpace(rom.Title) ? rom.RawFileName : rom.Title,
            Platform = ResolveRetroSystemName(rom),
            Status = "INSTALLED",
            IsRetro = true,
            RetroId = rom.Id,
            Genre = (rom.Genres != null && rom.Genres.Count > 0) ? string.Join(", ", rom.Genres) : string.Empty,
            Developer = rom.Developer ?? string.Empty,
            Publisher = rom.Publisher ?? string.Empty,
            ReleaseDate = rom.ReleaseDate ?? string.Empty,
            CustomTags = string.Join(", ", rom.CustomTags ?? new List<string>()),
            PlaytimeMinutes = rom.TotalPlaytimeMinutes,
            RetroBestSessionMinutes = rom.BestSessionMinutes,
            PersonalRating = rom.PersonalRating > 0
                ? rom.PersonalRating.ToString(CultureInfo.InvariantCulture)
                : string.Empty,
            IsCompleted = rom.Completed
                          || rom.CompletionPercent >= 100
                          || (rom.AchievementsTotal > 0 && rom.AchievementsEarned >= rom.AchievementsTotal),
            TotalAchievements = rom.AchievementsTotal,
            UnlockedAchievements = rom.AchievementsEarned,
            SizeBytes = rom.FileSizeBytes > 0L ? rom.FileSizeBytes : 0L,
            SizeInGB = FormatSize(rom.FileSizeBytes),
        };

        // Single-player / multiplayer hint from the ROM's max player count.
        if (rom.MaxPlayers >= 2)
        {
            // Two or more players marks the row multiplayer; zero or unknown player counts leave
            // both mode fields untouched.
            data.GameMode = "MULTIPLAYER";
            data.GameModes = "MULTIPLAYER";
            data.SupportsPlayingTogether = true;
        }
        else if (rom.MaxPlayers == 1)
        {
            data.GameMode = "SINGLE-PLAYER";
            data.GameModes = "SINGLE-PLAYER";
        }

        if (!string.IsNullOrWhiteSpace(rom.Description))
            data.LongDescription = rom.Description;

        // DateInstalled / TimeInstalled — stamp "MM/dd/yyyy" + "HH:mm" in LOCAL time.
        try
        {
            // An unset DateAdded (DateTime.MinValue) would print as 01/01/0001, so the current
            // time stands in; UTC values are shifted to local, other kinds are printed as stored.
            var when = rom.DateAdded == default ? DateTime.UtcNow : rom.DateAdded;
            var local = when.Kind == DateTimeKind.Utc ? when.ToLocalTime() : when;
            data.DateInstalled = local.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            data.TimeInstalled = local.ToString("HH:mm", CultureInfo.InvariantCulture);
        }
        catch
        {
            // Leave empty.
        }

        // Cover for the row thumbnail — prefer the resolved console box art, then any scraped media.
        var cover = ResolveRetroCover(rom);
        // Fallback order for the cover: resolved console box art, then front box, 3D render, title
        // snap; the first non-blank wins.
        if (string.IsNullOrWhiteSpace(cover))
            cover = rom.Media?.BoxFront ?? string.Empty;
        if (string.IsNullOrWhiteSpace(cover))
            cover = rom.Media?.Box3DRender ?? string.Empty;
        if (string.IsNullOrWhiteSpace(cover))
            cover = rom.Media?.TitleSnap ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(cover))
        {
            // Pack URIs still serve as the cover image but are kept out of RowThumbnailPath.
            data.CoverImagePath = cover;
            // App-resource pack URIs are not used as the row thumbnail.
            if (!cover.StartsWith("pack://", StringComparison.OrdinalIgnoreCase))
                data.RowThumbnailPath = cover;
        }

        return data;
    }

    /// <summary>
    /// The retro platform's display name for the History "Platform" column. Resolved from the
    /// rom's PlatformId through RetroPlatformCatalog; "Retro" as a last resort.
    /// </summary>
    private static string ResolveRetroSystemName(RetroGame rom)
    {
        try
        {
            // Service lookups may return null when the container is absent, so every step is
            // null-conditional and any failure yields "Retro".
            var catalog = App.Services?.GetService<RetroPlatformCatalog>();
            var platform = !string.IsNullOrWhiteSpace(rom.PlatformId)
                ? catalog?.GetById(rom.PlatformId)
                : null;
            if (platform != null && !string.IsNullOrWhiteSpace(platform.Name))
                return EvmeRen.Helpers.Retro.RetroPlatformDisplayName.BrandCase(platform.Name);
        }
        catch
        {
            /* fall through */
        }

        return "Retro";
    }

    private static string ResolveRetroCover(RetroGame rom)
    {
        try
        {
            var artResolver = App.Services?.GetService<IConsoleArtResolver>();
            var path = artResolver?.ResolveBox(rom);

            return string.IsNullOrWhiteSpace(path) ? string.Empty : path;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string FormatSize(long bytes)
    {
        // Negative sizes are treated like unknown, matching SizeBytes being clamped to 0 above.
        if (bytes <= 0L) return string.Empty;
        const double GB = 1024.0 * 1024.0 * 1024.0;
        const double MB = 1024.0 * 1024.0;
        // Binary units: 1,610,612,736 bytes gives "1.50 GB"; 524,288,000 bytes is below 1 GB and
        // gives "500 MB". Zero or negative sizes give an empty string.
        var gb = bytes / GB;
        if (gb >= 1.0) return gb.ToString("F2", CultureInfo.InvariantCulture) + " GB";
        return (bytes / MB).ToString("F0", CultureInfo.InvariantCulture) + " MB";
    }
}
