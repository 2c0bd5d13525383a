/*
 * Remembers which deal and giveaway items the user has already seen, so that unseen ones can be
 * counted and flagged. Keys built from a normalized title and store are kept per category in a
 * list ordered most recent first and capped at 500. The lists are held in memory and saved
 * encrypted to disk after each change. Items can be marked seen at once, or parked as pending
 * while visible and committed together later. A category with no list yet counts as a first run,
 * and BaselineFirstRun fills it without treating the items as new. One lock on a shared instance
 * guards all access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using EvmeRen.Helpers.Pulse;

namespace EvmeRen.Services.Pulse
{
    public sealed class PulseSeenItemStore
    {
        public static PulseSeenItemStore Instance { get; } = new();

        public const string DealCategory     = "deal";

        public const string FreeGameCategory = "freegame";

        private const int MaxSeenKeysPerCategory = 500;

        private static string Path_ => Path.Combine(EvmeRen.Services.Core.SettingsService.GetDataFolderPath(),
            "PL5SN.sysdat");

        private readonly object                             _lock = new();
        /// <summary>
        /// For each category, keys are ordered newest first. Trimming always cuts from the end, so
        /// the oldest seen keys are forgotten first.
        /// </summary>
        private Dictionary<string, List<string>>?           _seen;          // newest first
        /// <summary>
        /// Keys shown on screen but not yet committed. They are never written to disk, so they are
        /// lost when the process exits.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _pending = new(StringComparer.Ordinal);


        /// <summary>
        /// Empty only when both parts normalize to empty. If just one part does, the key keeps the
        /// separator with one side blank.
        /// </summary>
        public static string MakeKey(string? title, string? store)
        {
            var t = PulseTitleKey.Normalize(title);
            var s = PulseTitleKey.Normalize(store);
            if (t.Length == 0 && s.Length == 0) return string.Empty;
            return t + "|" + s;
        }


        public bool IsSeen(string category, string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            lock (_lock)
            {
                Load();
                return _seen != null
                       && _seen.TryGetValue(category, out var keys)
                       && keys.Contains(key);
            }
        }

        public int CountUnseen(string category, IEnumerable<string> currentKeys)
        {
            lock (_lock)
            {
                Load();
                // Load always leaves _seen non-null, so this access holds. With no list for the
                // category, every non-empty key counts as unseen.
                _seen!.TryGetValue(category, out var seen);
                int n = 0;
                foreach (var k in currentKeys)
                {
                    if (string.IsNullOrEmpty(k)) continue;
                    if (seen == null || !seen.Contains(k)) n++;
                }
                return n;
            }
        }

        public void MarkPendingVisible(string category, string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            lock (_lock)
            {
                if (!_pending.TryGetValue(category, out var set))
                {
                    set = new HashSet<string>(StringComparer.Ordinal);
                    _pending[category] = set;
                }
                set.Add(key);
            }
        }

        /// <summary>
        /// Moves the key to the front and returns true only if it was not already in the list. When
        /// it is already the newest key, nothing changes and nothing is saved.
        /// </summary>
        public bool MarkSeenNow(string category, string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            lock (_lock)
            {
                Load();
                _seen ??= new Dictionary<string, List<string>>(StringComparer.Ordinal);
                if (!_seen.TryGetValue(category, out var keys))
                {
                    keys = new List<string>();
                    _seen[category] = keys;
                }

                if (keys.Count > 0 && string.Equals(keys[0], key, StringComparison.Ordinal))
                    return false;

                var existed = keys.Remove(key);
                keys.Insert(0, key);
                if (keys.Count > MaxSeenKeysPerCategory)
                    keys.RemoveRange(MaxSeenKeysPerCategory, keys.Count - MaxSeenKeysPerCategory);

                if (_pending.TryGetValue(category, out var pend)) pend.Remove(key);

                Save();
                return !existed;
            }
        }

        public void CommitPendingVisible(string category)
        {
            lock (_lock)
            {
                if (!_pending.TryGetValue(category, out var set) || set.Count == 0) return;
                Load();
                _seen ??= new Dictionary<string, List<string>>(StringComparer.Ordinal);
                if (!_seen.TryGetValue(category, out var keys))
                {
                    keys = new List<string>();
                    _seen[category] = keys;
                }

                // Keys move to the front in set enumeration order, so their order relative to each
                // other is not defined.
                foreach (var key in set)
                {
                    keys.Remove(key);
                    keys.Insert(0, key);
                }

                if (keys.Count > MaxSeenKeysPerCategory)
                    keys.RemoveRange(MaxSeenKeysPerCategory, keys.Count - MaxSeenKeysPerCategory);

                set.Clear();
                Save();
            }
        }


        /// <summary>
        /// Also true after an unreadable file, since Load then starts from an empty map.
        /// </summary>
        public bool IsFirstRunForCategory(string category)
        {
            lock (_lock)
            {
                Load();
                return _seen == null || !_seen.ContainsKey(category);
            }
        }


        public void BaselineFirstRun(string category, IEnumerable<string> currentKeys)
        {
            lock (_lock)
            {
                Load();
                _seen ??= new Dictionary<string, List<string>>(StringComparer.Ordinal);
                // Runs once per category: an existing list, even an empty one, is left alone.
                if (_seen.ContainsKey(category)) return;
                var list = currentKeys
                    .Where(k => !string.IsNullOrEmpty(k))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                // Keeps the first 500 keys in input order, so the first items supplied sit at the
                // front as newest.
                if (list.Count > MaxSeenKeysPerCategory)
                    list = list.Take(MaxSeenKeysPerCategory).ToList();
                _seen[category] = list;
                Save();
            }
        }





        /// <summary>
        /// Each key moves to the front as it is read, so the last key supplied ends up newest: for
        /// keys a then b, the list starts b, a. Returns only the count of keys that were not
        /// already present.
        /// </summary>
        public int MarkManySeen(string category, IEnumerable<string> keys)
        {
            if (keys == null) return 0;
            lock (_lock)
            {
                Load();
                _seen ??= new Dictionary<string, List<string>>(StringComparer.Ordinal);
                if (!_seen.TryGetValue(category, out var list))
                {
                    list = new List<string>();
                    _seen[category] = list;
                }
                int newCount = 0;
                foreach (var k in keys)
                {
                    if (string.IsNullOrEmpty(k)) continue;
                    if (!list.Remove(k)) newCount++;
                    list.Insert(0, k);
                }
                // A change in order alone is not saved when nothing was new and no trimming is
                // needed.
                if (newCount == 0 && list.Count <= MaxSeenKeysPerCategory) return 0;
                if (list.Count > MaxSeenKeysPerCategory)
                    list.RemoveRange(MaxSeenKeysPerCategory, list.Count - MaxSeenKeysPerCategory);
                Save();
                return newCount;
            }
        }

        /// <summary>
        /// Only trims a list that is over the 500 cap. It then removes unknown keys from the oldest
        /// end until the list fits. Keys still in the current feed are kept, even if that leaves
        /// the list over the cap.
        /// </summary>
        public void Prune(string category, IEnumerable<string>? currentlyKnownKeys)
        {
            lock (_lock)
            {
                Load();
                if (_seen == null || !_seen.TryGetValue(category, out var keys) || keys.Count == 0)
                    return;
                // Nothing known → feed was unavailable → keep everything (fail-safe).
                if (currentlyKnownKeys == null) return;
                var known = new HashSet<string>(currentlyKnownKeys, StringComparer.Ordinal);
                // An empty set is treated like null, so an empty feed never removes anything.
                if (known.Count == 0) return;

                if (keys.Count <= MaxSeenKeysPerCategory) return;

                int removed = 0;
                for (int i = keys.Count - 1;
                     i >= 0 && keys.Count > MaxSeenKeysPerCategory;
                     i--)
                {
                    if (known.Contains(keys[i])) continue;
                    keys.RemoveAt(i);
                    removed++;
                }
                if (removed > 0) Save();
            }
        }


        private void Load()
        {
            if (_seen != null) return;
            // Starting empty before reading means a missing, blank or unreadable file all give an
            // empty map, and the next Save writes that map over the file.
            _seen = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            try
            {
                var p = Path_;
                if (!File.Exists(p)) return;
                var b64 = File.ReadAllText(p);
                if (string.IsNullOrWhiteSpace(b64)) return;
                var json = EvmeRen.Services.Security.EncryptionService.DecryptString(b64);
                if (string.IsNullOrWhiteSpace(json)) return;
                var dict = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(json);
                if (dict != null)
                    _seen = dict;
            }
            catch { }
        }

        private void Save()
        {
            try
            {
                var p    = Path_;
                var json = JsonSerializer.Serialize(_seen ?? new Dictionary<string, List<string>>());
                var b64  = EvmeRen.Services.Security.EncryptionService.EncryptString(json);
                // Same sidecar-then-replace write as the ledger: a failed write leaves the
                // previous file in place, and the sidecar is deleted.
                var tmp  = p + ".tmp";
                File.WriteAllText(tmp, b64);
                if (File.Exists(p)) File.Replace(tmp, p, null);
                else               File.Move(tmp, p);
            }
            catch { try { if (File.Exists(Path_ + ".tmp")) File.Delete(Path_ + ".tmp"); } catch { } }
        }
    }
}
