using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Valdemex;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace EvmeRen.Services.Completion
{
    /// <summary>
    /// Periodically refreshes real Valdemex Connect achievement unlock counts (using the user's Valdemex Connect session
    /// ticket — see <see cref="ValdemexAchievementFetcher"/>), oldest-first, throttled and capped per sweep, so default /
    /// bulk-added Valdemex games reach their true completion before auto-complete evaluates them.
    /// </summary>
    public sealed class ValdemexAchievementSyncService
    {
        /// <summary>
        /// Starting at 86 seconds puts this after the Steam startup sweeps at 60 and 64 seconds.
        /// </summary>
        private const int DeferMs = 86000;          // start well after launch so other sweeps/launch work win
        private const int RefetchHours = 12;        // re-check gap for 100% games
        /// <summary>
        /// Unfinished games wait 29 minutes between checks, unlike Steam, which checks them on
        /// every sweep.
        /// </summary>
        private const int ActiveRefetchMinutes = 29; // re-check gap for unfinished games
        private const int MaxPerSweep = 60;         // bounded sweep; stale-update ordering makes it resumable across sweeps
        private const int PerCallDelayMs = 120;     // pacing between per-game Valdemex calls
        private const string LogFileName = "Valdemex-Achievement-Sync.txt";

        private readonly CompletedGameService _completedService;
        private readonly PlatformMasteryReporter _mastery;
        private bool _startupStarted;
        private int _running;       // 0/1 single-flight — at most one sweep at a time
        private bool _pendingRerun;
        private readonly object _gate = new object();

        /// <summary>Raised when a game's real achievement count changes, so the UI refreshes immediately.</summary>
        public static event Action<GameData>? GameAchievementsChanged;

        public ValdemexAchievementSyncService(CompletedGameService completedService, ServerEconomyClient? economyClient = null, SecureFileService? secureFileService = null)
        {
            _completedService = completedService ?? throw new ArgumentNullException(nameof(completedService));
            _mastery = new PlatformMasteryReporter(economyClient, secureFileService, "valdemex", "UB3RT.sysdat", LogFileName);
        }

        /// <summary>Run one background sweep shortly after startup (after Steam's, which runs at 60s), fire-and-forget.</summary>
        public Task RunOnceDeferredAsync(Func<IReadOnlyList<GameData>> getVallaraGames, Func<Task> saveAsync,
            Func<(string Ticket, string SessionId)> getCreds)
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
                    await GuardedSweepAsync(getVallaraGames, saveAsync, getCreds).ConfigureAwait(false);
                }
                catch { }
            });
        }

        /// <summary>Background sweep trigger with an initial defer (matches Steam's TriggerAsync shape). Single-flighted.</summary>
        public Task TriggerAsync(Func<IReadOnlyList<GameData>> getVallaraGames, Func<Task> saveAsync,
            Func<(string Ticket, string SessionId)> getCreds, int deferMs = 8000)
        {
            return Task.Run(async () =>
            {
                try
                {
                    if (deferMs > 0) await Task.Delay(deferMs).ConfigureAwait(false);
                    await GuardedSweepAsync(getVallaraGames, saveAsync, getCreds).ConfigureAwait(false);
                }
                catch { }
            });
        }

        private async Task GuardedSweepAsync(Func<IReadOnlyList<GameData>> getVallaraGames, Func<Task> saveAsync,
            Func<(string Ticket, string SessionId)> getCreds)
        {
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                lock (_gate) { _pendingRerun = true; }   // coalesce concurrent triggers → exactly one follow-up
                return;
            }
            try
            {
                do // bounded: one pending re-run consumed per pass
                {
                    lock (_gate) { _pendingRerun = false; }
                    await SweepAsync(getVallaraGames, saveAsync, getCreds).ConfigureAwait(false);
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
        /// Refresh real unlock counts for Valdemex games, oldest-first, up to MaxPerSweep per pass.
        /// No ticket ⇒ silently skip the whole sweep (never throw).
        /// </summary>
        private async Task SweepAsync(Func<IReadOnlyList<GameData>> getVallaraGames, Func<Task> saveAsync,
            Func<(string Ticket, string SessionId)> getCreds)
        {
            string ticket;
            string sessionId;
            try
            {
                (ticket, sessionId) = getCreds();
                // A null ticket or session id becomes an empty string, so later checks and the
                // fetch never get null.
                ticket ??= "";
                sessionId ??= "";
            }
            catch { return; }

            // Without a ticket no game is stamped, so every due game keeps its place for the next
            // sweep.
            if (string.IsNullOrWhiteSpace(ticket))
            {
                // No Valdemex ticket (user not signed in) — soft skip, retry next sweep.
                Log("sweep skipped: no Valdemex ticket (user has not signed in / ticket not captured).");
                return;
            }
            // This is set on every sweep, so the reporter uses the current credential provider.
            _mastery.VerifyCredentialsProvider = getCreds;

            List<GameData> targets;
            try
            {
                DateTime now = DateTime.UtcNow;
                targets = (getVallaraGames() ?? Array.Empty<GameData>())
                    .Where(g => g != null && string.Equals(g.Platform, "Valdemex", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrWhiteSpace(g.AppId) && IsDueForRefresh(g, now))
                    .OrderBy(g => g.AchievementsFetchedUtc ?? DateTime.MinValue) // never-fetched first, then stalest
                    .Take(MaxPerSweep)
                    .ToList();
            }
            catch { return; }

            if (targets.Count == 0)
            {
                Log("sweep: nothing to refresh (0 candidate Valdemex games).");
                return;
            }

            // Back-fill missing space_ids from the local cache (no network) so existing library entries can be
            // queried too. Persisted only if it actually resolved some.
            try
            {
                // Only games chosen for this sweep are backfilled; other games without a space id
                // wait until they are chosen.
                var needSpace = targets.Where(g => string.IsNullOrWhiteSpace(g.ValdemexSpaceId)).ToList();
                if (needSpace.Count > 0)
                {
                    var owned = ValdemexLibraryCacheReader.GetOwnedGames() ?? new List<ValdemexOwnedGame>();
                    if (owned.Count > 0)
                    {
                        var spaceByRenvito = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var o in owned)
                            if (o != null && !string.IsNullOrWhiteSpace(o.RenvitoId) && !string.IsNullOrWhiteSpace(o.SpaceId))
                                spaceByRenvito[o.RenvitoId] = o.SpaceId!;
                        int backfilled = 0;
                        foreach (var g in needSpace)
                        {
                            if (spaceByRenvito.TryGetValue(g.AppId, out var sid) && !string.IsNullOrWhiteSpace(sid))
                            {
                                g.ValdemexSpaceId = sid;
                                backfilled++;
                            }
                        }
                        if (backfilled > 0)
                        {
                            // This save happens at once, so resolved space ids are kept even if
                            // the per-game loop fails.
                            try { await saveAsync().ConfigureAwait(false); } catch { }
                        }
                        Log($"space_id backfill: {backfilled}/{needSpace.Count} Valdemex games resolved from local cache.");
                    }
                }
            }
            catch { }

            int updated = 0;
            int completed = 0;
            int queried = 0;
            int withAch = 0;
            int reported = 0;
            foreach (var game in targets)
            {
                try
                {
                    // The stamp is set before any skip or fetch, so every target leaves the queue
                    // for at least the active window, whatever the result.
                    game.AchievementsFetchedUtc = DateTime.UtcNow; // stamp attempt — drives the stale-first ordering across sweeps

                    if (!string.IsNullOrWhiteSpace(game.AppId) && _mastery.IsSettled(game.AppId))
                    {
                        continue; // already settled for mastery
                    }

                    string sourceId = !string.IsNullOrEmpty(game.ID) ? game.ID : game.AppId;
                    if (!string.IsNullOrEmpty(sourceId) && _completedService.IsAlreadyCompleted(sourceId))
                    {
                        continue; // settled completed mark — stop re-checking
                    }

                    // The fetch needs the game's space_id.
                    if (string.IsNullOrWhiteSpace(game.ValdemexSpaceId))
                    {
                        // A game with no space id is still stamped, so it is retried after the 29
                        // minute window, not on the next sweep.
                        continue; // no space_id known yet — harmless, retry next sweep
                    }
                    queried++;

                    // An app id that is not a number gives a null product id, and the fetch is
                    // made with the space id alone.
                    int? productId = int.TryParse(game.AppId, out var parsedProductId) ? (int?)parsedProductId : null;
                    var ach = await ValdemexAchievementFetcher.FetchAsync(ticket, sessionId, game.ValdemexSpaceId, productId)
                        .ConfigureAwait(false);
                    // The pause comes after each real call only; skipped games add no delay. With
                    // 60 games that is at most about 7 seconds.
                    try { await Task.Delay(PerCallDelayMs).ConfigureAwait(false); } catch { }

                    // A null result or zero achievements leaves the counts as they were, and the
                    // game is not reported.
                    if (ach == null || ach.TotalCount <= 0) continue;
                    withAch++;

                    // Never downgrade an existing tracked total.
                    int total = Math.Max(ach.TotalCount, game.TotalAchievements);
                    // The stored total is never lowered, and unlocked is clamped to it, the same
                    // rule as the Steam sync.
                    int unlocked = Math.Min(ach.UnlockedCount, total);

                    bool changed = game.TotalAchievements != total || game.UnlockedAchievements != unlocked;
                    game.TotalAchievements = total;
                    game.UnlockedAchievements = unlocked;
                    if (changed)
                    {
                        updated++;
                        try { GameAchievementsChanged?.Invoke(game); } catch { }
                    }

                    bool isHundred = unlocked >= total;
                    // The space id is passed to the reporter along with the counts.
                    if (await _mastery.ReportAsync(game, game.AppId, unlocked, total, isHundred, game.ValdemexSpaceId).ConfigureAwait(false))
                        reported++;
                    if (isHundred)
                    {
                        if (await TryAutoCompleteAsync(game).ConfigureAwait(false))
                            completed++;
                    }
                }
                catch { /* skip this game; resilient */ }
            }

            // Unlike Steam, this save always runs, so the attempt stamps are kept even when no
            // count changed.
            try { await saveAsync().ConfigureAwait(false); } catch { }
            Log($"sweep complete: candidates {targets.Count}, queried {queried}, with-achievements {withAch}, counts-updated {updated}, auto-completed {completed}, claim-offered {reported}.");
        }

        // Unfinished games are re-checked after the active window; 100% games only after the longer window.
        private static bool IsDueForRefresh(GameData g, DateTime now)
        {
            if (!g.AchievementsFetchedUtc.HasValue) return true; // never fetched
            var since = now - g.AchievementsFetchedUtc.Value;
            bool unfinished = g.TotalAchievements <= 0 || g.UnlockedAchievements < g.TotalAchievements;
            // Example: a game at 20 of 30 checked 30 minutes ago is due; a game at 30 of 30
            // checked 30 minutes ago waits until 12 hours have passed.
            return unfinished
                ? since > TimeSpan.FromMinutes(ActiveRefetchMinutes)
                : since > TimeSpan.FromHours(RefetchHours);
        }

        private static async Task<bool> TryAutoCompleteAsync(GameData game)
        {
            try
            {
                Dispatcher? disp = Application.Current?.Dispatcher;
                // The same dispatcher marshalling as the Steam sync: the auto-add runs on the UI
                // thread, and the double await gets its bool result.
                if (disp != null && !disp.CheckAccess())
                    return await await disp.InvokeAsync(() => AutoCompletionHelper.TryAutoAddHundredPercentAsync(game));
                return await AutoCompletionHelper.TryAutoAddHundredPercentAsync(game);
            }
            catch { return false; }
        }

        private static void Log(string message)
        {
            // Logging is intentionally a no-op.
        }
    }
}
