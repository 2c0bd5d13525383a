using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Server;

/// <summary>
/// Background HTTP client for GET /api/stream (Server-Sent Events).
/// Events carrying {type, payload} drive one
/// <see cref="PendingActionsApplier.ApplyOneAsync"/> call each.
///
/// Backoff: 1s → 2s → 5s → 15s → 30s, reset on a successful connect.
/// 401 triggers a token refresh and an immediate retry; if the refresh
/// fails the loop backs off.
/// </summary>
public sealed class SseClient
{
    private readonly ServerAuthBridge _auth;
    private readonly PendingActionsApplier _applier;
    private readonly ActionQueue _queue;
    private CancellationTokenSource? _cts;
    private Task? _runTask;

    private static readonly TimeSpan[] Backoffs = new[]
    {
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
    };

    private static readonly Random Jitter = new();

    /// <summary>
    /// One HttpClient per process — connection-pool reuse across
    /// reconnects. No overall timeout: the stream stays open indefinitely.
    /// </summary>
    private static readonly HttpClient SharedHttp = new()
    {
        Timeout = Timeout.InfiniteTimeSpan,
    };

    /// <summary>
    /// V3: fires when the SSE stream successfully connects after being
    /// down — the consumer can use this to refetch authoritative state
    /// (e.g. /me.json) so any changes shipped while we were offline are
    /// reflected immediately instead of waiting for the next user action.
    /// </summary>
    public event Action? Reconnected;

    public SseClient(ServerAuthBridge auth, PendingActionsApplier applier, ActionQueue queue)
    {
        _auth = auth;
        _applier = applier;
        _queue = queue;
    }

    /// <summary>Reports whether the worker Task is still running.</summary>
    public bool IsRunning => _runTask is { IsCompleted: false };

    /// <summary>
    /// Start the connection worker if it isn't already running. Idempotent.
    /// </summary>
    public void Start()
    {
        // A worker that has already completed counts as not running, so Start can bring up a new
        // loop after a crash or Stop.
        if (IsRunning) return;

        // The old source is replaced without being disposed; Stop cancels only the newest one.
        _cts = new CancellationTokenSource();
        _runTask = Task.Run(() => RunLoopAsync(_cts.Token));
    }

    /// <summary>
    /// Stop the worker by cancelling the loop; does not wait for it.
    /// </summary>
    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        int backoffIdx = 0;

