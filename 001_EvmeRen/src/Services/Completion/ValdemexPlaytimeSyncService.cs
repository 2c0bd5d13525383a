using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Valdemex;

namespace EvmeRen.Services.Completion
{
    /// <summary>
    /// Keeps Valdemex playtime current automatically: game-list → per-game record.
    ///
    /// Two triggers share one idempotent sweep:
    ///   1. <b>Primary — MAIN-startup fetch.</b> ~80s after launch, refresh Valdemex games so their
    ///      current playtime surfaces without the user opening anything first.
    ///   2. <b>Backstop — <see cref="TriggerAsync"/>.</b> Fired after a sweep that changed the library,
    ///      so newly added Valdemex games get their playtime without waiting for a restart.
    /// Valdemex playtime is not time-critical, so both triggers defer, coalesce and rate-limit via
    /// the per-game re-fetch throttle.
    /// </summary>
    public sealed class ValdemexPlaytimeSyncService
    {
        /// <summary>Delay on the MAIN-startup trigger before touching the Valdemex API.</summary>
        private const int DeferMs = 80000;

        /// <summary>Cap on games per sweep — oldest-due first, the rest roll to the next.</summary>
        private const int MaxPerSweep = 400;

        /// <summary>Per-game re-fetch throttle (~30 min) — Valdemex has no push notification.</summary>
        private const int RefetchMinutes = 29;

        private const string LogFileName = "Valdemex-Playtime-Sync.txt";

        public static event Action<GameData>? GamePlaytimeChanged;

        private readonly object _gate = new();
        private bool _startupStarted;
        // 0 = idle, 1 = running
        private int _running;
        private bool _pendingRerun;
        private readonly Dictionary<string, DateTime> _lastFetchUtc = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// MAIN-startup refresh: ~80s after launch walk the library's Valdemex games and refresh
        /// playtime. Guarded so it can only run once per app lifetime, and it coalesces with the
        /// <see cref="TriggerAsync"/> backstop so a rebuild doesn't duplicate work.
        /// </summary>
        public Task RunOnceDeferredAsync(Func<IReadOnlyList<GameData>> getVallaraGames, Func<Task> saveAsync, Func<(string ticket, string sessionId)> getCreds)
        {
            lock (_gate)
            {
                // The lock makes this check-and-set atomic. Two racing startup calls therefore
                // schedule one deferred sweep, and every later call returns an already-completed
                // task.
                if (_startupStarted)
                    return Task.CompletedTask;
                _startupStarted = true;
            }

            return Task.Run(async () =>
            {
                try
                {
                    // This runs on the thread pool, so the 80s wait never blocks the caller. Any
                    // exception, including from the sweep, is swallowed here.
                    await Task.Delay(DeferMs).ConfigureAwait(false);
                    await GuardedSweepAsync(getVallaraGames, saveAsync, getCreds).ConfigureAwait(false);
                }
                catch
                {
                    // best-effort
                }
            });
        }

        /// <summary>Runtime backstop for Valdemex games that were newly auto-added. Coalesces with a sweep that is already running.</summary>
        public Task TriggerAsync(
            Func<IReadOnlyList<GameData>> getVallaraGames,
            Func<Task> saveAsync,
            Func<(string ticket, string sessionId)> getCreds,
            int deferMs = 8000)
        {
            return Task.Run(async () =>
            {
                try
                {
                    // A zero or negative defer sweeps immediately. The default waits 8s so that
                    // several library changes in quick succession collapse into one sweep.
                    if (deferMs > 0)
                        await Task.Delay(deferMs).ConfigureAwait(false);
                    await GuardedSweepAsync(getVallaraGames, saveAsync, getCreds).ConfigureAwait(false);
                }
                catch
                {
                    // best-effort
                }
            });
        }

        private async Task GuardedSweepAsync(Func<IReadOnlyList<GameData>> getVallaraGames, Func<Task> saveAsync, Func<(string ticket, string sessionId)> getCreds)
        {
            // Only one sweep runs at a time. A caller that loses this race sets a rerun flag and
            // returns immediately instead of waiting, so its request is folded into the running
            // sweep's loop.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                lock (_gate)
                {
                    _pendingRerun = true;
                }
                return;
            }

