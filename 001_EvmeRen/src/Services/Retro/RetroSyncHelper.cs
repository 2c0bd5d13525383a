/*
 * Serializes values to JSON and stores them as user sync documents through UserSyncClient, then
 * reads them back, swallowing failures so callers see no exception. Push methods return at once
 * and do the network work on a background task. Large lists are split by BuildShards under a byte
 * budget: the base key holds a manifest with the shard count and the shards sit at base.1 through
 * base.N, read back in order by PullChunkedAsync. PushChunkedIfNeverPushed writes the same layout
 * once per key, marking it backfilled only after every write succeeds.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Retro
{
    internal static class RetroSyncHelper
    {
        public static void PushFireAndForget<T>(string docKey, T value)
        {
            string json;
            // Serializing before Task.Run fixes the JSON at call time; a serialization failure
            // drops the push.
            try { json = JsonSerializer.Serialize(value, JsonOptionsProvider.Compact); }
            catch { return; }

            _ = Task.Run(async () =>
            {
                try { await UserSyncClient.PutDocAsync(docKey, json, CancellationToken.None).ConfigureAwait(false); }
                catch { }
            });
        }

        /// <summary>
        /// Returns null when the document is missing or blank, fails to deserialize, or the request
        /// throws; property names match case-insensitively.
        /// </summary>
        public static async Task<T?> TryPullAsync<T>(string docKey) where T : class
        {
            try
            {
                var json = await UserSyncClient.GetDocAsync(docKey, CancellationToken.None).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(json)) return null;
                return JsonSerializer.Deserialize<T>(json, JsonOptionsProvider.CaseInsensitive);
            }
            catch { return null; }
        }

        public static void PushChunkedFireAndForget<T>(string baseDocKey, IReadOnlyList<T> items, int maxBytesPerShard = 200_000)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    var shards = BuildShards(items, maxBytesPerShard);
                    var manifestJson = JsonSerializer.Serialize(new ChunkManifest { Count = shards.Count }, JsonOptionsProvider.Compact);
                    // The manifest is written first; if that put returns false no shard is sent.
                    if (!await UserSyncClient.PutDocAsync(baseDocKey, manifestJson, CancellationToken.None).ConfigureAwait(false)) return;
                    for (int i = 0; i < shards.Count; i++)
                    {
                        var json = JsonSerializer.Serialize(shards[i], JsonOptionsProvider.Compact);
                        await UserSyncClient.PutDocAsync($"{baseDocKey}.{i + 1}", json, CancellationToken.None).ConfigureAwait(false);
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// A missing manifest or a Count of 0 yields an empty list; a blank shard is skipped and
        /// later ones are still appended.
        /// </summary>
        public static async Task<List<T>> PullChunkedAsync<T>(string baseDocKey)
        {
            var result = new List<T>();
            try
            {
                var manifestJson = await UserSyncClient.GetDocAsync(baseDocKey, CancellationToken.None).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(manifestJson)) return result;
                var manifest = JsonSerializer.Deserialize<ChunkManifest>(manifestJson, JsonOptionsProvider.CaseInsensitive);
                var count = manifest?.Count ?? 0;
                for (int i = 1; i <= count; i++)
                {
                    var partJson = await UserSyncClient.GetDocAsync($"{baseDocKey}.{i}", CancellationToken.None).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(partJson)) continue;
                    var part = JsonSerializer.Deserialize<List<T>>(partJson, JsonOptionsProvider.CaseInsensitive);
                    if (part != null) result.AddRange(part);
                }
            }
            catch { }
            // result lives outside the try, so an exception part-way returns the items gathered so
            // far.
            return result;
        }

        public static void PushChunkedIfNeverPushed<T>(string baseDocKey, Func<IReadOnlyList<T>> itemsFactory, int maxBytesPerShard = 200_000)
        {
            // Nothing is pushed when the key is blank, the factory is null, the key is already
            // backfilled or no user is signed in.
            if (string.IsNullOrWhiteSpace(baseDocKey) || itemsFactory == null) return;
            if (EvmeRen.Helpers.Sync.SyncedStoreBridge.IsBackfilled(baseDocKey)) return;
            if (!EvmeRen.Helpers.Sync.SyncedStoreBridge.IsSignedIn()) return;
            _ = Task.Run(async () =>
            {
                try
                {
                    // The factory runs on the background task; a null list becomes empty, which
                    // BuildShards turns into one empty shard.
                    var items = itemsFactory() ?? new List<T>();
                    var shards = BuildShards(items, maxBytesPerShard);
                    var manifestJson = JsonSerializer.Serialize(new ChunkManifest { Count = shards.Count }, JsonOptionsProvider.Compact);
                    var ok = await UserSyncClient.PutDocAsync(baseDocKey, manifestJson, CancellationToken.None).ConfigureAwait(false);
                    // ok gates each further write, so the first failed put stops the loop and
                    // leaves the key unmarked for a later call.
                    for (int i = 0; ok && i < shards.Count; i++)
                    {
                        var json = JsonSerializer.Serialize(shards[i], JsonOptionsProvider.Compact);
                        ok = await UserSyncClient.PutDocAsync($"{baseDocKey}.{i + 1}", json, CancellationToken.None).ConfigureAwait(false);
                    }
                    if (ok) EvmeRen.Helpers.Sync.SyncedStoreBridge.MarkBackfilled(baseDocKey);
                }
                catch { }
            });
        }

        /// <summary>
        /// Greedy packing by JSON size: 2 bytes for brackets plus each item's UTF-8 length and 1
        /// for a comma. With max 12 and 4-byte items, two items reach 12 and a third would reach
        /// 17, so it starts a new shard.
        /// </summary>
        private static List<List<T>> BuildShards<T>(IReadOnlyList<T> items, int maxBytesPerShard)
        {
            var shards = new List<List<T>>();
            var current = new List<T>();
            var currentBytes = 2;
            foreach (var item in items)
            {
                int sz;
                // An item that cannot be serialized is left out of every shard.
                try { sz = JsonSerializer.SerializeToUtf8Bytes(item, JsonOptionsProvider.Compact).Length + 1; }
                catch { continue; }
                // The Count check lets an item larger than the budget form its own shard instead
                // of being dropped.
                if (current.Count > 0 && currentBytes + sz > maxBytesPerShard)
                {
                    shards.Add(current);
                    current = new List<T>();
                    currentBytes = 2;
                }
                current.Add(item);
                currentBytes += sz;
            }
            // Empty input still yields one empty shard, so the manifest count is never zero.
            if (current.Count > 0 || shards.Count == 0) shards.Add(current);
            return shards;
        }

        private sealed class ChunkManifest
        {
            public int Count { get; set; }
        }
    }
}
