/*
 * Holds one process-wide map from a room key to an ordered list of set IDs. The map is read from
 * an encrypted JSON file on first access and rewritten in full on each change. GetOrder and
 * SaveOrder touch the map only under _gate. ApplyOrder uses GetOrder to sort any list of items by
 * the saved IDs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using EvmeRen.Services;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Career
{
    public sealed class RoomLayoutStore
    {
        private static readonly Lazy<RoomLayoutStore> _instance =
            new Lazy<RoomLayoutStore>(() => new RoomLayoutStore());

        public static RoomLayoutStore Instance => _instance.Value;

        private const string StoreFileName = "V8HTQ.sysdat";

        private readonly object _gate = new object();

        /// <summary>
        /// Null until the first GetOrder or SaveOrder call loads it.
        /// </summary>
        private Dictionary<string, List<string>> _layouts;

        private RoomLayoutStore()
        {
        }

        private static string StorePath =>
            Path.Combine(EvmeRen.Services.Core.SettingsService.GetDataFolderPath(), StoreFileName);

        public IReadOnlyList<string> GetOrder(string roomKey)
        {
            if (string.IsNullOrWhiteSpace(roomKey)) return null;
            lock (_gate)
            {
                if (_layouts == null) _layouts = Load();
                // Returns the stored list instance itself behind the read-only interface; null
                // means this key has no saved order.
                return _layouts.TryGetValue(roomKey, out var ids) ? ids : null;
            }
        }

        public void SaveOrder(string roomKey, IEnumerable<string> setIds)
        {
            if (string.IsNullOrWhiteSpace(roomKey) || setIds == null) return;
            var ids = new List<string>();
            foreach (var id in setIds)
            {
                if (string.IsNullOrWhiteSpace(id)) continue;
                ids.Add(id);
            }

            // An order with no usable IDs is ignored, so it never replaces an existing saved
            // order.
            if (ids.Count == 0) return;

            lock (_gate)
            {
                if (_layouts == null) _layouts = Load();
                _layouts[roomKey] = ids;
                // The whole map is written while the lock is held, so saves from different threads
                // do not interleave.
                Save(_layouts);
            }
        }

        /// <summary>
        /// Items whose IDs appear in the saved order come first, in that order, and the rest follow
        /// in their input order. Saved [c, a] with items [a, b, c] gives [c, a, b]. Saved IDs with
        /// no matching item are skipped.
        /// </summary>
        public List<T> ApplyOrder<T>(string roomKey, IEnumerable<T> sets, Func<T, string> idOf)
        {
            var result = new List<T>(sets);
            var saved = GetOrder(roomKey);
            if (saved == null || saved.Count == 0) return result;

            var byId = new Dictionary<string, T>(StringComparer.Ordinal);
            foreach (var set in result)
            {
                var id = idOf(set);
                if (!string.IsNullOrWhiteSpace(id)) byId[id] = set;
            }

            var ordered = new List<T>(result.Count);
            var consumed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in saved)
            {
                if (!byId.TryGetValue(id, out var set)) continue;
                if (!consumed.Add(id)) continue; // ignore duplicate saved ids so we never double-add
                ordered.Add(set);
            }

            foreach (var set in result)
            {
                var id = idOf(set);
                if (string.IsNullOrWhiteSpace(id) || !consumed.Contains(id)) ordered.Add(set);
            }

            return ordered;
        }

        private static Dictionary<string, List<string>> Load()
        {
            // Room keys and set IDs compare ordinally, so keys that differ only in case are
            // separate rooms.
            var map = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            try
            {
                if (!System.IO.File.Exists(StorePath)) return map;
                var encrypted = System.IO.File.ReadAllText(StorePath);
                if (string.IsNullOrWhiteSpace(encrypted)) return map;
                var json = EncryptionService.DecryptString(encrypted);
                if (string.IsNullOrWhiteSpace(json)) return map;
                var loaded = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(json, (JsonSerializerOptions)null);
                if (loaded == null) return map;
                foreach (var kvp in loaded)
                {
                    // Blank keys and null lists from the file are dropped instead of failing the
                    // whole load.
                    if (string.IsNullOrWhiteSpace(kvp.Key) || kvp.Value == null) continue;
                    map[kvp.Key] = kvp.Value;
                }
            }
            catch (Exception ex)
            {
                // On any failure the map is returned as filled so far. Nothing retries the load,
                // because _layouts is then non-null.
                Debug.WriteLine($"[RoomLayout] Load failed: {ex.Message}");
            }

            return map;
        }

        private static void Save(Dictionary<string, List<string>> map)
        {
            try
            {
                var json = JsonSerializer.Serialize(map, (JsonSerializerOptions)null);
                var encrypted = EncryptionService.EncryptString(json);
                // Writes straight over the existing file. A failure is only logged to debug
                // output, and the in-memory map keeps the change.
                System.IO.File.WriteAllText(StorePath, encrypted);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[RoomLayout] Save failed: {ex.Message}");
            }
        }
    }
}