            try
            {
                do
                {
                    lock (_gate)
                    {
                        // The flag is cleared before each pass, not after it. A trigger that
                        // arrives during the pass sets it again and gets exactly one more pass,
                        // however many triggers piled up.
                        _pendingRerun = false;
                    }

                    await SweepAsync(getVallaraGames, saveAsync, getCreds).ConfigureAwait(false);
                }
                while (ConsumePendingRerun());
            }
            finally
            {
                // This is reset in finally so a faulted sweep cannot leave the guard stuck at 1,
                // which would silently turn every later trigger into a no-op.
                Interlocked.Exchange(ref _running, 0);
            }
        }

        /// <summary>
        /// This reads and clears the flag under the same lock that triggers use to set it, so a
        /// request that lands between the check and the clear is not lost.
        /// </summary>
        private bool ConsumePendingRerun()
        {
            lock (_gate)
            {
                if (_pendingRerun)
                {
                    _pendingRerun = false;
                    return true;
                }
                return false;
            }
        }

        private async Task SweepAsync(Func<IReadOnlyList<GameData>> getVallaraGames, Func<Task> saveAsync, Func<(string ticket, string sessionId)> getCreds)
        {
            string ticket;
            string sessionId;
            try
            {
                var creds = getCreds();
                // Null credential parts become empty strings. A missing ticket is then caught by
                // the whitespace check below, and a missing session id is still passed through to
                // the fetcher.
                ticket = creds.ticket ?? string.Empty;
                sessionId = creds.sessionId ?? string.Empty;
            }
            catch
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(ticket))
            {
                Log("sweep skipped: no Valdemex ticket (user has not signed in / ticket not captured).");
                return;
            }

            List<GameData> targets;
            try
            {
                // Games never fetched sort as DateTime.MinValue, so they go first. With more than
                // 400 due, the remainder are still unstamped and therefore still due next sweep.
                var now = DateTime.UtcNow;
                // Valdemex games due a refresh — per-record throttle, oldest-due first.
                targets = (getVallaraGames() ?? Array.Empty<GameData>())
                    .Where(g => g != null
                                && string.Equals(g.Platform, "Valdemex", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrWhiteSpace(g.AppId)
                                && IsDueForRefresh(g.AppId, now))
                    .OrderBy(g => LastFetch(g.AppId))
                    .Take(MaxPerSweep)
                    .ToList();
            }
            catch
            {
                return;
            }
            if (targets.Count == 0)
            {
                Log("sweep: nothing to refresh (0 candidate Valdemex games).");
                return;
            }

            // BACKFILL ValdemexSpaceId from the local launcher cache for games that lack it,
            // joining the game's AppId (Renvito id) to the cached space_id of each owned title.
            try
            {
                // Only games selected for this sweep are backfilled. Games left over by the cap
                // get their space_id when their turn comes.
                var needSpace = targets.Where(g => string.IsNullOrWhiteSpace(g.ValdemexSpaceId)).ToList();
                if (needSpace.Count > 0)
                {
                    var owned = ValdemexLibraryCacheReader.GetOwnedGames() ?? new List<ValdemexOwnedGame>();
                    if (owned.Count > 0)
                    {
                        var spaceByRenvito = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var o in owned)
                        {
                            if (o == null || string.IsNullOrWhiteSpace(o.RenvitoId) || string.IsNullOrWhiteSpace(o.SpaceId))
                                continue;
                            // If the cache lists the same Renvito id more than once, the last
                            // non-blank entry wins.
                            spaceByRenvito[o.RenvitoId] = o.SpaceId;
                        }
                        int backfilled = 0;
                        foreach (var g in needSpace)
                        {
                            if (spaceByRenvito.TryGetValue(g.AppId, out var sid) && !string.IsNullOrWhiteSpace(sid))
                            {
                                g.ValdemexSpaceId = sid;
                                backfilled++;
                            }
                        }
                        // Games are saved only when something was resolved, so a sweep that fills
                        // nothing writes nothing.
                        if (backfilled > 0)
                        {
                            // Persist so the next sweep can use the stored space_id.
                            try { await saveAsync().ConfigureAwait(false); } catch { /* best-effort */ }
                        }
                        Log($"space_id backfill: {backfilled}/{needSpace.Count} Valdemex games resolved from local cache.");
                    }
                }
            }
            catch
            {
                // best-effort
            }

