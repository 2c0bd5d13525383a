using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Platform;

namespace EvmeRen.Services.Completion
{
    /// <summary>
    /// Keeps Xbox achievement counts current. A bulk title-history fetch refreshes every owned Xbox
    /// game's total / unlocked achievement counts, feeds PlatformMasteryReporter, and — at ≥100% —
    /// routes through AutoCompletionHelper.
    ///
    /// Trigger: MAIN-startup fetch ~70s after launch plus TriggerAsync after sweeps that add games,
    /// coalesced and limited by a 60s cooldown.
    /// </summary>
    public sealed class XboxAchievementSyncService
    {
        private const int DeferMs = 70000;
        private const int MinIntervalSeconds = 60;

        /// <summary>
        /// Hard cap on per-game achievement-list reads per sweep. Bounded so a library where MANY
        /// games have zero counts can't flood the request pool; the per-game throttle caps recurrence.
        /// </summary>
        private const int MaxPerGameCountFetchesPerSweep = 40;

        /// <summary>
        /// Spacing between per-game reads (40 × 150ms = 6s of reads in the worst case).
        /// </summary>
        private const int PerGameReadThrottleMs = 150;

        /// <summary>
        /// Per-game re-fetch throttle on the count backfill — first read of a zero-count game gets
        /// through, the next ~29 min of sweeps skip it.
        /// </summary>
        private const int CountRefetchMinutes = 29;

        private const string LogFileName = "Xbox-Achievement-Sync.txt";

        /// <summary>
        /// Fires on the pool thread after each Xbox game's achievement counts change in this sweep.
        /// Subscribers must marshal to the Dispatcher if they touch UI.
        /// </summary>
        public static event Action<GameData>? GameAchievementsChanged;

        private readonly CompletedGameService _completedService;
        private readonly XboxManager _xboxManager;
        // Backfills Xbox achievement counts from the per-game achievement listing when the title
        // history reports no total.
        private readonly EvmeRen.Services.Platform.Xbox.XboxAchievementListClient _listClient = new();

        // Xbox 360 clients. The history client is only called when the library holds at least one
        // game classified as an Xbox 360 title.
        private readonly EvmeRen.Services.Platform.Xbox.Xbox360HistoryClient _history360 = new();
        private readonly EvmeRen.Services.Platform.Xbox.Xbox360AchievementListClient _listClient360 = new();

        // Per-game throttle (~29 min) on the count backfill: the first read always goes through,
        // then the game is skipped until the throttle window has elapsed.
        private readonly Dictionary<string, DateTime> _countFetchUtc = new(StringComparer.OrdinalIgnoreCase);

        private readonly object _gate = new();
        private bool _startupStarted;
        private int _running; // 0 = idle, 1 = running
        private bool _pendingRerun;
        private DateTime _lastSweepUtc = DateTime.MinValue;

        private readonly PlatformMasteryReporter _mastery;

        public XboxAchievementSyncService(CompletedGameService completedService, XboxManager? xboxManager = null,
            EvmeRen.Services.Server.ServerEconomyClient? economyClient = null,
            EvmeRen.Services.Core.SecureFileService? secureFileService = null)
        {
            _completedService = completedService ?? throw new ArgumentNullException(nameof(completedService));
            _xboxManager = xboxManager ?? new XboxManager();
            // Mastery reports are tagged with the "xbox" platform key and share this service's log
            // name.
            _mastery = new PlatformMasteryReporter(economyClient, secureFileService, "xbox", "XB7QK.sysdat", LogFileName);
        }

