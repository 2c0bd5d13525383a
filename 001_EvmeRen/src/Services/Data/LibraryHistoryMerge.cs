/*
 * Folds a legacy history file into the master library file once per data folder, then writes an
 * encrypted marker so later launches skip the work. EnsureMergedOnce reads both files and hands
 * the lists to Merge. It writes the result back over the master file and only then writes the
 * marker, so any failure before the marker leaves the folder to be retried next launch. Merge
 * keeps every library row and pairs each history row with a library twin found by FindTwin. It
 * copies history values into the twin's blank properties through the reflection-built
 * MergeableProperties, and appends unmatched history rows, most of them flagged as removed from
 * the library. The legacy file itself is never changed or deleted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Data
{
    public static class LibraryHistoryMerge
    {
        /// <summary>
        /// The merged output is written over this file, so it is both an input and the output of
        /// the merge.
        /// </summary>
        public const string MasterFileName = "R4GM5.sysdat";

        public const string LegacyHistoryFileName = "HX8WP.sysdat";

        /// <summary>
        /// The presence of this file alone means the folder is done; its encrypted contents only
        /// record the counts and are never read back here.
        /// </summary>
        private const string MergedMarkerFileName = "ZC7RM.sysdat";

        /// <summary>
        /// Serializes all merge attempts across threads; _running and _mergedFolders are only
        /// touched while holding it.
        /// </summary>
        private static readonly object _gate = new object();

        /// <summary>
        /// Per-process cache of folders already confirmed merged, compared ignoring case, so the
        /// same path with different casing counts once and skips the file checks on repeat calls.
        /// </summary>
        private static readonly HashSet<string> _mergedFolders =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Properties that identify a row or its removed state; they are never copied from a
        /// history twin, so a match cannot rename, re-path or un-remove a library row.
        /// </summary>
        private static readonly HashSet<string> IdentityFields =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "ID", "AppId", "Platform", "Name", "Path",
                "PrimaryExecutablePath", "ExecutablePaths",
                "PackageFamilyName",
                "EpicNamespace", "EpicCatalogItemId",
                "RetroId",
                "IsRemovedFromLibrary",
            };

        /// <summary>
        /// One-way booleans: a true on the history side turns a false keeper value true, and
        /// nothing here ever turns them false.
        /// </summary>
        private static readonly HashSet<string> StickyTrueFlags =
            new HashSet<string>(StringComparer.Ordinal) { "IsHallOfFame", "IsCompleted" };

        /// <summary>
        /// Stops a nested call on the same thread, which the reentrant lock alone would let
        /// through; finally resets it on every path.
        /// </summary>
        private static bool _running;

        /// <summary>
        /// Overload for the configured data folder; any failure while resolving that folder is
        /// swallowed so the caller carries on.
        /// </summary>
        public static void EnsureMergedOnce()
        {
            try
            {
                EnsureMergedOnce(SettingsService.GetDataFolderPath());
            }
            catch
            {
            }
        }

        public static void EnsureMergedOnce(string dataFolder)
        {
            if (string.IsNullOrWhiteSpace(dataFolder)) return;
            lock (_gate)
            {
                if (_running) return;

                try
                {
                    _running = true;
                    // This return sits inside the try so the finally still clears _running.
                    if (_mergedFolders.Contains(dataFolder)) return;

                    string masterPath = Path.Combine(dataFolder, MasterFileName);
                    string legacyPath = Path.Combine(dataFolder, LegacyHistoryFileName);
                    string markerPath = Path.Combine(dataFolder, MergedMarkerFileName);

                    // A marker left by an earlier launch counts as proof even if the master file
                    // has changed since.
                    if (File.Exists(markerPath))
                    {
                        _mergedFolders.Add(dataFolder);
                        return;
                    }

                    // With nothing to merge, a zero-count marker is written so later launches stop
                    // at the marker check.
                    if (!File.Exists(legacyPath))
                    {
                        WriteMarker(markerPath, 0, 0, 0, 0, "no legacy history file");
                        _mergedFolders.Add(dataFolder);
                        return;
                    }

                    // A null result from the master parser is treated as an empty library, so the
                    // history rows alone become the new master.
                    List<GameData> library = DataLoadService.ParseGamesFile(masterPath)
                                             ?? new List<GameData>();
                    List<GameData> history = DataLoadService.ParseHistoricalGamesFile(legacyPath);
                    if (history == null)
                    {
                        // The history file exists but could not be read. Leave
                        // everything untouched and merge next launch once it reads.
                        Log($"merge SKIPPED for '{dataFolder}': legacy history file present but unreadable — will retry next launch");
                        return;
                    }

                    MergeResult result = Merge(library, history);

                    // Blocks until the encrypted snapshot is written, because the marker below
                    // must not exist unless the merged data is on disk.
                    EncryptedSnapshotWriter.WriteAsync(result.Games, masterPath, true)
                        .GetAwaiter().GetResult();

                    FileInfo masterInfo = new FileInfo(masterPath);
                    // An absent or zero-length master after the write counts as a failed write: no
                    // marker is written and the merge reruns next launch.
                    if (!masterInfo.Exists || masterInfo.Length == 0)
                    {
                        Log($"merge FAILED for '{dataFolder}': merged master was not written — will retry next launch");
                        return;
                    }

                    WriteMarker(markerPath, result.LibraryOnly, result.HistoryOnly,
                        result.MergedPairs, result.Games.Count, "merged");

                    // Only cache the folder once a marker really exists. Marker
                    // writes swallow their own exceptions, so a failed write must
                    // not leave `_mergedFolders` claiming this folder is done.
                    if (File.Exists(markerPath)) _mergedFolders.Add(dataFolder);

                    Log($"merge OK for '{dataFolder}': library-only={result.LibraryOnly} history-only={result.HistoryOnly} " +
                        $"merged-pairs={result.MergedPairs} total={result.Games.Count} " +
                        $"(removed-from-library={result.Games.Count(g => g != null && g.IsRemovedFromLibrary)}) " +
                        $"— {LegacyHistoryFileName} left untouched");
                }
                catch (Exception ex)
                {
                    Log($"merge EXCEPTION (suppressed): {ex.GetType().Name} {ex.Message}");
                }
                finally
                {
                    _running = false;
                }
            }
        }

        /// <summary>
        /// Library rows keep their order and come first; unmatched history rows follow in history
        /// order. LibraryOnly starts as the count of non-null library rows and drops by one per
        /// pairing. Example: 3 library rows and 2 history rows, one of which matches, give
        /// LibraryOnly 2, MergedPairs 1, HistoryOnly 1 and 4 games.
        /// </summary>
        public static MergeResult Merge(List<GameData> library, List<GameData> history)
        {
            MergeResult result = new MergeResult();
            List<GameData> merged = new List<GameData>();

            if (library != null)
            {
                foreach (GameData g in library)
                {
                    if (g == null) continue;
                    merged.Add(g);
                }
            }

            result.LibraryOnly = merged.Count;

            if (history != null)
            {
                foreach (GameData historyGame in history)
                {
                    if (historyGame == null) continue;

                    // The search runs over merged, which already holds earlier unmatched history
                    // rows, so a later history row can pair with one of them instead of being
                    // added again.
                    GameData twin = FindTwin(merged, historyGame);
                    if (twin != null)
                    {
                        FillBlanksFrom(twin, historyGame);
                        result.MergedPairs++;
                        result.LibraryOnly--;        // it's a Pair now, not library-only
                        continue;
                    }
                    // An unmatched history row is marked removed unless its trimmed Status equals
                    // INSTALLED ignoring case, so " installed " stays in the library and a blank
                    // or any other status becomes a tombstone. The history object itself is
                    // changed and added.
                    historyGame.IsRemovedFromLibrary =
                        !string.Equals((historyGame.Status ?? string.Empty).Trim(), "INSTALLED",
                            StringComparison.OrdinalIgnoreCase);
                    merged.Add(historyGame);
                    result.HistoryOnly++;
                }
            }

            // Every row, library or history, leaves with an InternalHistoryId; existing ids are
            // kept and only blank ones get a fresh GUID.
            foreach (GameData link in merged)
            {
                if (link == null) continue;
                if (string.IsNullOrEmpty(link.InternalHistoryId))
                    link.InternalHistoryId = Guid.NewGuid().ToString();
            }

            result.Games = merged;
            return result;
        }

        /// <summary>
        /// Returns the first row in list order that matches in either way: the same non-empty AppId
        /// ignoring case, or the same non-empty Name ignoring case with compatible platforms. Both
        /// tests run on each row in turn, so an earlier row that matches by name wins over a later
        /// row that matches by AppId.
        /// </summary>
        private static GameData FindTwin(List<GameData> master, GameData candidate)
        {
            foreach (GameData keeper in master)
            {
                if (keeper == null) continue;

                if (!string.IsNullOrEmpty(candidate.AppId) &&
                    string.Equals(keeper.AppId, candidate.AppId, StringComparison.OrdinalIgnoreCase))
                    return keeper;

                if (!string.IsNullOrEmpty(candidate.Name) &&
                    string.Equals(keeper.Name, candidate.Name, StringComparison.OrdinalIgnoreCase) &&
                    PlatformCompatible(keeper.Platform, candidate.Platform))
                    return keeper;
            }
            return null;
        }

        /// <summary>
        /// Example: ("", "X") is true, ("x", "X") is true, ("X", "Y") is false.
        /// </summary>
        public static bool PlatformCompatible(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
                return true;   // a blank platform can't prove a collision
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static PropertyInfo[] _mergeableProperties;

        /// <summary>
        /// Built on first use and then reused: the public, readable, writable, non-indexed instance
        /// properties of GameData, minus those marked JsonIgnore and minus IdentityFields.
        /// </summary>
        private static PropertyInfo[] MergeableProperties
            => _mergeableProperties
               ?? (_mergeableProperties = typeof(GameData)
                   .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                   .Where(p => p.CanRead && p.CanWrite
                               && p.GetIndexParameters().Length == 0
                               && p.GetCustomAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>() == null
                               && !IdentityFields.Contains(p.Name))
                   .ToArray());

        /// <summary>
        /// Copies a history value only into a keeper property that IsBlank treats as empty, so
        /// existing library data wins; a failure on one property is swallowed and the loop moves on
        /// to the next.
        /// </summary>
        private static void FillBlanksFrom(GameData keeper, GameData historyTwin)
        {
            if (keeper == null || historyTwin == null) return;

            foreach (PropertyInfo prop in MergeableProperties)
            {
                try
                {
                    object keeperValue = prop.GetValue(keeper);
                    object historyValue = prop.GetValue(historyTwin);

                    if (prop.PropertyType == typeof(bool) && StickyTrueFlags.Contains(prop.Name))
                    {
                        // take-if-true, don't generically overwrite
                        if (historyValue is bool historyFlag && historyFlag
                            && keeperValue is bool keeperFlag
                            && !keeperFlag)
                            prop.SetValue(keeper, true);
                        continue;
                    }

                    if (!IsBlank(keeperValue)) continue;     // never overwrite a real value
                    if (IsBlank(historyValue)) continue;     // nothing to copy

                    prop.SetValue(keeper, historyValue);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Defines empty for merging: null, whitespace or the text N/A (" n/a " counts), an empty
        /// collection, false, a numeric zero, or a default DateTime. Any other type, such as an
        /// enum or a Guid, is never blank.
        /// </summary>
        private static bool IsBlank(object value)
        {
            switch (value)
            {
                case null:
                    return true;
                case string s:
                    return string.IsNullOrWhiteSpace(s) ||
                           string.Equals(s.Trim(), "N/A", StringComparison.OrdinalIgnoreCase);
                case System.Collections.ICollection c:
                    return c.Count == 0;
                case bool b:
                    return !b;
                case int i:
                    return i == 0;
                case long l:
                    return l == 0L;
                case double d:
                    return d == 0d;
                case float f:
                    return f == 0f;
                case decimal m:
                    return m == 0m;
                case DateTime dt:
                    return dt == default(DateTime);
                default:
                    return false;
            }
        }

        /// <summary>
        /// The payload is encrypted before writing; failures are logged and swallowed, which is why
        /// the caller checks that the file exists afterwards.
        /// </summary>
        private static void WriteMarker(string markerPath, int libraryOnly, int historyOnly,
            int merged, int total, string note)
        {
            try
            {
                string payload =
                    $"{DateTime.UtcNow:O}|{note}|library={libraryOnly}|history={historyOnly}|merged={merged}|total={total}";

                File.WriteAllText(markerPath, EncryptionService.EncryptString(payload));
            }
            catch (Exception ex)
            {
                Log($"marker write failed (suppressed): {ex.Message}");
            }
        }

        /// <summary>
        /// Appends a line stamped with local time to the library-load debug log; logging errors are
        /// dropped so they never break a merge.
        /// </summary>
        private static void Log(string line)
        {
            try
            {
                Helpers.DebugLog.WriteToDebugFiles("library-load.txt",
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} LibraryHistoryMerge: {line}{Environment.NewLine}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Counts describe one Merge call; Games is the full merged list that gets written back.
        /// </summary>
        public sealed class MergeResult
        {
            public List<GameData> Games { get; set; } = new List<GameData>();
            public int LibraryOnly { get; set; }
            public int HistoryOnly { get; set; }
            public int MergedPairs { get; set; }
        }
    }
}
