using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Achievements;

/// <summary>
/// Persistent, account-independent record of hidden achievements the user has revealed.
/// Stored as an encrypted JSON array of "gameKey:achievementId" entries in
/// HR7VK.sysdat alongside the other encrypted local sysdat files.
/// </summary>
public static class HiddenAchievementRevealStore
{
    // --- in-memory cache -------------------------------------------------

    private static readonly ConcurrentDictionary<string, byte> _revealed =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Set before the file is read, so a read or decrypt failure still counts as loaded and is
    /// never retried this process; later flushes overwrite the file with whatever the set then
    /// holds.
    /// </summary>
    private static volatile bool _loaded;
    private static readonly object _ioGate = new();
    /// <summary>
    /// 1 while a debounced flush task is queued, 0 otherwise; switched only through Interlocked.
    /// </summary>
    private static int _flushPending;

    // --- file paths ------------------------------------------------------

    /// <summary>Resolved at call time so SettingsService data-folder overrides are honoured.</summary>
    private static string FilePath =>
        Path.Combine(SettingsService.GetDataFolderPath(), "HR7VK.sysdat");

    // --- key helpers -----------------------------------------------------

    private static string BuildKey(string gameKey, string achievementId)
        => gameKey + ':' + achievementId;

    // --- load ------------------------------------------------------------

    /// <summary>
    /// Reads the encrypted file once into the in-memory set. Idempotent — safe to call
    /// repeatedly; only the first real call does I/O. Also kicks off a one-shot
    /// background pull from the account server when there is no local data yet,
    /// so new/fresh installs seed from the cloud copy.
    /// </summary>
    private static void EnsureLoaded()
    {
        // Fast path without the lock; the volatile read lets callers after the first load skip
        // _ioGate entirely.
        if (_loaded) return;
        lock (_ioGate)
        {
            // Second check under the lock: two threads can both pass the first check, and only one
            // may read the file.
            if (_loaded) return;
            _loaded = true;

            try
            {
                string path = FilePath;
                if (!File.Exists(path))
                {
                    // No local file — try pulling from the account server so the
                    // first-install / cold-start case is seeded from the cloud.
                    TryHydrateFromServerInBackground();
                    return;
                }

                string content = File.ReadAllText(path);
                string decrypted = EncryptionService.DecryptString(content);
                // An empty decrypt result leaves the set empty and skips the account push below.
                if (string.IsNullOrWhiteSpace(decrypted)) return;

                var entries = JsonSerializer.Deserialize<List<string>>(
                    decrypted, Helpers.JsonOptionsProvider.CaseInsensitive);
                if (entries == null) return;

                foreach (var entry in entries)
                {
                    if (!string.IsNullOrWhiteSpace(entry))
                        _revealed[entry] = 0;
                }

                // Legacy local data with no server record yet: seed the account copy.
                Helpers.Sync.SyncedStoreBridge.PushIfNeverPushed(
                    SyncDocKey, () => JsonSerializer.Serialize(
                        new List<string>(_revealed.Keys),
                        Helpers.JsonOptionsProvider.Compact));
            }
            catch
            {
                // Corrupt / unreadable file — start with an empty set; the next flush overwrites it.
            }
        }
    }

    // --- server sync -----------------------------------------------------

    /// <summary>Generic account-sync doc key — one JSON string-array per install/account.</summary>
    private const string SyncDocKey = "content.hiddenachievements";

    /// <summary>Guards against spawning more than one background pull per process lifetime.</summary>
    private static int _serverPullStarted;

    private static async Task PushToServerAsync(string json)
    {
        try
        {
            await Services.Server.UserSyncClient.PutDocAsync(SyncDocKey, json)
                .ConfigureAwait(false);
        }
        catch
        {
            // Network / server error — ignore. The local file is already saved by Flush().
        }
    }

