using EvmeRen.Models;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Steam;
using EvmeRen.Services.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Completion
{
    /// <summary>
    /// Refreshes real Steam playtime only. Minutes are applied per account through the playtime ledger.
    /// </summary>
    public sealed class SteamPlaytimeSyncService
    {
        /// <summary>
        /// This is 4 seconds after the Steam achievement sync's startup delay, so the two startup
        /// sweeps do not begin together.
        /// </summary>
        private const int DeferMs = 64000;        // offset from ach sync so it never collides
        private const int RefetchMinutes = 4;    // global freshness window between sweeps

        /// <summary>
        /// The client can be null, and then only the local Steam library provides playtime.
        /// </summary>
        private readonly SteamOwnedGamesClient? _ownedClient;
        private bool _startupStarted;
        private int _running;            // 0/1 re-entrancy latch (sweep runs off the UI thread; trigger is sync)
        private bool _pendingRerun;      // collapses overlapping triggers into exactly one follow-up sweep
        /// <summary>
        /// A forced trigger that arrives during a sweep is kept here, so the follow-up is not held
        /// back by the freshness gate.
        /// </summary>
        private bool _pendingForce;      // carry a queued forced sweep through the one-pass rerun loop
        private readonly object _gate = new object();
        /// <summary>
        /// MinValue makes the first gated sweep always count as stale.
        /// </summary>
        private DateTime _lastSweepUtc = DateTime.MinValue; // global cache-freshness gate: ONE real fetch per window

        /// <summary>Raised when at least one real account row changes, so open players/tooltips can refresh.</summary>
        public static event Action<GameData>? GamePlaytimeChanged;

        public SteamPlaytimeSyncService(SteamOwnedGamesClient? ownedClient = null)
        {
            _ownedClient = ownedClient;
        }

        public Task RunOnceDeferredAsync(Func<IReadOnlyList<GameData>> getSteamGames, Func<Task> saveAsync)
        {
            lock (_gate)
            {
                if (_startupStarted) return Task.CompletedTask;
                _startupStarted = true;
            }
            return Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(DeferMs).ConfigureAwait(false);
                    // The startup sweep is forced, so it runs even if another trigger consumed the
                    // window first.
                    await GuardedSweepAsync(getSteamGames, saveAsync, force: true).ConfigureAwait(false);
                }
                catch { }
            });
        }

        /// <summary>
        /// Request a refresh. <paramref name="force"/> bypasses the freshness gate but stays single-flighted;
        /// default respects the gate so a burst of requests costs ONE call.
        /// </summary>
        public Task TriggerAsync(Func<IReadOnlyList<GameData>> getSteamGames, Func<Task> saveAsync, int deferMs = 8000, bool force = false)
        {
            return Task.Run(async () =>
            {
                try
                {
                    if (deferMs > 0) await Task.Delay(deferMs).ConfigureAwait(false);
                    await GuardedSweepAsync(getSteamGames, saveAsync, force).ConfigureAwait(false);
                }
                catch { }
            });
        }

        private async Task GuardedSweepAsync(Func<IReadOnlyList<GameData>> getSteamGames, Func<Task> saveAsync, bool force)
        {
            // Single-flight: if a sweep is already in flight, mark a follow-up and bail. The follow-up re-runs the
            // full gating (freshness), so a flurry of overlapping triggers still collapses into ≤1 extra sweep.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                // Setting both flags under one lock means a queued force is never seen without its
                // rerun.
                lock (_gate) { _pendingRerun = true; if (force) _pendingForce = true; }
                return;
            }
            try
            {
                bool runForce = force;
                do
                {
                    lock (_gate) { _pendingRerun = false; }
                    await SweepAsync(getSteamGames, saveAsync, runForce).ConfigureAwait(false);
                    // Only the first pass uses the caller's force; later passes run gated unless a
                    // force was queued.
                    runForce = false; // subsequent passes are gated normally

                    // A forced trigger that arrived while a sweep was already in flight must not be
                    // squashed into a gated follow-up; consume a queued force explicitly here.
                    lock (_gate)
                    {
                        // A force is only picked up when a rerun is also pending, because the loop
                        // then checks ConsumePendingRerun.
                        if (_pendingForce) { runForce = true; _pendingForce = false; }
                    }
                }
                while (ConsumePendingRerun());
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
            }
        }

        private bool ConsumePendingRerun()
        {
            lock (_gate)
            {
                if (_pendingRerun) { _pendingRerun = false; return true; }
                return false;
            }
        }

        /// <summary>
        /// ONE fetch per refresh window, never per game. Owned games and playtime come from the owned-games client,
        /// supplemented by the local Steam library. Every managed entry is matched against that single read.
        /// </summary>
        private async Task SweepAsync(Func<IReadOnlyList<GameData>> getSteamGames, Func<Task> saveAsync, bool force)
        {
            // Global freshness gate: respect a recent sweep unless forced.
            if (!force)
            {
                // With a 4 minute window, a gated request 3 minutes after the last sweep does
                // nothing.
                lock (_gate) { if ((DateTime.UtcNow - _lastSweepUtc) < TimeSpan.FromMinutes(RefetchMinutes)) return; }
            }

            List<GameData> steamGames;
            try
            {
                // Games are chosen by the Platform string here, not by IsSteamGame as in the
                // achievement sync.
                steamGames = (getSteamGames() ?? Array.Empty<GameData>())
                    .Where(g => g != null && string.Equals(g.Platform, "Steam", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(g.AppId))
                    .ToList();
            }
            catch { return; }
            // An empty library returns before the window is marked, so the next request still
            // fetches.
            if (steamGames.Count == 0) return;

            // Case-insensitive keys, so the lookup by game.AppId works whatever the letter case.
            var minutesByAppId = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            // 1) One call through the owned-games client.
            try
            {
                if (_ownedClient != null)
                {
                    var proxy = await _ownedClient.GetOwnedGamesAsync().ConfigureAwait(false);
                    if (proxy.Ok)
                    {
                        foreach (var g in proxy.Games)
                        {
                            string id = g.AppId.ToString();
                            double prev = minutesByAppId.TryGetValue(id, out var p) ? p : 0;
                            // Both sources merge by maximum: each app keeps the largest minute
                            // count seen from either source.
                            if (g.PlaytimeMinutes > prev) minutesByAppId[id] = g.PlaytimeMinutes;
                        }
                    }
                }
            }
            catch { }

            // 2) The local Steam library supplements it where it reports more minutes.
            try
            {
                var localReader = new LocalSteamLibraryReader();
                var local = localReader.ReadOwnedGames();
                foreach (var (appId, _, minutes) in local)
                {
                    string id = appId.ToString();
                    double prev = minutesByAppId.TryGetValue(id, out var p) ? p : 0;
                    if (minutes > prev) minutesByAppId[id] = minutes;
                }
            }
            catch { }

            // Mark the window consumed BEFORE applying so overlapping triggers/rerun and an empty library don't
            // re-sweep.
            lock (_gate) { _lastSweepUtc = DateTime.UtcNow; }

            if (minutesByAppId.Count == 0)
            {
                // Returning here leaves every stored playtime as it was, rather than setting it to
                // zero.
                return; // neither source produced anything — keep last-known, retry on the next gated window
            }

            // Apply to each managed Steam entry (no per-game fetch), per account.
            int updated = 0;
            foreach (var game in steamGames)
            {
                try
                {
                    if (!minutesByAppId.TryGetValue(game.AppId, out double minutes)) continue; // not in this window → keep last-known, no clobber
                    // Minutes are rounded, so 0.4 becomes 0 and is skipped; a zero reading never
                    // overwrites stored playtime.
                    int m = (int)Math.Round(minutes);
                    if (m <= 0) continue;
                    string accountKey = PlaytimeAccountLedger.AccountKeyForGame(game);
                    // Only entries the ledger reports as changed raise the event and count toward
                    // the save.
                    if (PlaytimeAccountLedger.Apply(game, accountKey, m))
                    {
                        updated++;
                        try { GamePlaytimeChanged?.Invoke(game); } catch { }
                    }
                }
                catch { }
            }
            // The library is saved only when at least one account entry changed.
            if (updated > 0)
            {
                try { await saveAsync().ConfigureAwait(false); } catch { }
            }
        }
    }
}
