/*
 * Holds achievement sets in memory under case-insensitive keys, loads them once from an encrypted
 * JSON file in the data folder, and writes the whole map back to that file. Put can carry over
 * local icon paths from the set already cached, and ScheduleFlush combines several Puts into one
 * Flush two seconds after the first of them. _ioGate serializes the load and every flush. Read and
 * write errors are swallowed, leaving the in-memory cache as it is.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Achievements
{
    public static class AchievementTileCacheStore
    {
        private static readonly ConcurrentDictionary<string, GameAchievementSet> _cache
            = new(StringComparer.OrdinalIgnoreCase);

        private static readonly object _ioGate = new();

        /// <summary>
        /// _loaded is set before reading, so a failed or corrupt load is not retried and the cache
        /// simply starts empty.
        /// </summary>
        private static volatile bool _loaded;

        /// <summary>
        /// This is 1 while a flush task is waiting, so further Puts in that window start no new
        /// task.
        /// </summary>
        private static int _flushPending;

        private static string FilePath
        {
            get => Path.Combine(SettingsService.GetDataFolderPath(), "V6TQZ.sysdat");
        }

        /// <summary>
        /// Double-checked under _ioGate: the first caller loads, and other callers block until that
        /// load ends and then see _loaded.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (_loaded) return;
            lock (_ioGate)
            {
                if (_loaded) return;
                _loaded = true;
                try
                {
                    var file = FilePath;
                    if (!File.Exists(file)) return;

                    var cipher = File.ReadAllText(file);
                    var json = EncryptionService.DecryptString(cipher);
                    if (string.IsNullOrWhiteSpace(json)) return;

                    var dict = JsonSerializer.Deserialize<Dictionary<string, GameAchievementSet>>(
                        json, JsonOptionsProvider.CaseInsensitive);
                    if (dict == null) return;

                    foreach (var kv in dict)
                    {
                        // Blank keys and sets with no entries are dropped, matching what Put
                        // accepts.
                        if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                        if (kv.Value?.Entries != null && kv.Value.Entries.Count > 0)
                            _cache[kv.Key] = kv.Value;
                    }
                }
                catch { }
            }
        }

        public static GameAchievementSet TryGet(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            EnsureLoaded();
            return _cache.TryGetValue(key, out var v) ? v : null;
        }

        /// <summary>
        /// Stores the given set object itself, not a copy. Blank keys and empty sets are ignored,
        /// so Put can't clear an entry.
        /// </summary>
        public static void Put(string key, GameAchievementSet set, bool scheduleFlush = true, bool strictMerge = false, bool isComplete = false)
        {
            if (string.IsNullOrWhiteSpace(key) || set?.Entries == null || set.Entries.Count == 0) return;
            EnsureLoaded();
            // A strict merge, or a complete live list, takes the new set as it is. Otherwise an entry
            // whose icon arrives as a remote URL keeps the icon already downloaded for the same id.
            if (!strictMerge && !isComplete && _cache.TryGetValue(key, out var cached) && cached?.Entries != null)
                KeepLocalIcons(set, cached);
            _cache[key] = set;
            if (scheduleFlush)
                ScheduleFlush();
        }

        /// <summary>
        /// Changes the incoming entries in place, matching ids case-insensitively; when cached ids
        /// repeat, the last one wins. E.g. a new earned icon given as an http URL, with a cached
        /// value of "data/img/G/achievements/a-e.png", keeps the cached path.
        /// </summary>
        private static void KeepLocalIcons(GameAchievementSet set, GameAchievementSet cached)
        {
            var byId = new Dictionary<string, GameAchievementEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in cached.Entries)
                if (e != null && !string.IsNullOrEmpty(e.Id)) byId[e.Id] = e;
            foreach (var e in set.Entries)
            {
                if (e == null || string.IsNullOrEmpty(e.Id) || !byId.TryGetValue(e.Id, out var old)) continue;
                if (IsRemote(e.EarnedIconUrl) && IsLocal(old.EarnedIconUrl)) e.EarnedIconUrl = old.EarnedIconUrl;
                if (IsRemote(e.LockedIconUrl) && IsLocal(old.LockedIconUrl)) e.LockedIconUrl = old.LockedIconUrl;
            }
        }

        /// <summary>
        /// Anything starting with "http" counts as remote, and any other non-blank value counts as
        /// local.
        /// </summary>
        private static bool IsRemote(string url) => url != null && url.StartsWith("http", StringComparison.OrdinalIgnoreCase);
        private static bool IsLocal(string url) => !string.IsNullOrWhiteSpace(url) && !IsRemote(url);

        private static void ScheduleFlush()
        {
            // CompareExchange lets only one task claim the pending flag.
            if (Interlocked.CompareExchange(ref _flushPending, 1, 0) != 0) return;

            _ = Task.Run(async () =>
            {
                try { await Task.Delay(2000).ConfigureAwait(false); } catch { }
                // The flag is cleared before Flush runs, so a Put made during the write schedules
                // another flush and is not left unsaved.
                Interlocked.Exchange(ref _flushPending, 0);
                Flush();
            });
        }

        public static void Flush()
        {
            lock (_ioGate)
            {
                try
                {
                    // The map is copied first, so Puts that happen while serializing don't change
                    // what is written.
                    var snapshot = new Dictionary<string, GameAchievementSet>(_cache);
                    var json = JsonSerializer.Serialize(snapshot, JsonOptionsProvider.Compact);
                    var cipher = EncryptionService.EncryptString(json);
                    var file = FilePath;
                    var tmp = file + ".tmp";
                    File.WriteAllText(tmp, cipher);
                    // File.Replace swaps the temp file in over an existing file; File.Move is used
                    // the first time, when there is nothing to replace.
                    if (File.Exists(file)) File.Replace(tmp, file, null);
                    else File.Move(tmp, file);
                }
                catch { }
            }
        }
    }
}
