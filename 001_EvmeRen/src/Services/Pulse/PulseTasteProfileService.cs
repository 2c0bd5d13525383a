/*
 * Turns a game library plus launch history into a ranking profile: titles are merged by normalized
 * name, and each game gets a weight equal to its playtime in minutes plus a fixed floor. That
 * weight is summed into genre, developer and publisher totals, which are then cut to top lists.
 * Genre totals are scaled so the heaviest genre is 1.0, and recent genres count only games played
 * in the last sixty days. An average purchase price comes from prices that parse, and bad records
 * are skipped one game at a time so that a single failure does not abort the build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Services.Pulse;

/// <summary>
/// Infers a local taste profile from the library + launch history.
/// Only a ranking signal is derived locally.
/// </summary>
public sealed class PulseTasteProfileService
{
    /// <summary>
    /// Added to every game's minutes, so an owned but unplayed game still contributes 60 to its
    /// genres, developer and publisher.
    /// </summary>
    private const double OwnedFloorMinutes = 60;
    private const int RecencyDays = 60;
    private const int MaxGenres = 8;
    private const int MaxTrendGenres = 14;
    private const int MaxTitles = 20;
    private const int MaxPeople = 10;

    public static readonly TimeSpan RecomputeEvery = TimeSpan.FromHours(1);

    public PulseTasteProfile Build(
        IReadOnlyList<GameData>? library,
        IReadOnlyList<GameData>? history)
    {
        var profile = new PulseTasteProfile { ComputedUtc = DateTime.UtcNow };
        var games = new List<GameData>();
        if (library != null)
            games.AddRange(library.Where(static game => game != null));
        if (history != null)
        {
            // History entries only add titles whose normalized key is not already present, so a
            // game that is both owned and launched is counted once, using the library record.
            var have = new HashSet<string>(StringComparer.Ordinal);
            foreach (var game in games)
            {
                var key = PulseTitleKey.Normalize(game.Name);
                if (key.Length > 0)
                    have.Add(key);
            }
            foreach (var title in history)
            {
                if (title == null)
                    continue;
                var key = PulseTitleKey.Normalize(title.Name);
                if (key.Length == 0 || have.Contains(key))
                    continue;
                have.Add(key);
                games.Add(title);
            }
        }

        // Counts merged records, including library games whose names normalize to empty and are
        // skipped in the loop below.
        profile.TotalGames = games.Count;
        if (games.Count == 0)
            return profile;

        var cutoff = DateTime.UtcNow.AddDays(-RecencyDays);

        var genreAll = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var genreRecent = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var developers = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var publishers = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var platforms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var playedRanked = new List<(string Title, double Minutes)>();
        var lastPlayedRanked = new List<(string Title, DateTime At)>();

        foreach (var game in games)
        {
            try
            {
                var title = PulseTitleKey.Normalize(game.Name);
                if (title.Length == 0)
                    continue;

                var minutes = 0.0;
                try { minutes = game.EffectivePlaytimeMinutes; } catch { minutes = 0; }
                if (minutes < 0) minutes = 0;
                var weight = minutes + OwnedFloorMinutes;

                if (minutes > 0)
                    playedRanked.Add((title, minutes));

                DateTime? last = null;
                try { last = PlaytimeDisplayResolver.LastPlayedUtc(game); } catch { }
                // A game is recent only if it has a known last-played time inside the 60-day
                // cutoff; only these games feed RecentGenres and RecentlyPlayed.
                var recent = last.HasValue && last.Value >= cutoff;
                if (recent)
                    lastPlayedRanked.Add((title, last!.Value));

                var genres = SplitGenres(game.Genre);
                if (genres.Count > 0)
                {
                    // Weight is split evenly across a game's genres: 120 minutes with "Action,
                    // RPG" gives weight 180 and 90 to each genre, so a multi-genre game does not
                    // count extra.
                    var perGenre = weight / genres.Count;
                    foreach (var genre in genres)
                    {
                        Add(genreAll, genre, perGenre);
                        if (recent)
                            Add(genreRecent, genre, perGenre);
                    }
                }

                if (!string.IsNullOrWhiteSpace(game.Developer))
                    Add(developers, game.Developer!.Trim(), weight);
                if (!string.IsNullOrWhiteSpace(game.Publisher))
                    Add(publishers, game.Publisher!.Trim(), weight);
                if (!string.IsNullOrWhiteSpace(game.Platform))
                    platforms.Add(game.Platform!.Trim());
            }
            catch { }
        }

        // TopGenres and TrendGenres come from the same totals and differ only in length, 8 entries
        // against 14.
        profile.TopGenres = Normalize(genreAll, MaxGenres);
        profile.RecentGenres = Normalize(genreRecent, MaxGenres);
        profile.TrendGenres = Normalize(genreAll, MaxTrendGenres);
        // Titles here are normalized keys, not display names; because sorting by minutes happens
        // before Distinct, each title keeps its highest-ranked position, capped at 20.
        profile.MostPlayed = playedRanked
            .OrderByDescending(static x => x.Minutes)
            .Select(static x => x.Title)
            .Distinct(StringComparer.Ordinal)
            .Take(MaxTitles)
            .ToList();
        profile.RecentlyPlayed = lastPlayedRanked
            .OrderByDescending(static x => x.At)
            .Select(static x => x.Title)
            .Distinct(StringComparer.Ordinal)
            .Take(MaxTitles)
            .ToList();
        profile.TopDevelopers = Top(developers, MaxPeople);
        profile.TopPublishers = Top(publishers, MaxPeople);
        profile.OwnedPlatforms = platforms.OrderBy(static p => p, StringComparer.CurrentCultureIgnoreCase).ToList();

        ApplyPurchaseHabits(profile, games);
        return profile;
    }

    /// <summary>
    /// Only prices that parse to a positive amount are averaged; blanks, "N/A" and zero are
    /// skipped, so free games do not pull the average down.
    /// </summary>
    private static void ApplyPurchaseHabits(PulseTasteProfile profile, List<GameData> games)
    {
        var prices = new List<int>();
        foreach (var game in games)
        {
            try
            {
                var raw = game.GamePrice ?? string.Empty;
                if (string.IsNullOrWhiteSpace(raw))
                    continue;
                if (raw.Trim().Equals("N/A", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!MoneyText.TryParse(raw, out var value))
                    continue;
                if (value <= 0m)
                    continue;
                // Stored in whole cents with halves rounded away from zero, so a parsed 19.995
                // becomes 2000.
                prices.Add((int)Math.Round(value * 100m, MidpointRounding.AwayFromZero));
            }
            catch { }
        }

        // With no usable price, the profile marks purchase data as unknown and zeroes the amounts.
        if (prices.Count == 0)
        {
            profile.IsPurchaseDataKnown = false;
            profile.AveragePurchaseCents = 0;
            profile.TypicalDiscountPercent = 0;
        }
        else
        {
            profile.IsPurchaseDataKnown = true;
            profile.AveragePurchaseCents = (int)Math.Round(prices.Average(), MidpointRounding.AwayFromZero);
            profile.TypicalDiscountPercent = 0;
        }
    }

    /// <summary>
    /// Splits on comma, semicolon, slash or pipe, trims each part, and drops case-insensitive
    /// repeats while keeping the first spelling: "Action/RPG; action" yields Action and RPG.
    /// </summary>
    public static List<string> SplitGenres(string? raw)
    {
        var list = new List<string>();
        if (string.IsNullOrWhiteSpace(raw))
            return list;
        var parts = raw!.Split(new[] { ',', ';', '/', '|' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            if (trimmed.Length == 0)
                continue;
            if (!list.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                list.Add(trimmed);
        }
        return list;
    }

    private static void Add(Dictionary<string, double> map, string key, double value)
    {
        if (string.IsNullOrWhiteSpace(key))
            return;
        // Accumulates into the running total for a key; the maps are case-insensitive, so "Valve"
        // and "valve" share one total.
        map[key] = map.TryGetValue(key, out var current) ? current + value : value;
    }

    /// <summary>
    /// Keeps the max heaviest entries, breaking ties alphabetically, and divides each by the
    /// heaviest: totals of Action 300 and RPG 150 give weights 1.0 and 0.5, rounded to three
    /// decimals. An empty map or a non-positive top total yields an empty list.
    /// </summary>
    private static List<GenreWeight> Normalize(Dictionary<string, double> totals, int max)
    {
        var result = new List<GenreWeight>();
        if (totals.Count == 0)
            return result;
        var top = totals
            .OrderByDescending(static kv => kv.Value)
            .ThenBy(static kv => kv.Key, StringComparer.CurrentCultureIgnoreCase)
            .Take(max)
            .ToList();
        var max0 = top[0].Value;
        if (max0 <= 0)
            return result;
        foreach (var kv in top)
        {
            result.Add(new GenreWeight
            {
                Genre = kv.Key,
                Weight = Math.Round(kv.Value / max0, 3)
            });
        }
        return result;
    }

    /// <summary>
    /// Returns the names of the heaviest entries, in the same order Normalize uses, without
    /// weights.
    /// </summary>
    private static List<string> Top(Dictionary<string, double> totals, int max)
        => totals.OrderByDescending(static kv => kv.Value)
                 .ThenBy(static kv => kv.Key, StringComparer.CurrentCultureIgnoreCase)
                 .Take(max)
                 .Select(static kv => kv.Key)
                 .ToList();

    /// <summary>
    /// Produces a one-line summary of a profile with genre weights in invariant two-decimal form,
    /// such as "RPG 0.50", so the output is the same under any culture.
    /// </summary>
    public static string Describe(PulseTasteProfile? p)
    {
        if (p == null)
            return "(none)";
        var genres = string.Join(
            ", ",
            p.TopGenres.Select(static g => g.Genre + " " + g.Weight.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));
        return $"games={p.TotalGames} genres=[{genres}] mostPlayed={p.MostPlayed.Count} " +
               $"recent={p.RecentlyPlayed.Count} purchaseKnown={p.IsPurchaseDataKnown}";
    }
}
