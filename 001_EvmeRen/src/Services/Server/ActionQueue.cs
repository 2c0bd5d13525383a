/*
 * Keeps a durable, encrypted queue of form POSTs to the server and delivers them later. Enqueue
 * and EnqueueRange add to an in-memory queue and then write a snapshot to disk in the background.
 * TakeMatching lets callers pull out items by path, and DrainAsync sends each item with the
 * current bearer token. Outcomes differ: success raises ActionDrained, 401 triggers one token
 * refresh, 429 sets a cooldown, and other failures count toward an attempt cap. The file is read
 * once in the constructor and rewritten after each change, and a static lock serializes all file
 * access across instances.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Server;

public sealed class ActionQueue
{
    /// <summary>
    /// One pending request, serialized as-is to the queue file. Attempts survives restarts, so the
    /// retry cap spans sessions.
    /// </summary>
    public sealed class QueuedAction
    {
        public string Path { get; set; } = "";
        public Dictionary<string, string> Form { get; set; } = new();
        public DateTime EnqueuedUtc { get; set; }
        public int Attempts { get; set; }
    }

    private readonly ServerAuthBridge _auth;
    private readonly L6DB2Cache _cache;
    /// <summary>
    /// Owns the live queue, and the file is only a snapshot of it. Every mutation ends with a
    /// persist so a restart reloads the same items.
    /// </summary>
    private readonly ConcurrentQueue<QueuedAction> _mem = new();
    private static string QueuePath => Path.Combine(SettingsService.GetDataFolderPath(), "AQ7KX.sysdat");
    /// <summary>
    /// Static, so every instance shares one lock for the one file path. Reads and writes never
    /// interleave.
    /// </summary>
    private static readonly SemaphoreSlim FileLock = new(1, 1);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Set only by a 429 response. Until then DrainAsync returns 0 without sending anything.
    /// </summary>
    private DateTime _cooldownUntilUtc = DateTime.MinValue;
    private const int MaxQueued = 5000;

    /// <summary>
    /// Moves a queue file from the per-user local app-data folder into the data folder, but only
    /// when no file exists there yet, so an existing queue is never overwritten. Any IO failure is
    /// ignored and the queue simply starts from whatever is at QueuePath.
    /// </summary>
    static ActionQueue()
    {
        try
        {
            string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EvmeRen", "actions.queue.sysdat");
            if (File.Exists(old) && !File.Exists(QueuePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(QueuePath)!);
                File.Move(old, QueuePath);
            }
        }
        catch { }
    }

    /// <summary>Raised after a queued action is accepted server-side, with the
    /// award figures parsed from the response.</summary>
    public event Action<DrainedAction>? ActionDrained;

    public readonly record struct DrainedAction(string Path, IReadOnlyDictionary<string, string> Form,
        bool Ok, long AwardedCr, long AwardedXp, long AwardedGs);

    public ActionQueue(ServerAuthBridge auth, L6DB2Cache cache)
    {
        _auth = auth; _cache = cache;
        // The file is loaded synchronously here, so items saved in an earlier run are present
        // before the first Enqueue or DrainAsync.
        LoadFromDisk();
    }

    public int Count => _mem.Count;

    public void Enqueue(string path, Dictionary<string, string> form) =>
        Enqueue(path, form, allowDuplicates: false);

    /// <summary>Enqueues an action. Append-only actions (awards, claims) pass
    /// allowDuplicates: true so a resend is never collapsed away.</summary>
    public void Enqueue(string path, Dictionary<string, string> form, bool allowDuplicates)
    {
        // Dedupe runs before the size check. When the queue holds MaxQueued items the new action
        // is dropped silently rather than evicting an older one.
        if (!allowDuplicates && IsAlreadyQueued(path, form)) return;
        if (_mem.Count >= MaxQueued) return;
        // The form is copied, so later edits by the caller to its dictionary do not change the
        // queued request.
        _mem.Enqueue(new QueuedAction { Path = path, Form = new(form), EnqueuedUtc = DateTime.UtcNow });
        PersistAsync();
    }

    /// <summary>Whether the queue already holds this action. Purchases compare by
    /// their idempotencyKey; everything else compares path plus the full form, so
    /// a retry of the same request is dropped while a collection that gained
    /// entries since the last queue (a different hash) still enqueues.</summary>
    private bool IsAlreadyQueued(string path, Dictionary<string, string> form)
    {
        form.TryGetValue("idempotencyKey", out string? idem);
        foreach (var q in _mem)
        {
            if (!string.Equals(q.Path, path, StringComparison.OrdinalIgnoreCase)) continue;
            // With an idempotencyKey present, only a queued item carrying the same key counts as a
            // duplicate. A queued item without a key never matches, even if every other field is
            // equal.
            if (!string.IsNullOrEmpty(idem))
            {
                if (q.Form.TryGetValue("idempotencyKey", out string? qi)
                    && string.Equals(qi, idem, StringComparison.Ordinal)) return true;
                continue;
            }
            // The count check, together with the per-key lookup below, makes the comparison exact:
            // a queued form with extra or missing keys is not a match.
            if (q.Form.Count != form.Count) continue;
            bool same = true;
            foreach (var kv in form)
            {
                if (!q.Form.TryGetValue(kv.Key, out string? v) || !string.Equals(v, kv.Value, StringComparison.Ordinal))
                { same = false; break; }
            }
            if (same) return true;
        }
        return false;
    }

    /// <summary>Removes and returns every queued action whose path matches,
    /// preserving the rest. Callers that have a fresh live equivalent use this to
    /// replace the stale copy and flush with a single request.</summary>
    public List<QueuedAction> TakeMatching(string path)
    {
        var kept = new List<QueuedAction>();
        var taken = new List<QueuedAction>();
        // The queue is emptied and rebuilt because ConcurrentQueue cannot remove from the middle.
        // Kept items are re-added in their original order.
        while (_mem.TryDequeue(out var item))
        {
            if (string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase)) taken.Add(item);
            else kept.Add(item);
        }
        foreach (var item in kept) _mem.Enqueue(item);
        if (taken.Count > 0) PersistAsync();
        return taken;
    }

    /// <summary>Re-enqueues previously removed actions (e.g. a displaced purchase
    /// whose live replacement could not be delivered).</summary>
    public void EnqueueRange(IEnumerable<QueuedAction> items)
    {
        bool any = false;
        foreach (var item in items) { _mem.Enqueue(item); any = true; }
        if (any) PersistAsync();
    }

    /// <summary>Drains the queue while the user has a valid server token.
    /// Returns the number of actions accepted. Failed actions are retried on
    /// later passes until they reach the attempt cap; on 429 the rest of the
    /// queue waits out a cooldown; on 401 the token is refreshed once and the
    /// remaining queue retried.</summary>
    public async Task<int> DrainAsync(CancellationToken ct = default)
    {
        string? token = _auth.AccessToken;
        // Without a token nothing is sent and the queue stays untouched.
        if (string.IsNullOrEmpty(token)) return 0;
        if (DateTime.UtcNow < _cooldownUntilUtc) return 0;

        bool refreshedThisPass = false;
        int drained = 0;
        var requeued = new List<QueuedAction>();

        // Each item is dequeued once per pass. Items to retry collect in requeued and only go back
        // into the queue after the loop, so a failing item is not resent within the same pass.
        while (_mem.TryDequeue(out var item))
        {
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Post, "https://server.example" + item.Path)
                {
                    Content = new FormUrlEncodedContent(item.Form)
                };
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                // Purchases are signed with an HMAC over
                // itemKey:idempotencyKey:ts using this user's hmac key
                // (from L6DB2Cache), stamped as X-EvmeRen-Purchase-* headers.
                // Every other path stays unsigned.
                if (string.Equals(item.Path, "/api/store/purchase", StringComparison.OrdinalIgnoreCase))
                {
                    // If the cache has no key, or the form lacks itemKey or idempotencyKey, the
                    // purchase is sent without signature headers.
                    string? hmacKeyB64 = _cache.Current?.PurchaseHmacKey;
                    if (!string.IsNullOrEmpty(hmacKeyB64)
                        && item.Form.TryGetValue("itemKey", out string? purchaseItemKey)
                        && item.Form.TryGetValue("idempotencyKey", out string? purchaseIdem))
                    {
                        try
                        {
                            byte[] userKey = Convert.FromBase64String(hmacKeyB64);
                            long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                            string message = $"{purchaseItemKey}:{purchaseIdem}:{ts}";
                            byte[] mac = System.Security.Cryptography.HMACSHA256.HashData(userKey, System.Text.Encoding.UTF8.GetBytes(message));
                            req.Headers.Add("X-EvmeRen-Purchase-Timestamp", ts.ToString());
                            req.Headers.Add("X-EvmeRen-Purchase-Signature", Convert.ToBase64String(mac));
                        }
                        catch { }
                    }
                }

                using var resp = await Http.SendAsync(req, ct);
                int code = (int)resp.StatusCode;
                if (code is >= 200 and < 300)
                {
                    drained++;
                    if (ActionDrained is not null)
                    {
                        // The body is read only when someone is subscribed. A read or handler
                        // failure never undoes the success count.
                        try { RaiseDrained(item, await resp.Content.ReadAsStringAsync(ct)); } catch { }
                    }
                    continue;
                }
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // Park this item and every remaining one, attempt one refresh,
                    // then either retry the parked set or give up cleanly.
                    requeued.Add(item);
                    while (_mem.TryDequeue(out var rest)) requeued.Add(rest);
                    // Only the first 401 in a pass may refresh. A second 401 after a successful
                    // refresh falls straight to break, leaving everything parked.
                    bool refreshOk = !refreshedThisPass && await _auth.RefreshAsync(ct);
                    if (refreshOk)
                    {
                        refreshedThisPass = true;
                        string? fresh = _auth.AccessToken;
                        if (!string.IsNullOrEmpty(fresh))
                        {
                            // The parked set, which also includes items that failed earlier in
                            // this pass, goes back into the live queue. Those items get another
                            // try under the new token, still bounded by their attempt count.
                            foreach (var r in requeued) _mem.Enqueue(r);
                            requeued.Clear();
                            token = fresh;
                            continue;
                        }
                    }
                    break;
                }
                if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                {
                    requeued.Add(item);
                    TimeSpan wait = TimeSpan.FromSeconds(15);
                    // A positive Retry-After delta wins, then a future Retry-After date, otherwise
                    // 15 seconds. For example, a delta of 600 seconds is clamped to the 5-minute
                    // ceiling below.
                    if (resp.Headers.RetryAfter?.Delta is { } d && d > TimeSpan.Zero) wait = d;
                    else if (resp.Headers.RetryAfter?.Date is { } when)
                    {
                        var until = when - DateTimeOffset.UtcNow;
                        if (until > TimeSpan.Zero) wait = until;
                    }
                    if (wait > TimeSpan.FromMinutes(5)) wait = TimeSpan.FromMinutes(5);
                    _cooldownUntilUtc = DateTime.UtcNow + wait;
                    while (_mem.TryDequeue(out var rest)) requeued.Add(rest);
                    break;
                }
                item.Attempts++;
                // An item is kept while its attempt count stays below 8. One failing at attempt 7
                // reaches 8 and is discarded.
                if (item.Attempts < 8) requeued.Add(item);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // A cancelled pass charges no attempt; this item and the rest stay queued.
                if (!requeued.Contains(item)) requeued.Add(item);
                while (_mem.TryDequeue(out var rest)) requeued.Add(rest);
                break;
            }
            catch
            {
                item.Attempts++;
                if (item.Attempts < 8) requeued.Add(item);
            }
        }
        foreach (var r in requeued) _mem.Enqueue(r);
        // Awaited rather than fire-and-forget, so the file matches the queue by the time the drain
        // count is returned.
        await PersistAsyncCore();
        return drained;
    }

    /// <summary>
    /// Builds the event payload from the response body. A missing or non-boolean ok yields false,
    /// and missing or non-integer award fields yield 0. Unparseable JSON still raises the event
    /// with those defaults. Handler exceptions are swallowed so one subscriber cannot break the
    /// drain.
    /// </summary>
    private void RaiseDrained(QueuedAction item, string body)
    {
        var handler = ActionDrained;
        if (handler is null) return;
        bool ok = false;
        long awardedCr = 0, awardedXp = 0, awardedGs = 0;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("ok", out var okEl) && (okEl.ValueKind == JsonValueKind.True || okEl.ValueKind == JsonValueKind.False))
                ok = okEl.GetBoolean();
            if (root.TryGetProperty("awardedCr", out var cr) && cr.TryGetInt64(out long vCr)) awardedCr = vCr;
            if (root.TryGetProperty("awardedXp", out var xp) && xp.TryGetInt64(out long vXp)) awardedXp = vXp;
            if (root.TryGetProperty("awardedGs", out var gs) && gs.TryGetInt64(out long vGs)) awardedGs = vGs;
        }
        catch { }
        try { handler(new DrainedAction(item.Path, item.Form, ok, awardedCr, awardedXp, awardedGs)); }
        catch { }
    }

    private void LoadFromDisk()
    {
        try
        {
            if (!File.Exists(QueuePath)) return;
            // A blocking Wait is used because this runs from the constructor. Any read, decrypt or
            // JSON failure leaves the queue empty instead of throwing.
            FileLock.Wait();
            try
            {
                var blob = File.ReadAllBytes(QueuePath);
                // Decrypt returns null for a short, altered or wrongly keyed file, which is
                // treated like no file.
                var json = Decrypt(blob);
                if (json is null) return;
                var items = JsonSerializer.Deserialize<List<QueuedAction>>(json);
                if (items is null) return;
                foreach (var item in items) _mem.Enqueue(item);
            }
            finally { FileLock.Release(); }
        }
        catch { }
    }

    /// <summary>
    /// Fire-and-forget wrapper for synchronous callers. Exceptions are swallowed because nothing
    /// awaits them.
    /// </summary>
    private async void PersistAsync()
    {
        try { await PersistAsyncCore(); } catch { }
    }

    private async Task PersistAsyncCore()
    {
        await FileLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(QueuePath)!);
            // The snapshot is taken inside the lock, so the last writer to acquire it stores the
            // queue as it stood at that moment.
            var snapshot = _mem.ToArray();
            var json = JsonSerializer.SerializeToUtf8Bytes(snapshot);
            var blob = Encrypt(json);
            await File.WriteAllBytesAsync(QueuePath, blob);
        }
        catch { }
        finally { FileLock.Release(); }
    }

    // ─── Encryption ──────────────────────────────────────────────
    // AES-GCM 256 with a dedicated per-purpose key.
    private static byte[] Encrypt(byte[] plain)
    {
        // Encrypt and Decrypt both go through DeriveKey, so they share one key.
        var key = DeriveKey();
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var ct = new byte[plain.Length];
        using (var gcm = new AesGcm(key, 16))
            gcm.Encrypt(nonce, plain, ct, tag);

        // [nonce 12][tag 16][cipher]
        var blob = new byte[12 + 16 + ct.Length];
        Buffer.BlockCopy(nonce, 0, blob, 0, 12);
        Buffer.BlockCopy(tag, 0, blob, 12, 16);
        Buffer.BlockCopy(ct, 0, blob, 28, ct.Length);
        return blob;
    }

    private static string? Decrypt(byte[] blob)
    {
        // Anything shorter than nonce plus tag cannot be a valid blob.
        if (blob.Length < 28) return null;
        try
        {
            var key = DeriveKey();
            var nonce = new byte[12];
            var tag = new byte[16];
            var ct = new byte[blob.Length - 28];
            Buffer.BlockCopy(blob, 0, nonce, 0, 12);
            Buffer.BlockCopy(blob, 12, tag, 0, 16);
            Buffer.BlockCopy(blob, 28, ct, 0, ct.Length);
            var plain = new byte[ct.Length];
            using (var gcm = new AesGcm(key, 16))
                gcm.Decrypt(nonce, ct, tag, plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return null; }
    }

    private static byte[] DeriveKey()
    {
        return EvmeRen.Services.Security.EncryptionService.DeriveStablePurposeKey("ActionQueue");
    }
}
