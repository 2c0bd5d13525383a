/*
 * Fills missing videos for up to maxGames library entries, in library order, one at a time through
 * the owner service. Before each game it honours cancellation, waits while canRun reports false,
 * and stops once the optional time budget is spent. After the loop it asks the owner for one
 * forced save if any game was attempted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform
{
    internal static class GameVideoBackfillSweep
    {
        /// <summary>
        /// A pause longer than 5 minutes ends the sweep, and the gate is polled once a second.
        /// </summary>
        private static readonly TimeSpan MaxContinuousPause = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan PauseCheckInterval = TimeSpan.FromSeconds(1);

        internal static async Task RunAsync(
            GameVideoMetadataService owner,
            IReadOnlyList<GameData> library,
            int maxGames,
            CancellationToken ct,
            Action<int, int, string> progress = null,
            TimeSpan maxDuration = default,
            Func<bool> canRun = null)
        {
            if (owner == null || library == null || maxGames <= 0) return;

            // The budget clock runs only for a positive maxDuration; WaitWhilePausedAsync stops it
            // during pauses, so paused time does not count against the budget.
            var budget = maxDuration > TimeSpan.Zero ? Stopwatch.StartNew() : null;

            var todo = new List<GameData>();
            foreach (var game in library)
            {
                if (todo.Count >= maxGames) break;
                if (!owner.NeedsVideoFill(game)) continue;
                todo.Add(game);
            }
            if (todo.Count == 0) return;

            int processed = 0;
            bool didWork = false;
            foreach (var game in todo)
            {
                if (ct.IsCancellationRequested) break;
                if (canRun != null && !await WaitWhilePausedAsync(canRun, budget, ct).ConfigureAwait(false)) break;
                if (budget != null && budget.Elapsed >= maxDuration) break;

                // Counts games started, including ones whose video fetch throws, and feeds a
                // 1-based index to the progress callback.
                processed++;
                try { progress?.Invoke(processed, todo.Count, game.Name ?? string.Empty); } catch { }

                try { await owner.EnsureVideosAsync(game, force: false, ct: ct, notifySave: false).ConfigureAwait(false); }
                catch { }
                didWork = true;
            }

            // Each per-evmeren was turned off with notifySave: false, so a single forced save
            // covers the whole sweep.
            if (didWork) owner.RaiseSaveRequestedThrottled(force: true);
        }

        private static async Task<bool> WaitWhilePausedAsync(Func<bool> canRun, Stopwatch budget, CancellationToken ct)
        {
            if (SafeCanRun(canRun)) return true;
            budget?.Stop();
            try
            {
                var pausedFor = Stopwatch.StartNew();
                while (!SafeCanRun(canRun))
                {
                    if (pausedFor.Elapsed >= MaxContinuousPause) return false;
                    try { await Task.Delay(PauseCheckInterval, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return false; }
                }
                return true;
            }
            finally { budget?.Start(); }
        }

        private static bool SafeCanRun(Func<bool> canRun)
        {
            // A gate that throws is treated as open, so a faulty check cannot hold the sweep
            // paused.
            try { return canRun(); }
            catch { return true; }
        }
    }
}
