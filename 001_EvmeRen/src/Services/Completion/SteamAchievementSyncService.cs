using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Steam;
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
    /// Periodically refreshes real Steam achievement unlock %, oldest-first, with throttling and a per-sweep cap,
    /// so default/bulk-added Steam games reach their true completion before auto-complete evaluates them.
    /// </summary>
    public sealed class SteamAchievementSyncService
    {
        private const int DeferMs = 60000;        // start well after launch
        private const int ThrottleMs = 600;       // pacing between Steam calls
        private const int MaxPerSweep = 150;      // bounded sweep; resumable across sweeps via stale-update ordering
        private const int ScanIntervalMinutes = 14; // a periodic sweep runs at most this often
        private const int RefetchHours = 12;      // minimum gap before re-checking a 100% game
        private const int AbortAfterFailures = 6; // bail a sweep when Steam keeps failing (private profile / outage)
        private const string LogFileName = "Steam-Achievement-Sync.txt";

        private readonly CompletedGameService _completedService;
        private readonly SteamAchievementProgressClient _client;
        private readonly PlatformMasteryReporter _mastery;
        private bool _startupStarted;
        private int _running;            // 0/1 re-entrancy latch (sweep runs off the UI thread; trigger is sync)
        private bool _pendingRerun;      // collapses overlapping triggers into exactly one follow-up sweep
        private long _lastSweepUtcTicks; // last sweep attempt; gates the periodic sweep frequency
        private readonly object _gate = new object();

        /// <summary>Raised when a game's real achievement count changes, so the UI refreshes immediately.</summary>
        public static event Action<GameData>? GameAchievementsChanged;

        /// <summary>
        /// Only completedService is required; a missing progress client gets a default, and the
        /// economy and secure-file services pass through to the mastery reporter as given, possibly
        /// null.
        /// </summary>
        public SteamAchievementSyncService(CompletedGameService completedService, SteamAchievementProgressClient? client = null, ServerEconomyClient? economyClient = null, SecureFileService? secureFileService = null)
        {
            _completedService = completedService ?? throw new ArgumentNullException(nameof(completedService));
            _client = client ?? new SteamAchievementProgressClient();
            _mastery = new PlatformMasteryReporter(economyClient, secureFileService, "steam", "QJ7WP.sysdat", LogFileName);
        }

        /// <summary>Run one background sweep shortly after startup, fire-and-forget.</summary>
        public Task RunOnceDeferredAsync(Func<IReadOnlyList<GameData>> getSteamGames, Func<Task> saveAsync, string? accountSteamId64Fallback)
        {
            // The startup flag is checked and set under the lock, so only the first caller ever
            // schedules the deferred sweep and later calls return a completed task.
            lock (_gate)
            {
                if (_startupStarted) return Task.CompletedTask;
                _startupStarted = true;
            }
            return Task.Run(async () =>
            {
                try
                {
                    // The sweep starts one minute after the first call, so startup work runs first
                    // and the Steam calls begin later.
                    await Task.Delay(DeferMs).ConfigureAwait(false);
                    await GuardedSweepAsync(getSteamGames, saveAsync, accountSteamId64Fallback).ConfigureAwait(false);
                }
                catch { }
            });
        }

        /// <summary>
        /// Background sweep trigger with an initial defer. Overlapping triggers collapse into exactly one
        /// follow-up run; a periodic trigger is skipped while the last sweep is within the scan interval.
        /// </summary>
        public Task TriggerAsync(Func<IReadOnlyList<GameData>> getSteamGames, Func<Task> saveAsync, string? accountSteamId64Fallback, int deferMs = 8000, bool periodic = false)
        {
            // Sweep frequency gate: a periodic tick must not re-scan the whole library more often than the scan interval.
            if (periodic)
            {
                // A zero value means no sweep has been tried yet, so the first periodic tick
                // always gets through.
                long lastSuccess = Interlocked.Read(ref _lastSweepUtcTicks);
                if (lastSuccess != 0)
                {
                    // With a 14 minute interval, a periodic tick 10 minutes after the last attempt
                    // is dropped, and one at 15 minutes goes ahead.
                    TimeSpan sinceFull = DateTime.UtcNow - new DateTime(lastSuccess, DateTimeKind.Utc);
                    if (sinceFull < TimeSpan.FromMinutes(ScanIntervalMinutes))
                        return Task.CompletedTask;
                }
            }
            return Task.Run(async () =>
            {
                try
                {
                    // Exceptions are swallowed because the returned task is fire-and-forget, and a
                    // fault would otherwise go unobserved.
                    if (deferMs > 0) await Task.Delay(deferMs).ConfigureAwait(false);
                    await GuardedSweepAsync(getSteamGames, saveAsync, accountSteamId64Fallback).ConfigureAwait(false);
                }
                catch { }
            });
        }

        private async Task GuardedSweepAsync(Func<IReadOnlyList<GameData>> getSteamGames, Func<Task> saveAsync, string? fallbackSteamId)
        {
            // The compare-exchange is the single-flight latch: only the caller that flips 0 to 1
            // sweeps, and any other caller just sets the rerun flag.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                // Already running — coalesce all concurrent/overlapping callers into one re-run, not a stampede.
                lock (_gate) { _pendingRerun = true; }
                // The rejected caller returns at once, so its returned task finishes before the
                // follow-up sweep has run.
                return;
            }
            // Record the last-attempt time now (used to bound the scan interval), so a sweep that
            // gets zero answers still advances the clock and periodic ticks don't retry instantly.
            Interlocked.Exchange(ref _lastSweepUtcTicks, DateTime.UtcNow.Ticks);
            try
            {
                do // bounded: exactly one pending re-run is consumed per pass
                {
                    // The flag is cleared before each pass, so only triggers that arrive during
                    // this pass cause another one.
                    lock (_gate) { _pendingRerun = false; }
                    await SweepAsync(getSteamGames, saveAsync, fallbackSteamId).ConfigureAwait(false);
                }
                while (ConsumePendingRerun());
            }
            finally
            {
                // The latch is released in finally, so a throwing sweep cannot leave the service
                // locked out forever.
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

        private async Task SweepAsync(Func<IReadOnlyList<GameData>> getSteamGames, Func<Task> saveAsync, string? fallbackSteamId)
        {
            List<GameData> targets;
            try
            {
                DateTime now = DateTime.UtcNow;
                // A null list from the provider counts as empty, and a throwing provider ends the
                // sweep without any change.
                targets = (getSteamGames() ?? Array.Empty<GameData>())
                    .Where(g => g != null && g.IsSteamGame && !string.IsNullOrWhiteSpace(g.AppId) && IsDueForRefresh(g, now))
                    .OrderBy(g => g.AchievementsFetchedUtc ?? DateTime.MinValue) // never-fetched first, then stalest
                    .Take(MaxPerSweep)
                    .ToList();
            }
            catch { return; }

            // Nothing is due, so no Steam calls are made and nothing is saved.
            if (targets.Count == 0) return;

            int consecutiveFailures = 0;
            bool pendingSave = false;
            foreach (var game in targets)
            {
                try
                {
                    // Already settled for mastery: no achievement fetch needed.
                    if (!string.IsNullOrWhiteSpace(game.AppId) && _mastery.IsSettled(game.AppId))
                    {
                        // The stamp moves this game to the back of the stalest-first order, but a
                        // game below 100% is still due on every sweep.
                        game.AchievementsFetchedUtc = DateTime.UtcNow;
                        continue;
                    }
                    // A per-game account id wins over the account fallback; if both are blank, the
                    // game is left unstamped and stays first in line.
                    string steamId = string.IsNullOrWhiteSpace(game.SteamAccountId) ? (fallbackSteamId ?? string.Empty) : game.SteamAccountId;
                    if (string.IsNullOrWhiteSpace(steamId))
                    {
                        continue; // no Steam identity for this entry — harmless, retry next sweep
                    }

                    string sourceId = !string.IsNullOrEmpty(game.ID) ? game.ID : game.AppId;
                    if (!string.IsNullOrEmpty(sourceId) && _completedService.IsAlreadyCompleted(sourceId))
                    {
                        // This stamp is not followed by a save unless some other game in the same
                        // sweep sets pendingSave.
                        game.AchievementsFetchedUtc = DateTime.UtcNow; // settled completed mark — stop re-checking
                        continue;
                    }

                    var progress = await _client.FetchAsync(steamId, game.AppId).ConfigureAwait(false);
                    if (!progress.Ok)
                    {
                        // Failure/privacy: mark checked to avoid hammering.
                        game.AchievementsFetchedUtc = DateTime.UtcNow;
                        consecutiveFailures++;
                        // After 6 failures in a row the sweep stops; games not yet reached keep
                        // their old stamps, so they come first next time.
                        if (consecutiveFailures >= AbortAfterFailures) break; // Steam is down/rate-limiting; resume next sweep
                        await Task.Delay(ThrottleMs).ConfigureAwait(false);
                        continue;
                    }

                    // A success resets the count, so only an unbroken run of failures can end the
                    // sweep.
                    consecutiveFailures = 0;
                    // Never downgrade an existing tracked total.
                    int total = Math.Max(progress.Total, game.TotalAchievements);
                    // Example: Steam reports 40 of 50 but 55 is stored, so the result is 40 of 55;
                    // a reported 60 unlocked against a total of 55 is clamped to 55.
                    int unlocked = Math.Min(progress.Unlocked, total);

                    // The game has no achievements — nothing to track.
                    if (total <= 0) { game.AchievementsFetchedUtc = DateTime.UtcNow; continue; }

                    // The change event fires only when a count really moves, but the mastery
                    // report below runs on every successful fetch.
                    bool changed = game.TotalAchievements != total || game.UnlockedAchievements != unlocked;
                    game.TotalAchievements = total;
                    game.UnlockedAchievements = unlocked;
                    game.AchievementsFetchedUtc = DateTime.UtcNow;
                    if (changed)
                    {
                        // An exception from an event handler is swallowed, so one bad subscriber
                        // cannot skip the report and the save.
                        try { GameAchievementsChanged?.Invoke(game); } catch { }
                    }

                    // Because unlocked is clamped to total, this is true exactly when every
                    // achievement is unlocked.
                    bool isHundred = unlocked >= total;
                    await _mastery.ReportAsync(game, game.AppId, unlocked, total, isHundred).ConfigureAwait(false);
                    if (isHundred)
                    {
                        await TryAutoCompleteAsync(game).ConfigureAwait(false);
                    }
                    pendingSave = true;
                }
                catch { /* skip this game; resilient */ }

                // The pause also runs after skipped and failed games, which paces the calls in all
                // cases; 150 games give at least 90 seconds.
                await Task.Delay(ThrottleMs).ConfigureAwait(false);
            }

            // Only a successful fetch sets this flag, so a sweep made only of skips or failures
            // writes nothing.
            if (pendingSave)
            {
                try { await saveAsync().ConfigureAwait(false); } catch { }
            }
        }

        // Unfinished games are re-checked every sweep; a 100% game only after the refetch window.
        private static bool IsDueForRefresh(GameData g, DateTime now)
        {
            if (!g.AchievementsFetchedUtc.HasValue) return true; // never fetched
            // A total of zero or less counts as unfinished, so a game that has never had a
            // successful count is checked on every sweep.
            bool unfinished = g.TotalAchievements <= 0 || g.UnlockedAchievements < g.TotalAchievements;
            if (unfinished) return true; // not done yet / never fetched successfully
            TimeSpan since = now - g.AchievementsFetchedUtc.Value;
            // A game at 100% is checked again only after 12 hours.
            return since > TimeSpan.FromHours(RefetchHours);
        }

        private static async Task<bool> TryAutoCompleteAsync(GameData game)
        {
            try
            {
                // The auto-add is marshalled to the WPF dispatcher when there is one; the double
                // await unwraps the Task that InvokeAsync returns.
                Dispatcher? disp = Application.Current?.Dispatcher;
                if (disp != null && !disp.CheckAccess())
                    return await await disp.InvokeAsync(() => AutoCompletionHelper.TryAutoAddHundredPercentAsync(game));
                // Without an application, or when already on the UI thread, the helper is called
                // directly.
                return await AutoCompletionHelper.TryAutoAddHundredPercentAsync(game);
            }
            catch { return false; }
        }
    }
}
