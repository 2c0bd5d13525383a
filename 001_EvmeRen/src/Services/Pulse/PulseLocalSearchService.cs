/*
 * Filters three game sources against a parsed query and merges the matches into one result list.
 * Search walks the library, then history, then ROMs. All three share one seen-key set, so the
 * first source to claim an id or normalized title keeps the row and later duplicates are dropped.
 * Art paths are memoized per service instance across calls, while ROM system names are memoized
 * only within one call. The merged list puts prefix matches ahead of the rest, alphabetical within
 * each group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Pulse;

/// <summary>
/// Instant local search across the merged library, synced history, and detected ROMs.
/// Library rows win de-duplication over history rows, and history rows over ROMs.
/// </summary>
public sealed class PulseLocalSearchService
{
    // Instant typeahead hits the same rows repeatedly — avoid re-resolving art on every keystroke.
    private readonly Dictionary<string, string> _artCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each call returns a fresh list, and the sources are only read. A query whose parsed terms
    /// are empty returns an empty list without touching any source.
    /// </summary>
    public IReadOnlyList<PulseSearchResult> Search(
        string query,
        IReadOnlyList<GameData> library,
        IReadOnlyList<GameData> history,
        IReadOnlyList<RetroGame> roms)
    {
        var terms = SearchTerms.Parse(query);
        if (terms.IsEmpty)
            return new List<PulseSearchResult>();

        var results = new List<PulseSearchResult>();
        // The comparer ignores case, so an id "ABC" in the library and "abc" in history count as
        // the same game.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The call order sets de-duplication priority: whichever source adds a key first keeps its
        // row, so the library's version of a game beats the history and ROM versions.
        AddGames(library, PulseOwnership.Owned, terms, seen, results);
        AddGames(history, PulseOwnership.InHistory, terms, seen, results);
        AddRoms(roms, terms, seen, results);

        // Prefix matches first, then A–Z.
        return results
            .OrderByDescending(r => terms.IsPrefixOf(r.Title))
            .ThenBy(r => r.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private void AddGames(
        IReadOnlyList<GameData>? source,
        PulseOwnership ownership,
        SearchTerms terms,
        HashSet<string> seen,
        List<PulseSearchResult> results)
    {
        if (source == null) return;
        foreach (var game in source)
        {
            if (game == null) continue;
            var title = game.Name ?? string.Empty;
            if (title.Length == 0) continue;
            if (!terms.Matches(title))
                continue;

            // ID is preferred over AppId, and trimming makes " 42" and "42" the same key.
            var id = (game.ID ?? game.AppId ?? string.Empty).Trim();
            // Entries with no id fall back to a "t:"-prefixed normalized title, so a title key
            // cannot collide with a real id that happens to spell the same text.
            var dedupeKey = id.Length > 0 ? id : "t:" + PulseTitleKey.Normalize(title);
            if (!seen.Add(dedupeKey)) continue;

            results.Add(new PulseSearchResult
            {
                Title = title,
                SubLabel = string.IsNullOrWhiteSpace(game.Platform) ? "PC" : game.PlatformPillLabel,
                ThumbnailPath = CachedGameArt(game),
                InitialLetter = FirstLetter(title),
                Ownership = ownership,
                SourceId = id,
                Platform = game.Platform ?? string.Empty,
                PlatformDisplay = string.IsNullOrWhiteSpace(game.Platform) ? "PC" : game.PlatformPillLabel,
                Genre = game.Genre ?? string.Empty,
                Developer = game.Developer ?? string.Empty,
                Publisher = game.Publisher ?? string.Empty,
                LibraryGame = game,
            });
        }
    }

    private void AddRoms(
        IReadOnlyList<RetroGame>? roms,
        SearchTerms terms,
        HashSet<string> seen,
        List<PulseSearchResult> results)
    {
        if (roms == null) return;
        // This dictionary is local to one Search call and keyed by platform id, so each system
        // name is resolved and localized once per platform per search rather than once per ROM. An
        // empty platform id is an ordinary key.
        var systemNameCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rom in roms)
        {
            if (rom == null) continue;
            var title = rom.Title ?? string.Empty;
            if (title.Length == 0) continue;

            if (!terms.Matches(title)) continue;

            var id = (rom.Id ?? string.Empty).Trim();
            var dedupeKey = id.Length > 0 ? id : "t:" + PulseTitleKey.Normalize(title);
            if (!seen.Add(dedupeKey)) continue;

            var platformId = rom.PlatformId ?? string.Empty;
            if (!systemNameCache.TryGetValue(platformId, out var platformDisplay))
            {
                platformDisplay = LocalizationManager.Tr(LibraryGameToCompletedMapper.ResolveSystemName(rom));
                systemNameCache[platformId] = platformDisplay;
            }

            results.Add(new PulseSearchResult
            {
                Title = title,
                SubLabel = platformDisplay,
                ThumbnailPath = CachedRomArt(rom),
                InitialLetter = FirstLetter(title),
                Ownership = PulseOwnership.RetroRom,
                SourceId = id,
                Platform = platformId,
                PlatformDisplay = platformDisplay,
                RetroGame = rom,
            });
        }
    }

    private string CachedGameArt(GameData game)
    {
        var id = (game.ID ?? game.AppId ?? string.Empty).Trim();
        // The "g:" and "r:" prefixes keep a game and a ROM with the same id from sharing a cache
        // entry. Nothing in this class removes entries, so cached art lives as long as the service
        // instance.
        var key = "g:" + (id.Length > 0 ? id : "t:" + PulseTitleKey.Normalize(game.Name));
        if (_artCache.TryGetValue(key, out var cached))
            return cached;

        var art = PulseSearchArtResolver.ResolveForGame(game);
        _artCache[key] = art;
        return art;
    }

    private string CachedRomArt(RetroGame rom)
    {
        var id = (rom.Id ?? string.Empty).Trim();
        var key = "r:" + (id.Length > 0 ? id : "t:" + PulseTitleKey.Normalize(rom.Title));
        if (_artCache.TryGetValue(key, out var cached))
            return cached;

        var art = PulseSearchArtResolver.ResolveForRom(rom);
        _artCache[key] = art;
        return art;
    }

    /// <summary>
    /// Returns the uppercased first letter or digit, skipping punctuation. For example, "'98 Racer"
    /// gives "9" and "!!!" gives "#".
    /// </summary>
    private static string FirstLetter(string title)
    {
        foreach (var c in title)
        {
            if (char.IsLetterOrDigit(c)) return char.ToUpperInvariant(c).ToString();
        }
        return "#";
    }
}
