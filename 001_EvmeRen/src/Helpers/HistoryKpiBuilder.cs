using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EvmeRen.Models;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Holds references to the AutoFit KPI value text controls in the History header; null until set.
    /// </summary>
    public class HistoryKpiTextRefs
    {
        public EvmeRen.Controls.History.HistoryAutoFitText? TotalGames { get; set; }
        public EvmeRen.Controls.History.HistoryAutoFitText? UniqueGames { get; set; }
        public EvmeRen.Controls.History.HistoryAutoFitText? Installed { get; set; }
        public EvmeRen.Controls.History.HistoryAutoFitText? InstalledSize { get; set; }
        public EvmeRen.Controls.History.HistoryAutoFitText? Completed { get; set; }
        public EvmeRen.Controls.History.HistoryAutoFitText? CompletionRate { get; set; }
        public EvmeRen.Controls.History.HistoryAutoFitText? Playtime { get; set; }
        public EvmeRen.Controls.History.HistoryAutoFitText? LibraryValue { get; set; }
        public EvmeRen.Controls.History.HistoryAutoFitText? HealthScore { get; set; }
    }

    /// <summary>
    /// Refreshes the KPI header strip values based on the current full game library.
    /// </summary>
    public static class HistoryKpiBuilder
    {
        /// <summary>
        /// Only the three size, value and health fields are written without checks for null on the
        /// refs, apart from InstalledSize. Every other reference must be set before this is called.
        /// </summary>
        public static void Refresh(HistoryKpiTextRefs refs, ObservableCollection<GameData> games)
        {
            if (games == null) return;

            refs.TotalGames.Text = games.Count.ToString("N0");

            // Unique games: group by AppId. Rows without an AppId are grouped by name.
            int byAppId = games.Where(g => !string.IsNullOrEmpty(g.AppId))
                               .GroupBy(g => g.AppId).Count();
            // Rows without an AppId count once per distinct name, so two nameless rows with the
            // same name are one game.
            int byName = games.Where(g => string.IsNullOrEmpty(g.AppId))
                              .GroupBy(g => g.Name).Count();
            refs.UniqueGames.Text = (byAppId + byName).ToString("N0");

            // INSTALLED status counts as "installed" per project semantics.
            int installed = games.Count(g =>
                string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase));
            refs.Installed.Text = installed.ToString("N0");
            var installedBytes = EvmeRen.Services.Platform.InstalledGameSizeService.SumInstalledBytes(games);
            if (refs.InstalledSize != null)
                refs.InstalledSize.Text = EvmeRen.Services.Platform.InstalledGameSizeService.FormatTotal(installedBytes);

            int completed = games.Count(g => g.IsCompleted);
            refs.Completed.Text = completed.ToString("N0");

            double completionPct = games.Count > 0
                ? Math.Round((double)completed / games.Count * 100.0, 1) : 0.0;
            refs.CompletionRate.Text = $"{completionPct:0.0}%";

            // Playtime: highest effective playtime per distinct game, summed.
            double totalMin = games
                .GroupBy(g => !string.IsNullOrEmpty(g.AppId) ? "a:" + g.AppId : "n:" + (g.Name ?? string.Empty))
                .Sum(grp => grp.Max(g => g.EffectivePlaytimeMinutes));
            int hours = (int)(totalMin / 60);
            // For example, 125.7 total minutes gives "2h 5m", because both parts are truncated
            // rather than rounded.
            int minutes = (int)(totalMin % 60);
            refs.Playtime.Text = hours > 0 ? $"{hours:N0}h {minutes}m" : $"{minutes}m";

            // Library value: sum of the highest known purchase price per distinct game. Games without
            // a parsable price count as zero. Uses GameData.GamePrice.
            var priceByGame = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in games)
            {
                // Prices that can't be parsed, and zero or negative prices, are skipped. Those
                // games add nothing to the total.
                if (!PriceParser.TryParse(g.GamePrice, out var priceValue) || priceValue <= 0d) continue;
                string key = !string.IsNullOrEmpty(g.AppId) ? "a:" + g.AppId : "n:" + (g.Name ?? string.Empty);
                if (!priceByGame.TryGetValue(key, out var existing) || priceValue > existing)
                    priceByGame[key] = priceValue;
            }
            double libraryValue = priceByGame.Values.Sum();
            // Uses invariant formatting with a fixed "$", so the separators don't change with the
            // user's culture.
            refs.LibraryValue.Text = "$" + libraryValue.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

            // Health score (0..100): blend of completion rate, average personal rating and library
            // size. Games without a parsable rating are left out of the average; no ratings at all
            // count as an average of zero.
            var ratings = new List<double>();
            foreach (var g in games)
            {
                // Ratings are clamped to 0–10, so an out-of-range value can't push the rating part
                // above 40.
                if (RatingParser.TryParse(g.PersonalRating, out var r)) ratings.Add(Math.Clamp(r, 0, 10));
            }
            double avgRating = ratings.Count > 0 ? ratings.Average() : 0;             // 0..10
            // For example, 50% completion, an average rating of 7 and 60 games give 20 + 28 + 12 =
            // 60. The size part reaches its cap of 20 at 100 games.
            double score = Math.Clamp(completionPct, 0, 100) * 0.4   // 40% completion
                         + (avgRating * 4.0)                          // 40% avg rating (max 40)
                         + Math.Min(20.0, games.Count * 0.2);         // 20% library size signal
            int scoreInt = (int)Math.Clamp(score, 0, 100);
            // An empty library shows a dash, because its score of 0 would not mean anything.
            refs.HealthScore.Text = games.Count == 0 ? "—" : scoreInt.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
