using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using EvmeRen.Models;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// One-time, idempotent cleanup that removes phantom "Battle.net" library rows
    /// whose AppIds are region strings / hostnames (such as "US"/"EU") rather than
    /// real product codes, or whose name is a captured region label.
    ///
    /// Gated by an in-memory flag so it only ever runs once per process,
    /// then re-saves both library files ONLY if it actually removed something —
    /// so normal startups do not rewrite the library files.
    /// </summary>
    public static class BogusBattlenetCleanup
    {
        /// <summary>
        /// Interlocked flag: the first caller swaps 0 to 1 and runs; every later caller sees 1 and
        /// returns, so the cleanup never runs twice in a process.
        /// </summary>
        private static int _started; // 0 idle, 1 done/started

        // AppIds that are NEVER real Battle.net titles.
        private static readonly HashSet<string> BogusCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "us", "eu", "kr", "tw", "cn", "sg", "xx", "beta", "ptr", "test",
            "live", "battle_net", "battlenet", "agent", "bna"
        };

        // Game names that are never real titles (the literal captured region label).
        private static readonly HashSet<string> BogusNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Among Us", "Us"
        };

        public static void Run(
            ObservableCollection<GameData> games,
            ObservableCollection<GameData> historicalGames,
            Dispatcher dispatcher,
            Func<Task> saveGames,
            Func<Task> saveHistorical)
        {
            if (games == null || dispatcher == null) return;
            // The flag is set before the work, so a run that throws is not retried in this
            // process.
            if (Interlocked.Exchange(ref _started, 1) == 1) return; // already ran once

            // Runs synchronously on the dispatcher thread because the ObservableCollections are
            // mutated and may be bound to the UI.
            dispatcher.Invoke(() =>
            {
                try
                {
                    // Materialized with ToList so the removal loop below does not modify the
                    // collection it is enumerating.
                    var bogus = games
                        .Where(g => g != null
                                 && string.Equals(g.Platform, "Battlenet", StringComparison.OrdinalIgnoreCase)
                                 && IsBogus(g))
                        .ToList();

                    if (bogus.Count == 0) return; // nothing to do -> leave files untouched

                    foreach (var g in bogus)
                    {
                        try { games.Remove(g); } catch { }
                        // The same instances are removed from the historical list, so a bogus row
                        // cannot come back from history.
                        try { historicalGames?.Remove(g); } catch { }
                    }

                    // Saves are skipped entirely when nothing matched, so normal startups leave
                    // the files untouched.
                    saveGames?.Invoke();
                    saveHistorical?.Invoke();

                    try
                    {
                        EvmeRen.Helpers.DebugLog.WriteToDebugFiles("non-game-cleanup.txt",
                            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  Removed {bogus.Count} bogus Battle.net rows: " +
                            string.Join(", ", bogus.Select(x => $"'{x.Name}' (code={x.AppId})")) +
                            Environment.NewLine);
                    }
                    catch { }
                }
                catch { }
            });
        }

        private static bool IsBogus(GameData g)
        {
            var code = (g.AppId ?? string.Empty).Trim();
            var pid = (g.BattleNetProductId ?? string.Empty).Trim();
            var name = (g.Name ?? string.Empty).Trim();
            // A row matches if either its AppId or its BattleNetProductId is a listed code. Values
            // are trimmed and compared case-insensitively, so " US " matches "us".
            if (BogusCodes.Contains(code) || BogusCodes.Contains(pid)) return true;
            if (BogusNames.Contains(name)) return true;
            return false;
        }
    }
}
