/*
 * Clears suspect add dates once per installation, guarded by an in-memory flag and a marker file
 * in the data folder. On the dispatcher thread it looks up the anchor row by normalized name,
 * first in the library and then in the history. It takes that row's add timestamp or parsed
 * install date as the cutoff and collects rows from both collections stamped later. If there are
 * between 1 and 25 such rows, their AddedTimestampUtc is set to null, the marker is written and
 * both lists are saved. No anchor in a non-empty library, or no later rows, also writes the
 * marker. Exceeding the cap logs and stops without a marker, so the pass runs again on the next
 * start.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.GameAdding;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// One-time corrective pass: clears the AddedTimestampUtc of rows stamped later than
    /// the anchor title's add/install date.
    /// </summary>
    public static class PhantomReAddDateCleanup
    {
        private const string AnchorTitle = "Medal of Honor Warfighter";
        /// <summary>
        /// Example: 25 later rows are cleared, while 26 abort the whole pass with nothing changed.
        /// </summary>
        private const int SafetyCap = 25;
        /// <summary>
        /// Only the file's existence is checked; its encrypted contents are never read back.
        /// </summary>
        private const string DoneMarkerFileName = "Z8KDQ.sysdat";
        private const string LogFile = "phantom-readd-date-cleanup.txt";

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
            // The flag stops repeats within this process, and the marker stops them across
            // restarts.
            if (IsAlreadyDone()) return;

            dispatcher.Invoke(() =>
            {
                try
                {
                    var cutoff = FindAnchorKey(games) ?? FindAnchorKey(historicalGames);
                    if (cutoff == null)
                    {
                        // An empty library writes no marker, so the pass is tried again on the
                        // next start.
                        if (games.Count > 0)
                        {
                            MarkDone(0);
                            Log("NO-OP: anchor '" + AnchorTitle + "' is not present in this library with a usable add/install date ("
                                + games.Count + " game(s), " + (historicalGames?.Count ?? 0) + " history row(s)), so there is nothing to anchor a cleanup to. Marker written; pass will not run again.");
                        }
                        return;
                    }

                    var victims = new List<GameData>();
                    AddVictims(games, cutoff.Value, victims);
                    // A row held in both collections is collected once.
                    AddVictims(historicalGames, cutoff.Value, victims);

                    if (victims.Count == 0)
                    {
                        MarkDone(0);
                        Log("NO-OP: anchor '" + AnchorTitle + "' key=" + cutoff.Value.ToString("o")
                            + " — no row is stamped later than it. Marker written; pass will not run again.");
                        return;
                    }
                    if (victims.Count > SafetyCap)
                    {
                        Log("ABORTED: anchor '" + AnchorTitle + "' key=" + cutoff.Value.ToString("o")
                            + " selected " + victims.Count + " row(s), which exceeds the safety cap of " + SafetyCap
                            + ". Nothing cleared, marker NOT written. First few: " + Describe(victims, 10));
                        return;
                    }

                    foreach (var v in victims)
                        v.AddedTimestampUtc = null;

                    // The marker is written before the saves, whose tasks are not awaited.
                    MarkDone(victims.Count);
                    saveGames?.Invoke();
                    saveHistorical?.Invoke();
                    Log("CLEARED " + victims.Count + " fabricated add-date(s) newer than anchor '" + AnchorTitle + "' key=" + cutoff.Value.ToString("o")
                        + ": " + Describe(victims, victims.Count));
                }
                catch (Exception ex)
                {
                    try { Log("ERROR (suppressed): " + ex.Message); } catch { /* don't care */ }
                }
            });
        }

        /// <summary>
        /// Tried together in exact parsing: "03/15/2020", "2020-03-15" and "3/5/2020" all match.
        /// </summary>
        private static readonly string[] DateFormats = { "MM/dd/yyyy", "yyyy-MM-dd", "M/d/yyyy" };

        private static DateTime? FindAnchorKey(System.Collections.Generic.IEnumerable<GameData>? source)
        {
            if (source == null) return null;
            var anchorNorm = GOGGameAdder.NormalizeGameName(AnchorTitle);
            if (string.IsNullOrEmpty(anchorNorm)) return null;

            foreach (var gd in source)
            {
                if (gd == null || string.IsNullOrWhiteSpace(gd.Name)) continue;
                if (GOGGameAdder.NormalizeGameName(gd.Name) != anchorNorm) continue;

                // Either date serves as an ordering key.
                if (gd.AddedTimestampUtc.HasValue)
                    return gd.AddedTimestampUtc.Value.ToLocalTime();
                // The add timestamp is preferred, and the install text is parsed only when it is
                // missing; a matching row with neither is skipped and the search continues.
                var installed = ParseInstalled(gd.DateInstalled);
                if (installed != null)
                    return installed.Value;
            }
            return null;
        }

        private static DateTime? ParseInstalled(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Parsed with DateTimeStyles.None, the result has an unspecified kind and is compared
            // as if it were local time.
            if (DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return d;
            // Fallback for other invariant-culture forms such as "2020-03-15T10:00:00".
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return d;
            return null;
        }

        private static void AddVictims(System.Collections.Generic.IEnumerable<GameData>? source, DateTime cutoffLocal, List<GameData> victims)
        {
            if (source == null) return;
            foreach (var gd in source)
            {
                if (gd == null || gd.AddedTimestampUtc == null) continue;   // nothing to clear
                // Only strictly later stamps count: with a cutoff of 10:00 local, a row stamped
                // 10:00 stays and one stamped 10:01 is collected.
                if (gd.AddedTimestampUtc.Value.ToLocalTime() <= cutoffLocal) continue;  // not newer.
                if (!victims.Contains(gd)) victims.Add(gd);
            }
        }

        /// <summary>
        /// Example: 12 rows with max 10 give ten entries and "... +2 more"; rows already cleared
        /// show stamp=cleared, as every row does in the CLEARED log.
        /// </summary>
        private static string Describe(List<GameData> rows, int max)
        {
            var parts = new List<string>();
            for (int i = 0; i < rows.Count && i < max; i++)
            {
                var r = rows[i];
                parts.Add((r.Name ?? "(unnamed)") + " [" + r.Platform + "] stamp="
                    + (r.AddedTimestampUtc?.ToLocalTime().ToString("o") ?? "cleared"));
            }
            if (rows.Count > max) parts.Add("... +" + (rows.Count - max) + " more");
            return string.Join(" | ", parts);
        }

        private static void Log(string message)
        {
            try
            {
                DebugLog.WriteToDebugFiles(LogFile,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine);
            }
            catch { /* don't care */ }
        }

        private static string MarkerPath() => Path.Combine(SettingsService.GetDataFolderPath(), DoneMarkerFileName);

        private static bool IsAlreadyDone()
        {
            // An error while checking counts as not done, so the pass may run.
            try { return File.Exists(MarkerPath()); }
            catch { return false; }
        }

        private static void MarkDone(int cleared)
        {
            try
            {
                // Writes an encrypted JSON note with the UTC time and the cleared count through
                // SecureFileService.AtomicWriteAllText.
                var payload = Security.EncryptionService.EncryptString(
                    "{\"doneUtc\":\"" + DateTime.UtcNow.ToString("o") + "\",\"cleared\":" + cleared + "}");
                SecureFileService.AtomicWriteAllText(MarkerPath(), payload);
            }
            catch { /* don't care */ }
        }
    }
}
