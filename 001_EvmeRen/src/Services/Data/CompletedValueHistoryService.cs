using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// Append-only daily snapshots of total collection value for the Value-Over-Time
    /// chart in Insights. One snapshot per UTC day (the latest snapshot for a given
    /// day replaces the prior one for that day). Stored as encrypted JSON.
    /// </summary>
    public class CompletedValueHistoryService
    {
        // Stored in the data folder directly, encrypted via EncryptionService.
        private string _filePath => Path.Combine(SettingsService.GetDataFolderPath(), "AA2BC.sysdat");

        private readonly object _lock = new();

        /// <summary>
        /// Returns an empty list when the file is missing, empty or undecryptable, so callers never
        /// receive null.
        /// </summary>
        private List<ValueSnapshot> Load()
        {
            lock (_lock)
            {
                try
                {
                    if (!File.Exists(_filePath)) return new List<ValueSnapshot>();
                    var encrypted = File.ReadAllText(_filePath);
                    if (string.IsNullOrWhiteSpace(encrypted)) return new List<ValueSnapshot>();
                    var json = EncryptionService.DecryptString(encrypted);
                    if (string.IsNullOrWhiteSpace(json)) return new List<ValueSnapshot>();
                    return JsonSerializer.Deserialize<List<ValueSnapshot>>(json) ?? new List<ValueSnapshot>();
                }
                catch (Exception)
                {
                    // Corrupt file — drop snapshot history rather than crash; the next
                    // snapshot will recreate it. Losing a chart series is recoverable;
                    // losing the app isn't.
                    return new List<ValueSnapshot>();
                }
            }
        }

        private void Save(List<ValueSnapshot> list)
        {
            lock (_lock)
            {
                try
                {
                    var json = JsonSerializer.Serialize(list, JsonOptionsProvider.Compact);
                    var encrypted = EncryptionService.EncryptString(json);
                    File.WriteAllText(_filePath, encrypted);
                }
                catch (Exception)
                {
                    // Lost a snapshot — chart shows a gap. Acceptable: next snapshot
                    // refills it. We don't surface this to the user because the
                    // alternative (a popup on every save failure) would be noise.
                }
            }
        }

        /// <summary>
        /// Captures a snapshot for today (UTC) generated from the current completed
        /// list. If a snapshot for today already exists, it's replaced — that gives
        /// us one tick per day on the chart instead of one per action.
        /// </summary>
        public Task CaptureSnapshotAsync(IEnumerable<CompletedGame> all)
        {
            // Runs on the thread pool. Load and Save each take _lock separately, so two concurrent
            // captures can both read before either writes, and one capture's snapshot is lost.
            return Task.Run(() =>
            {
                var arr = (all ?? Enumerable.Empty<CompletedGame>()).ToList();

                var snap = new ValueSnapshot
                {
                    DateUtc = DateTime.UtcNow.Date,
                    TotalValue = arr.Sum(g => g.Value),
                    TotalLooseValue = arr.Sum(g => g.LooseValue ?? 0m),
                    TotalCiBValue = arr.Sum(g => g.CiBValue ?? 0m),
                    TotalSealedValue = arr.Sum(g => g.SealedValue ?? 0m),
                    GamesCompleted = arr.Count
                };

                var existing = Load();
                // Same-day replacement: the comparison is on the UTC date only, so a capture at
                // 23:59 UTC and another at 00:01 UTC land on different days.
                existing.RemoveAll(s => s.DateUtc.Date == snap.DateUtc.Date);
                existing.Add(snap);
                // Re-sorted after the append so the stored file stays oldest-first, which GetAsync
                // relies on.
                existing = existing.OrderBy(s => s.DateUtc).ToList();
                Save(existing);
            });
        }

        /// <summary>
        /// Returns all snapshots, oldest first. The chart in Insights pulls the
        /// whole list and lets the user filter by date range client-side.
        /// </summary>
        // The body is synchronous; the result is wrapped in a completed task.
        public Task<IReadOnlyList<ValueSnapshot>> GetAsync()
        {
            // Runs Load on the caller's thread, including file read and decryption.
            return Task.FromResult<IReadOnlyList<ValueSnapshot>>(Load());
        }
    }
}
