/*
 * Builds a yearly summary of a game library from each game's date, playtime, genre, developer and
 * rating strings. GenerateReviewAsync splits the list into games played, completed and installed
 * in the given year. It derives totals, the top genre, the busiest completion month, the average
 * rating and the top developers from those sets, then passes four figures to
 * ComputeGamingPersonality to pick a label. The work runs synchronously and the result is returned
 * as an already completed task, with "N/A", "Unknown" or zero where data is missing.
 */
namespace EvmeRen.Services.Career;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Models;

public class YearInReviewData
{
    public int Year { get; set; }
    public double TotalHoursPlayed { get; set; }
    public int TotalGamesPlayed { get; set; }
    public string MostPlayedGame { get; set; } = string.Empty;
    public double MostPlayedHours { get; set; }
    public string TopGenre { get; set; } = string.Empty;
    public int GamesCompleted { get; set; }
    public string BusiestMonth { get; set; } = string.Empty;
    public double AverageRating { get; set; }
    public string GamingPersonality { get; set; } = string.Empty;
    public List<string> TopDevelopers { get; set; } = new();
    public int NewDiscoveries { get; set; }
}

public class YearInReviewService
{
    public Task<YearInReviewData> GenerateReviewAsync(IEnumerable<GameData> allGames, int year)
    {
        var games = allGames.ToList();

        // A game counts as played only if it has playtime and its last-session, install or
        // completion date falls in the year. Its whole EffectivePlaytimeMinutes is counted, not
        // just minutes from that year.
        var gamesInYear = games.Where(g => g.EffectivePlaytimeMinutes > 0 && WasPlayedInYear(g, year)).ToList();
        // Completions are taken from the full list, so a game with no playtime can still count
        // here, and completionRate can then exceed 1.
        var gamesCompletedInYear = games.Where(g => !string.IsNullOrWhiteSpace(g.DateCompleted) && DateTime.TryParse(g.DateCompleted, out var d) && d.Year == year).ToList();
        var newGames = games.Where(g => !string.IsNullOrWhiteSpace(g.DateInstalled) && DateTime.TryParse(g.DateInstalled, out var d) && d.Year == year).ToList();

        var totalMinutes = gamesInYear.Sum(g => g.EffectivePlaytimeMinutes);
        var mostPlayed = gamesInYear.OrderByDescending(g => g.EffectivePlaytimeMinutes).FirstOrDefault();

        // Only the first comma-separated genre is used as the key, so "RPG, Action" groups under
        // "RPG". On equal counts, the group seen first wins because OrderByDescending keeps input
        // order for ties.
        var genreGroups = gamesInYear.Where(g => !string.IsNullOrWhiteSpace(g.Genre))
            .GroupBy(g => g.Genre.Split(',', StringSplitOptions.TrimEntries)[0])
            .OrderByDescending(grp => grp.Count())
            .ToList();
        var topGenre = genreGroups.Count > 0 ? genreGroups[0].Key : "Unknown";

        var monthGroups = gamesCompletedInYear
            .Where(g => DateTime.TryParse(g.DateCompleted, out _))
            .GroupBy(g => DateTime.Parse(g.DateCompleted).Month)
            .OrderByDescending(grp => grp.Count())
            .ToList();
        // The month becomes a two-digit number, so March yields "03".
        var busiestMonth = monthGroups.Count > 0 ? monthGroups[0].Key.ToString("00", CultureInfo.CurrentCulture) : "N/A";

        // Ratings are parsed with the current culture. Values that fail to parse are skipped, and
        // the average is 0 when none remain.
        var ratingsInYear = gamesInYear.Where(g => !string.IsNullOrWhiteSpace(g.PersonalRating) && double.TryParse(g.PersonalRating, out _)).ToList();
        var averageRating = ratingsInYear.Count > 0 ? ratingsInYear.Average(g => double.Parse(g.PersonalRating)) : 0;

        // Developers are ranked by their summed minutes rather than by game count, and at most
        // five names are kept.
        var topDevelopers = gamesInYear.Where(g => !string.IsNullOrWhiteSpace(g.Developer))
            .GroupBy(g => g.Developer)
            .OrderByDescending(grp => grp.Sum(g => g.EffectivePlaytimeMinutes))
            .Take(5)
            .Select(grp => grp.Key)
            .ToList();

        var distinctGenreCount = genreGroups.Count;
        var totalTracked = gamesInYear.Count;
        var completedCount = gamesCompletedInYear.Count;
        // For example, 3 completions against 5 played games gives 0.6. avgSessionHours is hours
        // per played game, so 900 minutes over 4 games gives 3.75.
        var completionRate = totalTracked > 0 ? (double)completedCount / totalTracked : 0;
        var avgSessionHours = totalTracked > 0 ? (totalMinutes / 60.0) / totalTracked : 0;
        var backlogCompletions = gamesCompletedInYear.Count(g => g.BacklogCompleted);

        var personality = ComputeGamingPersonality(completionRate, distinctGenreCount, avgSessionHours, backlogCompletions);

        var review = new YearInReviewData
        {
            Year = year,
            TotalHoursPlayed = Math.Round(totalMinutes / 60.0, 1),
            TotalGamesPlayed = totalTracked,
            MostPlayedGame = mostPlayed?.Name ?? "N/A",
            MostPlayedHours = mostPlayed != null ? Math.Round(mostPlayed.EffectivePlaytimeMinutes / 60.0, 1) : 0,
            TopGenre = topGenre,
            GamesCompleted = completedCount,
            BusiestMonth = busiestMonth,
            AverageRating = Math.Round(averageRating, 1),
            GamingPersonality = personality,
            TopDevelopers = topDevelopers,
            NewDiscoveries = newGames.Count
        };

        return Task.FromResult(review);
    }

    private static bool WasPlayedInYear(GameData game, int year)
    {
        if (!string.IsNullOrWhiteSpace(game.LastPlaySessionDate) && DateTime.TryParse(game.LastPlaySessionDate, out var d) && d.Year == year)
            return true;
        if (!string.IsNullOrWhiteSpace(game.DateInstalled) && DateTime.TryParse(game.DateInstalled, out var di) && di.Year == year)
            return true;
        if (!string.IsNullOrWhiteSpace(game.DateCompleted) && DateTime.TryParse(game.DateCompleted, out var dc) && dc.Year == year)
            return true;
        return false;
    }

    /// <summary>
    /// The checks run in order and the first match wins. A rate of 0.5 with 6 genres returns "Genre
    /// Hopper" even when average hours exceed 3.
    /// </summary>
    private static string ComputeGamingPersonality(double completionRate, int distinctGenreCount, double avgSessionHours, int backlogCompletions)
    {
        if (completionRate >= 0.6) return "Completionist";
        if (distinctGenreCount >= 5) return "Genre Hopper";
        if (avgSessionHours > 3) return "Marathon Player";
        if (backlogCompletions >= 5) return "Backlog Slayer";
        return "Explorer";
    }
}
