/*
 * Pulls EA achievement progress for EA games whose last fetch is stale, writes unlocked and total
 * counts back onto each GameData, reports them through a PlatformMasteryReporter, and tries
 * auto-completion when a game reaches 100%. RunOnceDeferredAsync schedules one delayed sweep per
 * instance, while TriggerAsync can be called any number of times. Both lead into
 * GuardedSweepAsync, which runs one sweep at a time and folds overlapping requests into a single
 * extra pass. The game list, save callback and credentials come in as delegates, so each sweep
 * reads them fresh. Each stage swallows its exceptions, so a failed call or save ends or skips
 * work instead of reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Platform.Ea;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Completion
{
    public sealed class EaAchievementSyncService
    {
        /// <summary>
        /// Startup delay before the first sweep: 68000 ms is 68 seconds.
        /// </summary>
        private const int DeferMs = 68000;
        /// <summary>
        /// Games with unfinished or unknown totals are refetched after 29 minutes, fully unlocked
        /// games only after 12 hours (see IsDueForRefresh).
        /// </summary>
        private const int ActiveRefetchMinutes = 29;
        private const int RefetchHours = 12;
        private const string LogFileName = "EA-Achievement-Sync.txt";

        private readonly CompletedGameService _completedService;
        private readonly PlatformMasteryReporter _mastery;
        /// <summary>
        /// _gate guards _startupStarted and _pendingRerun; _running is a 0/1 flag changed only
        /// through Interlocked.
        /// </summary>
        private readonly object _gate = new object();
        private bool _startupStarted;
        private int _running;
        private bool _pendingRerun;

        /// <summary>
        /// Raised on the sweep's background thread after a game's unlocked or total count changes;
        /// handler exceptions are swallowed.
        /// </summary>
        public static event Action<GameData> GameAchievementsChanged;

        public EaAchievementSyncService(CompletedGameService completedService,
                                        ServerEconomyClient economyClient = null,
                                        Services.Core.SecureFileService secureFileService = null)
        {
            _completedService = completedService
                ?? throw new ArgumentNullException(nameof(completedService));
            // The reporter is keyed to the "ea" platform and also decides, through IsSettled,
            // which games SweepAsync skips.
            _mastery = new PlatformMasteryReporter(economyClient, secureFileService,
                                                   "ea", "EA9QZ.sysdat", LogFileName);
        }

        public Task RunOnceDeferredAsync(
            Func<IReadOnlyList<GameData>> getEaGames,
            Func<Task> saveAsync,
            Func<(string Jwt, string PersonaId)> getCreds)
        {
            lock (_gate)
            {
                // Only the first call on an instance schedules the startup sweep; later calls get
                // an already completed task.
                if (_startupStarted) return Task.CompletedTask;
                _startupStarted = true;
            }

            // Task.Run returns at once, and the empty catch means the returned task never faults.
            return Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(DeferMs).ConfigureAwait(false);
                    await GuardedSweepAsync(getEaGames, saveAsync, getCreds).ConfigureAwait(false);
                }
                catch { }
            });
        }

        /// <summary>
        /// A deferMs of zero or less runs the sweep without any delay.
        /// </summary>
        public Task TriggerAsync(
            Func<IReadOnlyList<GameData>> getEaGames,
            Func<Task> saveAsync,
            Func<(string Jwt, string PersonaId)> getCreds,
            int deferMs = 8000)
            => Task.Run(async () =>
            {
                try
                {
                    if (deferMs > 0) await Task.Delay(deferMs).ConfigureAwait(false);
                    await GuardedSweepAsync(getEaGames, saveAsync, getCreds).ConfigureAwait(false);
                }
                catch { }
            });

        private async Task GuardedSweepAsync(
            Func<IReadOnlyList<GameData>> getEaGames,
            Func<Task> saveAsync,
            Func<(string Jwt, string PersonaId)> getCreds)
        {
            // Atomically moves _running from 0 to 1; if another sweep holds it, this call only
            // records that a rerun is wanted and returns.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                lock (_gate) _pendingRerun = true;
                return;
            }
            try
            {
                do
                {
                    // Clearing the flag before each pass means any number of requests during a
                    // pass cause exactly one more pass. Example: three triggers during a running
                    // sweep set the flag three times and give one rerun.
                    lock (_gate) _pendingRerun = false;
                    await SweepAsync(getEaGames, saveAsync, getCreds).ConfigureAwait(false);
                }
                while (ConsumePendingRerun());
            }
            finally
            {
                // Released in finally so a thrown sweep cannot leave _running at 1 and block every
                // later sweep.
                Interlocked.Exchange(ref _running, 0);
            }
        }

        /// <summary>
        /// Reads and clears the rerun flag under the lock so the check and the reset happen as one
        /// step.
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

        private async Task SweepAsync(
            Func<IReadOnlyList<GameData>> getEaGames,
            Func<Task> saveAsync,
            Func<(string Jwt, string PersonaId)> getCreds)
        {
            string jwt;
            string personaId;
            try
            {
                // Failing credentials end the sweep quietly; both the token and the persona id
                // must be non-blank.
                var creds = getCreds();
                jwt = creds.Jwt ?? string.Empty;
                personaId = creds.PersonaId ?? string.Empty;
            }
            catch { return; }
            if (string.IsNullOrWhiteSpace(jwt)) return;
            if (string.IsNullOrWhiteSpace(personaId)) return;

            List<GameData> targets;
            try
            {
                var now = DateTime.UtcNow;
                // Targets are non-null EA games with an offer id that are due, oldest fetch first;
                // a null timestamp sorts as DateTime.MinValue, so never-fetched games come first.
                targets = (getEaGames() ?? Array.Empty<GameData>())
                    .Where(g => g != null
                                && string.Equals(g.Platform, "EA", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrWhiteSpace(g.AppId)
                                && IsDueForRefresh(g, now))
                    .OrderBy(g => g.AchievementsFetchedUtc ?? DateTime.MinValue)
                    .ToList();
            }
            catch { return; }

            if (targets.Count == 0) return;

            List<EaJunoClient.EaAchievementProgress> progressList;
            try
            {
                // One request covers all targets; offer ids are deduplicated so games sharing an
                // AppId are asked for once.
                var offerIds = targets.Select(g => g.AppId)
                                      .Where(id => !string.IsNullOrWhiteSpace(id))
                                      .Distinct()
                                      .ToList();
                var juno = new EaJunoClient();
                progressList = await juno.GetOwnedAchievementProgressAsync(jwt, offerIds, personaId)
                                         .ConfigureAwait(false);
            }
            catch { return; }

            // An empty answer still stamps every target and saves, so those games are not asked
            // for again until their refresh window passes.
            if (progressList == null || progressList.Count == 0)
            {
                foreach (var g in targets) g.AchievementsFetchedUtc = DateTime.UtcNow;
                try { await saveAsync().ConfigureAwait(false); } catch { }
                return;
            }

            // Keyed case-insensitively by offer id; entries with no id or a zero total are
            // dropped, and a repeated offer id keeps the last entry.
            var byOffer = new Dictionary<string, (int Unlocked, int Total)>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in progressList)
                if (!string.IsNullOrWhiteSpace(p.OfferId) && p.Total > 0)
                    byOffer[p.OfferId] = (p.Unlocked, p.Total);

            foreach (var game in targets)
            {
                try
                {
                    // The stamp is set before any skip, so settled, completed or unmatched games
                    // also wait for their next window.
                    game.AchievementsFetchedUtc = DateTime.UtcNow;
                    if (!string.IsNullOrWhiteSpace(game.AppId) && _mastery.IsSettled(game.AppId))
                        continue;
                    string sourceId = !string.IsNullOrEmpty(game.ID) ? game.ID : game.AppId;
                    if (!string.IsNullOrEmpty(sourceId) && _completedService.IsAlreadyCompleted(sourceId))
                        continue;

                    if (!byOffer.TryGetValue(game.AppId, out var prog)) continue;
                    // The total never drops below the stored one, and unlocked is capped at the
                    // total. Example: stored 50, reported 40 of 45 gives 40 of 50; stored 0,
                    // reported 60 of 45 gives 45 of 45.
                    int total = Math.Max(prog.Total, game.TotalAchievements);
                    int unlocked = Math.Min(prog.Unlocked, total);
                    if (total <= 0) continue;

                    // Computed before the assignments so the event fires only on a real
                    // difference.
                    bool changed = game.TotalAchievements != total || game.UnlockedAchievements != unlocked;
                    game.TotalAchievements = total;
                    game.UnlockedAchievements = unlocked;
                    if (changed)
                    {
                        try { GameAchievementsChanged?.Invoke(game); } catch { }
                    }

                    // The mastery report goes out for every matched game, changed or not;
                    // isHundred also selects auto-completion below.
                    bool isHundred = unlocked >= total;
                    await _mastery.ReportAsync(game, game.AppId, unlocked, total, isHundred).ConfigureAwait(false);

                    if (isHundred)
                        await TryAutoCompleteAsync(game).ConfigureAwait(false);
                }
                catch { }
            }

            // A single save persists both the new counts and the fetch stamps.
            try { await saveAsync().ConfigureAwait(false); } catch { }
        }

        /// <summary>
        /// A game with no stored timestamp is always due. Example: 100 of 100 fetched 30 minutes
        /// ago is not due (12-hour window), but 99 of 100 fetched 30 minutes ago is (29-minute
        /// window).
        /// </summary>
        private static bool IsDueForRefresh(GameData g, DateTime now)
        {
            if (!g.AchievementsFetchedUtc.HasValue) return true;
            var age = now - g.AchievementsFetchedUtc.Value;
            if (g.TotalAchievements <= 0 || g.UnlockedAchievements < g.TotalAchievements)
                return age > TimeSpan.FromMinutes(ActiveRefetchMinutes);
            return age > TimeSpan.FromHours(RefetchHours);
        }

        /// <summary>
        /// Runs the auto-add helper on the WPF dispatcher when called from another thread; the
        /// double await unwraps the task InvokeAsync wraps around the helper's own task. With no
        /// application dispatcher it runs directly, and any exception gives false.
        /// </summary>
        private static async Task<bool> TryAutoCompleteAsync(GameData game)
        {
            try
            {
                var disp = System.Windows.Application.Current?.Dispatcher;
                if (disp != null && !disp.CheckAccess())
                    return await await disp.InvokeAsync(() => AutoCompletionHelper.TryAutoAddHundredPercentAsync(game));
                return await AutoCompletionHelper.TryAutoAddHundredPercentAsync(game);
            }
            catch { return false; }
        }
    }
}