    /// <summary>
    /// One-shot background fetch: called from EnsureLoaded() only when no local file
    /// exists yet (new install or cold start). Merges any cloud entries into the
    /// in-memory set then schedules a flush so the merged set is persisted locally.
    /// </summary>
    private static void TryHydrateFromServerInBackground()
    {
        // Only the first caller gets past this; later cold starts in the same process do not fetch
        // again.
        if (Interlocked.CompareExchange(ref _serverPullStarted, 1, 0) != 0) return;

        _ = Task.Run(async () =>
        {
            try
            {
                string? json = await Services.Server.UserSyncClient.GetDocAsync(SyncDocKey)
                    .ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(json)) return;

                var entries = JsonSerializer.Deserialize<List<string>>(
                    json, Helpers.JsonOptionsProvider.CaseInsensitive);
                if (entries == null) return;

                bool added = false;
                foreach (var entry in entries)
                {
                    if (string.IsNullOrWhiteSpace(entry)) continue;
                    // TryAdd keeps entries the user set locally while the fetch was running; cloud
                    // data only adds keys and never removes them.
                    if (_revealed.TryAdd(entry, 0)) added = true;
                }
                // Flush only when the cloud copy added something, so an identical or empty server
                // copy writes nothing.
                if (added) ScheduleFlush();
            }
            catch
            {
                // Offline / server error — silently ignore.
            }
        });
    }

    // --- public API ------------------------------------------------------

    /// <summary>
    /// Returns true when the user has previously revealed the specified achievement
    /// for the given game. Reads from in-memory cache after the one-time disk load.
    /// </summary>
    public static bool IsRevealed(string gameKey, string achievementId)
    {
        // Blank arguments return false without loading the file, so the first real query still
        // does the load.
        if (string.IsNullOrWhiteSpace(gameKey) || string.IsNullOrWhiteSpace(achievementId))
            return false;

        EnsureLoaded();
        return _revealed.ContainsKey(BuildKey(gameKey, achievementId));
    }

    /// <summary>
    /// Marks or unmarks an achievement as revealed. Updates the in-memory cache
    /// immediately and schedules a debounced flush to disk so the UI stays responsive.
    /// </summary>
    public static void SetRevealed(string gameKey, string achievementId, bool revealed)
    {
        if (string.IsNullOrWhiteSpace(gameKey) || string.IsNullOrWhiteSpace(achievementId))
            return;

        EnsureLoaded();
        // Keys are case-sensitive (ordinal), so "Game:A1" and "game:A1" are separate reveals.
        var key = BuildKey(gameKey, achievementId);
        if (revealed)
            _revealed[key] = 0;
        else
            _revealed.TryRemove(key, out _);

        // Also scheduled when nothing changed, for example when removing a key that was not
        // present.
        ScheduleFlush();
    }

    // --- flush -----------------------------------------------------------

    /// <summary>
    /// Delays the actual disk write by ~1 s to debounce rapid consecutive calls.
    /// Uses an Interlocked gate so at most one background Task is pending at a time.
    /// </summary>
    private static void ScheduleFlush()
    {
        // Only one pending flush at a time — if one is already queued just return.
        if (Interlocked.CompareExchange(ref _flushPending, 1, 0) != 0) return;

        _ = Task.Run(async () =>
        {
            try { await Task.Delay(1000).ConfigureAwait(false); }
            catch { /* cancellation not used; safe to ignore */ }

            // Cleared before Flush, not after: a change made while Flush runs schedules a new
            // flush instead of being dropped.
            Interlocked.Exchange(ref _flushPending, 0);
            Flush();
        });
    }

    /// <summary>
    /// Writes the current in-memory set synchronously to the encrypted sysdat file.
    /// Called by ScheduleFlush after the debounce delay.
    /// </summary>
    public static void Flush()
    {
        // Lock _ioGate so we never write while another thread is initialising
        // via EnsureLoaded() (which also acquires _ioGate).
        lock (_ioGate)
        {
            try
            {
                // A snapshot of the concurrent keys; SetRevealed may keep changing the set during
                // serialisation without blocking.
                var entries = new List<string>(_revealed.Keys);
                string json = JsonSerializer.Serialize(entries, Helpers.JsonOptionsProvider.Compact);
                string encrypted = EncryptionService.EncryptString(json);

                string path = FilePath;
                string tmp = path + ".tmp";
                // Written to a side file first so a crash mid-write leaves the old file intact;
                // the Replace/Move below swaps it in.
                File.WriteAllText(tmp, encrypted);

                // File.Replace needs an existing destination, so the first save uses Move instead.
                if (File.Exists(path))
                    File.Replace(tmp, path, null);
                else
                    File.Move(tmp, path);

                // Fire-and-forget: push updated set to the account server (best-effort).
                _ = PushToServerAsync(json);
            }
            catch
            {
                // Non-fatal — in-memory cache is still intact for the session.
            }
        }
    }
}
