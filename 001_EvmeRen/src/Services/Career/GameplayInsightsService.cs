/*
 * Builds a library summary from the games shown in the main window: played, never-launched and
 * long-idle counts, the most and least played games, a capped list of idle games, and a weekly
 * completion rate. The game list is copied on the UI thread and optionally filtered. Each game is
 * then matched to its playtime record by internal id, falling back to the game's own
 * PlaytimeMinutes when no record is found. A missing service or a failed load yields zeros rather
 * than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Models;
using EvmeRen.Models.Playtime;
using EvmeRen.Services.Economy;

namespace EvmeRen.Services.Career
{
    public class GameplayInsightsService
    {
        /// <summary>
        /// Most rows kept in DustCollectors.
        /// </summary>
        private const int DustListMax = 12;
        public async System.Threading.Tasks.Task<GameplayInsights> BuildAsync(System.Func<GameData, bool>? filter = null)
        {
            var result = new GameplayInsights();

            var games = SnapshotGames();
            if (filter != null) games = games.Where(filter).ToList();
            result.OwnedCount = games.Count;
            // When the filter leaves nothing, only OwnedCount (zero) is set.
            if (games.Count == 0) return result;

            var playtime = App.Services?.GetService<GamePlaytimeService>();
            if (playtime != null)
            {
                // Load errors are swallowed; GetRecord then returns null and every game falls back
                // to PlaytimeMinutes.
                try { await playtime.LoadAsync(); } catch { }
            }

            var now = DateTime.UtcNow;
            int played = 0, never = 0, dusty30 = 0, dusty90 = 0;
            string? mostName = null;
            // The -1 and MaxValue sentinels are mapped back to 0 below when no game was launched.
            double mostHours = -1;
            string? leastName = null;
            double leastHours = double.MaxValue;
            var dust = new List<GameplayInsights.DustGameRow>();

            foreach (var g in games)
            {
                if (g == null) continue;
                string id = InternalIdHelper.ComputeInternalId(g);

                GamePlaytimeRecord? rec = string.IsNullOrEmpty(id) ? null : playtime?.GetRecord(id);
                double lifetimeHours;
                int launchCount;
                DateTime? lastPlayed;
                if (rec != null)
                {
                    // Example: 5400 recorded seconds give 1.5 hours.
                    lifetimeHours = rec.TotalSeconds / 3600.0;
                    launchCount = rec.LaunchCount;
                    lastPlayed = rec.LastPlayedUtc == default ? null : rec.LastPlayedUtc;
                }
                else
                {
                    lifetimeHours = g.PlaytimeMinutes / 60.0;
                    // Without a record, any stored minutes count as one launch and there is no
                    // last-played date, so such a game never counts as dusty.
                    launchCount = g.PlaytimeMinutes > 0 ? 1 : 0;
                    lastPlayed = null;
                }

                bool launched = launchCount > 0 || lifetimeHours > 0;

                if (!launched)
                { never++; dust.Add(new GameplayInsights.DustGameRow(id, g.Name ?? string.Empty, g.CoverImagePath, lifetimeHours, null, int.MaxValue)); continue; }

                played++;
                // Strict comparisons keep the first game on ties, and least-played considers
                // launched games only.
                if (lifetimeHours > mostHours) { mostHours = lifetimeHours; mostName = g.Name; }
                if (lifetimeHours < leastHours) { leastHours = lifetimeHours; leastName = g.Name; }

                if (lastPlayed != null)
                {
                    // Days are truncated and future dates clamp to 0; 45 days counts toward the
                    // 30-day figures only, 95 toward both.
                    int daysSince = (int)(now - lastPlayed.Value).TotalDays;
                    if (daysSince < 0) daysSince = 0;
                    if (daysSince >= 30) dusty30++;
                    if (daysSince >= 90) dusty90++;
                    if (daysSince >= 30)
                        dust.Add(new GameplayInsights.DustGameRow(id, g.Name ?? string.Empty, g.CoverImagePath, lifetimeHours, lastPlayed, daysSince));
                }
            }

            result.NeverLaunchedCount = never;
            result.DustyCount30 = dusty30;
            result.DustyCount90 = dusty90;
            result.PlayedCount = played;
            result.OwnedVsPlayedRatio = result.OwnedCount > 0 ? (double)played / result.OwnedCount : 0;
            result.MostPlayedGameName = mostName;
            result.MostPlayedHours = mostHours < 0 ? 0 : mostHours;
            result.LeastPlayedGameName = leastName;
            result.LeastPlayedHours = leastHours == double.MaxValue ? 0 : leastHours;

            result.DustCollectors = dust
                .OrderByDescending(d => d.DaysSinceLastPlayed)
                .ThenByDescending(d => d.LifetimeHours)
                .Take(DustListMax)
                .ToList();

            result.CompletionVelocityPerWeek = await ComputeCompletionVelocityAsync(now);
            return result;
        }

        private static async System.Threading.Tasks.Task<double> ComputeCompletionVelocityAsync(DateTime now)
        {
            try
            {
                var completed = App.Services?.GetService<EvmeRen.Services.Completion.CompletedGameService>();
                if (completed == null) return 0;
                var all = await completed.GetAllAsync();
                int completedCount = all.Count;
                if (completedCount == 0) return 0;
                DateTime first = now;
                foreach (var c in all)
                {
                    if (c == null) continue;
                    // Takes CompletedUtc if set, otherwise CompletedDate; entries with neither are
                    // ignored when finding the earliest date.
                    var when = c.CompletedUtc != default ? c.CompletedUtc : (c.CompletedDate != default ? c.CompletedDate : c.CompletedUtc);
                    if (when != default && when < first)
                        first = when;
                }
                double weeks = (now - first).TotalDays / 7.0;
                // Example: 6 completions with the earliest 21 days ago give 2 per week, while an
                // earliest date 3 days ago is clamped to one week, giving 6.
                if (weeks < 1) weeks = 1;
                return completedCount / weeks;
            }
            catch { return 0; }
        }

        private static List<GameData> SnapshotGames()
        {
            var snap = new List<GameData>();
            try
            {
                // Invoke blocks until the UI thread has copied the collection; with no application
                // or on any error the list stays empty.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null) return snap;
                dispatcher.Invoke(() =>
                {
                    if (System.Windows.Application.Current?.MainWindow is MainWindow w && w.ViewModel?.Games != null)
                        snap.AddRange(w.ViewModel.Games);
                });
            }
            catch { }
            return snap;
        }
    }
}
