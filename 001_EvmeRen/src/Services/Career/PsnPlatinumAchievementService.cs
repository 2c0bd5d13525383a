/*
 * Keeps an in-memory set of platinum game IDs that is filled from an encrypted JSON file on first
 * use and guarded by a single lock. Both record methods add IDs under that lock and rewrite the
 * file only when the set actually grew. After releasing the lock they walk the ladder with the new
 * count. Reading PlatinumCount also triggers the lazy load, so whichever member runs first pays
 * for the file read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Career
{
    /// <summary>
    /// Counts distinct platinum trophies across the local PSN library and fires the
    /// volume ladder PSN_FIRST_PLATINUM / PSN_PLATINUM_5/10/25/50/100/250/500/1000.
    /// The platinum GAME IDS themselves are persisted (encrypted) so a total reached during a
    /// past session still counts after a restart.
    /// </summary>
    public static class PsnPlatinumAchievementService
    {
        // (total, achievementId) — total must be a count of DISTINCT platinum games.
        private static readonly (int total, string id)[] Ladder =
        {
            (1, "PSN_FIRST_PLATINUM"),
            (5, "PSN_PLATINUM_5"),
            (10, "PSN_PLATINUM_10"),
            (25, "PSN_PLATINUM_25"),
            (50, "PSN_PLATINUM_50"),
            (100, "PSN_PLATINUM_100"),
            (250, "PSN_PLATINUM_250"),
            (500, "PSN_PLATINUM_500"),
            (1000, "PSN_PLATINUM_1000"),
        };

        private const string FileName = "PZ6TW.sysdat";
        private static readonly object _gate = new();
        /// <summary>
        /// IDs are stored trimmed and compared case-insensitively, so " abc " and "ABC" count as
        /// one game.
        /// </summary>
        private static readonly HashSet<string> _platinumGames = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set once per process by EnsureLoadedNoLock; every member that touches _platinumGames
        /// must call that method while holding _gate.
        /// </summary>
        private static bool _loaded;

        private static string FilePath => Path.Combine(SettingsService.GetDataFolderPath(), FileName);

        /// <summary>Current distinct-platinum count (loads the persisted game set on first read).</summary>
        public static int PlatinumCount
        {
            get
            {
                lock (_gate)
                {
                    EnsureLoadedNoLock();
                    return _platinumGames.Count;
                }
            }
        }

        /// <summary>
        /// Idempotent recorder: adds a game whose trophies include a platinum (no-op + no fire
        /// if already counted or hasPlatinum is false), persists, then fires the ladder rungs
        /// the new count has reached.
        /// </summary>
        public static async Task RecordGameAsync(string? npCommunicationId, bool hasPlatinum)
        {
            try
            {
                if (!hasPlatinum || string.IsNullOrWhiteSpace(npCommunicationId))
                {
                    return;
                }

                int count;
                bool isNew;
                lock (_gate)
                {
                    EnsureLoadedNoLock();
                    // HashSet.Add returns false for an ID already present, so a repeated call for
                    // the same game does nothing: no save and no ladder fire.
                    isNew = _platinumGames.Add(npCommunicationId.Trim());
                    count = _platinumGames.Count;
                    if (isNew)
                    {
                        // Saving inside the lock keeps the file in step with the set, and two
                        // concurrent recorders cannot interleave their writes.
                        SaveNoLock();
                    }
                }

                if (!isNew)
                {
                    return;
                }

                // The trigger awaits, and awaits cannot sit inside a lock block, so it runs after
                // the lock is released using the count captured inside it.
                await FireLadderAsync(count).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>
        /// Adds a list of known platinum comm-IDs to the persisted game set and, if any of them
        /// were new, fires the ladder rungs the new count has reached.
        /// </summary>
        public static async Task RecordGamesAsync(IEnumerable<string?>? platinumGameIds)
        {
            try
            {
                if (platinumGameIds is null)
                {
                    return;
                }

                bool anyNew = false;
                int count;
                lock (_gate)
                {
                    EnsureLoadedNoLock();
                    // The caller's sequence is enumerated while the lock is held. Blank entries
                    // are skipped, and one save covers every addition in the batch.
                    foreach (var id in platinumGameIds)
                    {
                        if (string.IsNullOrWhiteSpace(id))
                        {
                            continue;
                        }

                        if (_platinumGames.Add(id.Trim()))
                        {
                            anyNew = true;
                        }
                    }

                    count = _platinumGames.Count;
                    if (anyNew)
                    {
                        SaveNoLock();
                    }
                }

                if (!anyNew)
                {
                    return;
                }

                await FireLadderAsync(count).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>
        /// Ladder is sorted ascending, so the loop stops at the first unreached rung. Every reached
        /// rung is triggered again on each call: a count of 12 triggers PSN_FIRST_PLATINUM,
        /// PSN_PLATINUM_5 and PSN_PLATINUM_10, then breaks at 25.
        /// </summary>
        private static async Task FireLadderAsync(int count)
        {
            foreach (var (target, id) in Ladder)
            {
                if (count < target)
                {
                    break;
                }

                await TriggerAsync(id).ConfigureAwait(false);
            }
        }

        private static async Task TriggerAsync(string achievementId)
        {
            try
            {
                // When the service provider or the engine is not available, the trigger is skipped
                // silently and this class does not retry it.
                var engine = App.Services?.GetService(typeof(AchievementEngine)) as AchievementEngine;
                if (engine is null)
                {
                    return;
                }

                await engine.TriggerAchievementAsync(achievementId).ConfigureAwait(false);
            }
            catch { }
        }

        private static void EnsureLoadedNoLock()
        {
            if (_loaded)
            {
                return;
            }

            // The flag is set before any I/O, so a missing, undecryptable or malformed file is not
            // read again. The set then holds only what was added before the failure, and later
            // saves write just that set.
            _loaded = true;
            try
            {
                var path = FilePath;
                if (!File.Exists(path))
                {
                    return;
                }

                var encrypted = File.ReadAllText(path);
                var json = EncryptionService.DecryptString(encrypted);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return;
                }

                var ids = JsonSerializer.Deserialize<List<string>>(json, JsonOptionsProvider.CaseInsensitive);
                if (ids is null)
                {
                    return;
                }

                foreach (var id in ids)
                {
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        _platinumGames.Add(id.Trim());
                    }
                }
            }
            catch { }
        }

        private static void SaveNoLock()
        {
            try
            {
                var folder = SettingsService.GetDataFolderPath();
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                // The set is copied into a list so that the whole current set is serialized as one
                // JSON array of strings.
                var list = new List<string>(_platinumGames);
                var json = JsonSerializer.Serialize(list);
                var encrypted = EncryptionService.EncryptString(json);
                var finalPath = FilePath;
                // The code writes a .tmp file first, then deletes the old file and moves the temp
                // file into place, so the final path never holds a half-written file. Any failure
                // is swallowed, and the in-memory set keeps the new ID.
                var tempPath = finalPath + ".tmp";
                System.IO.File.WriteAllText(tempPath, encrypted);
                if (File.Exists(finalPath))
                {
                    File.Delete(finalPath);
                }

                File.Move(tempPath, finalPath);
            }
            catch { }
        }
    }
}
