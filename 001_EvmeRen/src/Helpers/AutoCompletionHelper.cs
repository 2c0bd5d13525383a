/*
 * Records a game as 100% completed once all its achievements are unlocked, for both library games
 * and retro ROMs. Each path first checks for an existing completion, then builds a CompletedGame
 * through LibraryGameToCompletedMapper. It dates the record from the last achievement or today,
 * adds it to CompletedGameService without an immediate save, and marks the source record
 * completed. Any failure is swallowed and reported as false or null.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Controls;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Completion;
using EvmeRen.Services.Retro;

namespace EvmeRen.Helpers
{
    public static class AutoCompletionHelper
    {
        public static async Task<bool> TryAutoAddHundredPercentAsync(GameData game)
        {
            try
            {
                if (game == null) return false;
                // Needs at least one achievement, all of them unlocked: 50 of 50 passes, while 49
                // of 50 and 0 of 0 do not.
                if (game.TotalAchievements <= 0 || game.UnlockedAchievements < game.TotalAchievements)
                    return false;

                var svc = App.Services.GetService<CompletedGameService>();
                if (svc == null) return false;

                var probe = LibraryGameToCompletedMapper.FromGameData(game);
                // The duplicate check uses a mapping taken before the metadata step. The record
                // actually added is mapped again afterwards, so it carries the filled-in fields.
                if (await svc.IsAlreadyCompletedAsync(probe)) return false;

                // Get any missing metadata first so the banner and the grid
                // card show the game's real title, art, and console instead
                // of falling back to the raw library title.
                await CompletionMetadataEnsurer.EnsureAsync(game);
                var completed = LibraryGameToCompletedMapper.FromGameData(game);

                DateTime? earned = await LastAchievementDateResolver.TryResolveAsync(game, true);

                completed.HundredPercent = true;
                completed.Source = CompletionSource.AutoDetected;
                completed.CompletedDate = earned ?? DateTime.Today;
                completed.ComputeYearsLate();

                bool added = await svc.AddAsync(completed, saveNow: false);
                // The library stamp and the summary overlay happen only for a newly added record,
                // so a rejected add leaves the library untouched.
                if (added)
                {
                    StampLibraryCompletion(game, completed.CompletedDate);
                    GameCompletedOverlay.ShowSummary(completed);
                }
                return added;
            }
            catch { return false; }
        }

        // Marks the library entry itself as completed (with its completion
        // date) and saves the library when anything changed.
        private static void StampLibraryCompletion(GameData game, DateTime completedOn)
        {
            try
            {
                if (game == null) return;
                bool changed = false;
                // Only fills gaps: an existing completion date is kept, and the library is saved
                // only when a flag or date was actually set.
                if (!game.IsCompleted) { game.IsCompleted = true; changed = true; }
                if (string.IsNullOrWhiteSpace(game.DateCompleted))
                {
                    game.DateCompleted = completedOn.ToString("yyyy-MM-dd");
                    changed = true;
                }
                if (changed)
                {
                    var win = Application.Current?.MainWindow as MainWindow;
                    win?.SaveGamesAsync();
                }
            }
            catch { }
        }

        public static async Task<CompletedGame?> TryAutoAddRetroHundredPercentAsync(RetroGame? rom)
        {
            try
            {
                if (rom == null) return null;
                var disp = Application.Current?.Dispatcher;
                // Off the UI thread, the work is re-run on the application dispatcher. InvokeAsync
                // yields an operation wrapping the inner task, and Unwrap awaits that inner task
                // for the result.
                if (disp != null && !disp.CheckAccess())
                    return await disp.InvokeAsync(() => AddRetroHundredPercentCoreAsync(rom)).Task.Unwrap();
                return await AddRetroHundredPercentCoreAsync(rom);
            }
            catch { return null; }
        }

        private static async Task<CompletedGame?> AddRetroHundredPercentCoreAsync(RetroGame rom)
        {
            try
            {
                if (rom.AchievementsTotal <= 0 || rom.AchievementsEarned < rom.AchievementsTotal) return null;
                var svc = EvmeRen.App.Services?.GetService<CompletedGameService>();
                if (svc == null) return null;

                var ledger = EvmeRen.App.Services?.GetService<RetroCompletionLedger>();
                if (ledger is not null)
                {
                    await ledger.EnsureLoadedAsync();
                    // The ledger, keyed by rom.Id, is checked before anything is mapped, so a ROM
                    // it already lists returns null without touching the completed list.
                    if (ledger.IsCompleted(rom.Id)) return null;
                }

                var completed = LibraryGameToCompletedMapper.FromRetroGame(rom);

                bool alreadyInCompleted = false;
                // The completed list is keyed by SourceGameId instead; when the mapper leaves that
                // empty, this check is skipped.
                if (!string.IsNullOrEmpty(completed.SourceGameId))
                    alreadyInCompleted = await svc.IsAlreadyCompletedAsync(completed.SourceGameId);
                if (alreadyInCompleted)
                {
                    // A ROM already in the completed list is recorded in the ledger, so later
                    // calls stop at the ledger check.
                    if (ledger is not null) await ledger.MarkCompletedAsync(rom.Id);
                    return null;
                }

                DateTime? earned = await LastAchievementDateResolver.TryResolveRetroAsync(rom);

                completed.HundredPercent = true;
                completed.Source = CompletionSource.AutoDetected;
                completed.CompletedDate = earned ?? DateTime.Today;
                completed.ComputeYearsLate();

                bool added = await svc.AddAsync(completed, saveNow: false);

                // The ledger is marked whether or not AddAsync added the record; a false add still
                // returns null.
                if (ledger is not null) await ledger.MarkCompletedAsync(rom.Id);

                if (!added) return null;

                // Mirror the completion onto the rom's own library record
                // too, so the library reflects it right away.
                try
                {
                    rom.Completed = true;
                    rom.CompletionPercent = 100;
                    var library = EvmeRen.App.Services?.GetService<IRomLibraryService>();
                    // A failure while updating the ROM record is swallowed, and the completed
                    // record is still returned.
                    if (library != null) await library.AddOrUpdateGameAsync(rom);
                }
                catch { }

                return completed;
            }
            catch { return null; }
        }
    }
}
