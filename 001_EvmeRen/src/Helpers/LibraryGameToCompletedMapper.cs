using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using EvmeRen.Helpers.Retro;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.Helpers;

/// <summary>
/// Seeds a <see cref="CompletedGame"/> from a library game or a retro ROM, for the Mark Complete
/// dialog, the automatic 100% completions and the completion backfills. The completion's
/// SourceGameId is the library game's ID (its AppId when it has none) or the ROM's id, the same
/// ids the sync sweeps and the retro ledger look completions up by.
/// </summary>
public static class LibraryGameToCompletedMapper
{
    /// <summary>Region of the user's locale when it is one the dialog offers, else "Other".</summary>
    private static readonly Dictionary<string, string> RegionByCountry = new(StringComparer.OrdinalIgnoreCase)
    {
        ["US"] = "United States", ["JP"] = "Japan", ["DE"] = "Germany", ["GB"] = "United Kingdom",
        ["CA"] = "Canada", ["AU"] = "Australia", ["FR"] = "France", ["BR"] = "Brazil",
    };

    private static RetroPlatformCatalog? _catalog;

    public static CompletedGame FromGameData(GameData game)
    {
        if (game == null) throw new ArgumentNullException(nameof(game));
        var system = SystemFor(game);
        var completed = new CompletedGame
        {
            GameTitle = game.Name ?? string.Empty,
            Developer = game.Developer ?? string.Empty,
            Publisher = game.Publisher ?? string.Empty,
            Genre = game.Genre ?? string.Empty,
            System = system,
            Category = CompletionSystemOptions.CategoryFor(system),
            SourceGameId = !string.IsNullOrWhiteSpace(game.ID) ? game.ID : game.AppId,
            Source = CompletionSource.Manual,
            CoverImagePath = FirstNonEmpty(game.CoverImagePath, game.CustomCoverImagePath, game.RowThumbnailPath, game.HeroImagePath),
            ReleaseDate = TryResolveReleaseDate(game, out var release) ? release : default,
            CompletedDate = DateDisplayHelper.TryParse(game.DateCompleted, out var done) ? done.Date : DateTime.Today,
            Region = GetDefaultRegion(),
            Difficulty = "Normal",
            Rarity = "Widespread",
            HundredPercent = game.TotalAchievements > 0 && game.UnlockedAchievements >= game.TotalAchievements,
            Rating = ParseRating(game.PersonalRating),
            PersonalReview = game.PersonalReview ?? string.Empty,
            Tags = game.CustomTags ?? string.Empty,
            IsHallOfFame = game.IsHallOfFame,
            JournalEntryCount = CountJournalEntries(game.JournalEntriesJson),
            PlaytimeMinutes = (int)Math.Round(Math.Max(0, game.PlaytimeMinutes)),
        };
        completed.ComputeYearsLate();
        return completed;
    }

    public static CompletedGame FromRetroGame(RetroGame rom)
    {
        if (rom == null) throw new ArgumentNullException(nameof(rom));
        var completed = new CompletedGame
        {
            GameTitle = rom.Title ?? string.Empty,
            Developer = rom.Developer ?? string.Empty,
            Publisher = rom.Publisher ?? string.Empty,
            Genre = rom.Genres?.FirstOrDefault(g => !string.IsNullOrWhiteSpace(g)) ?? string.Empty,
            System = ResolveSystemName(rom),
            Category = CompletionCategory.Retro,
            SourceGameId = rom.Id,
            Source = CompletionSource.Manual,
            CoverImagePath = rom.Media?.BoxFront,
            ReleaseDate = ParseReleaseDate(rom.ReleaseDate, null) ?? default,
            CompletedDate = DateTime.Today,
            Region = RegionFor(rom.Region),
            Difficulty = "Normal",
            Rarity = "Widespread",
            Emulated = true,
            HundredPercent = rom.CompletionPercent >= 100,
            Rating = rom.PersonalRating > 0 ? Math.Min(10, rom.PersonalRating) : null,
            Tags = rom.CustomTags == null ? string.Empty : string.Join(", ", rom.CustomTags.Where(t => !string.IsNullOrWhiteSpace(t))),
            PlaytimeMinutes = (int)Math.Round(Math.Max(0, rom.TotalPlaytimeMinutes)),
        };
        completed.ComputeYearsLate();
        return completed;
    }

