/*
 * Records a PlayStation Network game as a 100% completion when its trophy data proves it. One
 * entry point handles games whose trophy list has a platinum. The other handles games without one
 * and checks every base-game trophy. Both validate the summary, pick a completion date, and call
 * RecordAsync, which moves onto the WPF dispatcher when one exists and the caller is off it.
 * RecordCoreAsync skips games the completed-game service already holds, adds the entry, stamps the
 * library game and shows the overlay. Exceptions on each path are swallowed and reported as false.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Controls;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.Completion;
using EvmeRen.Services.Platform.Psn;

namespace EvmeRen.Helpers
{
    public static class PsnAutoCompletionHelper
    {
        private const string PlatformKey = "PSN";
        private const string PlayStationSystemLabel = "PlayStation Network";

        /// <summary>
        /// Requires a PSN-platform game whose summary defines trophies, defines a platinum and
        /// shows it earned. The date comes only from LastAchievementDateResolver; a null date
        /// becomes today inside RecordCoreAsync.
        /// </summary>
        public static async Task<bool> TryAutoAddPlatinumAsync(GameData game, PsnTrophyClient.PsnTrophySummary summary)
        {
            try
            {
                if (game == null || summary == null) return false;
                if (!IsPlayStationGame(game)) return false;
                if (summary.DefinedTotal <= 0) return false;
                if (summary.DefinedPlatinum <= 0) return false;
                if (summary.EarnedPlatinum <= 0) return false;

                var earnedOn = await LastAchievementDateResolver
                    .TryResolveAsync(game, require100: true).ConfigureAwait(false);
                return await RecordAsync(game, earnedOn).ConfigureAwait(false);
            }
            catch { return false; }
        }

        /// <summary>
        /// A summary with any platinum defined is rejected here and left to
        /// TryAutoAddPlatinumAsync. The trophy list must agree with the summary before its
        /// base-game flags are trusted.
        /// </summary>
        public static async Task<bool> TryAutoAddBaseGameCompleteAsync(
            GameData game,
            PsnTrophyClient.PsnTrophySummary summary,
            System.Collections.Generic.IReadOnlyList<PsnTrophy> trophies)
        {
            try
            {
                if (game == null || summary == null) return false;
                if (!IsPlayStationGame(game)) return false;
                if (summary.DefinedTotal <= 0) return false;
                if (summary.DefinedPlatinum > 0) return false;
                if (trophies == null || trophies.Count == 0) return false;

                // Non-null trophies must match the summary's totals exactly. For example, a list
                // of 40 with 38 earned against a summary of 41 defined returns false, so a partial
                // list never counts.
                int listDefined = 0, listEarned = 0;
                foreach (var trophy in trophies)
                {
                    if (trophy == null) continue;
                    listDefined++;
                    if (trophy.Earned) listEarned++;
                }
                if (listDefined != summary.DefinedTotal) return false;
                if (listEarned != summary.EarnedTotal) return false;

                // Only base-game trophies decide completion. 30 defined and 30 earned passes even
                // with unearned non-base trophies; zero base-game trophies returns false.
                int baseDefined = 0, baseEarned = 0;
                foreach (var trophy in trophies)
                {
                    if (trophy == null || !trophy.IsBaseGame) continue;
                    baseDefined++;
                    if (trophy.Earned) baseEarned++;
                }
                if (baseDefined <= 0) return false;
                if (baseEarned < baseDefined) return false;

                // The newest usable earned-trophy date wins; the resolver is queried only when no
                // earned trophy yields one.
                var earnedOn = MostRecentEarnedDate(trophies)
                    ?? await LastAchievementDateResolver
                        .TryResolveAsync(game, require100: true).ConfigureAwait(false);
                return await RecordAsync(game, earnedOn).ConfigureAwait(false);
            }
            catch { return false; }
        }

        private static async Task<bool> RecordAsync(GameData game, DateTime? earnedOn)
        {
            try
            {
                // With no Application.Current there is no dispatcher, and the core runs on the
                // current thread.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher != null && !dispatcher.CheckAccess())
                    return await await dispatcher.InvokeAsync(() => RecordCoreAsync(game, earnedOn));
                return await RecordCoreAsync(game, earnedOn).ConfigureAwait(false);
            }
            catch { return false; }
        }

        private static async Task<bool> RecordCoreAsync(GameData game, DateTime? earnedOn)
        {
            try
            {
                var completedService = App.Services?.GetService<CompletedGameService>();
                if (completedService == null) return false;

                // The probe carries the same PlayStation system label as the final entry, so the
                // duplicate check compares like with like.
                var probe = LibraryGameToCompletedMapper.FromGameData(game);
                ApplyPlayStationSystem(probe);
                // ConfigureAwait(true) keeps continuations on the captured context, so when
                // entered through the dispatcher the stamp and overlay run on the UI thread.
                if (await completedService.IsAlreadyCompletedAsync(probe).ConfigureAwait(true))
                    return false;

                await CompletionMetadataEnsurer.EnsureAsync(game).ConfigureAwait(true);

                // Mapped again after EnsureAsync so the entry reflects the game as EnsureAsync
                // left it.
                var completed = LibraryGameToCompletedMapper.FromGameData(game);
                ApplyPlayStationSystem(completed);
                completed.HundredPercent = true;
                completed.Source = CompletionSource.AutoDetected;
                completed.CompletedDate = earnedOn ?? DateTime.Today;
                completed.ComputeYearsLate();

                var added = await completedService.AddAsync(completed, reconcile: false).ConfigureAwait(true);
                // A refused add stops here: the library game is not stamped and no overlay
                // appears.
                if (!added) return false;

                StampLibraryCompletion(game, completed.CompletedDate);
                GameCompletedOverlay.ShowSummary(completed);
                return true;
            }
            catch { return false; }
        }

        private static void ApplyPlayStationSystem(CompletedGame completed)
        {
            if (completed == null) return;
            completed.System = PlayStationSystemLabel;
            completed.Category = CompletionSystemOptions.CategoryFor(PlayStationSystemLabel);
        }

        /// <summary>
        /// Only fills gaps: an existing DateCompleted is kept, and the save runs only when a field
        /// actually changed.
        /// </summary>
        private static void StampLibraryCompletion(GameData game, DateTime completedOn)
        {
            try
            {
                if (game == null) return;
                bool changed = false;
                if (!game.IsCompleted)
                {
                    game.IsCompleted = true;
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(game.DateCompleted))
                {
                    game.DateCompleted = completedOn.ToString("yyyy-MM-dd");
                    changed = true;
                }
                if (changed)
                {
                    UiDispatch.GetMainWindow("PlayStation completion: stamp the library game")?.SaveGamesAsync();
                }
            }
            catch { }
        }

        /// <summary>
        /// The platform match ignores case, so "psn" also qualifies.
        /// </summary>
        private static bool IsPlayStationGame(GameData game) =>
            game != null && string.Equals(game.Platform, PlatformKey, StringComparison.OrdinalIgnoreCase);

        private static DateTime? MostRecentEarnedDate(System.Collections.Generic.IReadOnlyList<PsnTrophy> trophies)
        {
            try
            {
                DateTime? latest = null;
                foreach (var trophy in trophies)
                {
                    if (trophy == null || !trophy.Earned) continue;
                    var earned = SanitizeEarnedDate(trophy.EarnedDateTimeUtc);
                    if (earned.HasValue && (!latest.HasValue || earned.Value > latest.Value))
                        latest = earned;
                }
                return latest;
            }
            catch { return null; }
        }

        /// <summary>
        /// Drops missing dates, dates in year 1971 or earlier, and dates after today. UTC values
        /// are converted to local time first, so the calendar day matches the local clock and the
        /// future check uses local time.
        /// </summary>
        private static DateTime? SanitizeEarnedDate(DateTime? raw)
        {
            if (!raw.HasValue) return null;
            var moment = raw.Value;
            if (moment.Year <= 1971) return null;
            if (moment.Kind == DateTimeKind.Utc) moment = moment.ToLocalTime();
            if (moment.Date > DateTime.Today) return null;
            return moment.Date;
        }
    }
}
