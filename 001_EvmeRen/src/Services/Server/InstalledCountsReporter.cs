using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.Server
{
    /// <summary>
    /// Computes per-store installed counts from the in-memory library and reports them to the
    /// server (/api/platform/installs/report).
    ///
    /// Nothing is reported without an access token. Triggers are debounced so that bursts of
    /// refreshes coalesce into a single report.
    /// </summary>
    public sealed class InstalledCountsReporter
    {
        /// <summary>
        /// Shared across instances so repeated reports reuse connections.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        private readonly object _debounceLock = new object();
        /// <summary>
        /// Read and written only under _debounceLock.
        /// </summary>
        private long _dueAtTicks;                                  // UTC ticks at which the next report is due
        private Func<IReadOnlyList<GameData>>? _pendingGetGames;
        private bool _loopRunning;

        // Platform value (exact library entry) → API provider name.
        private static readonly Dictionary<string, string> ProviderByPlatform = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Steam"]        = "steam",
            ["Epic"]         = "epic",
            ["GOG"]          = "gog",
            ["Xbox"]         = "xbox",
            ["EA"]           = "ea",
            ["Valdemex"]      = "valdemex",
            ["itch"]         = "itch",
            ["Battlenet"]    = "battlenet",
            ["Riot"]         = "riot",
            ["EvmeRen"]     = "local",
        };

        private readonly ServerAuthBridge _auth;

        public InstalledCountsReporter(ServerAuthBridge auth)
        {
            _auth = auth;
        }

        /// <summary>
        /// Debounced trigger: bumps the deadline, starts a single background loop if none is
        /// running. The loop fires `deferMs` after the latest trigger; subsequent triggers
        /// within the window push the deadline back. Bounded memory (no per-trigger Task accumulation).
        /// </summary>
        public Task TriggerAsync(Func<IReadOnlyList<GameData>> getGames, int deferMs = 5000)
        {
            bool kickOff;
            lock (_debounceLock)
            {
                // A negative delay is clamped to 0, so the report is due at once instead of being
                // set in the past.
                _dueAtTicks = DateTime.UtcNow.Ticks + TimeSpan.FromMilliseconds(Math.Max(0, deferMs)).Ticks;
                _pendingGetGames = getGames;
                // Only the caller that sees no loop running starts one; later callers just move
                // the deadline and the games source.
                kickOff = !_loopRunning;
                if (kickOff) _loopRunning = true;
            }
            // Callers that only bump the deadline get a completed task, so awaiting them does not
            // wait for the report.
            if (!kickOff) return Task.CompletedTask;
            return Task.Run(async () =>
            {
                // The flag is cleared under the lock on a normal exit; if the loop fails instead,
                // the finally clears it so that a later TriggerAsync can start a new loop.
                bool stillOwnsLoopFlag = true;
                try
                {
                    while (true)
                    {
                        long remainingTicks;
                        lock (_debounceLock)
                        {
                            remainingTicks = _dueAtTicks - DateTime.UtcNow.Ticks;
                        }
                        if (remainingTicks > 0)
                        {
                            // Cap individual sleeps at 250 ms so a mid-sleep deadline bump is
                            // always picked up within a quarter second. Without the cap,
                            // an intermediate trigger that arrives after we entered Task.Delay
                            // would push _dueAtTicks later but we'd still sleep until the
                            // original deadline (up to deferMs late).
                            int sleepMs = (int)Math.Min(TimeSpan.FromTicks(remainingTicks).TotalMilliseconds, 250);
                            // A sub-millisecond remainder would round to Delay(0); at least 1 ms
                            // is slept so the loop does not spin.
                            await Task.Delay(sleepMs < 1 ? 1 : sleepMs).ConfigureAwait(false);
                            continue;
                        }
                        Func<IReadOnlyList<GameData>>? getGamesNow;
                        lock (_debounceLock)
                        {
                            // The newest getter wins: a report uses the source from the latest
                            // trigger, not the first.
                            getGamesNow = _pendingGetGames;
                        }
                        if (getGamesNow != null)
                            await RunOnceAsync(getGamesNow).ConfigureAwait(false);
                        // Deadline may have moved forward while we were running; if so, loop again.
                        bool stopping;
                        lock (_debounceLock)
                        {
                            // The flag is cleared in the same lock as the deadline check, so a
                            // trigger racing this point either moves the deadline and keeps the
                            // loop alive or sees no loop and starts a new one.
                            stopping = (_dueAtTicks - DateTime.UtcNow.Ticks) <= 0;
                            if (stopping)
                            {
                                _loopRunning = false;
                                stillOwnsLoopFlag = false;
                            }
                        }
                        if (stopping) break;
                    }
                }
                catch { }
                finally
                {
                    // Cleared here only when the loop did not exit normally, so it is never
                    // cleared over a loop started after a normal exit.
                    if (stillOwnsLoopFlag)
                    {
                        lock (_debounceLock)
                        {
                            _loopRunning = false;
                        }
                    }
                }
            });
        }

        private async Task RunOnceAsync(Func<IReadOnlyList<GameData>> getGames)
        {
            try
            {
                if (string.IsNullOrEmpty(_auth?.AccessToken)) return;
                // Re-read on every call - the library is not snapshotted at construction.
                IReadOnlyList<GameData> games;
                try { games = getGames();
                }
                catch { return; }

                var counts = new Dictionary<string, int>(StringComparer.Ordinal);
                // Emit a 0 count for every known provider so a platform with nothing installed still
                // reaches the server and clears any stale server-side count.
                foreach (var provider in ProviderByPlatform.Values) counts[provider] = 0;

                if (games != null)
                {
                    foreach (var g in games)
                    {
                        // Null entries and entries whose platform is not in ProviderByPlatform are
                        // skipped rather than failing the whole report.
                        if (g == null) continue;
                        // Only entries with Status == INSTALLED are counted.
                        if (!string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase)) continue;
                        if (!ProviderByPlatform.TryGetValue(g.Platform ?? string.Empty, out var provider)) continue;
                        // For example, two Steam installs and one GOG install send steam=2, gog=1
                        // and 0 for every other provider.
                        counts[provider] = counts.TryGetValue(provider, out var c) ? c + 1 : 1;
                    }
                }

                await PostAsync(counts, allowRefresh: true).ConfigureAwait(false);
            }
            catch { }
        }

        private async Task<bool> PostAsync(Dictionary<string, int> counts, bool allowRefresh)
        {
            var token = _auth?.AccessToken;
            if (string.IsNullOrEmpty(token)) return false;
            try
            {
                var payload = new { providers = counts.Select(kv => new ReportProvider { provider = kv.Key, installed = kv.Value }).ToList() };
                var body = JsonSerializer.Serialize(payload);
                var url = "https://api.example/api/platform/installs/report";
                using var req = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json"),
                };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await Http.SendAsync(req, CancellationToken.None).ConfigureAwait(false);

                // One refresh and one retry only; the retry passes allowRefresh false so a second
                // 401 cannot recurse.
                if (resp.StatusCode == HttpStatusCode.Unauthorized && allowRefresh)
                {
                    if (await _auth.RefreshAsync(CancellationToken.None).ConfigureAwait(false))
                        return await PostAsync(counts, allowRefresh: false).ConfigureAwait(false);
                    return false;
                }

                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        private sealed class ReportProvider
        {
            /// <summary>
            /// Lower-case property names give the JSON field names sent to the server.
            /// </summary>
            public int installed { get; set; }
            public string provider { get; set; } = "";
        }
    }
}
