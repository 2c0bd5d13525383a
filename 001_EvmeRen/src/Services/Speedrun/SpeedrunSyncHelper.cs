using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Sync;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Speedrun;

/// <summary>Fire-and-forget JSON document push/pull for the speedrun sync hooks.
/// Pushes fail silently; pulls never abort the local load.</summary>
internal static class SpeedrunSyncHelper
{
    /// <summary>
    /// Serialization runs on the caller's thread so the value is captured now, before later changes
    /// to it; only the upload runs in the background.
    /// </summary>
    public static void PushFireAndForget<T>(string docKey, T value)
    {
        string json;
        try { json = JsonSerializer.Serialize(value, JsonOptionsProvider.Compact); }
        catch { return; }
        _ = Task.Run(async () =>
        {
            try { await UserSyncClient.PutDocAsync(docKey, json).ConfigureAwait(false); }
            catch { /* silent */ }
        });
    }

    public static async Task<T?> TryPullAsync<T>(string docKey) where T : class
    {
        try
        {
            var json = await UserSyncClient.GetDocAsync(docKey).ConfigureAwait(false);
            // An empty or missing document reads as null, the same as a failure, so callers cannot
            // tell "absent" from "error".
            if (string.IsNullOrWhiteSpace(json)) return null;
            return JsonSerializer.Deserialize<T>(json, JsonOptionsProvider.CaseInsensitive);
        }
        catch { return null; }
    }

    /// <summary>Pushes a large collection as size-capped JSON-array shards under
    /// <c>base.1</c>..<c>base.N</c>, plus a manifest document <c>base</c> holding <c>{ "count": N }</c>.
    /// Shards are only pushed after the manifest PUT succeeds; any failure is silent.</summary>
    public static void PushChunkedFireAndForget<T>(string baseDocKey, IReadOnlyList<T> items, int maxBytesPerShard = 200_000)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var shards = BuildShards(items, maxBytesPerShard);
                var manifestJson = JsonSerializer.Serialize(new ChunkManifest { Count = shards.Count }, JsonOptionsProvider.Compact);
                // If the manifest PUT fails, no shards are sent, so the server never gets shards
                // without a manifest. A failed shard PUT is ignored and the rest still go.
                if (!await UserSyncClient.PutDocAsync(baseDocKey, manifestJson).ConfigureAwait(false)) return;
                for (int i = 0; i < shards.Count; i++)
                {
                    var json = JsonSerializer.Serialize(shards[i], JsonOptionsProvider.Compact);
                    await UserSyncClient.PutDocAsync(baseDocKey + "." + (i + 1), json).ConfigureAwait(false);
                }
            }
            catch { /* silent */ }
        });
    }

    /// <summary>Pulls a chunked collection back (<c>base</c> manifest + <c>base.1</c>..<c>base.N</c>
    /// shards, in index order). On a failure, returns whatever was collected so far.</summary>
    public static async Task<List<T>> PullChunkedAsync<T>(string baseDocKey)
    {
        var result = new List<T>();
        try
        {
            var manifestJson = await UserSyncClient.GetDocAsync(baseDocKey).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(manifestJson)) return result;
            var manifest = JsonSerializer.Deserialize<ChunkManifest>(manifestJson, JsonOptionsProvider.CaseInsensitive);
            int count = manifest?.Count ?? 0;
            // Shards are read in index order; a missing shard is skipped, so a partial collection
            // is returned rather than nothing.
            for (int i = 1; i <= count; i++)
            {
                var partJson = await UserSyncClient.GetDocAsync(baseDocKey + "." + i).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(partJson)) continue;
                var part = JsonSerializer.Deserialize<List<T>>(partJson, JsonOptionsProvider.CaseInsensitive);
                if (part is not null) result.AddRange(part);
            }
        }
        catch { }
        return result;
    }

    /// <summary>One-time backfill push for chunked collections.
    /// At most once per base key (<see cref="SyncedStoreBridge.MarkBackfilled"/>):
    /// marks only when the manifest AND every shard PUT succeed — a throwing factory or any
    /// failed PUT leaves the mark unset so a later call retries the complete push. No-op when
    /// signed out; silent otherwise.</summary>
    public static void PushChunkedIfNeverPushed<T>(string baseDocKey,
        System.Func<IReadOnlyList<T>> itemsFactory, int maxBytesPerShard = 200_000)
    {
        if (string.IsNullOrWhiteSpace(baseDocKey) || itemsFactory is null) return;
        // Checked before sign-in, so a key already backfilled never touches the network again.
        if (SyncedStoreBridge.IsBackfilled(baseDocKey)) return;
        if (!SyncedStoreBridge.IsSignedIn()) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // The factory runs on the background thread, so it must be safe to call off the UI
                // thread.
                var items = itemsFactory() ?? new List<T>();
                var shards = BuildShards(items, maxBytesPerShard);
                var manifestJson = JsonSerializer.Serialize(
                    new ChunkManifest { Count = shards.Count }, JsonOptionsProvider.Compact);
                var ok = await UserSyncClient.PutDocAsync(baseDocKey, manifestJson).ConfigureAwait(false);
                // The loop stops at the first failed PUT, so ok stays false and the mark is not
                // set.
                for (int i = 0; ok && i < shards.Count; i++)
                {
                    var json = JsonSerializer.Serialize(shards[i], JsonOptionsProvider.Compact);
                    ok = await UserSyncClient.PutDocAsync(baseDocKey + "." + (i + 1), json).ConfigureAwait(false);
                }
                if (ok) SyncedStoreBridge.MarkBackfilled(baseDocKey);
            }
            catch { /* silent — retried on the next eligible call */ }
        });
    }

    /// <summary>
    /// Greedy packing: an item joins the current shard unless that would pass the cap. Example with
    /// a 200 000 cap: 2 + 150 001 fits, and adding another 60 001 would reach 210 004, so a new
    /// shard starts.
    /// </summary>
    private static List<List<T>> BuildShards<T>(IReadOnlyList<T> items, int maxBytesPerShard)
    {
        var shards = new List<List<T>>();
        var cur = new List<T>();
        // 2 counts the enclosing brackets; each item adds its own bytes plus 1 for a comma.
        int curBytes = 2; // []
        foreach (var item in items)
        {
            int itemBytes;
            // An item that cannot be serialized is dropped from every shard rather than failing
            // the whole push.
            try { itemBytes = JsonSerializer.SerializeToUtf8Bytes(item, JsonOptionsProvider.Compact).Length + 1; }
            catch { continue; }
            // The cur.Count check means a single item larger than the cap still gets a shard of
            // its own instead of looping.
            if (cur.Count > 0 && curBytes + itemBytes > maxBytesPerShard)
            {
                shards.Add(cur);
                cur = new List<T>();
                curBytes = 2;
            }
            cur.Add(item);
            curBytes += itemBytes;
        }
        // An empty input still yields one empty shard, so the manifest count is 1 and a pull
        // returns an empty list.
        if (cur.Count > 0 || shards.Count == 0) shards.Add(cur);
        return shards;
    }

    private sealed class ChunkManifest
    {
        public int Count { get; set; }
    }
}
