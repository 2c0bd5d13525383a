/*
 * Records which article ids have already paid a reading reward, so that each story pays at most
 * once per reader, and keeps that set across runs. Every member shares one lazily loaded map of id
 * to UTC earn time and uses it under a single lock, calling Load first. TryMarkEarned adds an id,
 * trims the map to its cap, writes it encrypted through a temp file, and then raises Earned. Read
 * and write failures are swallowed, so a missing or unreadable file acts as an empty history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Pulse
{
    public sealed class PulseReadEarnStore
    {
        public static PulseReadEarnStore Instance { get; } = new();

        /// <summary>
        /// Raised with the article id after a first-time earn has been saved; the sender is always
        /// null.
        /// </summary>
        public static event EventHandler<string>? Earned;

        private readonly object _lock = new();
        private Dictionary<string, DateTime>? _paid;
        /// <summary>
        /// Cap on stored ids; Trim removes the oldest entries beyond it.
        /// </summary>
        private const int MaxEntries = 8000;
        private static string Path_ => System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "KP9TD.sysdat");

        public bool HasEarned(string articleId)
        {
            if (string.IsNullOrWhiteSpace(articleId)) return false;
            lock (_lock) { Load(); return _paid != null && _paid.ContainsKey(articleId); }
        }

        /// <summary>True if this reader has never earned on a Pulse story.</summary>
        public bool IsEmpty { get { lock (_lock) { Load(); return _paid == null || _paid.Count == 0; } } }

        public IReadOnlyList<string> EarnedIdsSince(DateTime sinceUtc)
        {
            lock (_lock)
            {
                Load();
                if (_paid == null || _paid.Count == 0) return Array.Empty<string>();
                // Returns the ids earned at or after the cutoff in dictionary order, not sorted by
                // time.
                return _paid.Where(kv => kv.Value >= sinceUtc).Select(kv => kv.Key).ToList();
            }
        }

        /// <summary>True only the FIRST time this story is successfully earned.</summary>
        public bool TryMarkEarned(string articleId)
        {
            if (string.IsNullOrWhiteSpace(articleId)) return false;
            lock (_lock)
            {
                Load();
                _paid ??= new Dictionary<string, DateTime>(StringComparer.Ordinal);
                // A repeat id returns false without writing the file or raising Earned, and the
                // first earn time is kept.
                if (_paid.ContainsKey(articleId)) return false;
                _paid[articleId] = DateTime.UtcNow;
                Trim();
                Save();
            }
            // Handlers run after the lock is released, and any exception they throw is discarded,
            // so the caller still gets true.
            try { Earned?.Invoke(null, articleId); } catch { }
            return true;
        }

        private void Trim()
        {
            if (_paid == null || _paid.Count <= MaxEntries) return;
            // Sorts by earn time and removes the oldest surplus. With 8001 entries one is dropped,
            // and the id just added is the newest, so it stays.
            var drop = _paid.OrderBy(kv => kv.Value).Take(_paid.Count - MaxEntries).Select(kv => kv.Key).ToList();
            foreach (var k in drop) _paid.Remove(k);
        }

        private void Load()
        {
            // The map is read from disk at most once per instance. It is set to an empty
            // dictionary before reading, so a failed read is not retried, and later saves write
            // out only what this run has added.
            if (_paid != null) return;
            _paid = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            try
            {
                var path = Path_;
                if (!File.Exists(path)) return;
                string sealedText = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(sealedText)) return;
                string plain = EncryptionService.DecryptString(sealedText);
                if (string.IsNullOrWhiteSpace(plain)) return;
                var loaded = JsonSerializer.Deserialize<Dictionary<string, DateTime>>(plain);
                if (loaded != null) _paid = loaded;
            }
            catch { }
        }

        private void Save()
        {
            try
            {
                var path = Path_;
                string json = JsonSerializer.Serialize(_paid ?? new Dictionary<string, DateTime>());
                // The new contents go to a temp file next to the real one, which is then replaced
                // in one step, so an interrupted write leaves the previous file in place. On
                // failure the temp file is deleted and the old file is kept.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, EncryptionService.EncryptString(json));
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch
            {
                try { if (File.Exists(Path_ + ".tmp")) File.Delete(Path_ + ".tmp"); } catch { }
            }
        }
    }
}
