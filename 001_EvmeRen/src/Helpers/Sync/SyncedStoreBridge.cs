/*
 * Bridges local settings documents to the user sync server by document key. Push and the
 * conditional variants start their work without awaiting it and swallow exceptions, so callers
 * never block or fail on network trouble. PullIfLocalMissing fetches a cloud document only while
 * no local file exists and hands its flattened values to a callback. PushIfNeverPushed uploads
 * local state once per install and records a successful upload in a local flag store keyed by
 * document. ToJson and ParseJson convert between flat dictionaries and JSON objects.
 */
using System.Text.Json;
using EvmeRen.Services.Server;

namespace EvmeRen.Helpers.Sync
{
    public static class SyncedStoreBridge
    {
        /// <summary>
        /// The returned task is discarded, so the caller gets no success signal; a blank key or
        /// null JSON does nothing.
        /// </summary>
        public static void Push(string docKey, string json)
        {
            if (string.IsNullOrWhiteSpace(docKey) || json == null) return;
            _ = PushCoreAsync(docKey, json);
        }

        private static async Task PushCoreAsync(string docKey, string json)
        {
            try { await UserSyncClient.PutDocAsync(docKey, json); }
            catch { }
        }

        /// <summary>
        /// Only exceptions thrown while starting the call are caught here; a failure inside the
        /// returned task surfaces when the caller awaits it.
        /// </summary>
        public static Task<string?> PullAsync(string docKey, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(docKey)) return Task.FromResult<string?>(null);
            try { return UserSyncClient.GetDocAsync(docKey, ct); }
            catch { return Task.FromResult<string?>(null); }
        }

        // Backfill: only when the doc is missing locally. Never overwrite an existing
        // local settings file with older cloud data from another machine.
        public static void PullIfLocalMissing(
            string docKey,
            Func<bool> localFileExists,
            Action<Dictionary<string, object>> apply)
        {
            if (string.IsNullOrWhiteSpace(docKey) || localFileExists == null || apply == null) return;
            _ = PullIfLocalMissingCoreAsync(docKey, localFileExists, apply);
        }

        private static async Task PullIfLocalMissingCoreAsync(
            string docKey,
            Func<bool> localFileExists,
            Action<Dictionary<string, object>> apply)
        {
            try
            {
                // The existence check runs both before and after the download because a local file
                // may appear while the request is in flight, and the second check keeps that file
                // from being overwritten.
                if (localFileExists()) return;

                string? json = await UserSyncClient.GetDocAsync(docKey);
                if (string.IsNullOrWhiteSpace(json)) return;

                if (localFileExists()) return;

                var values = ParseJson(json!);
                // An empty document or one whose root is not an object gives zero values, and
                // apply is then not called.
                if (values.Count == 0) return;

                apply(values);
            }
            catch { }
        }

        // One-shot backfill flags, one per docKey.
        private static readonly IsolatedSettingsStore _backfillRecord =
            new IsolatedSettingsStore("BKX3W.sysdat", Array.Empty<string>());

        /// <summary>
        /// Each document gets its own flag, stored as "done:" followed by the key.
        /// </summary>
        private static string BackfillFlagKey(string docKey) => "done:" + docKey;

        internal static bool IsBackfilled(string docKey) =>
            !string.IsNullOrWhiteSpace(docKey)
            && _backfillRecord.Get<bool>(BackfillFlagKey(docKey), false);

        internal static void MarkBackfilled(string docKey)
        {
            if (string.IsNullOrWhiteSpace(docKey)) return;
            _backfillRecord.Set(BackfillFlagKey(docKey), true);
        }

        // A never-pushed docKey is zero docs on the server, so push the caller's
        // latest local state once per install. Gated on a signed-in session so
        // unsignedin startup stays network-free and its backfill flag is not spent.
        internal static bool IsSignedIn()
        {
            try
            {
                // Uses the ServerAuthBridge registered in the service container when one is
                // available, otherwise a new instance; any exception counts as signed out.
                var bridge = App.Services?.GetService<ServerAuthBridge>() ?? new ServerAuthBridge();
                return bridge.IsSignedIn;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The checks run in order: blank input, an existing flag, then sign-in.
        /// </summary>
        public static void PushIfNeverPushed(string docKey, Func<string> jsonFactory)
        {
            if (string.IsNullOrWhiteSpace(docKey) || jsonFactory == null) return;
            if (IsBackfilled(docKey)) return;
            if (!IsSignedIn()) return;
            _ = PushIfNeverPushedCoreAsync(docKey, jsonFactory);
        }

        private static async Task PushIfNeverPushedCoreAsync(string docKey, Func<string> jsonFactory)
        {
            try
            {
                // jsonFactory runs on the calling thread before the first await; a null result
                // leaves the flag unset, so a later call tries again.
                string? json = jsonFactory();
                if (json == null) return;
                // Only record the backfill once the server acknowledged the one-shot
                // push: a transient upload failure leaves it to be retried.
                bool ok = await UserSyncClient.PutDocAsync(docKey, json).ConfigureAwait(false);
                if (ok) MarkBackfilled(docKey);
            }
            catch { }
        }

        public static string ToJson(IReadOnlyDictionary<string, object?> values) =>
            JsonSerializer.Serialize(values);

        /// <summary>
        /// Flattens one level of a JSON object with ordinal keys. Strings stay strings, booleans
        /// become bool, every number becomes a double, and arrays become string lists in which
        /// non-string items turn into empty strings; nested objects and nulls are skipped. For
        /// example, {"a":1,"b":["x",2]} gives a=1.0 and b=["x",""]. Malformed JSON or a non-object
        /// root yields an empty dictionary.
        /// </summary>
        public static Dictionary<string, object?> ParseJson(string json)
        {
            var result = new Dictionary<string, object?>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(json)) return result;
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return result;
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    switch (prop.Value.ValueKind)
                    {
                        case JsonValueKind.String:
                            result[prop.Name] = prop.Value.GetString() ?? "";
                            break;
                        case JsonValueKind.True:
                            result[prop.Name] = true;
                            break;
                        case JsonValueKind.False:
                            result[prop.Name] = false;
                            break;
                        case JsonValueKind.Number:
                            result[prop.Name] = prop.Value.GetDouble();
                            break;
                        case JsonValueKind.Array:
                            var list = new List<string>();
                            foreach (var item in prop.Value.EnumerateArray())
                                list.Add(item.ValueKind == JsonValueKind.String ? (item.GetString() ?? "") : "");
                            result[prop.Name] = list;
                            break;
                    }
                }
            }
            catch { }
            return result;
        }
    }
}