    /// <summary>The region the dialog preselects: the user's country when it is listed, else "Other".</summary>
    public static string GetDefaultRegion()
    {
        try
        {
            var country = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            if (RegionByCountry.TryGetValue(country, out var region)) return region;
        }
        catch { }
        return "Other";
    }

    /// <summary>
    /// The library's release date when it parses, else 1 January of its release year. False when
    /// neither is known.
    /// </summary>
    public static bool TryResolveReleaseDate(GameData game, out DateTime date)
    {
        var parsed = game == null ? null : ParseReleaseDate(game.ReleaseDate, game.ReleaseYear);
        date = parsed ?? default;
        return parsed.HasValue;
    }

    /// <summary>
    /// The ROM's system as the completion system list names it (the catalog platform's brand-cased
    /// name), or its platform id when the catalog doesn't know it.
    /// </summary>
    public static string ResolveSystemName(RetroGame rom)
    {
        var id = rom?.PlatformId ?? string.Empty;
        if (id.Length == 0) return string.Empty;
        try
        {
            var catalog = _catalog ??= App.Services?.GetService<RetroPlatformCatalog>() ?? new RetroPlatformCatalog();
            var platform = catalog.GetById(id);
            if (platform != null && !string.IsNullOrWhiteSpace(platform.Name))
                return RetroPlatformDisplayName.BrandCase(platform.Name);
        }
        catch { }
        return id;
    }

    /// <summary>
    /// The library's free-text personal rating as the completion's 0–10 rating: null when blank,
    /// unparsable or not above zero; values above 10 are capped.
    /// </summary>
    public static double? ParseRating(string? personalRating)
    {
        if (!RatingParser.TryParse(personalRating ?? string.Empty, out var value)) return null;
        if (double.IsNaN(value) || value <= 0) return null;
        return Math.Min(10, value);
    }

    /// <summary>Entries in the library's journal JSON array; 0 when blank or malformed.</summary>
    public static int CountJournalEntries(string? journalEntriesJson)
    {
        if (string.IsNullOrWhiteSpace(journalEntriesJson)) return 0;
        try
        {
            using var doc = JsonDocument.Parse(journalEntriesJson);
            return doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.GetArrayLength() : 0;
        }
        catch { return 0; }
    }

    /// <summary>A console edition ("PS5", "Xbox 360") names the system; everything else is PC.</summary>
    private static string SystemFor(GameData game)
    {
        var edition = game.EffectivePlatformEdition;
        return string.IsNullOrWhiteSpace(edition) ? CompletionSystemOptions.PcSystem : edition;
    }

    private static DateTime? ParseReleaseDate(string? date, string? year)
    {
        if (DateDisplayHelper.TryParse(date, out var parsed) && parsed.Year > 1) return parsed.Date;
        // A bare year ("1998") in either field gives 1 January of that year.
        foreach (var raw in new[] { year, date })
        {
            if (int.TryParse(raw?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var y) && y > 1 && y <= 9999)
                return new DateTime(y, 1, 1);
        }
        return null;
    }

    private static string RegionFor(RegionCode region) => region switch
    {
        RegionCode.USA => "United States",
        RegionCode.Japan => "Japan",
        RegionCode.Germany => "Germany",
        RegionCode.France => "France",
        RegionCode.Brazil => "Brazil",
        RegionCode.Australia => "Australia",
        RegionCode.Canada => "Canada",
        RegionCode.Europe => "PAL",
        RegionCode.Unknown or RegionCode.World => GetDefaultRegion(),
        _ => "Other",
    };

    private static string? FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
}
