/*
 * Keeps three process-wide maps per trophy communication ID: the earned total at which detail was
 * last read, the cached trophy list, and hidden-trophy flags. They load once, lazily, from an
 * encrypted JSON file in the settings data folder on the first public call that needs them. Every
 * change schedules a delayed flush that rewrites the whole file through a temp file. _ioGate
 * serializes loading and flushing, and load errors leave the maps empty or partly filled instead
 * of throwing.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Models.Platform;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Platform.Psn;

public static class PsnTrophyDetailStore
{
    /// <summary>
    /// An ID that is absent here means its detail was never read, so a refresh is needed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> _lastDetailEarned = new();
    private static readonly ConcurrentDictionary<string, List<PsnTrophy>> _detailCache = new();
    /// <summary>
    /// Keys come from HiddenKey. Values are only ever set to true, and nothing removes them.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> _hidden = new();
    private static readonly object _ioGate = new();
    /// <summary>
    /// Volatile so the check outside the lock in EnsureLoaded sees the flag once it is set.
    /// </summary>
    private static volatile bool _loaded;
    /// <summary>
    /// Acts as a 0/1 flag switched with Interlocked, so only one delayed flush is pending at a
    /// time.
    /// </summary>
    private static int _flushPending;

    private const string StoreFileName = "QV7MB.sysdat";
    private const string PoisonedStoreFileName = "TD6XK.sysdat";

    private static string FilePath => Path.Combine(SettingsService.GetDataFolderPath(), StoreFileName);

    /// <summary>
    /// The stored shape for one communication ID.
    /// </summary>
    public sealed class TrophySetRecord
    {
        public int EarnedTotal { get; set; }
        public List<PsnTrophy> Trophies { get; set; } = new();
        public List<int> HiddenTrophyIds { get; set; } = new();
    }

    /// <summary>
    /// Example: ID "ABC" and trophy 7 give "ABC:7". The invariant culture keeps the digits plain.
    /// </summary>
    private static string HiddenKey(string npCommunicationId, int trophyId) =>
        npCommunicationId + ":" + trophyId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static void EnsureLoaded()
    {
        if (_loaded) return;
        lock (_ioGate)
        {
            if (_loaded) return;
            // Set before reading, so a failed load is not retried.
            _loaded = true;

            try
            {
                // A file named PoisonedStoreFileName is deleted on first load; a failure to delete
                // it is ignored.
                var poisonPath = Path.Combine(SettingsService.GetDataFolderPath(), PoisonedStoreFileName);
                if (File.Exists(poisonPath)) File.Delete(poisonPath);
            }
            catch
            {
            }

            try
            {
                var path = FilePath;
                if (!File.Exists(path)) return;

                var encrypted = File.ReadAllText(path);
                var json = EncryptionService.DecryptString(encrypted);
                if (string.IsNullOrWhiteSpace(json)) return;

                var records = JsonSerializer.Deserialize<Dictionary<string, TrophySetRecord>>(json, JsonOptionsProvider.CaseInsensitive);
                if (records is null) return;

                foreach (var kv in records)
                {
                    if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value is null) continue;
                    // A record with no trophies adds neither a cache entry nor an earned total,
                    // but its hidden IDs are still loaded.
                    if (kv.Value.Trophies is { Count: > 0 } trophies)
                    {
                        _detailCache[kv.Key] = trophies;
                        _lastDetailEarned[kv.Key] = kv.Value.EarnedTotal;
                    }

                    if (kv.Value.HiddenTrophyIds is not null)
                    {
                        foreach (var id in kv.Value.HiddenTrophyIds)
                            _hidden[HiddenKey(kv.Key, id)] = true;
                    }
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Example: stored 14 and current 15 give true; stored 14 and current 14 give false; an unknown
    /// ID gives true.
    /// </summary>
    public static bool NeedsDetailRefresh(string npCommunicationId, int currentEarnedTotal)
    {
        if (string.IsNullOrWhiteSpace(npCommunicationId)) return false;
        EnsureLoaded();

        return !_lastDetailEarned.TryGetValue(npCommunicationId, out var lastSeen)
            || lastSeen != currentEarnedTotal;
    }

    public static void MarkDetailRead(string npCommunicationId, int earnedTotal)
    {
        if (string.IsNullOrWhiteSpace(npCommunicationId)) return;
        EnsureLoaded();

        // Flush writes earned totals only for IDs that also have cached trophies, so a total
        // without a trophy list is not kept on disk.
        _lastDetailEarned[npCommunicationId] = earnedTotal;
        ScheduleFlush();
    }

    public static void CacheDetail(string npCommunicationId, List<PsnTrophy> trophies)
    {
        if (string.IsNullOrWhiteSpace(npCommunicationId)) return;
        // An empty list is ignored, so an existing cache entry is never cleared this way.
        if (trophies is null || trophies.Count == 0) return;
        EnsureLoaded();

        // Keeps the caller's list reference, so later changes the caller makes to that list show
        // up in the cache and in the next flush.
        _detailCache[npCommunicationId] = trophies;
        ScheduleFlush();
    }

    public static List<PsnTrophy>? GetCachedDetail(string npCommunicationId)
    {
        if (string.IsNullOrWhiteSpace(npCommunicationId)) return null;
        EnsureLoaded();

        return _detailCache.TryGetValue(npCommunicationId, out var trophies) && trophies is { Count: > 0 }
            ? trophies
            : null;
    }

    public static void RecordHidden(string npCommunicationId, IEnumerable<int> hiddenTrophyIds)
    {
        if (string.IsNullOrWhiteSpace(npCommunicationId) || hiddenTrophyIds is null) return;
        EnsureLoaded();

        foreach (var id in hiddenTrophyIds) _hidden[HiddenKey(npCommunicationId, id)] = true;
        ScheduleFlush();
    }

    public static bool IsHidden(string npCommunicationId, int trophyId)
    {
        if (string.IsNullOrWhiteSpace(npCommunicationId)) return false;
        EnsureLoaded();
        return _hidden.TryGetValue(HiddenKey(npCommunicationId, trophyId), out var v) && v;
    }

    /// <summary>
    /// The first caller sets the flag and starts a task. Calls made in the next ~2 s return at
    /// once, and that single flush writes all of their changes.
    /// </summary>
    private static void ScheduleFlush()
    {
        if (Interlocked.CompareExchange(ref _flushPending, 1, 0) != 0) return;
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(2000).ConfigureAwait(false); }
            catch { }
            // The flag is cleared before Flush runs, so a change made during the write schedules
            // another flush.
            Interlocked.Exchange(ref _flushPending, 0);
            Flush();
        });
    }

    /// <summary>
    /// Can also be called directly. It builds the snapshot and writes it under the same lock as
    /// loading.
    /// </summary>
    public static void Flush()
    {
        lock (_ioGate)
        {
            try
            {
                var records = new Dictionary<string, TrophySetRecord>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in _detailCache)
                {
                    if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value is null || kv.Value.Count == 0) continue;

                    var hidden = new List<int>();
                    foreach (var t in kv.Value)
                    {
                        // Only hidden IDs of trophies in the cached list are written; other hidden
                        // marks stay in memory only.
                        if (t is not null && _hidden.TryGetValue(HiddenKey(kv.Key, t.TrophyId), out var v) && v)
                            hidden.Add(t.TrophyId);
                    }

                    records[kv.Key] = new TrophySetRecord
                    {
                        EarnedTotal = _lastDetailEarned.TryGetValue(kv.Key, out var earned) ? earned : 0,
                        Trophies = kv.Value,
                        HiddenTrophyIds = hidden,
                    };
                }

                var json = JsonSerializer.Serialize(records, JsonOptionsProvider.Compact);
                var encrypted = EncryptionService.EncryptString(json);

                var finalPath = FilePath;
                var tempPath = finalPath + ".tmp";
                // The encrypted text goes to a temp file first, then replaces or becomes the store
                // file in one step.
                File.WriteAllText(tempPath, encrypted);
                if (File.Exists(finalPath))
                {
                    File.Replace(tempPath, finalPath, destinationBackupFileName: null);
                }
                else
                {
                    File.Move(tempPath, finalPath);
                }
            }
            catch
            {
            }
        }
    }
}
