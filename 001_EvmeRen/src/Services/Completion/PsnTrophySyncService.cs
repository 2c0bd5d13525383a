/*
 * Runs one shared background sweep that refreshes PSN trophy counts and feeds the auto-completion
 * helpers. TriggerAsync can skip periodic calls inside the scan interval and waits a deferral.
 * GuardedSweepAsync then lets one sweep run at a time and repeats it if triggers arrived
 * meanwhile. SweepAsync collects platinum ids for legacy console rows from the stored index,
 * fetches summaries for up to 100 other games, updates counts, hands platinums to the helper and
 * reads full trophy lists for a capped number of games without a platinum. It then saves, records
 * platinum ids and raises TrophyCountsChanged; errors are swallowed throughout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Career;
using EvmeRen.Services.Platform.Psn;

namespace EvmeRen.Services.Completion
{
    public sealed class PsnTrophySyncService
    {
        private static readonly Lazy<PsnTrophySyncService> _instance =
            new(() => new PsnTrophySyncService());

        public static PsnTrophySyncService Instance => _instance.Value;

        /// <summary>
        /// Minimum gap between periodic sweeps, measured from the start of the last sweep.
        /// </summary>
        private const int ScanIntervalMinutes = 29;
        /// <summary>
        /// Cap on summary candidates per sweep; the oldest-fetched games come first.
        /// </summary>
        private const int MaxGamesPerSweep    = 100;
        /// <summary>
        /// Cap on full trophy-list reads per sweep. Failed reads count toward it too.
        /// </summary>
        private const int MaxDetailReadsPerSweep = 20;
        /// <summary>
        /// Pause after each detail read attempt, including empty results.
        /// </summary>
        private const int ThrottleMs          = 350;
        private const string PlatformKey      = "PSN";

        /// <summary>
        /// Raised with the number of games whose counts changed, on the sweep's thread-pool thread.
        /// Exceptions thrown by handlers are swallowed.
        /// </summary>
        public static event Action<int>? TrophyCountsChanged;

        /// <summary>
        /// 0 or 1, flipped with CompareExchange so only one sweep runs.
        /// </summary>
        private int  _running;
        /// <summary>
        /// Guarded by _gate. It records that a trigger arrived while a sweep was running.
        /// </summary>
        private bool _pendingRerun;
        private readonly object _gate = new();
        /// <summary>
        /// Ticks of the last sweep start. 0 means none yet, so the first periodic trigger always
        /// proceeds.
        /// </summary>
        private long _lastSweepUtcTicks;

        /// <summary>
        /// Per trophy-set id, case-insensitive, holds the earned total at the last successful
        /// base-group evaluation. Kept for the life of the process.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _baseGroupEvaluatedAt =
            new(StringComparer.OrdinalIgnoreCase);

        private PsnTrophySyncService() { }

        public Task TriggerAsync(
            Func<IReadOnlyList<GameData>> getGames,
            Func<Task> saveAsync,
            Func<string> getAccessToken,
            int deferMs = 8000,
            bool periodic = false)
        {
            // A null saveAsync is allowed; the save step checks for it.
            if (getGames == null || getAccessToken == null) return Task.CompletedTask;
            // Example: a periodic trigger 10 minutes after the last sweep start returns at once,
            // while one at 29 minutes proceeds. Non-periodic triggers ignore the interval.
            if (periodic)
            {
                long last = Interlocked.Read(ref _lastSweepUtcTicks);
                if (last != 0)
                {
                    var age = DateTime.UtcNow - new DateTime(last, DateTimeKind.Utc);
                    if (age < TimeSpan.FromMinutes(ScanIntervalMinutes)) return Task.CompletedTask;
                }
            }
            // Runs on the thread pool and swallows everything, so the returned task only tells
            // when the sweep finished or was skipped.
            return Task.Run(async () =>
            {
                try
                {
                    if (deferMs > 0) await Task.Delay(deferMs).ConfigureAwait(false);
                    await GuardedSweepAsync(getGames, saveAsync, getAccessToken).ConfigureAwait(false);
                }
                catch
                {
                }
            });
        }

        private async Task GuardedSweepAsync(
            Func<IReadOnlyList<GameData>> getGames,
            Func<Task> saveAsync,
            Func<string> getAccessToken)
        {
            // A second caller only sets the rerun flag and returns; the running caller picks up
            // its work.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                lock (_gate) { _pendingRerun = true; }
                return;
            }

            // Stamped before the sweep starts, so periodic triggers during a long sweep are
            // skipped.
            Interlocked.Exchange(ref _lastSweepUtcTicks, DateTime.UtcNow.Ticks);
            try
            {
                do
                {
                    // The flag is cleared before each pass, so any number of triggers during a
                    // pass cause exactly one more pass.
                    lock (_gate) { _pendingRerun = false; }
                    await SweepAsync(getGames, saveAsync, getAccessToken).ConfigureAwait(false);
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
                if (_pendingRerun)
                {
                    _pendingRerun = false;
                    return true;
                }
                return false;
            }
        }

        private async Task SweepAsync(
            Func<IReadOnlyList<GameData>> getGames,
            Func<Task> saveAsync,
            Func<string> getAccessToken)
        {
            string accessToken;
            // A token getter that throws or returns blank ends the sweep before anything is read
            // or saved.
            try   { accessToken = getAccessToken() ?? string.Empty; }
            catch { return; }
            if (string.IsNullOrWhiteSpace(accessToken)) return;

            var completedService = ResolveCompletedGameService();

            // Legacy console rows are kept out of the candidates below, so the stored index is
            // their only platinum source. The set id is used when stored, else the app id.
            var platinumGameIds = new List<string>();
            try
            {
                foreach (var game in getGames() ?? Array.Empty<GameData>())
                {
                    if (game == null) continue;
                    if (!string.Equals(game.Platform, PlatformKey, StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.IsNullOrWhiteSpace(game.AppId)) continue;
                    if (!PsnLegacyTrophyBackfill.IsLegacyConsoleRow(game.AppId)) continue;
                    var stored = PsnTrophySetIndex.TryGet(game.AppId);
                    if (stored == null || !stored.HasCounts || stored.EarnedPlatinum <= 0) continue;
                    platinumGameIds.Add(string.IsNullOrWhiteSpace(stored.NpCommunicationId)
                        ? game.AppId
                        : stored.NpCommunicationId);
                }
            }
            catch { }

            List<GameData> candidates;
            try
            {
                // getGames is called a second time here. Games never fetched (null timestamp) sort
                // first, then the oldest fetches, and at most 100 are taken.
                candidates = (getGames() ?? Array.Empty<GameData>())
                             .Where(g => g != null
                                      && string.Equals(g.Platform, PlatformKey, StringComparison.OrdinalIgnoreCase)
                                      && !string.IsNullOrWhiteSpace(g.AppId)
                                      && !PsnLegacyTrophyBackfill.IsLegacyConsoleRow(g.AppId)
                                      && !IsAlreadyOnCompletedPage(completedService, g))
                             .OrderBy(g => g.AchievementsFetchedUtc ?? DateTime.MinValue)
                             .Take(MaxGamesPerSweep)
                             .ToList();
            }
            catch { return; }
            // Even with nothing to fetch, the legacy platinum ids are still recorded.
            if (candidates.Count == 0)
            {
                await FlushPlatinumBadgesAsync(platinumGameIds).ConfigureAwait(false);
                return;
            }

            var client = new PsnTrophyClient();
            Dictionary<string, PsnTrophyClient.PsnTrophySummary> summaries;
            try
            {
                // One batched request for all candidate app ids. Results are looked up by app id
                // below.
                summaries = await client.GetSummariesAsync(
                    accessToken,
                    candidates.Select(g => g.AppId).ToList(),
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                await FlushPlatinumBadgesAsync(platinumGameIds).ConfigureAwait(false);
                return;
            }
            if (summaries == null || summaries.Count == 0)
            {
                await FlushPlatinumBadgesAsync(platinumGameIds).ConfigureAwait(false);
                return;
            }

            int  countsUpdated = 0;
            int  detailReads   = 0;
            bool pendingSave   = false;

            foreach (var game in candidates)
            {
                try
                {
                    // A game missing from the result is still stamped, so it moves behind the
                    // others in the next sweep's order.
                    if (!summaries.TryGetValue(game.AppId, out var summary) || summary == null)
                    {
                        game.AchievementsFetchedUtc = DateTime.UtcNow;
                        pendingSave = true;
                        continue;
                    }

                    game.AchievementsFetchedUtc = DateTime.UtcNow;
                    pendingSave = true;

                    // A failure to update the index does not stop this game's processing.
                    try { PsnTrophySetIndex.Record(summary); } catch { }

                    if (summary.HasPlatinum && !string.IsNullOrWhiteSpace(summary.NpCommunicationId))
                        platinumGameIds.Add(summary.NpCommunicationId);

                    if (summary.DefinedTotal > 0)
                    {
                        int total  = summary.DefinedTotal;
                        // Earned is clamped to the defined total: 52 earned of 50 stores 50/50. A
                        // game counts as updated only when its stored pair differs.
                        int earned = Math.Min(summary.EarnedTotal, total);
                        if (game.TotalAchievements != total || game.UnlockedAchievements != earned)
                        {
                            game.TotalAchievements    = total;
                            game.UnlockedAchievements = earned;
                            countsUpdated++;
                        }
                    }

                    // A game with a defined platinum is settled by the platinum alone and never
                    // gets a detail read, whether or not it is earned.
                    if (summary.DefinedPlatinum > 0)
                    {
                        if (summary.EarnedPlatinum > 0)
                        {
                            await PsnAutoCompletionHelper.TryAutoAddPlatinumAsync(game, summary)
                                .ConfigureAwait(false);
                        }
                        continue;
                    }

                    // Detail reads happen only for games with trophies defined, at least one
                    // earned, and reads still left under the cap.
                    if (summary.DefinedTotal <= 0) continue;
                    if (summary.EarnedTotal <= 0) continue;
                    if (detailReads >= MaxDetailReadsPerSweep) continue;

                    // Skips sets whose earned total is unchanged since the last evaluation:
                    // evaluated at 12 and still 12 skips, 13 reads again.
                    if (!NeedsBaseGroupRead(summary)) continue;

                    detailReads++;
                    var trophies = await client.GetTrophiesAsync(
                        accessToken,
                        summary.NpCommunicationId,
                        summary.NpServiceName,
                        CancellationToken.None).ConfigureAwait(false);

                    // A null or empty list leaves the set unmarked, so a later sweep tries again.
                    if (trophies == null || trophies.Count == 0)
                    {
                        await Task.Delay(ThrottleMs).ConfigureAwait(false);
                        continue;
                    }

                    // Marking happens only after a non-empty list, which makes NeedsBaseGroupRead
                    // false until the earned total changes.
                    PsnTrophyClient.MarkDetailRead(summary);
                    MarkBaseGroupEvaluated(summary);

                    await PsnAutoCompletionHelper.TryAutoAddBaseGameCompleteAsync(
                        game, summary, trophies).ConfigureAwait(false);

                    await Task.Delay(ThrottleMs).ConfigureAwait(false);
                }
                catch
                {
                }
            }

            // One save after the loop rather than one per game.
            if (pendingSave && saveAsync != null)
            {
                try { await saveAsync().ConfigureAwait(false); }
                catch { }
            }

            // Legacy and summary platinum ids are recorded together in one call.
            await FlushPlatinumBadgesAsync(platinumGameIds).ConfigureAwait(false);

            // Listeners are notified only when at least one game's counts actually changed.
            if (countsUpdated > 0)
            {
                try { TrophyCountsChanged?.Invoke(countsUpdated); }
                catch { }
            }
        }

        private static async Task FlushPlatinumBadgesAsync(List<string> platinumGameIds)
        {
            try
            {
                // An empty list skips the call; any error is swallowed.
                if (platinumGameIds == null || platinumGameIds.Count == 0) return;
                await PsnPlatinumAchievementService.RecordGamesAsync(platinumGameIds).ConfigureAwait(false);
            }
            catch { }
        }

        private bool NeedsBaseGroupRead(PsnTrophyClient.PsnTrophySummary summary)
        {
            if (summary == null || string.IsNullOrWhiteSpace(summary.NpCommunicationId)) return false;
            // A set never evaluated always needs a read.
            if (!_baseGroupEvaluatedAt.TryGetValue(summary.NpCommunicationId, out var seen)) return true;
            return seen != summary.EarnedTotal;
        }

        private void MarkBaseGroupEvaluated(PsnTrophyClient.PsnTrophySummary summary)
        {
            if (summary == null || string.IsNullOrWhiteSpace(summary.NpCommunicationId)) return;
            _baseGroupEvaluatedAt[summary.NpCommunicationId] = summary.EarnedTotal;
        }

        private static bool IsAlreadyOnCompletedPage(CompletedGameService? service, GameData game)
        {
            try
            {
                if (service == null) return false;
                // Looks up by ID, falling back to AppId. An exception counts as not completed, so
                // the game stays a candidate.
                string key = !string.IsNullOrEmpty(game.ID) ? game.ID : game.AppId;
                return !string.IsNullOrEmpty(key) && service.IsAlreadyCompleted(key);
            }
            catch { return false; }
        }

        private static CompletedGameService? ResolveCompletedGameService()
        {
            // Null when there is no provider or the lookup throws; then no game is filtered as
            // already completed.
            try { return App.Services?.GetService<CompletedGameService>(); }
            catch { return null; }
        }
    }
}
