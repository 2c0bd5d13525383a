/*
 * Keeps a small encrypted record on disk of money saved on purchases, one entry per title, and
 * reports totals over a rolling window or the current UTC year. A single shared instance loads the
 * file lazily on first use and keeps the list in memory. Every public method takes the same lock
 * and loads if needed, and Record writes the whole list back. Files are written to a temporary
 * file that then replaces the old one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using EvmeRen.Helpers.Pulse;

namespace EvmeRen.Services.Pulse
{
    public sealed class PulseSavingsLedger
    {
        public static PulseSavingsLedger Instance { get; } = new();

        public sealed class Entry
        {
            public string Title           { get; set; } = string.Empty;
            public string NormalizedTitle { get; set; } = string.Empty;
            /// <summary>
            /// Amount in cents. Record only accepts values above zero.
            /// </summary>
            public int    SavedCents      { get; set; }
            public string Store           { get; set; } = string.Empty;
            public DateTime WhenUtc       { get; set; }
        }

        private static string Path_ => Path.Combine(EvmeRen.Services.Core.SettingsService.GetDataFolderPath(),
            "WS5VG.sysdat");

        private readonly object     _lock = new();
        private List<Entry>?        _entries;

        /// <summary>
        /// Blank titles and amounts of zero or less are ignored. A title whose normalized form is
        /// already recorded is not added again, so the first saving for a title is the one kept.
        /// Nothing is recorded while the file cannot be loaded.
        /// </summary>
        public void Record(string title, int savedCents, string store)
        {
            if (string.IsNullOrWhiteSpace(title)) return;
            if (savedCents <= 0) return;
            var key = PulseTitleKey.Normalize(title);
            lock (_lock)
            {
                Load();
                if (_entries == null) return;
                if (_entries.Any(e => PulseTitleKey.Normalize(e.Title) == key))
                    return;
                _entries.Add(new Entry
                {
                    Title            = title,
                    NormalizedTitle  = key,
                    SavedCents       = savedCents,
                    Store            = store ?? string.Empty,
                    WhenUtc          = DateTime.UtcNow,
                });
                Save();
            }
        }

        /// <summary>
        /// Days are clamped to at least 1, so 0 or -5 both mean the last 24 hours.
        /// </summary>
        public int? SavedSince(int days)
            => SavedSince(DateTime.UtcNow.AddDays(-Math.Max(1, days)));

        public int? SavedSince(DateTime cutoffUtc)
        {
            lock (_lock)
            {
                Load();
                // Null means no savings have been recorded at all. A window that simply has no
                // matching entries gives 0 instead.
                if (_entries == null || _entries.Count == 0) return null;
                return _entries.Where(e => e.WhenUtc >= cutoffUtc).Sum(e => e.SavedCents);
            }
        }

        public int SavedThisYear()
        {
            lock (_lock)
            {
                Load();
                if (_entries == null || _entries.Count == 0) return 0;
                var year = DateTime.UtcNow.Year;
                // Year boundaries follow UTC, not local time.
                return _entries.Where(e => e.WhenUtc.Year == year).Sum(e => e.SavedCents);
            }
        }

        public IReadOnlyList<Entry> All()
        {
            // Returns the cached list itself rather than a copy, or a fresh empty list while
            // loading fails.
            lock (_lock) { Load(); return _entries ?? new List<Entry>(); }
        }

        /// <summary>
        /// Runs until it succeeds: an unreadable or corrupt file leaves _entries null, so the ledger
        /// is retried on the next call and nothing is written over the file meanwhile.
        /// </summary>
        private void Load()
        {
            if (_entries != null) return;
            try
            {
                var p = Path_;
                if (!File.Exists(p)) { _entries = new List<Entry>(); return; }
                var b64 = File.ReadAllText(p);
                if (string.IsNullOrWhiteSpace(b64)) { _entries = new List<Entry>(); return; }
                var json = EvmeRen.Services.Security.EncryptionService.DecryptString(b64);
                // A blank decrypt result leaves _entries null. A missing or blank file, by
                // contrast, starts an empty ledger.
                if (string.IsNullOrWhiteSpace(json)) return;
                var arr = JsonSerializer.Deserialize<List<Entry>>(json);
                _entries = arr ?? new List<Entry>();
            }
            catch { }
        }

        private void Save()
        {
            try
            {
                var p    = Path_;
                var json = JsonSerializer.Serialize(_entries ?? new List<Entry>());
                var b64  = EvmeRen.Services.Security.EncryptionService.EncryptString(json);
                var tmp  = p + ".tmp";
                // Writing to a sidecar file and then replacing keeps the previous file intact if
                // the write fails partway. On any error the sidecar is removed.
                File.WriteAllText(tmp, b64);
                if (File.Exists(p)) File.Replace(tmp, p, null);
                else               File.Move(tmp, p);
            }
            catch { try { if (File.Exists(Path_ + ".tmp")) File.Delete(Path_ + ".tmp"); } catch { } }
        }
    }
}
