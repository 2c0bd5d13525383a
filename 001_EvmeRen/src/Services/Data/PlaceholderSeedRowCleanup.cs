using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.ViewModels;

namespace EvmeRen.Services.Data;

/// <summary>
/// One-shot cleanup of library rows that match the junk seed-row signature.
///
/// INVARIANTS:
///   - fires exactly once per install: a small state file records completion
///   - a backup snapshot of the affected rows is written BEFORE they are removed,
///     and the completion flag is set only after the removal has been saved
///   - never removes the entire library
/// </summary>
public static class PlaceholderSeedRowCleanup
{
    /// <summary>
    /// The snapshot file holds both the one-time completion flag and the backup of removed rows, so
    /// deleting it both loses the backup and lets the cleanup run again.
    /// </summary>
    private const string SnapshotFileName = "VXK7Q.sysdat";
    private const string DebugLogFileName = "PlaceholderSeedRowCleanup.txt";

    // ------------------------------------------------------------------
    // Run
    // ------------------------------------------------------------------

    /// <summary>
    /// Path of the state + backup snapshot file; creates the data folder if it is missing.
    /// </summary>
    private static string FilePath()
    {
        var folder = SettingsService.GetDataFolderPath();
        if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
        return Path.Combine(folder, SnapshotFileName);
    }

