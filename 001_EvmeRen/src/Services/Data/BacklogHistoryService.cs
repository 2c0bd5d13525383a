using System.IO;
using EvmeRen.Services.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// Per-signed-in-user (ServerSealedFile) daily snapshot of backlog stats so the
    /// Backlog "Trends" card can show how long games are sitting and whether the backlog is
    /// shrinking. One snapshot per calendar day.
    /// </summary>
    public sealed class BacklogHistoryService
    {
        private const string FeatureKey = "page.backlog";

        /// <summary>
        /// Storage filename (independent of the feature key) so the on-disk name can be
        /// a short junk ID. Changing this name orphans existing entries.
        /// </summary>
        private readonly string _filePath = System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "TJ6HB.sysdat");
        private List<Snapshot>? _cache;
        private readonly object _lock = new();
        // Sealed file service (explicit storage filename — orphans old entries on name change).
        private static ServerSealedFile? Sealed => App.Services?.GetService<ServerSealedFile>();

        /// <summary>True when the snapshot history couldn't be read (offline / server unreachable with
        /// no snapshot on disk). The Trends card shows the locked panel.</summary>
        public bool IsLocked { get; private set; }

        /// <summary>
        /// Reloads from storage on every call and replaces the cache wholesale, so unsaved
        /// in-memory edits are discarded; a locked read always leaves an empty list rather than
        /// null.
        /// </summary>
        public async Task EnsureLoadedAsync(CancellationToken ct = default)
        {
            var sealedFile = Sealed;
            if (sealedFile == null) { lock (_lock) { _cache = new(); IsLocked = true; } return; }
            var r = await sealedFile.ReadSealedAsync<List<Snapshot>>(_filePath, FeatureKey, ct).ConfigureAwait(false);
            lock (_lock)
            {
                if (r.IsLocked) { _cache = new(); IsLocked = true; }
                else { _cache = r.Value ?? new(); IsLocked = false; }
            }
        }

        private async Task<bool> SaveAsync()
        {
            var sealedFile = Sealed;
            if (sealedFile == null) return false;
            List<Snapshot> snapshot;
            // Copies the list under the lock so serialization runs outside it and cannot see a
            // concurrent Add from CaptureDailyAsync.
            lock (_lock) { snapshot = (_cache ?? new()).ToList(); }
            return await sealedFile.WriteSealedAsync(_filePath, snapshot, FeatureKey).ConfigureAwait(false);
        }

        /// <summary>Records today's totals, replacing any earlier snapshot from the same calendar day.</summary>
        public async Task CaptureDailyAsync(int backlogCount, int beatenCount)
        {
            await EnsureLoadedAsync().ConfigureAwait(false);
            lock (_lock)
            {
                var list = _cache ??= new List<Snapshot>();
                // The key is the local calendar date despite the DateUtc name; the "yyyy-MM-dd"
                // shape makes ordinal string order match date order in GetRecent.
                var today = DateTime.Now.ToString("yyyy-MM-dd");
                // At most one snapshot per day: a second capture on the same day overwrites the
                // counts instead of appending.
                var existing = list.FirstOrDefault(s => s.DateUtc == today);
                if (existing != null)
                {
                    existing.BacklogCount = backlogCount;
                    existing.BeatenCount = beatenCount;
                }
                else
                {
                    list.Add(new Snapshot { DateUtc = today, BacklogCount = backlogCount, BeatenCount = beatenCount });
                }
            }
            // The save result is ignored, so a failed or locked write leaves today's totals only
            // in memory until the next reload.
            await SaveAsync().ConfigureAwait(false);
        }

        /// <summary>Most recent snapshots, oldest first (chronological for sparkline order).</summary>
        public IReadOnlyList<Snapshot> GetRecent(int max)
        {
            lock (_lock)
            {
                // Sorts ascending and keeps the tail, so max=7 yields the newest seven
                // oldest-first; max of 0 or less still returns one entry when any exist.
                return (_cache ??= new()).OrderBy(s => s.DateUtc, StringComparer.Ordinal).TakeLast(Math.Max(1, max)).ToList();
            }
        }

        /// <summary>Games whose <c>DateCompleted</c> falls in the current calendar month.</summary>
        public int BeatenThisMonth(IEnumerable<GameData>? games)
        {
            if (games == null) return 0;
            var now = DateTime.Now;
            int count = 0;
            foreach (var g in games)
            {
                if (g == null || !g.IsCompleted || string.IsNullOrWhiteSpace(g.DateCompleted)) continue;
                // Invariant culture with no style flags: dates stored in a culture-specific form
                // that fails to parse are skipped, not counted.
                if (DateTime.TryParse(g.DateCompleted, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var c))
                {
                    // Compared against local now, so a completion near midnight on a month
                    // boundary counts by the parsed value as given.
                    if (c.Year == now.Year && c.Month == now.Month) count++;
                }
            }
            return count;
        }

        public sealed class Snapshot
        {
            public string DateUtc { get; set; } = "";
            public int BacklogCount { get; set; }
            public int BeatenCount { get; set; }
        }
    }
}