            // Map space_id → game(s).
            var spaceToGames = new Dictionary<string, List<GameData>>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in targets)
            {
                if (string.IsNullOrWhiteSpace(g.ValdemexSpaceId)) continue;
                // Several library entries can share one space_id. Each one is updated from the
                // same stats row, and the id is sent to the fetcher only once.
                if (!spaceToGames.TryGetValue(g.ValdemexSpaceId, out var lst))
                {
                    lst = new List<GameData>();
                    spaceToGames[g.ValdemexSpaceId] = lst;
                }
                lst.Add(g);
            }
            if (spaceToGames.Count == 0)
            {
                // These targets are stamped even though nothing was queried. Without it, games
                // with no space_id would be picked again on every trigger instead of once per
                // throttle window.
                foreach (var g in targets) Stamp(g.AppId);
                Log($"sweep: {targets.Count} candidate Valdemex game(s) but none has a resolvable space_id — nothing to query.");
                return;
            }

            Dictionary<string, ValdemexPlaytimeFetcher.VallaraGameStats> stats;
            try
            {
                stats = await ValdemexPlaytimeFetcher.FetchAsync(ticket, sessionId, spaceToGames.Keys.ToList()).ConfigureAwait(false);
            }
            catch
            {
                // When the fetch fails, nothing is stamped, so every target stays due and is
                // retried on the next trigger rather than after the throttle window.
                return;
            }

            int updated = 0;
            foreach (var game in targets)
            {
                // Stamp every processed target first so a bulk fetch that covers some but not all
                // games doesn't replay on the next sweep.
                Stamp(game.AppId);
                if (string.IsNullOrWhiteSpace(game.ValdemexSpaceId))
                {
                    continue;
                }
                if (!stats.TryGetValue(game.ValdemexSpaceId, out var s))
                {
                    // No row returned for this space_id.
                    continue;
                }
                int minutes = s.PlaytimeMinutes;
                // Zero or negative minutes mean the response had no playtime to use. In that case
                // the stored value is kept rather than overwritten.
                if (minutes <= 0)
                {
                    // Response present but zero/missing playtime — leave the current
                    // value alone (never blank-overwrite).
                    continue;
                }

                string accountKey = PlaytimeAccountLedger.AccountKeyForGame(game);
                // The change event and the save only happen when the ledger reports that it
                // actually changed the game.
                if (PlaytimeAccountLedger.Apply(game, accountKey, minutes))
                {
                    updated++;
                    try { GamePlaytimeChanged?.Invoke(game); } catch { /* best-effort */ }
                }
            }

            if (updated > 0)
            {
                // There is one save per sweep, made after all updates, rather than one save per
                // game.
                try { await saveAsync().ConfigureAwait(false); } catch { /* best-effort */ }
            }

            Log($"sweep complete: candidates {targets.Count}, space_ids-queried {spaceToGames.Count}, with-playtime {stats.Count}, playtime-updated {updated}.");
        }

        /// <summary>
        /// Stamps live only in memory, so every app start treats all games as due again.
        /// </summary>
        private void Stamp(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId)) return;
            lock (_gate)
            {
                _lastFetchUtc[appId] = DateTime.UtcNow;
            }
        }

        private DateTime LastFetch(string appId)
        {
            lock (_gate)
            {
                return _lastFetchUtc.TryGetValue(appId, out var v) ? v : DateTime.MinValue;
            }
        }

        /// <summary>True if <paramref name="appId"/> has not been fetched in the last <see cref="RefetchMinutes"/> minutes (or ever).</summary>
        private bool IsDueForRefresh(string appId, DateTime now)
        {
            lock (_gate)
            {
                // A game last fetched exactly 29 minutes ago is not yet due. The gap must be
                // strictly greater.
                return !_lastFetchUtc.TryGetValue(appId, out var v) || (now - v) > TimeSpan.FromMinutes(RefetchMinutes);
            }
        }

        private static void Log(string message)
        {
        }
    }
}
