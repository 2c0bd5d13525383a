/*
 * Removes Epic rows whose AppId is in the set of non-standalone DLC app names, at most once per
 * process. The set is fetched on a thread-pool task, so Run returns at once. Removal from both
 * collections, saving and logging then run on the dispatcher thread, and every failure is
 * swallowed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Models;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// Removes Epic rows whose app name is a non-standalone add-on.
    /// </summary>
    public static class NonStandaloneEpicDlcCleanup
    {
        /// <summary>
        /// Set to 1 by the first call and never reset.
        /// </summary>
        private static int _started;

        public static void Run(
            ObservableCollection<GameData>? games,
            ObservableCollection<GameData>? historicalGames,
            Dispatcher? dispatcher,
            Func<Task>? saveGames,
            Func<Task>? saveHistorical)
        {
            if (games == null || dispatcher == null) return;
            if (Interlocked.Exchange(ref _started, 1) == 1) return;

            _ = Task.Run(() =>
            {
                try
                {
                    var dlcAppNames = EpicHelper.GetNonStandaloneDlcAppNames();
                    // An empty set ends the pass without touching the UI thread.
                    if (dlcAppNames.Count == 0) return;

                    dispatcher.Invoke(() =>
                    {
                        try
                        {
                            // Materialized with ToList before removing, since removing from the
                            // collection while enumerating it would throw.
                            var doomed = games.Where(g =>
                                g != null
                                && string.Equals(g.Platform, "Epic", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrEmpty(g.AppId)
                                && dlcAppNames.Contains(g.AppId)).ToList();

                            if (doomed.Count == 0) return;

                            foreach (var x in doomed)
                            {
                                try { games.Remove(x); } catch { }
                                try { historicalGames?.Remove(x); } catch { }
                            }

                            saveGames?.Invoke();
                            // Both lists are saved once any row is removed; the returned tasks are
                            // not awaited.
                            saveHistorical?.Invoke();

                            try
                            {
                                DebugLog.WriteToDebugFiles("non-game-cleanup.txt",
                                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  Removed {doomed.Count} Epic non-standalone DLC rows: "
                                    + string.Join(", ", doomed.Select(x => "'" + x.Name + "'")) + Environment.NewLine);
                            }
                            catch { }
                        }
                        catch { }
                    });
                }
                catch { }
            });
        }
    }
}