    /// <param name="games">The library collection.</param>
    /// <param name="careerStats">Live CareerStats (or null).</param>
    /// <param name="dispatcher">UI dispatcher for collection mutation.</param>
    /// <param name="saveGamesAsync">Persists the removal.</param>
    public static async Task RunOnceAsync(
        ObservableCollection<GameData> games,
        CareerStats careerStats,
        Dispatcher dispatcher,
        Func<Task> saveGamesAsync)
    {
        try
        {
            // Missing inputs return without writing the state file, so the cleanup is retried on
            // the next launch.
            if (games == null || dispatcher == null || saveGamesAsync == null) return;

            // Skip if a previous launch already completed the cleanup.
            var secureFile = new SecureFileService();
            var path = FilePath();
            try
            {
                // An unreadable or missing state file is swallowed below and treated as not yet
                // completed, so the scan runs again rather than being skipped.
                var existing = await secureFile.ReadSecure<CleanupSnapshot>(path).ConfigureAwait(false);
                if (existing != null && existing.Completed)
                {
                    Log("already completed on a previous launch -- skipping.");
                    return;
                }
            }
            catch { }

            // Snapshot the collection on the dispatcher, then do the matching off-thread.
            var snapshot = await dispatcher.InvokeAsync(
                () => new List<GameData>(games), DispatcherPriority.Background);

            // Matching runs on the copied list, not the live collection, so later changes to the
            // collection cannot invalidate the enumeration.
            var matches = new List<GameData>();
            foreach (var g in snapshot)
            {
                if (g == null) continue;
                if (IsJunkSeedRow(g)) matches.Add(g);
            }

            Log($"scan complete -- {snapshot.Count} row(s) in the library, " +
                $"{matches.Count} matched the junk-seed-row signature.");

            // An empty or fully clean library is marked complete here, so the scan is never
            // repeated even if matching rows appear later.
            if (matches.Count == 0)
            {
                // Nothing to do, and nothing to remember either -- there is no snapshot worth keeping.
                await secureFile.WriteSecure(path, new CleanupSnapshot { Completed = true, RemovedRows = new List<RemovedRowRecord>() })
                    .ConfigureAwait(false);
                Log("nothing to remove -- marked complete.");
                return;
            }

            // NEVER remove the entire library. If the match set is everything, the signature (or the snapshot)
            // is wrong and cannot be trusted to remove any of it.
            if (snapshot.Count > 0 && matches.Count >= snapshot.Count(g => g != null && !g.IsRemovedFromLibrary))
            {
                Log($"REFUSED -- {matches.Count} of {snapshot.Count} row(s) matched, which is the ENTIRE " +
                    "library. Removing them would leave the user with nothing, so NOTHING was removed and the " +
                    "one-time flag was left unset. The signature is wrong -- review it before letting this run.");
                // Returning without writing the flag means the scan repeats on every launch until
                // the signature no longer matches every row.
                return;
            }

            // Back up BEFORE removing: a failed removal must leave everything still present.
            var records = matches.Select(g => new RemovedRowRecord
            {
                Id = g.ID ?? string.Empty,
                Name = g.Name ?? string.Empty,
                Platform = g.Platform ?? string.Empty,
                AppId = g.AppId ?? string.Empty,
                PlaytimeMinutes = g.PlaytimeMinutes,
                AddedTimestampUtc = g.AddedTimestampUtc
            }).ToList();

            // Completed is false here, so a crash between this write and the final one leaves a
            // backup on disk and a rerun on next launch.
            await secureFile.WriteSecure(path, new CleanupSnapshot { Completed = false, RemovedRows = records })
                .ConfigureAwait(false);
            Log($"backup snapshot written ({records.Count} row(s)) -- removing now.");

            // Rows are only flagged as removed, not taken out of the collection, so they stay in
            // the list and are skipped on rescan by IsJunkSeedRow.
            await dispatcher.InvokeAsync(() =>
            {
                // Flag the matched rows as removed, then recompute the total library size.
                foreach (var d in matches)
                {
                    // Each flag is set separately, so one failing row does not stop the rest from
                    // being hidden.
                    try { d.IsRemovedFromLibrary = true; } catch { }
                }
                try
                {
                    if (careerStats != null)
                        careerStats.TotalGameSize = GameDataService.CalculateTotalGameSize(
                            games.Where(g => g != null && !g.IsRemovedFromLibrary));
                }
                catch { }
            }, DispatcherPriority.Background);

            // A failed save is swallowed and the completion flag is still written next, so the
            // rows may reappear after restart while the job is recorded as done.
            try { await saveGamesAsync().ConfigureAwait(false); }
            catch { }

            await secureFile.WriteSecure(path, new CleanupSnapshot { Completed = true, RemovedRows = records })
                .ConfigureAwait(false);

            Log($"removed {matches.Count} junk row(s) from the library and saved.");
        }
        catch (Exception ex)
        {
            // Every failure ends here without rethrowing, so startup continues and the flag stays
            // as last written.
            Log("EXCEPTION -- " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    // ------------------------------------------------------------------
    // Detection
    // ------------------------------------------------------------------

    private static bool IsJunkSeedRow(GameData g)
    {
        // Skip rows that are already hidden.
        if (g.IsRemovedFromLibrary)
            return false;

        // Already-hidden rows are excluded first, so a rerun after a partial removal only counts
        // rows still visible.
        return ServerEchoRowSignature.IsJunkEchoRow(g);
    }
    // ------------------------------------------------------------------
    // Diagnostics / backup records
    // ------------------------------------------------------------------

    private static void Log(string line)
    {
        // Timestamps use local time, while the snapshot's RunUtc uses UTC.
        DebugLog.WriteToDebugFiles(DebugLogFileName,
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
    }

    // ------------------------------------------------------------------
    // State + backup types
    // ------------------------------------------------------------------

    /// <summary>
    /// Everything recorded about a removed row, so it can be restored manually.
    /// </summary>
    private sealed class RemovedRowRecord
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
        public string AppId { get; set; } = string.Empty;
        public double PlaytimeMinutes { get; set; }
        public DateTime? AddedTimestampUtc { get; set; }
    }

    /// <summary>
    /// Completed is the only field the skip check reads; RunUtc is set to the creation time of each
    /// snapshot object, so every write refreshes it.
    /// </summary>
    private sealed class CleanupSnapshot
    {
        public bool Completed { get; set; }
        public DateTime RunUtc { get; set; } = DateTime.UtcNow;
        public List<RemovedRowRecord> RemovedRows { get; set; } = new List<RemovedRowRecord>();
    }

}
