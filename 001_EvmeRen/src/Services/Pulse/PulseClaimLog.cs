/*
 * Keeps at most 200 claim records in an encrypted JSON file that is loaded lazily and rewritten in
 * full after every Record or UpdateOutcome. Record appends an entry and returns that same object;
 * UpdateOutcome later changes it in place and saves the whole list. One lock guards every read and
 * write. ConfirmedCount and WasConfirmed look only at entries whose Outcome is exactly
 * "confirmed", and WasConfirmed matches titles through PulseTitleKey.Normalize.
 */
using System.IO;
using System.Text.Json;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Pulse
{
    /// <summary>
    /// Local-only memory of claims the player reached through Pulse, kept in an encrypted file
    /// (at most 200 entries). Every entry starts as "opened" unless the caller says otherwise;
    /// entries whose outcome is "confirmed" are counted by <see cref="ConfirmedCount"/> and
    /// matched by <see cref="WasConfirmed"/>.
    /// </summary>
    public sealed class PulseClaimLog
    {
        public static PulseClaimLog Instance { get; } = new PulseClaimLog();
        private readonly object _lock = new object();
        private List<Entry> _entries;

        public sealed class Entry
        {
            public DateTime WhenUtc { get; set; }
            public string Title { get; set; } = string.Empty;
            public string Store { get; set; } = string.Empty;
            /// <summary>
            /// Outcome checks are ordinal and case-sensitive, so "Confirmed" is not counted.
            /// </summary>
            public string Outcome { get; set; } = "opened";
        }

        private static string Path_ => System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "FK8ZR.sysdat");

        /// <summary>
        /// Returns the internal list itself, so records added later show up in it.
        /// </summary>
        public IReadOnlyList<Entry> All() { lock (_lock) { Load(); return _entries ?? new List<Entry>(); } }

        public int ConfirmedCount()
        {
            lock (_lock) { Load(); if (_entries == null) return 0; int count = 0; foreach (var e in _entries) if (string.Equals(e.Outcome, "confirmed", StringComparison.Ordinal)) count++; return count; }
        }

        /// <summary>Records a claim and returns the entry, so the caller can update its outcome later.</summary>
        public Entry Record(string title, string store, string outcome)
        {
            // A null title or store becomes an empty string, and a null outcome becomes "opened".
            var entry = new Entry { Title = title ?? string.Empty, Store = store ?? string.Empty, WhenUtc = DateTime.UtcNow, Outcome = outcome ?? "opened" };
            lock (_lock)
            {
                Load();
                if (_entries == null) _entries = new List<Entry>();
                _entries.Add(entry);
                // Entries are appended, so the front holds the oldest; adding the 201st record
                // drops the first.
                if (_entries.Count > 200) _entries.RemoveRange(0, _entries.Count - 200);
                Save();
            }
            return entry;
        }

        /// <summary>
        /// Changes the given object in place; a null outcome keeps the current value.
        /// </summary>
        public void UpdateOutcome(Entry entry, string outcome)
        {
            if (entry == null) return;
            lock (_lock)
            {
                entry.Outcome = outcome ?? entry.Outcome;
                Save();
            }
        }

        public bool WasConfirmed(string title)
        {
            string key = Helpers.Pulse.PulseTitleKey.Normalize(title);
            // A title that normalizes to an empty key matches nothing.
            if (key.Length == 0) return false;
            lock (_lock)
            {
                Load();
                if (_entries == null) return false;
                foreach (var e in _entries)
                {
                    if (!string.Equals(e.Outcome, "confirmed", StringComparison.Ordinal)) continue;
                    if (Helpers.Pulse.PulseTitleKey.Normalize(e.Title) == key) return true;
                }
                return false;
            }
        }

        private void Load()
        {
            // The empty list is set before reading, so a missing, blank, undecryptable or
            // malformed file leaves an empty log that is not read again.
            if (_entries != null) return;
            _entries = new List<Entry>();
            try
            {
                string path = Path_;
                if (!File.Exists(path)) return;
                string encrypted = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(encrypted)) return;
                string json = EncryptionService.DecryptString(encrypted);
                if (string.IsNullOrWhiteSpace(json)) return;
                var loaded = JsonSerializer.Deserialize<List<Entry>>(json);
                if (loaded != null) _entries = loaded;
            }
            catch { }
        }

        private void Save()
        {
            try
            {
                string path = Path_;
                string json = JsonSerializer.Serialize(_entries ?? new List<Entry>());
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, EncryptionService.EncryptString(json));
                // When the file already exists, File.Replace swaps the new file in; the first save
                // moves the temp file into place. On failure, the catch deletes the leftover temp
                // file.
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            }
            catch { try { if (File.Exists(Path_ + ".tmp")) File.Delete(Path_ + ".tmp"); } catch { } }
        }
    }
}
