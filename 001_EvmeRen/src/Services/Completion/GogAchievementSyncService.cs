/*
 * Keeps the achievement counts of the caller's GOG games up to date, reports each result to a
 * mastery reporter and tries auto-completion when a game reaches 100%. Both public entry points
 * run on a background task and funnel into GuardedSweepAsync, which lets one sweep run at a time.
 * Requests that arrive during a sweep are folded into a single rerun, and a force request among
 * them is kept. A sweep resolves credentials, picks up to 120 due games with the least recently
 * fetched first, and fetches them one by one with a throttle. It writes results into the GameData
 * objects in place and calls saveAsync once at the end if any fetch succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform.GOG;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Completion
{
    public sealed class GogAchievementSyncService
    {
        /// <summary>
        /// Startup-only delay used by RunOnceDeferredAsync; TriggerAsync takes its own delay.
        /// </summary>
        private const int DeferMs = 65000;
        private const int ThrottleMs = 700;
        private const int MaxPerSweep = 120;
        /// <summary>
        /// Games still in progress (or with no known total) become due again after 29 minutes;
        /// fully unlocked games only after 12 hours.
        /// </summary>
        private const int ActiveRefetchMinutes = 29;
        private const int RefetchHours = 12;
        /// <summary>
        /// A sweep stops after this many failed fetches in a row; any successful fetch resets the
        /// count.
        /// </summary>
        private const int AbortAfterFailures = 8;

        private const string LogFileName = "GOG-Achievement-Sync.txt";

        private readonly CompletedGameService _completedService;
        private readonly GogAchievementProgressClient _client;
        private readonly PlatformMasteryReporter _mastery;

        /// <summary>
        /// Guarded by _gate so RunOnceDeferredAsync schedules at most one startup sweep per
        /// instance.
        /// </summary>
        private bool _startupStarted;
        /// <summary>
        /// 0/1 flag changed only through Interlocked; 1 means a sweep loop owns the service.
        /// </summary>
        private int _running;
        /// <summary>
        /// Set by requests that arrive while a sweep runs; _pendingForce remembers whether any of
        /// them asked for force.
        /// </summary>
        private bool _pendingRerun;
        private bool _pendingForce;
        private readonly object _gate = new();

        /// <summary>
        /// Static, so handlers see changes from every instance; it is raised on the background
        /// sweep thread, and handler exceptions are swallowed.
        /// </summary>
        public static event Action<GameData>? GameAchievementsChanged;

        public GogAchievementSyncService(
            CompletedGameService completedService,
            GogAchievementProgressClient? client = null,
            ServerEconomyClient? economyClient = null,
            SecureFileService? secureFileService = null)
        {
            _completedService = completedService ?? throw new ArgumentNullException(nameof(completedService));
            _client = client ?? new GogAchievementProgressClient();
            _mastery = new PlatformMasteryReporter(economyClient, secureFileService, "gog", "GM4XP.sysdat", LogFileName);
        }

        public Task RunOnceDeferredAsync(
            Func<IReadOnlyList<GameData>> getGogGames,
            Func<Task> saveAsync,
            Func<Task<(string userId, string accessToken)>> getCreds)
        {
            lock (_gate)
            {
                // Later calls return a completed task and start nothing.
                if (_startupStarted) return Task.CompletedTask;
                _startupStarted = true;
            }
            // Every exception is swallowed inside the task, so the returned task never faults.
            return Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(DeferMs).ConfigureAwait(false);
                    await GuardedSweepAsync(getGogGames, saveAsync, getCreds, force: false).ConfigureAwait(false);
                }
                catch { }
            });
        }

        public Task TriggerAsync(
            Func<IReadOnlyList<GameData>> getGogGames,
            Func<Task> saveAsync,
            Func<Task<(string userId, string accessToken)>> getCreds,
            int deferMs = 8000,
            bool force = false)
        {
            return Task.Run(async () =>
            {
                try
                {
                    // A deferMs of zero or less starts the sweep at once.
                    if (deferMs > 0) await Task.Delay(deferMs).ConfigureAwait(false);
                    await GuardedSweepAsync(getGogGames, saveAsync, getCreds, force).ConfigureAwait(false);
                }
                catch { }
            });
        }

        private async Task GuardedSweepAsync(
            Func<IReadOnlyList<GameData>> getGogGames,
            Func<Task> saveAsync,
            Func<Task<(string userId, string accessToken)>> getCreds,
            bool force)
        {
            // When another sweep holds the flag, this request only leaves a rerun note and its
            // task completes before the rerun happens.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                lock (_gate) { _pendingRerun = true; _pendingForce |= force; }
                return;
            }
            try
            {
                do
                {
                    // Pending flags are cleared before sweeping, so requests arriving during this
                    // pass cause exactly one more pass. For example, if a forced and a plain
                    // request both arrive during pass 1, pass 2 runs once with force true.
                    lock (_gate) { _pendingRerun = false; force |= _pendingForce; _pendingForce = false; }
                    await SweepAsync(getGogGames, saveAsync, getCreds, force).ConfigureAwait(false);
                    // Later passes are forced only if a new request asked for it.
                    force = false;
                } while (ConsumePendingRerun());
            }
            finally
            {
                // Runs even if the sweep throws, so a failed sweep cannot block later ones.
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

        private async Task SweepAsync(
            Func<IReadOnlyList<GameData>> getGogGames,
            Func<Task> saveAsync,
            Func<Task<(string userId, string accessToken)>> getCreds,
            bool force)
        {
            string fallbackUserId;
            string accessToken;
            try
            {
                var creds = await getCreds().ConfigureAwait(false);
                // Null parts of the credentials become empty strings.
                fallbackUserId = creds.userId ?? string.Empty;
                accessToken = creds.accessToken ?? string.Empty;
            }
            catch { return; }

            if (string.IsNullOrWhiteSpace(accessToken)) return;

            try
            {
                // galaxyLibrary's userId is often numeric; resolve the real GalaxyId from the token.
                string tokenUser = await GogTokenUser.ResolveAsync(accessToken).ConfigureAwait(false);
                // If resolution fails or returns nothing, the id from getCreds is kept.
                if (!string.IsNullOrWhiteSpace(tokenUser)) fallbackUserId = tokenUser;
            }
            catch { }

            List<GameData> targets;
            try
            {
                var now = DateTime.UtcNow;
                // Never-fetched games sort first (DateTime.MinValue). Games beyond the first 120
                // wait for later sweeps.
                targets = (getGogGames() ?? Array.Empty<GameData>())
                    .Where(g => g != null
                                && string.Equals(g.Platform, "GOG", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrWhiteSpace(g.AppId)
                                && (force || IsDueForRefresh(g, now)))
                    .OrderBy(g => g.AchievementsFetchedUtc ?? DateTime.MinValue)
                    .Take(MaxPerSweep)
                    .ToList();
            }
            catch { return; }

            if (targets.Count == 0) return;

            int consecutiveFailures = 0;
            bool pendingSave = false;

            foreach (var game in targets)
            {
                try
                {
                    // The per-game GogUserId is used only when no sweep-wide user id exists.
                    string? userId = !string.IsNullOrWhiteSpace(fallbackUserId) ? fallbackUserId : game.GogUserId;
                    if (string.IsNullOrWhiteSpace(userId)) continue;

                    // Settled and already-completed games are stamped without a network call, so
                    // they drop out until their refresh window lapses.
                    if (!string.IsNullOrWhiteSpace(game.AppId) && _mastery.IsSettled(game.AppId))
                    {
                        game.AchievementsFetchedUtc = DateTime.UtcNow;
                        continue;
                    }

                    // ID is preferred over AppId for the completed lookup.
                    var sourceId = !string.IsNullOrEmpty(game.ID) ? game.ID : game.AppId;
                    if (!string.IsNullOrEmpty(sourceId) && _completedService.IsAlreadyCompleted(sourceId))
                    {
                        game.AchievementsFetchedUtc = DateTime.UtcNow;
                        continue;
                    }

                    string? clientId = game.GogClientId;
                    if (string.IsNullOrWhiteSpace(clientId))
                    {
                        // The resolved client id is cached on the game so later sweeps skip the
                        // lookup.
                        clientId = await _client.ResolveClientIdAsync(game.AppId).ConfigureAwait(false) ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(clientId)) game.GogClientId = clientId;
                    }
                    if (string.IsNullOrWhiteSpace(clientId))
                    {
                        // No achievements / package unknown — cache so it is not retried on every poll.
                        game.AchievementsFetchedUtc = DateTime.UtcNow;
                        // A continue inside the try skips the throttle at the bottom of the loop,
                        // so this branch waits itself.
                        await Task.Delay(ThrottleMs).ConfigureAwait(false);
                        continue;
                    }

                    var progress = await _client.FetchAsync(
                        clientId!, userId!, accessToken!).ConfigureAwait(false);

                    if (!progress.Ok)
                    {
                        // Failures are stamped too, so a failing game is not retried until its
                        // window lapses; after a break the save below still runs.
                        game.AchievementsFetchedUtc = DateTime.UtcNow;
                        if (++consecutiveFailures >= AbortAfterFailures) break;
                        await Task.Delay(ThrottleMs).ConfigureAwait(false);
                        continue;
                    }

                    consecutiveFailures = 0;

                    // The stored total caps how far the total can drop, and unlocked is clamped to
                    // it. Example: fetched 45 of 0 with 40 stored gives total 40 and unlocked 40.
                    int total = Math.Max(progress.Total, game.TotalAchievements);
                    int unlocked = Math.Min(progress.Unlocked, total);
                    // No total means no report and no save request for this game.
                    if (total <= 0) { game.AchievementsFetchedUtc = DateTime.UtcNow; continue; }

                    bool changed = game.TotalAchievements != total
                                   || game.UnlockedAchievements != unlocked;

                    game.TotalAchievements = total;
                    game.UnlockedAchievements = unlocked;
                    game.AchievementsFetchedUtc = DateTime.UtcNow;

                    if (changed)
                    {
                        try { GameAchievementsChanged?.Invoke(game); } catch { }
                    }

                    // Because unlocked is clamped, this is true exactly when unlocked equals
                    // total.
                    bool isHundred = unlocked >= total;
                    // Reported after every successful fetch, whether or not the counts changed.
                    await _mastery.ReportAsync(game, game.AppId, unlocked, total, isHundred).ConfigureAwait(false);
                    if (isHundred)
                    {
                        await TryAutoCompleteAsync(game).ConfigureAwait(false);
                    }

                    // Any successful fetch with a total asks for a save; stamp-only paths above do
                    // not.
                    pendingSave = true;
                }
                catch { }

                await Task.Delay(ThrottleMs).ConfigureAwait(false);
            }

            if (pendingSave)
            {
                // One save per sweep; its failure is ignored.
                try { await saveAsync().ConfigureAwait(false); } catch { }
            }
        }

        private static bool IsDueForRefresh(GameData g, DateTime now)
        {
            if (!g.AchievementsFetchedUtc.HasValue) return true;
            var age = now - g.AchievementsFetchedUtc.Value;
            // Example: 5 of 10 fetched 30 minutes ago is due; 10 of 10 fetched 6 hours ago is not.
            bool inProgress = g.TotalAchievements <= 0
                              || g.UnlockedAchievements < g.TotalAchievements;
            return inProgress
                ? age > TimeSpan.FromMinutes(ActiveRefetchMinutes)
                : age > TimeSpan.FromHours(RefetchHours);
        }

        /// <summary>
        /// When a WPF Application exists and this is not its dispatcher thread, the helper runs on
        /// the UI thread; InvokeAsync yields an operation wrapping a Task&lt;bool&gt;, hence the
        /// double await. Without an Application, or already on the UI thread, it runs directly.
        /// Errors give false, and the caller ignores the result.
        /// </summary>
        private static async Task<bool> TryAutoCompleteAsync(GameData game)
        {
            try
            {
                var disp = System.Windows.Application.Current?.Dispatcher;
                if (disp is not null && !disp.CheckAccess())
                    return await await disp.InvokeAsync(() => AutoCompletionHelper.TryAutoAddHundredPercentAsync(game));
                return await AutoCompletionHelper.TryAutoAddHundredPercentAsync(game);
            }
            catch { return false; }
        }
    }
}
