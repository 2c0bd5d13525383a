using System.Collections.ObjectModel;
using System.Globalization;
using EvmeRen.Helpers;
using EvmeRen.Models;

namespace EvmeRen.Services.Data;

/// <summary>
/// Computes the History page's analytics in one pass over the library, using the same rules as
/// the KPI strip: one game per AppId (else per name), its highest playtime and price.
/// </summary>
public static class HistoryStatsService
{
    public static HistoryAnalytics ComputeAnalytics(ObservableCollection<GameData> games)
    {
        var a = new HistoryAnalytics();
        var list = games?.Where(g => g != null).ToList() ?? new List<GameData>();
        if (list.Count == 0) return a;

        var groups = list.GroupBy(GameKey).ToList();
        a.TotalInstallations = list.Count;
        a.UniqueGames = groups.Count;
        a.CurrentlyInstalled = list.Count(g => string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase));
        a.TotalCompleted = groups.Count(grp => grp.Any(g => g.IsCompleted));
        a.CompletionPercent = Math.Round((double)a.TotalCompleted / a.UniqueGames * 100.0, 1);
        a.TotalPlaytimeMinutes = groups.Sum(grp => grp.Max(g => g.EffectivePlaytimeMinutes));
        a.TotalPlaytimeFormatted = $"{(int)(a.TotalPlaytimeMinutes / 60):N0}h {(int)(a.TotalPlaytimeMinutes % 60)}m";

        var ratings = new List<double>();
        var genreCompleted = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var grp in groups)
        {
            var g = grp.OrderByDescending(x => x.EffectivePlaytimeMinutes).First();
            double minutes = g.EffectivePlaytimeMinutes;
            bool completed = grp.Any(x => x.IsCompleted);
            double price = grp.Max(x => PriceParser.TryParse(x.GamePrice, out var p) ? p : 0d);
            if (price > 0) a.TotalLibraryValue += price;
            else if (grp.Any(x => (x.GamePrice ?? string.Empty).Contains("free", StringComparison.OrdinalIgnoreCase)
                                  || (PriceParser.TryParse(x.GamePrice, out var zero) && zero == 0))) a.FreeToPlayCount++;

            foreach (var genre in Split(g.Genre))
            {
                Add(a.GamesByGenre, genre, 1);
                a.PlaytimeByGenre[genre] = a.PlaytimeByGenre.GetValueOrDefault(genre) + minutes;
                if (completed) Add(genreCompleted, genre, 1);
            }
            Add(a.GamesByPlatform, string.IsNullOrWhiteSpace(g.Platform) ? "Unknown" : g.Platform.Trim(), 1);
            if (!string.IsNullOrWhiteSpace(g.Developer)) Add(a.GamesByDeveloper, g.Developer.Trim(), 1);
            if (grp.Any(x => x.IsHallOfFame)) a.HallOfFameCount++;
            if (grp.Any(x => !string.IsNullOrWhiteSpace(x.CustomTags))) a.TaggedGamesCount++;
            if (RatingParser.TryParse(g.PersonalRating, out var r)) ratings.Add(Math.Clamp(r, 0, 10));

            if (minutes > a.MostPlayedPlaytime)
            {
                a.MostPlayedPlaytime = minutes;
                a.MostPlayedGameName = g.Name ?? string.Empty;
            }
            // Best value: price per hour for priced games with at least an hour played.
            if (price > 0 && minutes >= 60)
                a.ValueAnalysis.Add(new GameValueEntry
                {
                    GameName = g.Name ?? string.Empty,
                    TotalPrice = price,
                    PlaytimeHours = minutes / 60.0,
                    PricePerHour = price / (minutes / 60.0)
                });
        }
        a.ValueAnalysis = a.ValueAnalysis.OrderBy(v => v.PricePerHour).ToList();
        foreach (var kvp in a.GamesByGenre)
            a.CompletionByGenre[kvp.Key] = Math.Round(genreCompleted.GetValueOrDefault(kvp.Key) * 100.0 / kvp.Value, 1);
        a.AverageRating = ratings.Count > 0 ? ratings.Average() : 0;

        // Install dates: first and latest install, and installs per month ("yyyy-MM").
        var dated = list.Select(g => (g, ok: DateDisplayHelper.TryParse(g.DateInstalled, out var d), d))
                        .Where(x => x.ok).OrderBy(x => x.d).ToList();
        foreach (var x in dated)
            Add(a.GamesByMonth, x.d.ToString("yyyy-MM", CultureInfo.InvariantCulture), 1);
        if (dated.Count > 0)
        {
            a.FirstGameName = dated[0].g.Name ?? string.Empty;
            a.FirstGameDate = DateDisplayHelper.Date(dated[0].d);
            a.MostRecentGameName = dated[^1].g.Name ?? string.Empty;
            a.MostRecentGameDate = DateDisplayHelper.Date(dated[^1].d);
        }

        // Same blend as the KPI strip: 40% completion, 40% average rating, 20% library size.
        double score = Math.Clamp(list.Count(g => g.IsCompleted) * 100.0 / list.Count, 0, 100) * 0.4
                     + a.AverageRating * 4.0 + Math.Min(20.0, list.Count * 0.2);
        a.HealthScore = (int)Math.Clamp(score, 0, 100);
        return a;
    }

    private static string GameKey(GameData g)
        => !string.IsNullOrEmpty(g.AppId) ? "a:" + g.AppId : "n:" + (g.Name ?? string.Empty);

    private static IEnumerable<string> Split(string? genres)
        => string.IsNullOrWhiteSpace(genres)
            ? Enumerable.Empty<string>()
            : genres.Split(new[] { ',', ';', '/' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Distinct(StringComparer.OrdinalIgnoreCase);

    private static void Add(Dictionary<string, int> map, string key, int n)
        => map[key] = map.GetValueOrDefault(key) + n;
}
