/*
 * Runs at most once per process. It picks GOG rows with no content type and a numeric AppId, asks
 * the GOG product API for each one's game_type, and writes that value back to the row. Rows whose
 * type the ignore list treats as non-game are then removed from both collections on the dispatcher
 * thread, the lists are saved and the removals logged. Failed lookups leave a row untouched.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// Looks up the store content type of GOG rows that lack one and removes those that are not games.
    /// </summary>
    public static class NonGameGogCleanup
    {
        /// <summary>
        /// 0 until the first call; Interlocked.Exchange sets it to 1 and it is never reset, so
        /// later calls return even if the first found nothing to do.
        /// </summary>
        private static int _started;
        /// <summary>
        /// With 1,000 candidates only the first 400 are looked up; the rest keep an empty type and
        /// are not retried in this run.
        /// </summary>
        private const int MaxLookupsPerSession = 400;
        /// <summary>
        /// Applied after every lookup, failed or not, so 400 lookups spend at least 48 seconds
        /// waiting.
        /// </summary>
        private const int DelayBetweenLookupsMs = 120;

        public static async Task RunAsync(
            ObservableCollection<GameData>? games,
            ObservableCollection<GameData>? historicalGames,
            Dispatcher? dispatcher,
            Func<Task>? saveGames,
            Func<Task>? saveHistorical)
        {
            if (games == null || dispatcher == null) return;
            if (Interlocked.Exchange(ref _started, 1) == 1) return;

            try
            {
                List<GameData> candidates;
                try
                {
                    // AppId must parse as a long after trimming: "12345" qualifies, while "abc" or
                    // an empty id does not.
                    candidates = games.Where(g => g != null
                        && string.Equals(g.Platform, "GOG", StringComparison.OrdinalIgnoreCase)
                        && string.IsNullOrWhiteSpace(g.StoreContentType)
                        && long.TryParse((g.AppId ?? string.Empty).Trim(), out _))
                        .ToList();
                }
                catch { return; }

                if (candidates.Count == 0) return;

                var toRemove = new List<GameData>();
                var backfilled = 0;
                var lookups = 0;
                foreach (var g in candidates)
                {
                    // Post-increment compares the old count, so lookups 1–400 run and the 401st
                    // iteration breaks.
                    if (lookups++ >= MaxLookupsPerSession) break;

                    // ConfigureAwait(false) keeps the loop off the UI thread; collection changes
                    // wait for the dispatcher below.
                    var type = await FetchGogGameTypeAsync(g.AppId).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(type))
                    {
                        await Task.Delay(DelayBetweenLookupsMs).ConfigureAwait(false);
                        continue;
                    }

                    g.StoreContentType = type;
                    backfilled++;
                    if (ProcessIgnoreList.IsNonGameContentType(type))
                        toRemove.Add(g);

                    await Task.Delay(DelayBetweenLookupsMs).ConfigureAwait(false);
                }

                if (backfilled == 0 && toRemove.Count == 0) return;

                // Invoke blocks this background task until removal has finished and saving has
                // been started on the UI thread.
                dispatcher.Invoke(() =>
                {
                    try
                    {
                        foreach (var x in toRemove)
                        {
                            try { games.Remove(x); } catch { }
                            try { historicalGames?.Remove(x); } catch { }
                        }

                        // Runs whenever any type was backfilled, so new content types are saved
                        // even with no removals; the returned task is not awaited.
                        saveGames?.Invoke();
                        if (toRemove.Count > 0) saveHistorical?.Invoke();
                        if (toRemove.Count > 0)
                        {
                            try
                            {
                                DebugLog.WriteToDebugFiles("non-game-cleanup.txt",
                                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  Removed {toRemove.Count} GOG non-game rows: "
                                    + string.Join(", ", toRemove.Select(x => $"'{x.Name}'[{x.StoreContentType}]"))
                                    + Environment.NewLine);
                            }
                            catch { }
                        }
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Returns null for a blank id, a non-success status, a body without a string game_type, or
        /// any exception.
        /// </summary>
        private static async Task<string?> FetchGogGameTypeAsync(string? appId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(appId)) return null;
                var url = $"https://api.gog.com/products/{appId.Trim()}";
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                var resp = await HttpClientService.Client.SendAsync(req).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;
                var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("game_type", out var type)
                    && type.ValueKind == JsonValueKind.String)
                    return type.GetString();
            }
            catch { }
            return null;
        }
    }
}
