/*
 * Fills the tile cache in the background for games that have no cached set, or whose cached earned
 * count differs from their unlocked count. The first Start waits 30 seconds before walking, and
 * later Starts and RequestRun calls wait 20 seconds. Only one loop runs at a time; a request that
 * arrives during a run sets _pendingRerun, and the loop then walks again after another 20 seconds.
 * Each walk fetches games one by one with a 1.2-second pause, and flushes the cache after every 25
 * saved games and at the end.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.Achievements
{
    public static class AchievementTileCacheWarmer
    {
        private const int FirstWalkDelayMs = 30000;

        private const int RerunDelayMs = 20000;

        private const int ThrottleMs = 1200;
        private static GameAchievementService _service;
        private static Func<IReadOnlyList<GameData>> _getGames;
        /// <summary>
        /// _armed is set by the first Start, and RequestRun does nothing before it. _running stays
        /// true from Kick until RunLoopAsync exits, and _pendingRerun records a request seen during
        /// a run.
        /// </summary>
        private static bool _armed;
        private static bool _running;
        private static bool _pendingRerun;

        private static readonly object _gate = new();

        public static void Start(GameAchievementService service, Func<IReadOnlyList<GameData>> getGames)
        {
            if (service == null || getGames == null) return;
            bool firstArm;
            // A later Start replaces the service and the provider, and the running or next pass
            // picks them up.
            lock (_gate) { _service = service; _getGames = getGames; firstArm = !_armed; _armed = true; }
            if (firstArm) Kick(FirstWalkDelayMs);
            else RequestRun();
        }

        public static void RequestRun()
        {
            lock (_gate)
            {
                if (!_armed || _service == null || _getGames == null) return;
                if (_running) { _pendingRerun = true; return; }
            }
            Kick(RerunDelayMs);
        }

        private static void Kick(int delayMs)
        {
            lock (_gate)
            {
                // Checked again under the lock, because Start and RequestRun release the lock
                // before calling Kick.
                if (_running) { _pendingRerun = true; return; }
                _running = true;
            }

            _ = Task.Run(() => RunLoopAsync(delayMs));
        }

        private static async Task RunLoopAsync(int delayMs)
        {
            try
            {
                do
                {
                    // Cleared at the start of each pass, so only requests made during this delay
                    // or walk cause another pass.
                    lock (_gate) { _pendingRerun = false; }
                    try { await Task.Delay(delayMs).ConfigureAwait(false); } catch { }

                    GameAchievementService service;
                    Func<IReadOnlyList<GameData>> getGames;
                    // Read under the lock on each pass, so a Start made during the delay takes
                    // effect.
                    lock (_gate) { service = _service; getGames = _getGames; }
                    if (service == null || getGames == null) return;

                    await WalkAsync(service, getGames).ConfigureAwait(false);
                    delayMs = RerunDelayMs;
                }
                while (ConsumePendingRerun());
            }
            catch { }
            finally
            {
                // Cleared in finally, so a pass that fails still lets a later Kick start a new
                // loop.
                lock (_gate) { _running = false; }
            }
        }

        private static bool ConsumePendingRerun()
        {
            lock (_gate)
            {
                if (_pendingRerun) { _pendingRerun = false; return true; }
                return false;
            }
        }

        private static async Task WalkAsync(GameAchievementService service, Func<IReadOnlyList<GameData>> getGames)
        {
            try
            {
                IReadOnlyList<GameData> games;
                try { games = getGames() ?? Array.Empty<GameData>(); }
                catch { return; }

                var todo = new List<GameData>();
                foreach (var g in games)
                {
                    if (g == null) continue;
                    if (g.TotalAchievements <= 0) continue;
                    if (string.IsNullOrWhiteSpace(g.Platform) || string.IsNullOrWhiteSpace(g.AppId)) continue;
                    // NeedsSave is checked here and again just before each fetch, because a walk
                    // takes at least 1.2 seconds per game and the cache can change in that time.
                    if (!NeedsSave(g)) continue;
                    if (!service.IsSupported(g)) continue;
                    todo.Add(g);
                }

                if (todo.Count == 0) return;

                int done = 0;
                foreach (var g in todo)
                {
                    try
                    {
                        if (!NeedsSave(g)) continue;
                        // The cache key is "Platform:AppId", e.g. "GOG:123".
                        var key = g.Platform + ":" + g.AppId;
                        var set = await service.GetAsync(g, CancellationToken.None).ConfigureAwait(false);
                        if (set != null && set.Entries != null && set.Entries.Count > 0)
                        {
                            // Put runs before localization, so the set is cached with its remote
                            // URLs. LocalizeAndPersistAsync then calls Put again only if it
                            // rewrote a URL, and with scheduleFlush false it skips its 3-second
                            // wait.
                            AchievementTileCacheStore.Put(key, set, scheduleFlush: false);
                            await AchievementIconStore.LocalizeAndPersistAsync(g.Name ?? string.Empty, key, set, scheduleFlush: false).ConfigureAwait(false);
                            done++;
                            // Flushes after the 25th, 50th and later multiples of 25 saved games,
                            // so a long walk is written to disk in parts.
                            if ((done % 25) == 0) AchievementTileCacheStore.Flush();
                        }
                    }
                    catch { }
                    try { await Task.Delay(ThrottleMs).ConfigureAwait(false); } catch { }
                }

                AchievementTileCacheStore.Flush();
            }
            catch { }
        }

        /// <summary>
        /// True when nothing usable is cached or the cached EarnedCount differs from
        /// UnlockedAchievements; e.g. 10 cached against 12 unlocked triggers a refetch. Any error
        /// also counts as needing a save.
        /// </summary>
        private static bool NeedsSave(GameData g)
        {
            try
            {
                var key = g.Platform + ":" + g.AppId;
                var cached = AchievementTileCacheStore.TryGet(key);
                if (cached == null || cached.Entries == null || cached.Entries.Count == 0) return true;
                return cached.EarnedCount != g.UnlockedAchievements;
            }
            catch { return true; }
        }
    }
}
