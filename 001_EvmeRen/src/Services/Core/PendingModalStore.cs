/*
 * Persists a queue of modal entries (kind, payload, queue time) in one encrypted JSON file in the
 * data folder, so pending modals outlive the process. Each change loads the whole file under a
 * shared lock, edits the list and writes it back atomically, and an empty list deletes the file
 * instead. All prunes entries older than 30 days or lacking a kind, then returns the rest oldest
 * first. Read and write failures are swallowed, so an unreadable file behaves like an empty queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using EvmeRen.Helpers;

namespace EvmeRen.Services.Core
{
    public static class PendingModalStore
    {
        private static readonly object _gate = new();
        /// <summary>
        /// Entries queued longer ago than this are pruned by All.
        /// </summary>
        private static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);
        private const string FileName = "KX7RM.sysdat";
        private static string Path_ => System.IO.Path.Combine(SettingsService.GetDataFolderPath(), FileName);

        public static string? Add(string? kind, string? payload)
        {
            if (string.IsNullOrWhiteSpace(kind)) return null;
            try
            {
                // Load, change and save happen under one lock so two concurrent Adds cannot both
                // read the old list and overwrite each other's entry.
                lock (_gate)
                {
                    var state = Load();
                    var entry = new Entry
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Kind = kind.Trim(),
                        Payload = payload ?? string.Empty,
                        QueuedUtc = DateTime.UtcNow
                    };
                    state.Entries.Add(entry);
                    Save(state);
                    return entry.Id;
                }
            }
            catch { return null; }
        }

        public static void MarkSeen(string? entryId)
        {
            if (string.IsNullOrWhiteSpace(entryId)) return;
            try
            {
                lock (_gate)
                {
                    var state = Load();
                    // Ordinal match on the id; the file is rewritten only when an entry was
                    // actually removed.
                    int removed = state.Entries.RemoveAll(e => e is not null && string.Equals(e.Id, entryId, StringComparison.Ordinal));
                    if (removed > 0) Save(state);
                }
            }
            catch { }
        }

        public sealed class Entry
        {
            public string Id { get; set; } = string.Empty;
            public string Kind { get; set; } = string.Empty;
            public string Payload { get; set; } = string.Empty;
            public DateTime QueuedUtc { get; set; }
        }

        public static List<Entry> All()
        {
            var result = new List<Entry>();
            try
            {
                lock (_gate)
                {
                    // Returns an empty list without decrypting anything when no file exists.
                    if (!File.Exists(Path_)) return result;
                    var state = Load();
                    var cutoff = DateTime.UtcNow - MaxAge;
                    int before = state.Entries.Count;
                    // For example, an entry queued 31 days ago falls before the cutoff and is
                    // removed; the pruned list is saved back before sorting.
                    state.Entries.RemoveAll(e => e is null || string.IsNullOrWhiteSpace(e.Kind) || e.QueuedUtc < cutoff);
                    if (state.Entries.Count != before) Save(state);
                    state.Entries.Sort((a, b) => a.QueuedUtc.CompareTo(b.QueuedUtc));
                    result.AddRange(state.Entries);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Only checks that the file exists. Save deletes the file when the list empties, so
        /// existence normally means at least one entry, though expired ones remain until All prunes
        /// them.
        /// </summary>
        public static bool HasPending
        {
            get { try { return File.Exists(Path_); } catch { return false; } }
        }

        public static void Clear()
        {
            try { if (File.Exists(Path_)) File.Delete(Path_); } catch { }
        }

        private static State Load()
        {
            try
            {
                if (!File.Exists(Path_)) return new State();
                var raw = SecureFileService.ReadDecryptedWithBackup(Path_);
                // Blank decrypted text is treated as an empty queue.
                if (string.IsNullOrWhiteSpace(raw)) return new State();
                return JsonSerializer.Deserialize<State>(raw) ?? new State();
            }
            catch { return new State(); }
        }

        private static void Save(State state)
        {
            try
            {
                // An empty queue is stored as no file at all, which keeps HasPending false.
                if (state.Entries.Count == 0) { Clear(); return; }
                var json = JsonSerializer.Serialize(state);
                var ciphertext = EvmeRen.Services.Security.EncryptionService.EncryptString(json);
                SecureFileService.AtomicWriteAllText(Path_, ciphertext);
            }
            catch { }
        }

        private sealed class State
        {
            public List<Entry> Entries { get; set; } = new();
        }
    }
}
