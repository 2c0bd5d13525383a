using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Server;

/// <summary>
/// Fire-and-forget client for the activity backend. Every method swallows
/// network failures so app behavior never depends on the server being reachable.
/// </summary>
public sealed class ServerActivityClient
{
    /// <summary>
    /// One shared HttpClient for every call; the 15 second timeout surfaces as an exception, which
    /// each caller catches.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private const string EventPath = "/api/actions/event";
    private const string BulkEventPath = "/api/actions/events-bulk";
    private const string SessionStartPath = "/api/actions/session/start";
    private const string SessionHeartbeatPath = "/api/actions/session/heartbeat";
    private const string SessionEndPath = "/api/actions/session/end";

    // Heartbeat cadence for the long-lived app session.
    private const int HeartbeatSeconds = 60;

    private readonly ServerAuthBridge _auth;
    private readonly ActionQueue _queue;

    // App session state.
    private long? _sessionId;
    private System.Threading.Timer? _heartbeatTimer;
    /// <summary>
    /// Keys compare case-insensitively, so page names differing only by case share one cooldown.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastPageVisitUtc =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _pageLock = new();

    // Serializes queue flushes so two callers can never drain + POST + requeue
    // the same backlog at once.
    private readonly SemaphoreSlim _flushGate = new(1, 1);

    public ServerActivityClient(ServerAuthBridge auth, ActionQueue queue)
    {
        _auth = auth;
        _queue = queue;
    }

    /// <summary>
    /// Id of the currently open app session. Null when signed out or before the
    /// start call returns.
    /// </summary>
    public long? CurrentSessionId => _sessionId;

    /// <summary>
    /// Sends a single event to the server. Without an access token the event is
    /// queued for later when a refresh token is still held; otherwise it is dropped.
    /// </summary>
    public async Task<bool> RecordEventAsync(
        string eventType,
        string? eventDetail = null,
        string? idempotencyKey = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(eventType)) return false;

