using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using EvmeRen.Models;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Data
{
    public static class DataLoadService
    {
        #region Helper Methods

        /// <summary>
        /// Remove duplicate games from a list (used for historical games on load).
        /// Dedupes by AppId, falling back to the name.
        /// </summary>
        private static List<GameData> RemoveDuplicatesFromHistoricalGames(List<GameData> games)
        {
            return LibraryDeduplicator.DedupeByAppIdElseName(games);
        }

        /// <summary>
        /// Parses a games file and returns the list (used for background parsing and loading).
        /// If the primary file fails to decrypt or is empty (crash-torn on a prior abrupt
        /// shutdown), falls back to the ".bak" backup the self-healing writer makes before
        /// every overwrite — recovering the library instead of wiping it to zero games.
        /// </summary>
        public static List<GameData>? ParseGamesFile(string filePath)
        {
            // Merges historical data first, so the history merge has already run before any
            // library file is read.
            LibraryHistoryMerge.EnsureMergedOnce();

            // A ".tmp" left beside the file at startup means a previous run died mid-write.
            CleanupStrayTemp(filePath);

            // The primary is tried first. The .bak is used only when the primary is missing,
            // empty, undecryptable or throws, and null is returned only if both fail.
            var primary = TryParseGamesFromPath(filePath, "primary");
            if (primary != null) return primary;

            var backupPath = filePath + ".bak";
            if (File.Exists(backupPath))
            {
                var recovered = TryParseGamesFromPath(backupPath, "bak-fallback");
                if (recovered != null)
                {
                    LibLog("ParseGamesFile: RECOVERED library from " + backupPath +
                        " (primary unreadable after a crash)");
                    return recovered;
                }
            }
            return null;
        }

        private static List<GameData>? TryParseGamesFromPath(string filePath, string tag)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    LibLog("ParseGamesFile[" + tag + "]: MISSING " + filePath);
                    return null;
                }
                string fileContent = File.ReadAllText(filePath);
                if (string.IsNullOrEmpty(fileContent))
                {
                    // A 0-byte file is the classic crash-torn write — don't report a healthy 0 games.
                    LibLog($"ParseGamesFile[{tag}]: EMPTY {filePath} (0 bytes — likely crash-torn write)");
                    return null;
                }
                string? decryptedJson = EncryptionService.DecryptStableLocal(fileContent);
                if (decryptedJson == null)
                {
                    LibLog($"ParseGamesFile[{tag}]: DECRYPT-NULL encBytes={fileContent.Length} (key mismatch or corrupt file)");
                    return null;
                }
                List<GameData>? games = JsonSerializer.Deserialize<List<GameData>>(decryptedJson);
                if (games != null)
                {
                    foreach (var g in games)
                    {
                        // Status is normalized to upper case, and a blank status becomes "NOT
                        // INSTALLED", so later comparisons can be exact.
                        g.Status = string.IsNullOrEmpty(g.Status) ? "NOT INSTALLED" : g.Status.ToUpper();
                    }
                }
                // A count of -1 in the log means the JSON deserialized to null.
                LibLog($"ParseGamesFile[{tag}]: OK count={games?.Count ?? -1} jsonChars={decryptedJson.Length}");
                return games;
            }
            catch (Exception ex)
            {
                LibLog($"ParseGamesFile[{tag}]: EXCEPTION {ex.GetType().Name} {ex.Message}");
                return null;
            }
        }

        /// <summary>Removes a stray atomic-write ".tmp" left by a prior crashed save.</summary>
        private static void CleanupStrayTemp(string filePath)
        {
            try
            {
                var tmp = filePath + ".tmp";
                if (File.Exists(tmp))
                {
                    // Deleting the leftover keeps a partial write from being mistaken for data.
                    // The writer recreates .tmp on its next save.
                    File.Delete(tmp);
                    LibLog("CleanupStrayTemp: removed " + tmp);
                }
            }
            catch { }
        }

        // Append-only library load diagnostics, written via DebugLog.
        private static void LibLog(string line)
        {
            try
            {
                Helpers.DebugLog.WriteToDebugFiles("library-load.txt",
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
            catch { }
        }

        /// <summary>
        /// Parses the historical games file and returns the list (used for background parsing).
        /// Falls back to the ".bak" backup if the primary is unreadable after a crash.
        /// </summary>
        public static List<GameData>? ParseHistoricalGamesFile(string filePath)
        {
            // Unlike ParseGamesFile, this path does not run the history merge and logs only
            // recoveries.
            CleanupStrayTemp(filePath);
            var primary = TryParseHistoricalFromPath(filePath);
            if (primary != null) return primary;

            var backupPath = filePath + ".bak";
            if (File.Exists(backupPath))
            {
                var recovered = TryParseHistoricalFromPath(backupPath);
                if (recovered != null)
                {
                    LibLog("ParseHistoricalGamesFile: RECOVERED from " + backupPath +
                        " (primary unreadable after a crash)");
                    return recovered;
                }
            }
            return null;
        }

        private static List<GameData>? TryParseHistoricalFromPath(string filePath)
        {
            try
            {
                if (!File.Exists(filePath)) return null;
                string fileContent = File.ReadAllText(filePath);
                if (string.IsNullOrEmpty(fileContent)) return null;
                string? decryptedJson = EncryptionService.DecryptStableLocal(fileContent);
                if (decryptedJson == null) return null;
                List<GameData>? games = JsonSerializer.Deserialize<List<GameData>>(decryptedJson);
                if (games != null)
                {
                    // History is deduplicated by name on every load, before status normalization.
                    games = RemoveDuplicatesFromNameList(games);
                    foreach (var g in games)
                    {
                        g.Status = string.IsNullOrEmpty(g.Status) ? "NOT INSTALLED" : g.Status.ToUpper();
                    }
                }
                return games;
            }
            catch
            {
                return null;
            }
        }

        public static List<GameData> RemoveDuplicatesFromNameList(List<GameData> games)
        {
            return LibraryDeduplicator.DedupeByName(games);
        }

        #endregion
    }
}