        while (!ct.IsCancellationRequested)
        {
            string? token = _auth.AccessToken;
            if (string.IsNullOrEmpty(token))
            {
                // When there is no token the loop polls every 5 s and never opens a connection.
                try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
                catch { /* shutdown */ }
                continue;
            }

            try
            {
                var req = new HttpRequestMessage(HttpMethod.Get, EndpointUrls.Stream);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                // Connection-establish watchdog. If the TLS handshake or the
                // initial response headers stall (half-open TCP, captive
                // portal, AV interception), abort and try again instead of
                // blocking this loop forever. A linked CancellationTokenSource
                // with a hard 30 s deadline covers everything from the start
                // of the request to receiving the status + headers.
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The 30 s deadline covers only the SendAsync call, up to the headers; the body
                // read uses ct and the per-line timeout.
                connectCts.CancelAfter(TimeSpan.FromSeconds(30));
                using var resp = await SharedHttp.SendAsync(
                    req,
                    HttpCompletionOption.ResponseHeadersRead,
                    connectCts.Token);

                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // A successful refresh loops without delay; if the server keeps answering 401
                    // after each refresh, reconnects happen with no backoff.
                    if (await _auth.RefreshAsync(ct))
                    {
                        // Retry with refreshed token immediately.
                        continue;
                    }
                    // Refresh failed — backoff and try again; if user
                    // is logged out the token will be empty next loop.
                    await DelayWithBackoff(backoffIdx++, ct);
                    continue;
                }

                if (!resp.IsSuccessStatusCode)
                {
                    await DelayWithBackoff(backoffIdx++, ct);
                    continue;
                }

                using Stream stream = await resp.Content.ReadAsStreamAsync(ct);
                using StreamReader reader = new(stream);

                // Backoff resets only after a 2xx with an open stream, so repeated failures before
                // that keep raising the wait up to 30 s.
                backoffIdx = 0;

                // V3: notify subscribers we just (re)connected — they
                // typically refetch /me.json to pick up changes that
                // happened while we were offline. Safe to fire on every
                // reconnect; consumers are idempotent.
                try { Reconnected?.Invoke(); } catch { /* never let a subscriber break SSE */ }

                // Drain the action queue once right after a confirmed SSE
                // handshake. Fire-and-forget: the read loop must not block
                // on the queue.
                _ = Task.Run(() => _queue.DrainAsync(ct), ct);

                // A normal return from the read loop skips the backoff, so a clean close
                // reconnects at once.
                await ReadEventsAsync(reader, ct);
                // Stream ended (server-side close, EOF, read timeout or Stop).
                // Loop reconnects right away.
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The connect-watchdog timeout also throws OperationCanceledException; if it fires
                // before ct is cancelled, it falls through to the backoff below instead.
                break; // shutdown
            }
            catch
            {
                await DelayWithBackoff(backoffIdx++, ct);
            }
        }
    }

    private async Task ReadEventsAsync(StreamReader reader, CancellationToken ct)
    {
        string? currentEvent = null;
        string? currentData = null;

        while (!ct.IsCancellationRequested)
        {
            // If nothing has arrived in 60s, treat the socket as dead and
            // return so the caller reconnects — otherwise the loop could
            // block forever in ReadLineAsync.
            string? line;
            using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The timer starts again for every line, so any traffic, heartbeats included,
                // keeps the connection alive.
                readCts.CancelAfter(TimeSpan.FromSeconds(60));
                try
                {
                    line = await reader.ReadLineAsync(readCts.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Read-timeout (no data for 60s) — caller will reconnect.
                    break;
                }
            }
            // A null line means end of stream; a partial event with no blank line after it is
            // discarded.
            if (line is null) return;

            // SSE protocol (per spec):
            //   "event: <name>" sets the name of the next event
            //   "data: <line>"  appends a data line
            //   ": heartbeat"   comment / keepalive — skip
            //   ""  (blank)     terminates current event → dispatch
            if (line.StartsWith(": ", StringComparison.Ordinal)) continue; // heartbeat
            if (line.Length == 0)
            {
                // A blank line with no data line dispatches nothing but still resets the event
                // name.
                if (currentData is not null)
                    await DispatchEventAsync(currentEvent ?? "message", currentData, ct);

                currentEvent = null;
                currentData = null;
                continue;
            }

            if (line.StartsWith("event: ", StringComparison.Ordinal))
                currentEvent = line["event: ".Length..];
            else if (line.StartsWith("data: ", StringComparison.Ordinal))
                currentData = currentData is null
                    ? line["data: ".Length..]
                    : currentData + "\n" + line["data: ".Length..];
        }
    }

    private async Task DispatchEventAsync(string evName, string dataJson, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(dataJson);
            var root = doc.RootElement;

            // "pending" events also carry the queue row {id}. Every event
            // with a {type, payload} body is applied via the applier; events
            // without a type are dropped.
            string? type = null;
            JsonElement payload = default;
            long? id = null;

            // Only events named "pending" pass an id; other events reach the applier with a null
            // id.
            if (evName == "pending")
            {
                if (root.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number)
                    id = idEl.GetInt64();
            }

            if (root.TryGetProperty("type", out var tEl) && tEl.ValueKind == JsonValueKind.String)
                type = tEl.GetString();
            // Clone keeps the payload valid after the JsonDocument is disposed at the end of this
            // method.
            if (root.TryGetProperty("payload", out var pEl))
                payload = pEl.Clone();

            if (string.IsNullOrEmpty(type)) return;

            var pending = new PendingActionsApplier.PendingAction
            {
                Id = id,
                Type = type,
                Payload = payload,
            };
            await _applier.ApplyOneAsync(pending, ct);
        }
        catch
        {
            /* malformed event from server — drop, keep stream open */
        }
    }

    private static async Task DelayWithBackoff(int idx, CancellationToken ct)
    {
        var slot = Backoffs[Math.Min(idx, Backoffs.Length - 1)];
        // ±20% jitter so multiple clients don't reconnect at the same moment
        // after a server outage (thundering herd avoidance).
        double jitterFactor = 0.8 + Jitter.NextDouble() * 0.4;
        // Example: the 5 s slot with a factor between 0.8 and 1.2 waits 4 to 6 s.
        var delay = TimeSpan.FromSeconds(slot.TotalSeconds * jitterFactor);
        // Cancellation during the wait is swallowed; the caller's loop check then sees ct and
        // exits.
        try { await Task.Delay(delay, ct); } catch { }
    }
}