        // Form field names here are read back by FlushPendingEventsAsync when it rebuilds queued
        // events for the bulk endpoint.
        var form = new Dictionary<string, string> { ["eventType"] = eventType };
        if (!string.IsNullOrEmpty(eventDetail)) form["eventDetail"] = eventDetail!;
        // Stamp the open app session id, if any.
        if (_sessionId is long sid) form["sessionId"] = sid.ToString();
        if (!string.IsNullOrEmpty(idempotencyKey)) form["idempotencyKey"] = idempotencyKey!;

        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token))
        {
            // With no idempotency key the queue is asked to dedup; a keyed event is left to
            // server-side dedup by its key.
            if (!string.IsNullOrEmpty(_auth.RefreshToken)) _queue.Enqueue(EventPath, form, allowDuplicates: !string.IsNullOrEmpty(idempotencyKey));
            return false;
        }
        return await PostEventAsync(form, token, retryOn401: true, ct);
    }

    private async Task<bool> PostEventAsync(
        Dictionary<string, string> form, string token, bool retryOn401, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, ServerAuthBridge.BaseUrl + EventPath)
            {
                Content = new FormUrlEncodedContent(form),
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
            // Only one refresh-and-retry per send: the recursive call passes retryOn401 false, so
            // a second 401 returns false without looping.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && retryOn401)
            {
                if (await _auth.RefreshAsync(ct))
                {
                    var fresh = _auth.AccessToken;
                    // A refresh that succeeds but leaves no access token falls through to false,
                    // and the event is not queued.
                    if (!string.IsNullOrEmpty(fresh)) return await PostEventAsync(form, fresh, retryOn401: false, ct);
                }
                return false;
            }
            var ok = resp.IsSuccessStatusCode;
            // Only 429 and 5xx are worth retrying; any other failure is a permanent
            // reject and is dropped. A game_added event is never requeued here.
            bool worthRetrying = ((int)resp.StatusCode == 429 || (int)resp.StatusCode >= 500);
            // A game_added event is dropped on 429 or 5xx rather than queued, but the
            // transport-failure catch below still queues it.
            if (!ok && worthRetrying
                && form.TryGetValue("eventType", out var droppedType)
                && droppedType != "game_added")
                _queue.Enqueue(EventPath, form, allowDuplicates: form.ContainsKey("idempotencyKey"));

            // A successful response may carry a progression snapshot; hand it to
            // PendingActionsApplier.
            if (ok)
            {
                try { ApplyProgressionFromResponse(await resp.Content.ReadAsStringAsync(ct)); } catch { /* never fail */ }
            }

            return ok;
        }
        catch
        {
            // Timeouts, cancellation and network errors all land here, so every event type is
            // queued, unlike the status-code path above.
            _queue.Enqueue(EventPath, form, allowDuplicates: form.ContainsKey("idempotencyKey"));
            return false;
        }
    }

    /// <summary>
    /// Hands a top-level <c>progression</c> object from an /event response body to
    /// <see cref="PendingActionsApplier"/> as a synthetic progression_update (cloned
    /// out of the disposed JSON document). No progression object or no applier: no-op.
    /// </summary>
    private static void ApplyProgressionFromResponse(string body)
    {
        // The substring check skips JSON parsing for the common response with no progression data.
        if (string.IsNullOrEmpty(body) || body.IndexOf("progression", StringComparison.Ordinal) < 0) return;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("progression", out var prog) || prog.ValueKind != JsonValueKind.Object) return;
            var applier = App.Services?.GetService<PendingActionsApplier>();
            if (applier == null) return;
            // Payload is cloned because the JsonDocument is disposed when this method returns,
            // while ApplyOneAsync may still be running.
            _ = applier.ApplyOneAsync(new PendingActionsApplier.PendingAction
            {
                Id = null,
                Type = "progression_update",
                Payload = prog.Clone(),
            }, default);
        }
        catch { /* never fail the send path */ }
    }

    /// <summary>
    /// Replays queued /event actions in chunks of up to 500 per request via
    /// <see cref="BulkEventPath"/>. Any chunk that fails is queued again for a later
    /// retry. Each chunk carries its per-event idempotency keys.
    /// </summary>
    public async Task FlushPendingEventsAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(_auth.AccessToken)) return;
        // A zero timeout means a concurrent caller returns at once instead of waiting, so each
        // backlog is sent by only one flush.
        if (!await _flushGate.WaitAsync(0, ct)) return;   // another flush is already running
        try
        {
            // The matching items leave the queue here; anything not requeued below is gone,
            // including items dropped when an exception skips the requeue.
            var items = _queue.TakeMatching(EventPath);
            if (items.Count == 0) return;

            var failed = new List<ActionQueue.QueuedAction>();
            // Chunks of 500: 1,234 queued items go as three requests of 500, 500 and 234.
            for (int i = 0; i < items.Count; i += 500)
            {
                var slice = items.GetRange(i, Math.Min(500, items.Count - i));
                var arr = new List<Dictionary<string, string?>>(slice.Count);
                foreach (var q in slice)
                {
                    arr.Add(new Dictionary<string, string?>
                    {
                        ["type"] = q.Form.TryGetValue("eventType", out var et) ? et : null,
                        ["detail"] = q.Form.TryGetValue("eventDetail", out var ed) ? ed : null,
                        ["idempotencyKey"] = q.Form.TryGetValue("idempotencyKey", out var ik) ? ik : null,
                    });
                }
                var json = JsonSerializer.Serialize(arr);
                // Failed chunks are collected and requeued together after the loop, so a later
                // chunk still gets its try even when an earlier one fails.
                if (!await PostBulkAsync(json, retryOn401: true, ct))
                    failed.AddRange(slice);
            }
            if (failed.Count > 0) _queue.EnqueueRange(failed);
        }
        catch { /* recovered later */ }
        finally { _flushGate.Release(); }
    }

    /// <summary>
    /// Records a batch of per-type usage counts in one /events-bulk POST per chunk
    /// of up to 500. Returns false if signed out or any chunk fails; null, untyped and
    /// zero/negative-count entries are skipped. Unlike <see cref="RecordEventAsync"/>
    /// this never queues on failure.
    /// </summary>
    public async Task<bool> RecordBatchAsync(
        IReadOnlyList<EvmeRen.Services.Telemetry.UsageCount> items,
        CancellationToken ct = default)
    {
        // An empty or null batch counts as success, since there is nothing to send.
        if (items == null || items.Count == 0) return true;
        if (string.IsNullOrEmpty(_auth.AccessToken)) return false;

        for (int i = 0; i < items.Count; i += 500)
        {
            var slice = new List<Dictionary<string, object?>>();
            // The 500 limit applies to input entries before filtering, so a chunk may carry fewer
            // than 500 events.
            int end = Math.Min(i + 500, items.Count);
            for (int j = i; j < end; j++)
            {
                var c = items[j];
                if (c == null || string.IsNullOrEmpty(c.Type) || c.Count <= 0) continue;
                slice.Add(new Dictionary<string, object?>
                {
                    ["type"] = c.Type,
                    ["detail"] = c.Detail,
                    ["count"] = c.Count,
                });
            }
            // A chunk whose entries were all skipped sends no request.
            if (slice.Count == 0) continue;

            var json = JsonSerializer.Serialize(slice);
            // Returning on the first failed chunk leaves later chunks unsent, while earlier chunks
            // have already been recorded.
            if (!await PostBulkAsync(json, retryOn401: true, ct))
                return false;
        }
        return true;
    }

    /// <summary>
    /// POSTs a batch to <see cref="BulkEventPath"/>. Returns true on 2xx,
    /// false on any other status or transport failure (no queueing here -- callers
    /// that want requeue-on-failure handle it themselves, e.g. FlushPendingEventsAsync).
    /// </summary>
    private async Task<bool> PostBulkAsync(string eventsJson, bool retryOn401, CancellationToken ct)
    {
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return false;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, ServerAuthBridge.BaseUrl + BulkEventPath)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["events"] = eventsJson }),
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == HttpStatusCode.Unauthorized && retryOn401)
            {
                // The retry passes false, so only one refresh is tried per bulk post.
                if (await _auth.RefreshAsync(ct)) return await PostBulkAsync(eventsJson, false, ct);
                return false;
            }
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Local UTC offset in minutes.</summary>
    private static string LocalUtcOffsetMinutes() =>
        ((int)System.DateTimeOffset.Now.Offset.TotalMinutes).ToString(
            System.Globalization.CultureInfo.InvariantCulture);

    // ── App session lifecycle ───────────────────────────────────────────────────

    /// <summary>
    /// Opens a server-side app session. Returns the new session id, or
    /// null when signed out / the call fails (never throws).
    /// </summary>
    public async Task<long?> StartSessionAsync(CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, ServerAuthBridge.BaseUrl + SessionStartPath)
            {
                // Always send the local UTC offset.
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["utcOffsetMinutes"] = LocalUtcOffsetMinutes(),
                }),
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return null;

            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A non-numeric or missing sessionId is treated like a failed start.
            if (root.TryGetProperty("sessionId", out var sid) && sid.ValueKind == JsonValueKind.Number)
                return sid.GetInt64();
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Pings an open session.</summary>
    public async Task SendHeartbeatAsync(long sessionId, CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, ServerAuthBridge.BaseUrl + SessionHeartbeatPath)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["sessionId"] = sessionId.ToString(),
                    ["utcOffsetMinutes"] = LocalUtcOffsetMinutes(),
                }),
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
        }
        catch { /* fire-and-forget */ }
    }

    /// <summary>Closes the app session on a clean shutdown.</summary>
    public async Task EndSessionAsync(long sessionId, CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, ServerAuthBridge.BaseUrl + SessionEndPath)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["sessionId"] = sessionId.ToString(),
                }),
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
        }
        catch { /* fire-and-forget */ }
    }

    /// <summary>
    /// Opens the server app session in the background and starts the heartbeat timer.
    /// No-ops when signed out.
    /// </summary>
    public void BeginSession()
    {
        if (!_auth.IsSignedIn) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var id = await StartSessionAsync();
                if (id == null) return;
                // Set before the timer exists, so events recorded from now on carry the session
                // id.
                _sessionId = id;
                // Fresh session -> allow one visit event per page again.
                lock (_pageLock) { _lastPageVisitUtc.Clear(); }
                // A repeated BeginSession replaces the earlier timer so only one heartbeat runs.
                _heartbeatTimer?.Dispose();
                // The first tick comes one interval after start, then every 60 seconds.
                _heartbeatTimer = new System.Threading.Timer(_ =>
                {
                    // Exceptions are caught here because an unhandled exception on a timer thread
                    // would end the process.
                    try { OnHeartbeatTick(); } catch { }
                }, null,
                    TimeSpan.FromSeconds(HeartbeatSeconds),
                    TimeSpan.FromSeconds(HeartbeatSeconds));
            }
            catch { /* never impact app stability */ }
        });
    }

    private void OnHeartbeatTick()
    {
        // After EndSession clears the id, a tick that is still running does nothing.
        if (_sessionId is not long id) return;
        _ = SendHeartbeatAsync(id);
    }

    /// <summary>
    /// Closes the open session on clean shutdown. Sync bounded wait intentionally --
    /// the 2s cap keeps exit from ever hanging on a slow/offline network.
    /// </summary>
    public void EndSession()
    {
        try
        {
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;
            // The id is captured and cleared before the end call, so new events and heartbeats
            // stop carrying it.
            var id = _sessionId;
            _sessionId = null;
            if (id is long sid)
            {
                // Task.Run keeps the async call off the calling thread's context; after 2 seconds
                // the wait gives up and the request may still be running.
                try { Task.Run(() => EndSessionAsync(sid)).Wait(TimeSpan.FromSeconds(2)); }
                catch { /* silently ignore -- Exit must never hang */ }
            }
        }
        catch { /* fire-and-forget */ }
    }

    /// <summary>
    /// A visit counts again once 10 minutes have passed since the last counted one; visits inside
    /// the window do not restart it.
    /// </summary>
    private static readonly TimeSpan PageVisitCooldown = TimeSpan.FromMinutes(10);
    /// <summary>
    /// True the first time this session visits a given page, false within the cooldown
    /// window -- so re-entering the same tab repeatedly counts as ONE visit, not a flood.
    /// </summary>
    public bool MarkPageVisited(string page)
    {
        if (string.IsNullOrEmpty(page)) return false;
        var now = DateTime.UtcNow;
        lock (_pageLock)
        {
            if (_lastPageVisitUtc.TryGetValue(page, out var last) && (now - last) < PageVisitCooldown)
                return false;
            // Only counted visits update the timestamp.
            _lastPageVisitUtc[page] = now;
            return true;
        }
    }
}