        public Task RunOnceDeferredAsync(Func<IReadOnlyList<GameData>> getXboxGames, Func<Task> saveAsync, Func<(string xuid, string authHeader)> getAuth)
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
                    await GuardedSweepAsync(getXboxGames, saveAsync, getAuth).ConfigureAwait(false);
                }
                catch
                {
                    // best-effort
                }
            });
        }

        public Task TriggerAsync(Func<IReadOnlyList<GameData>> getXboxGames, Func<Task> saveAsync, Func<(string xuid, string authHeader)> getAuth, int deferMs = 8000)
        {
            return Task.Run(async () =>
            {
                try
                {
                    if (deferMs > 0) await Task.Delay(deferMs).ConfigureAwait(false);
                    await GuardedSweepAsync(getXboxGames, saveAsync, getAuth).ConfigureAwait(false);
                }
                catch
                {
                    // best-effort
                }
            });
        }

        private async Task GuardedSweepAsync(Func<IReadOnlyList<GameData>> getXboxGames, Func<Task> saveAsync, Func<(string xuid, string authHeader)> getAuth)
        {
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                lock (_gate) { _pendingRerun = true; }
                return;
            }
            try
            {
                do
                {
                    lock (_gate) { _pendingRerun = false; }
                    await SweepAsync(getXboxGames, saveAsync, getAuth).ConfigureAwait(false);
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

        private async Task SweepAsync(Func<IReadOnlyList<GameData>> getXboxGames, Func<Task> saveAsync, Func<(string xuid, string authHeader)> getAuth)
        {
            // The cooldown is checked before auth or any network call. _lastSweepUtc is set only
            // after titles were returned, so empty or failed fetches do not start the 60s
            // cooldown.
            if ((DateTime.UtcNow - _lastSweepUtc).TotalSeconds < MinIntervalSeconds) return;

            string xuid;
            string authHeader;
            try
            {
                var auth = getAuth();
                xuid = auth.xuid ?? string.Empty;
                authHeader = auth.authHeader ?? string.Empty;
            }
            catch
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(xuid) || string.IsNullOrWhiteSpace(authHeader)) return;

            List<GameData> xboxGames;
            try
            {
                xboxGames = (getXboxGames() ?? Array.Empty<GameData>())
                    .Where(g => g != null && (g.IsXboxGame || string.Equals(g.Platform, "Xbox", StringComparison.OrdinalIgnoreCase)) && !string.IsNullOrWhiteSpace(g.AppId))
                    .ToList();
            }
            catch
            {
                return;
            }
            if (xboxGames.Count == 0) return;

            List<XboxTitleInfo> titles;
            try
            {
                titles = await _xboxManager.FetchTitleHistoryAsync(xuid, authHeader).ConfigureAwait(false);
            }
            catch
            {
                titles = new List<XboxTitleInfo>();
            }
            // A history fetch that fails or returns null counts as empty rather than aborting. The
            // 360 history can still supply titles.
            titles ??= new List<XboxTitleInfo>();

            // Xbox 360 titles come from a separate history client and are folded into the same
            // id->title map. The network call is only made when at least one library game is
            // classified as an Xbox 360 title.
            var titles360 = new List<XboxTitleInfo>();
            bool libraryHas360 = xboxGames.Exists(g => XboxEditionLabel.IsXbox360(g.EffectivePlatformEdition));
            if (libraryHas360)
            {
                try
                {
                    titles360 = await _history360.GetXbox360TitlesAsync(xuid, authHeader).ConfigureAwait(false);
                }
                catch
                {
                    titles360 = new List<XboxTitleInfo>();
                }
            }

            // Returning here leaves the cooldown untouched, so the next trigger can retry straight
            // away.
            if (titles.Count == 0 && titles360.Count == 0) return;

            _lastSweepUtc = DateTime.UtcNow;

            var byId = new Dictionary<string, XboxTitleInfo>(StringComparer.OrdinalIgnoreCase);

            // Modern and 360 titles index into the same id namespace as the library game's AppId.
            foreach (var t in titles)
            {
                if (t == null) continue;
                // Key by the titleId AND (when present) the modern title id, so a library game
                // whose AppId uses either form still matches.
                if (!string.IsNullOrWhiteSpace(t.TitleId))     byId[t.TitleId]     = t;
                // A ModernTitleId never replaces a key that is already present, so an exact
                // TitleId match from an earlier title wins over an alias.
                if (!string.IsNullOrWhiteSpace(t.ModernTitleId) && !byId.ContainsKey(t.ModernTitleId)) byId[t.ModernTitleId] = t;
            }
            foreach (var t in titles360)
            {
                if (t == null || string.IsNullOrWhiteSpace(t.TitleId)) continue;
                // A 360 entry overwrites any modern entry with the same TitleId, because this loop
                // runs after the modern one.
                byId[t.TitleId] = t;
            }

            int completed = 0;
            int perGameCountFetches = 0;
            bool anyChange = false;
            var now = DateTime.UtcNow;

            foreach (var game in xboxGames)
            {
                try
                {
                    if (!byId.TryGetValue(game.AppId, out var info) || info == null) continue;

                    // Never let a lower live count drop a stored one; unlocked is clamped ≤ total.
                    int total = Math.Max(info.TotalAchievementCount, game.TotalAchievements);
                    int unlocked = Math.Min(Math.Max(info.UnlockedAchievementCount, game.UnlockedAchievements), Math.Max(total, 0));

                    // Per-game backfill when the title history reports no total, limited by the
                    // per-game throttle and the per-run cap.
                    if (info.TotalAchievementCount <= 0 && perGameCountFetches < MaxPerGameCountFetchesPerSweep && IsDueForCountFetch(game.AppId, now))
                    {
                        perGameCountFetches++;
                        var (listTotal, listUnlocked) = await FetchPerGameCountsAsync(xuid, authHeader, game.AppId).ConfigureAwait(false);
                        lock (_gate)
                        {
                            // The game is stamped even when the read returned nothing, so a game
                            // with genuinely no achievements is not re-read on every sweep.
                            _countFetchUtc[game.AppId] = DateTime.UtcNow;
                        }
                        if (listTotal > 0)
                        {
                            total = Math.Max(total, listTotal);
                            unlocked = Math.Min(Math.Max(unlocked, listUnlocked), total);
                        }
                        // The pause is applied only after a backfill read, so sweeps without
                        // backfills are not slowed down.
                        await Task.Delay(PerGameReadThrottleMs).ConfigureAwait(false);
                    }

                    // No measurable total: only record the fetch time and keep the stored counts.
                    if (!(total > 0))
                    {
                        game.AchievementsFetchedUtc = now;
                        continue;
                    }

                    // The fetch time is set regardless of change, but only count changes raise the
                    // event or force a save.
                    bool changed = game.TotalAchievements != total || game.UnlockedAchievements != unlocked;

                    game.TotalAchievements = total;
                    game.UnlockedAchievements = unlocked;
                    game.AchievementsFetchedUtc = now;

                    if (changed)
                    {
                        anyChange = true;
                        try { GameAchievementsChanged?.Invoke(game); } catch { /* best-effort */ }
                    }

                    // This cannot be true for a zero total, because such games already skipped
                    // above.
                    bool isHundred = unlocked >= total;
                    await _mastery.ReportAsync(game, game.AppId, unlocked, total, isHundred).ConfigureAwait(false);

                    // The short-circuit means auto-completion is attempted only for games at 100%.
                    // An exception there skips only this game, and counts already applied to it
                    // are kept.
                    if (isHundred && await TryAutoCompleteAsync(game).ConfigureAwait(false))
                        completed++;
                }
                catch
                {
                    // skip this game
                }
            }

            if (anyChange || completed > 0)
            {
                try { await saveAsync().ConfigureAwait(false); } catch { /* best-effort */ }
            }
        }

        /// <summary>
        /// True if <paramref name="appId"/> should get a per-game backfill read this sweep —
        /// either never fetched before, or the last read is older than <see cref="CountRefetchMinutes"/>.
        /// </summary>
        private bool IsDueForCountFetch(string appId, DateTime now)
        {
            lock (_gate)
            {
                return !_countFetchUtc.TryGetValue(appId, out var t) || (now - t) > TimeSpan.FromMinutes(CountRefetchMinutes);
            }
        }

        /// <summary>
        /// Per-game achievement backfill via the achievement listing client. Returns the
        /// (total, unlocked) pair, or (0, 0) for any non-success status so the caller keeps the
        /// stored value.
        /// </summary>
        private async Task<(int total, int unlocked)> FetchPerGameCountsAsync(string xuid, string authHeader, string appId)
        {
            try
            {
                var res = await _listClient.FetchAsync(xuid, authHeader, appId).ConfigureAwait(false);
                if (res.Status == EvmeRen.Services.Platform.Xbox.XboxAchievementListClient.FetchStatus.Ok && res.Entries is { Count: > 0 })
                {
                    // Totals come from the entry count, so an empty or failed list yields (0, 0).
                    // The caller treats that as nothing learned.
                    int total = res.Entries.Count;
                    int earned = res.Entries.Count(e => e.IsEarned);
                    return (total, earned);
                }
            }
            catch
            {
                // best-effort — leave the stored count in place
            }
            return (0, 0);
        }

        private static async Task<bool> TryAutoCompleteAsync(GameData game)
        {
            try
            {
                var disp = System.Windows.Application.Current?.Dispatcher;
                // The helper is run on the UI dispatcher when one exists and this is a pool
                // thread. InvokeAsync yields a task of a task, which is why it is awaited twice.
                if (disp != null && !disp.CheckAccess())
                    return await await disp.InvokeAsync(() => EvmeRen.Helpers.AutoCompletionHelper.TryAutoAddHundredPercentAsync(game));
                return await EvmeRen.Helpers.AutoCompletionHelper.TryAutoAddHundredPercentAsync(game);
            }
            catch
            {
                return false;
            }
        }
    }
}
