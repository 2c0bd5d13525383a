/*
 * Keeps a rolling log of when each article was first read, limited to the last 30 days, and counts
 * how many reads fall inside a recent window. One lazily loaded map of id to UTC time sits behind
 * a lock. It is loaded once from an encrypted JSON file and rewritten through a temp file after
 * every new entry. Failures while reading or writing are swallowed, leaving the log empty or
 * unchanged.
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
    public sealed class PulseReadLog
    {
        public static PulseReadLog Instance { get; } = new();

        private readonly object _lock = new();
        private static readonly TimeSpan Retention = TimeSpan.FromDays(30);
        private Dictionary<string, DateTime>? _times;
        private static string Path_ => System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "WR8LG.sysdat");

        public void Record(string articleId)
        {
            if (string.IsNullOrWhiteSpace(articleId)) return;
            lock (_lock)
            {
                Load();
                _times ??= new Dictionary<string, DateTime>(StringComparer.Ordinal);
                // Only the first read of an article is logged; a repeat returns before pruning or
                // saving, so counts are per distinct article.
                if (_times.ContainsKey(articleId)) return;
                _times[articleId] = DateTime.UtcNow;
                // Pruning happens only here, so entries older than the retention period that were
                // loaded from disk stay in memory until the next new read is recorded.
                Prune();
                Save();
            }
        }

        /// <summary>
        /// The day count is floored at 1, so CountSince(0) and CountSince(-5) both count reads from
        /// the past 24 hours.
        /// </summary>
        public int CountSince(int days) => CountSince(DateTime.UtcNow.AddDays(-Math.Max(1, days)));

        public int CountSince(DateTime cutoffUtc)
        {
            lock (_lock)
            {
                Load();
                if (_times == null || _times.Count == 0) return 0;
                // The cutoff is inclusive: a read stamped exactly at it is counted.
                return _times.Values.Count(t => t >= cutoffUtc);
            }
        }

        public bool IsEmpty { get { lock (_lock) { Load(); return _times == null || _times.Count == 0; } } }

        private void Prune()
        {
            if (_times == null) return;
            // Entries older than 30 days before now are removed. A read from 31 days ago is
            // dropped and one from 29 days ago stays.
            var cutoff = DateTime.UtcNow - Retention;
            var stale = _times.Where(kv => kv.Value < cutoff).Select(kv => kv.Key).ToList();
            foreach (var k in stale) _times.Remove(k);
        }

        private void Load()
        {
            // Loads at most once per instance; a failed read leaves an empty map, which later
            // saves write back out.
            if (_times != null) return;
            _times = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            try
            {
                var path = Path_;
                if (!File.Exists(path)) return;
                string sealedText = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(sealedText)) return;
                string plain = EncryptionService.DecryptString(sealedText);
                if (string.IsNullOrWhiteSpace(plain)) return;
                var loaded = JsonSerializer.Deserialize<Dictionary<string, DateTime>>(plain);
                if (loaded != null) _times = loaded;
            }
            catch { }
        }

        private void Save()
        {
            try
            {
                var path = Path_;
                string json = JsonSerializer.Serialize(_times ?? new Dictionary<string, DateTime>());
                // Writing to a temp file and then swapping it in leaves the previous log intact if
                // the write fails.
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
