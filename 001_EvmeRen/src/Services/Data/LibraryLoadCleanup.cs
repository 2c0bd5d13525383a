/*
 * Cleans a freshly loaded library list before use and reports what each step removed or repaired.
 * Apply splits the rows into active ones and removed-from-library tombstones. It runs the full
 * ApplyCore cascade only on the active rows, applies two lighter filters to the tombstones, and
 * appends the surviving tombstones after the active rows. ApplyCore chains each deduplication and
 * repair step on the previous step's output and records its counts in the shared result object,
 * and Apply then adds the tombstone counts to it. On any exception the original list comes back as
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.Core;
using EvmeRen.Services.GameAdding;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// Outcome of one Apply call: the cleaned list, per-step counts, and the names taken out by the
    /// blocklist purge.
    /// </summary>
    public sealed class LibraryLoadCleanupResult
    {
        public List<GameData> Games { get; set; } = new List<GameData>();

        public List<string> BlocklistRemoved { get; set; } = new List<string>();

        /// <summary>
        /// Set only when Apply received null; the returned list is then empty.
        /// </summary>
        public bool SourceWasNull { get; set; }

        public int EchoRowsRemoved { get; set; }

        public int DuplicatesRemoved { get; set; }

        public int PhantomsRemoved { get; set; }

        public int UtilitiesRemoved { get; set; }

        public int NonGameEntriesRemoved { get; set; }

        public int GenericNamesRepaired { get; set; }

        public int SystemAppsRemoved { get; set; }

        public int SystemPackagesHealed { get; set; }

        public int SiblingFieldsFilled { get; set; }

        /// <summary>
        /// True when any counter is above zero or the blocklist removed any name; SourceWasNull
        /// does not count. Example: SiblingFieldsFilled = 1 with every other count at zero still
        /// gives true.
        /// </summary>
        public bool AnythingChanged =>
            EchoRowsRemoved > 0 || DuplicatesRemoved > 0 || PhantomsRemoved > 0 || UtilitiesRemoved > 0 ||
            NonGameEntriesRemoved > 0 || GenericNamesRepaired > 0 || SystemAppsRemoved > 0 ||
            SystemPackagesHealed > 0 || SiblingFieldsFilled > 0 || BlocklistRemoved.Count > 0;
    }

    public static class LibraryLoadCleanup
    {
        public static LibraryLoadCleanupResult Apply(List<GameData> loadedGames)
        {
            LibraryLoadCleanupResult result = new LibraryLoadCleanupResult();
            if (loadedGames == null)
            {
                result.SourceWasNull = true;
                result.Games = new List<GameData>();
                return result;
            }

            try
            {
                List<GameData> tombstones = new List<GameData>();
                List<GameData> active     = new List<GameData>(loadedGames.Count);
                foreach (GameData g in loadedGames)
                {
                    // Null rows are dropped here and never reach a later step or the returned
                    // list.
                    if (g == null) continue;
                    if (g.IsRemovedFromLibrary) tombstones.Add(g);
                    else active.Add(g);
                }

                // ApplyCore assigns its counters outright and returns this same result object, so
                // it must run before the tombstone counts below are added with +=, or they would
                // be overwritten.
                LibraryLoadCleanupResult activeResult = ApplyCore(active, result);

                // With no tombstones, the cascade result is returned as is.
                if (tombstones.Count == 0) return activeResult;

                // Tombstoned console media apps (streaming shortcuts, never a
                // real game) are dropped outright instead of riding along.
                int consoleMediaConfessions = 0;
                // Iterates backwards so RemoveAt doesn't shift items not yet visited; the
                // surviving tombstones keep their original order.
                for (int i = tombstones.Count - 1; i >= 0; i--)
                {
                    GameData t = tombstones[i];
                    string platform = (t.Platform ?? string.Empty).Trim();
                    bool isConsolePlatform =
                        string.Equals(platform, "PSN",  StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(platform, "Xbox", StringComparison.OrdinalIgnoreCase);
                    // Only the two console platform strings above are checked, after trimming and
                    // ignoring case.
                    if (isConsolePlatform && ProcessIgnoreList.IsConsoleMediaApp(t.Name, null))
                    {
                        tombstones.RemoveAt(i);
                        consoleMediaConfessions++;
                    }
                }
                if (consoleMediaConfessions > 0)
                    result.NonGameEntriesRemoved += consoleMediaConfessions;

                // Junk server echo rows are stripped from the tombstones too.
                int echoTombstonesRemoved = 0;
                for (int i = tombstones.Count - 1; i >= 0; i--)
                {
                    if (ServerEchoRowSignature.IsJunkEchoRow(tombstones[i]))
                    {
                        tombstones.RemoveAt(i);
                        echoTombstonesRemoved++;
                    }
                }
                if (echoTombstonesRemoved > 0)
                    result.EchoRowsRemoved += echoTombstonesRemoved;

                // Tombstones skip deduplication and the other cascade steps and always end up
                // after all active rows.
                activeResult.Games.AddRange(tombstones);
                return activeResult;
            }
            catch
            {
                // The original list is returned, including any null rows and tombstones, so a
                // failure leaves the library as it was loaded.
                result.Games = loadedGames;
                return result;
            }
        }

        /// <summary>
        /// Each step sees only the rows kept by the one before, so moving a step changes what the
        /// later steps and their counts see. It fills in and returns the result object passed in.
        /// </summary>
        private static LibraryLoadCleanupResult ApplyCore(
            List<GameData> loadedGames,
            LibraryLoadCleanupResult result)
        {
            int removedEchoRows;
            loadedGames = RemoveServerEchoRows(loadedGames, out removedEchoRows);

            int removedDuplicates;
            loadedGames = LibraryDeduplicator.DedupeSamePlatform(loadedGames, out removedDuplicates);

            // Same-folder duplicates count toward the duplicate total.
            int removedFolderDuplicates;
            loadedGames = LibraryDeduplicator.CollapseSameFolderDuplicates(loadedGames, out removedFolderDuplicates);
            removedDuplicates += removedFolderDuplicates;

            int removedPhantoms;
            loadedGames = LibraryDeduplicator.CollapseUninstalledCrossPlatformPhantoms(loadedGames, out removedPhantoms);

            int removedUtilities;
            loadedGames = LibraryDeduplicator.RemoveKnownUtilities(loadedGames, out removedUtilities);

            int removedNonGames;
            loadedGames = LibraryDeduplicator.RemoveNonGameStoreEntries(loadedGames, out removedNonGames);

            List<string> removedBlocklist;
            loadedGames = NonGameBlocklistPurge.Apply(loadedGames, out removedBlocklist);

            int repairedGenericNames;
            loadedGames = LibraryDeduplicator.RepairGenericNames(loadedGames, out repairedGenericNames);

            int removedSystemApps;
            loadedGames = LibraryDeduplicator.RemoveSystemComponentApps(loadedGames, out removedSystemApps);

            int healedSystemPackages;
            loadedGames = LibraryDeduplicator.HealSystemPackageIdentities(loadedGames, out healedSystemPackages);

            // This step returns only a count, so the list from the previous step is the one that
            // ends up in the result.
            int filledSiblingFields = SiblingMetadataFiller.FillBlanksFromSiblings(loadedGames);

            // Diagnostic only; it reads the list without changing it.
            LogRemainingDuplicateGroups(loadedGames);

            result.Games = loadedGames;
            result.EchoRowsRemoved = removedEchoRows;
            result.DuplicatesRemoved = removedDuplicates;
            result.PhantomsRemoved = removedPhantoms;
            result.UtilitiesRemoved = removedUtilities;
            result.NonGameEntriesRemoved = removedNonGames;
            // A null list from the blocklist purge becomes empty so AnythingChanged can read its
            // Count.
            result.BlocklistRemoved = removedBlocklist ?? new List<string>();
            result.GenericNamesRepaired = repairedGenericNames;
            result.SystemAppsRemoved = removedSystemApps;
            result.SystemPackagesHealed = healedSystemPackages;
            result.SiblingFieldsFilled = filledSiblingFields;
            return result;
        }

        // Everything the cascade above still considers a distinct row, grouped by
        // normalized-title-plus-platform, so a duplicate that got through shows up
        // in the debug log exactly as the user will see it next load.
        private static void LogRemainingDuplicateGroups(List<GameData> games)
        {
            try
            {
                if (games == null || games.Count == 0) return;
                Dictionary<string, List<GameData>> byKey = new Dictionary<string, List<GameData>>(StringComparer.Ordinal);
                foreach (GameData g in games)
                {
                    if (g == null || g.IsRemovedFromLibrary) continue;
                    // Example: platform " PC " becomes "pc", so the key is "pc|" plus the
                    // normalized title; rows with an empty title or platform are left out of
                    // grouping.
                    string normalized = GOGGameAdder.NormalizeGameName(g.Name ?? string.Empty);
                    string platform = (g.Platform ?? string.Empty).Trim().ToLowerInvariant();
                    if (normalized.Length == 0 || platform.Length == 0) continue;
                    string key = platform + "|" + normalized;
                    if (!byKey.TryGetValue(key, out List<GameData> bucket))
                        byKey[key] = bucket = new List<GameData>();
                    bucket.Add(g);
                }

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (KeyValuePair<string, List<GameData>> kv in byKey)
                {
                    // Only keys shared by two or more rows are written, each followed by one line
                    // per row.
                    if (kv.Value.Count < 2) continue;
                    sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("  DUPLICATE GROUP x").Append(kv.Value.Count)
                        .Append(" | key='").Append(kv.Key).Append('\'')
                        .Append(Environment.NewLine);
                    foreach (GameData g in kv.Value)
                    {
                        sb.Append("    name='").Append(g.Name).Append("' appId='").Append(g.AppId)
                            .Append("' status='").Append(g.Status).Append("' path='").Append(g.Path)
                            .Append("' added=").Append(g.AddedTimestampUtc?.ToString("o") ?? "(none)")
                            .Append(Environment.NewLine);
                    }
                }
                // Nothing is written when no group has duplicates; any error while logging is
                // swallowed.
                if (sb.Length > 0)
                    DebugLog.WriteToDebugFiles("Library-Duplicate-Groups.txt", sb.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the input list itself when no row matched and a filtered copy otherwise; null
        /// input gives a new empty list and a count of zero.
        /// </summary>
        private static List<GameData> RemoveServerEchoRows(List<GameData> games, out int removed)
        {
            removed = 0;
            if (games == null || games.Count == 0) return games ?? new List<GameData>();

            List<GameData> kept = new List<GameData>(games.Count);
            foreach (GameData g in games)
            {
                if (ServerEchoRowSignature.IsJunkEchoRow(g))
                {
                    removed++;
                    continue;
                }

                kept.Add(g);
            }

            return removed == 0 ? games : kept;
        }
    }
}
