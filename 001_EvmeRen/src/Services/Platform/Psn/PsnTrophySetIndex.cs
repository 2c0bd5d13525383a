/*
 * Keeps a process-wide, case-insensitive map from title ids to trophy-set references and persists
 * it as one encrypted JSON file in the data folder. Lookups and records first load that file once
 * under a lock. Writes that change an entry schedule a delayed flush, so a burst of updates
 * produces one write about two seconds later. Flush snapshots the map and swaps in a temporary
 * file, holding the same lock used for loading. Public members swallow exceptions, so callers see
 * null or no effect rather than errors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Platform.Psn;

/// <summary>Maps NP title ids to PSN trophy-set ids, persisted in an encrypted file.</summary>
public static class PsnTrophySetIndex
{
    /// <summary>
    /// Value stored per title id; a Record call without counts carries over any counts already
    /// stored for that title.
    /// </summary>
    public sealed class TrophySetRef
    {
        public string NpCommunicationId { get; set; } = string.Empty;
        /// <summary>
        /// Loading and recording both restore this default whenever the stored service name is
        /// blank.
        /// </summary>
        public string NpServiceName { get; set; } = "trophy";

        /// <summary>Per-tier defined and earned counts; 0 when unknown.</summary>
        public int DefinedBronze { get; set; }
        public int DefinedSilver { get; set; }
        public int DefinedGold { get; set; }
        public int DefinedPlatinum { get; set; }
        public int EarnedBronze { get; set; }
        public int EarnedSilver { get; set; }
        public int EarnedGold { get; set; }
        public int EarnedPlatinum { get; set; }

        /// <summary>
        /// Excluded from JSON and based on defined counts only: all defined counts at 0 with 5
        /// earned bronze still gives false.
        /// </summary>
        [JsonIgnore]
        public bool HasCounts => DefinedBronze + DefinedSilver + DefinedGold + DefinedPlatinum > 0;
    }

    /// <summary>
    /// Keys compare case-insensitively, so "ABCD" and "abcd" address one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TrophySetRef> _map = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Volatile so that the unlocked first check sees a true written under the lock by another
    /// thread.
    /// </summary>
    private static volatile bool _loaded;
    /// <summary>
    /// Shared by EnsureLoaded and Flush, so a load and a write never overlap.
    /// </summary>
    private static readonly object _ioGate = new();

    private static string FilePath =>
        Path.Combine(SettingsService.GetDataFolderPath(), "GARLATOR.sysdat");

    private static void EnsureLoaded()
    {
        // Double-checked pattern: after the first load the fast path returns without taking the
        // lock.
        if (_loaded)
            return;
        lock (_ioGate)
        {
            if (_loaded) return;
            // Set before reading, so a missing file, an empty decryption or a thrown exception
            // still counts as loaded, and the file is never read again in this process.
            _loaded = true;
            try
            {
                var path = FilePath;
                if (!File.Exists(path)) return;

                var encrypted = File.ReadAllText(path);
                var json = EncryptionService.DecryptString(encrypted);
                if (string.IsNullOrWhiteSpace(json)) return;

                // The deserialized dictionary is case-sensitive, so keys that differ only by case
                // collapse into one map entry.
                var loaded = JsonSerializer.Deserialize<Dictionary<string, TrophySetRef>>(json, JsonOptionsProvider.CaseInsensitive);
                if (loaded == null) return;
                foreach (var kv in loaded)
                {
                    // Entries with no key or no communication id are dropped, so every stored
                    // entry has a usable id.
                    if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                    if (kv.Value == null || string.IsNullOrWhiteSpace(kv.Value.NpCommunicationId)) continue;
                    if (string.IsNullOrWhiteSpace(kv.Value.NpServiceName))
                        kv.Value.NpServiceName = "trophy";
                    _map[kv.Key] = kv.Value;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Returns null for blank ids, unknown ids or any exception; otherwise it returns the stored
    /// instance itself, not a copy.
    /// </summary>
    public static TrophySetRef? TryGet(string? npTitleId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(npTitleId))
                return null;
            EnsureLoaded();
            return _map.TryGetValue(npTitleId, out var entry) ? entry : null;
        }
        catch { return null; }
    }

    public static void Record(string npTitleId, string npCommunicationId, string? npServiceName)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(npTitleId) || string.IsNullOrWhiteSpace(npCommunicationId))
                return;
            EnsureLoaded();
            // The service name is trimmed, while the title id is used as the key exactly as given.
            var service = string.IsNullOrWhiteSpace(npServiceName) ? "trophy" : npServiceName.Trim();
            _map.TryGetValue(npTitleId, out var existing);

            // An unchanged identity means nothing to save; the comparison ignores case, so an
            // existing "NP_X"/"trophy" matches "np_x"/"TROPHY" and returns.
            if (existing != null
                && string.Equals(existing.NpCommunicationId, npCommunicationId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(existing.NpServiceName, service, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The entry is replaced rather than mutated and the counts are carried over: an entry
            // with 10 defined bronze keeps 10 after its communication id changes.
            _map[npTitleId] = new TrophySetRef
            {
                NpCommunicationId = npCommunicationId.Trim(),
                NpServiceName = service,
                DefinedBronze = existing?.DefinedBronze ?? 0,
                DefinedSilver = existing?.DefinedSilver ?? 0,
                DefinedGold = existing?.DefinedGold ?? 0,
                DefinedPlatinum = existing?.DefinedPlatinum ?? 0,
                EarnedBronze = existing?.EarnedBronze ?? 0,
                EarnedSilver = existing?.EarnedSilver ?? 0,
                EarnedGold = existing?.EarnedGold ?? 0,
                EarnedPlatinum = existing?.EarnedPlatinum ?? 0,
            };
            ScheduleFlush();
        }
        catch { }
    }

    /// <summary>Stores the NP id together with per-tier defined and earned trophy counts.</summary>
    public static void RecordWithCounts(
        string npTitleId,
        string npCommunicationId,
        string? npServiceName,
        int definedBronze,
        int definedSilver,
        int definedGold,
        int definedPlatinum,
        int earnedBronze,
        int earnedSilver,
        int earnedGold,
        int earnedPlatinum)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(npTitleId) || string.IsNullOrWhiteSpace(npCommunicationId))
                return;
            EnsureLoaded();
            var service = string.IsNullOrWhiteSpace(npServiceName) ? "trophy" : npServiceName.Trim();
            var next = new TrophySetRef
            {
                NpCommunicationId = npCommunicationId.Trim(),
                NpServiceName = service,
                DefinedBronze = definedBronze,
                DefinedSilver = definedSilver,
                DefinedGold = definedGold,
                DefinedPlatinum = definedPlatinum,
                EarnedBronze = earnedBronze,
                EarnedSilver = earnedSilver,
                EarnedGold = earnedGold,
                EarnedPlatinum = earnedPlatinum,
            };

            // Only a match on both ids and all eight counts skips the write and the flush.
            if (_map.TryGetValue(npTitleId, out var existing) && Same(existing, next))
                return;

            _map[npTitleId] = next;
            ScheduleFlush();
        }
        catch { }
    }

    private static bool Same(TrophySetRef a, TrophySetRef b)
    {
        // A null on either side counts as different, which forces a write.
        if (a == null || b == null)
            return false;
        return string.Equals(a.NpCommunicationId, b.NpCommunicationId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.NpServiceName, b.NpServiceName, StringComparison.OrdinalIgnoreCase)
            && a.DefinedBronze == b.DefinedBronze
            && a.DefinedSilver == b.DefinedSilver
            && a.DefinedGold == b.DefinedGold
            && a.DefinedPlatinum == b.DefinedPlatinum
            && a.EarnedBronze == b.EarnedBronze
            && a.EarnedSilver == b.EarnedSilver
            && a.EarnedGold == b.EarnedGold
            && a.EarnedPlatinum == b.EarnedPlatinum;
    }

    /// <summary>
    /// Records the PSN trophy-set identity of a fetched trophy summary.
    /// </summary>
    public static void Record(PsnTrophyClient.PsnTrophySummary summary)
    {
        try
        {
            if (summary == null) return;
            // Only the three identity fields are passed on, so any stored counts stay as they
            // were.
            Record(summary.NpTitleId, summary.NpCommunicationId, summary.NpServiceName);
        }
        catch { }
    }

    /// <summary>
    /// 0 when no flush is queued and 1 while one is waiting; it is changed only through
    /// Interlocked.
    /// </summary>
    private static int _flushPending;

    private static void ScheduleFlush()
    {
        // Only the caller that moves the flag from 0 to 1 queues a task; other callers return and
        // rely on that queued flush to pick up their change.
        if (Interlocked.CompareExchange(ref _flushPending, 1, 0) != 0)
            return;
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(2000).ConfigureAwait(false); } catch { }
            // The flag is cleared before writing, so a record made during the write queues another
            // flush instead of being missed.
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
                // Copying gives a snapshot of the concurrent map, so serialization never walks a
                // collection that is still changing.
                var dict = new Dictionary<string, TrophySetRef>(_map);
                // An empty map writes nothing, which leaves any existing file in place.
                if (dict.Count == 0) return;
                var json = JsonSerializer.Serialize(dict, JsonOptionsProvider.Compact);
                var encrypted = EncryptionService.EncryptString(json);
                var path = FilePath;
                // Writing to a side file and swapping it in leaves the existing file intact if the
                // write throws; no backup copy is kept.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, encrypted);
                if (File.Exists(path))
                    File.Replace(tmp, path, null);
                else
                    File.Move(tmp, path);
            }
            catch { }
        }
    }
}
