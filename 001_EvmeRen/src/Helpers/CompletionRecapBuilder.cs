using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Models;

namespace EvmeRen.Helpers;

/// <summary>
/// Pure derivation of a <see cref="CompletionRecap"/> from the completion list for a given
/// year. No I/O, no UI. Computed fresh on each request so the recap is never stale. The
/// year filter is by <see cref="CompletedGame.CompletedDate"/>'s calendar year.
///
/// Division-by-zero safety: every ratio is computed against a positive total derived after the
/// empty check above the percentage block, so all share/percent values are bounded to [0, 100]
/// and never NaN. Average rating is null when no game in the year carries a rating.
/// </summary>
public static class CompletionRecapBuilder
{
    /// <summary>
    /// The distinct calendar years that have at least one completion, newest first.
    /// Empty when nothing is completed.
    /// </summary>
    public static List<int> AvailableYears(IEnumerable<CompletedGame> all)
    {
        // Year 1 is what a default DateTime yields, so dropping years of 1 or less keeps undated
        // completions out of the year picker.
        return (all ?? Enumerable.Empty<CompletedGame>())
            .Select(g => g.CompletedDate.Year)
            .Where(y => y > 1)
            .Distinct()
            .OrderByDescending(y => y)
            .ToList();
    }

    /// <summary>
    /// Builds the recap for one calendar year. When nothing was finished that year the result
    /// carries only Year and every other field keeps its default, which callers read as the empty
    /// state.
    /// </summary>
    public static CompletionRecap Build(int year, IEnumerable<CompletedGame> all)
    {
        var r = new CompletionRecap { Year = year };
        var inYear = (all ?? Enumerable.Empty<CompletedGame>())
            .Where(g => g.CompletedDate.Year == year)
            .ToList();
        // Every later ratio divides by inYear.Count, so this early return is what keeps the
        // percentages free of NaN.
        if (inYear.Count == 0) return r; // "no games this year"

        r.GamesFinished = inYear.Count;

        // Busiest month (most completions); ties go to the month that appears first in the list.
        var busiest = inYear.GroupBy(g => g.CompletedDate.Month)
            .OrderByDescending(grp => grp.Count())
            .First();
        // busiest.Key is always a month from 1 to 12 taken from a real date, so this DateTime
        // constructor cannot throw.
        r.BusiestMonth      = DateDisplayHelper.MonthYear(new DateTime(year, busiest.Key, 1));
        r.BusiestMonthCount = busiest.Count();

        // The input order is not guaranteed, so the list is sorted by date before first and last
        // are picked.
        var ordered = inYear.OrderBy(g => g.CompletedDate).ToList();
        var first = ordered.First();
        var last  = ordered.Last();
        r.FirstGameTitle = Safe(first.GameTitle);
        r.FirstGameDate  = DateDisplayHelper.DayMonth(first.CompletedDate);
        r.FirstGameCover = first.CoverImagePath ?? "";
        r.LastGameTitle  = Safe(last.GameTitle);
        r.LastGameDate   = DateDisplayHelper.DayMonth(last.CompletedDate);
        r.LastGameCover  = last.CoverImagePath ?? "";

        // Top genre across the year (skip games with no genre data).
        var withGenre = inYear.Where(g => !string.IsNullOrWhiteSpace(g.Genre)).ToList();
        if (withGenre.Count > 0)
        {
            // Genres are grouped case-insensitively, so "RPG" and "rpg" count as one. The key
            // shown is the spelling of the first game in that group.
            var top = withGenre.GroupBy(g => g.Genre, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(grp => grp.Count())
                .First();
            r.TopGenre = top.Key;
            // The share is out of every game finished that year, counting those with no genre. For
            // example, 3 RPGs out of 10 games, 4 of which have a genre, gives 30, not 75.
            r.TopGenreShare = Math.Round((double)top.Count() / inYear.Count * 100, 0);
        }

        // new vs backlog: a game "released" this same year counts as new.
        int newCount = inYear.Count(g => g.ReleaseDate.Year == year);
        r.NewSharePercent     = Math.Round((double)newCount / inYear.Count * 100, 0);
        // Backlog is worked out as 100 minus new, so the two always add to 100 even after
        // rounding. For example, 1 new game of 3 gives 33 and 67.
        r.BacklogSharePercent = Math.Round(100.0 - r.NewSharePercent, 0);

        r.TotalValueFinished = inYear.Sum(g => g.Value);
        // For example, 90 and 45 minutes give 1.5 + 0.75 = 2.25 hours, which rounds to 2.3 when
        // shown.
        r.TotalHoursPlayed   = Math.Round(inYear.Sum(g => g.PlaytimeMinutes / 60.0), 1);

        var rated = inYear.Where(g => g.Rating.HasValue).ToList();
        if (rated.Count > 0)
        {
            r.AverageRating = Math.Round(rated.Average(g => g.Rating!.Value), 1);
            // When ratings tie, OrderByDescending keeps the input order, so the first game in the
            // list wins.
            var topRated = rated.OrderByDescending(g => g.Rating!.Value).First();
            r.TopRatedTitle = Safe(topRated.GameTitle);
            r.TopRatedValue = topRated.Rating;
            r.TopRatedCover = topRated.CoverImagePath ?? "";
        }

        return r;
    }

    /// <summary>
    /// Blank titles come back as an em dash, so the recap never shows an empty label.
    /// </summary>
    private static string Safe(string s) => string.IsNullOrWhiteSpace(s) ? "—" : s;
}
