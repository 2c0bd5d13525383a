/*
 * Connects to Twitch EventSub over a WebSocket, registers channel subscriptions for one
 * broadcaster through the Helix HTTP API, and turns incoming notifications into StreamAlertInfo
 * values raised through AlertReceived. Start launches a background loop that connects, reads whole
 * messages, and dispatches each one by its metadata.message_type. A session_welcome supplies the
 * session id that subscriptions are bound to. A session_reconnect supplies a URL the loop moves to
 * without re-subscribing. Abrupt drops fall back to the default gateway with exponential backoff
 * and subscribe again, and a 401 or 403 while subscribing raises ReconnectNeeded once per Start.
 */
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

public sealed class TwitchEventSubClient : IDisposable
{
    /// <summary>
    /// Shared by every instance, so each subscription POST is bounded by the same 15-second
    /// timeout.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private const string Gateway = "wss://eventsub.wss.twitch.tv/ws";
    private const string SubscriptionsUrl = "https://api.twitch.tv/helix/eventsub/subscriptions";

    private ClientWebSocket? _socket;
    private CancellationTokenSource? _cts;

    private string _accessToken = string.Empty;
    private string _clientId = string.Empty;
    private string _broadcasterId = string.Empty;

    private volatile string? _sessionId;            // set on each session_welcome
    private volatile string? _gracefulReconnectUrl; // set on session_reconnect
    /// <summary>
    /// Copied from the loop's local flag on every connect and read by the welcome handler, so
    /// subscriptions are posted only on bootstrap connections.
    /// </summary>
    private volatile bool _pendingRecreateSubs;
    /// <summary>
    /// Keeps ReconnectNeeded to a single raise; only Start resets it.
    /// </summary>
    private volatile bool _reconnectNeededRaised;
    private volatile bool _disposed;

    public event Action<StreamAlertInfo>? AlertReceived;
    public event Action? ReconnectNeeded;

    /// <summary>
    /// Calls Stop first so any earlier loop is cancelled before the fields take new credentials. If
    /// the client is disposed, or any value is blank after trimming, nothing is started.
    /// </summary>
    public void Start(string accessToken, string clientId, string broadcasterId)
    {
        Stop();
        if (_disposed) return;
        _accessToken = (accessToken ?? string.Empty).Trim();
        _clientId = (clientId ?? string.Empty).Trim();
        _broadcasterId = (broadcasterId ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(_accessToken) || string.IsNullOrEmpty(_clientId) || string.IsNullOrEmpty(_broadcasterId))
            return;

        _reconnectNeededRaised = false;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // The loop runs fire-and-forget on the thread pool, and the returned task is not observed.
        _ = Task.Run(() => RunLoopAsync(ct));
    }

    /// <summary>
    /// Cancels the token and aborts the socket, which ends the running loop. Nulling _cts makes a
    /// repeated Stop harmless, and the credentials are left as they are.
    /// </summary>
    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        try { _socket?.Abort(); } catch { }
        _socket = null;
        _cts = null;
        _sessionId = null;
        _gracefulReconnectUrl = null;
    }

    /// <summary>
    /// Each pass opens a fresh socket and reads until it closes, then chooses between an immediate
    /// graceful reconnect and a delayed fresh bootstrap.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken ct)
    {
        string url = Gateway;
        bool recreateSubs = true;
        int backoffMs = 3000;

        while (!ct.IsCancellationRequested && !_disposed)
        {
            bool graceful = false;
            try
            {
                using var ws = new ClientWebSocket();
                _socket = ws;
                _sessionId = null;
                _gracefulReconnectUrl = null;
                _pendingRecreateSubs = recreateSubs;

                await ws.ConnectAsync(new Uri(url), ct).ConfigureAwait(false);
                // Backoff resets only after a successful connect. For example, consecutive
                // failures wait 3, 6, 12, 24, 30, then 30 seconds.
                backoffMs = 3000; // connected fine; reset backoff

                await ReadLoopAsync(ws, ct).ConfigureAwait(false);

                // Read after ReadLoopAsync returns, because that loop exits as soon as a
                // session_reconnect has stored a URL.
                var gUrl = _gracefulReconnectUrl;
                if (!string.IsNullOrEmpty(gUrl))
                {
                    url = gUrl;
                    recreateSubs = false; // subscriptions persist across graceful reconnect
                    graceful = true;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation during connect, read or subscribing ends the loop without backoff.
                break;
            }
            catch
            {
            }
            finally
            {
                // The using declaration disposes the socket when the try block ends, so the field
                // must not keep pointing at it.
                _socket = null;
            }

            if (ct.IsCancellationRequested || _disposed) break;

            if (graceful)
            {
                // immediately reconnect to the issued reconnect_url
                continue;
            }

            // abrupt disconnect or failure: back off then bootstrap again
            url = Gateway;
            // A fresh gateway session has no subscriptions, so they must be posted again after its
            // welcome.
            recreateSubs = true;
            // Task.Delay throws when the token is cancelled, and the catch turns that into a clean
            // exit.
            try { await Task.Delay(backoffMs, ct).ConfigureAwait(false); }
            catch { break; }
            backoffMs = Math.Min(backoffMs * 2, 30000);
        }
    }

    /// <summary>
    /// Assembles fragmented frames through a 16 KB buffer until EndOfMessage, then handles the
    /// whole text. A close frame ends reading.
    /// </summary>
    private async Task ReadLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buf = new byte[16 * 1024];
        var sb = new StringBuilder();
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            sb.Clear();
            WebSocketReceiveResult res;
            do
            {
                res = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct).ConfigureAwait(false);
                if (res.MessageType == WebSocketMessageType.Close) return;
                sb.Append(Encoding.UTF8.GetString(buf, 0, res.Count));
            }
            while (!res.EndOfMessage);

            // Awaited inline, so subscriptions triggered by a welcome are posted before the next
            // frame is read.
            await HandleMessageAsync(sb.ToString(), ct).ConfigureAwait(false);

            // Leaving here lets RunLoopAsync drop this socket and connect to the issued URL.
            if (!string.IsNullOrEmpty(_gracefulReconnectUrl)) return;
        }
    }

    /// <summary>
    /// Failures from parsing or from any handler are swallowed so one bad message cannot end the
    /// read loop. Keepalive and revocation messages are accepted and ignored.
    /// </summary>
    private async Task HandleMessageAsync(string json, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;
            if (!root.TryGetProperty("metadata", out var meta) || meta.ValueKind != JsonValueKind.Object) return;

            string type = Str(meta, "message_type");
            // A missing payload becomes a default element whose ValueKind is Undefined, which
            // every handler rejects.
            JsonElement payload = root.TryGetProperty("payload", out var pl) ? pl : default;

            switch (type)
            {
                case "session_welcome":
                    await OnSessionWelcomeAsync(payload, ct).ConfigureAwait(false);
                    break;
                case "session_keepalive":
                    break;
                case "session_reconnect":
                    OnSessionReconnect(payload);
                    break;
                case "notification":
                    OnNotification(meta, payload);
                    break;
                case "revocation":
                    break;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Stores the new session id even on graceful reconnects and subscribes only when the connect
    /// was a bootstrap.
    /// </summary>
    private async Task OnSessionWelcomeAsync(JsonElement payload, CancellationToken ct)
    {
        if (payload.ValueKind != JsonValueKind.Object) return;
        if (!payload.TryGetProperty("session", out var session) || session.ValueKind != JsonValueKind.Object)
            return;
        _sessionId = Str(session, "id");
        if (string.IsNullOrEmpty(_sessionId)) return;
        if (_pendingRecreateSubs)
            await CreateSubscriptionsAsync(_sessionId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Only records the URL, and an empty reconnect_url leaves the session as it is.
    /// </summary>
    private void OnSessionReconnect(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object) return;
        if (!payload.TryGetProperty("session", out var session) || session.ValueKind != JsonValueKind.Object)
            return;
        string recon = Str(session, "reconnect_url");
        if (!string.IsNullOrEmpty(recon))
            _gracefulReconnectUrl = recon;
    }

    /// <summary>
    /// Posts six subscriptions one after another, each failing independently. Follow version 2
    /// needs a moderator id, so the broadcaster is given as its own moderator. Raid matches on
    /// to_broadcaster_user_id, so it covers incoming raids.
    /// </summary>
    private async Task CreateSubscriptionsAsync(string sessionId, CancellationToken ct)
    {
        string bid = _broadcasterId;
        var subs = new (string type, string version, object condition)[]
        {
            ("channel.follow", "2", new { broadcaster_user_id = bid, moderator_user_id = bid }),
            ("channel.subscribe", "1", new { broadcaster_user_id = bid }),
            ("channel.subscription.message", "1", new { broadcaster_user_id = bid }),
            ("channel.subscription.gift", "1", new { broadcaster_user_id = bid }),
            ("channel.cheer", "1", new { broadcaster_user_id = bid }),
            ("channel.raid", "1", new { to_broadcaster_user_id = bid })
        };
        foreach (var s in subs)
        {
            if (ct.IsCancellationRequested) return;
            await CreateOneSubscriptionAsync(s.type, s.version, s.condition, sessionId, ct).ConfigureAwait(false);
        }
    }

    private async Task CreateOneSubscriptionAsync(string type, string version, object condition, string sessionId, CancellationToken ct)
    {
        try
        {
            var body = new
            {
                type,
                version,
                condition,
                transport = new { method = "websocket", session_id = sessionId }
            };
            string json = JsonSerializer.Serialize(body);

            using var req = new HttpRequestMessage(HttpMethod.Post, SubscriptionsUrl);
            req.Headers.TryAddWithoutValidation("Client-Id", _clientId);
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _accessToken);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");

            // Any status other than 401 or 403 is ignored, and a request is never retried.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
            {
                if (!_reconnectNeededRaised)
                {
                    _reconnectNeededRaised = true;
                    try { ReconnectNeeded?.Invoke(); } catch { }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Maps each subscription type to an alert. The three subscription types share the Sub kind and
    /// differ only in Detail. Unknown types yield null and raise nothing. For example, a cheer with
    /// bits 100 and is_anonymous true gives Name "Anonymous" and Detail "100 bits".
    /// </summary>
    private void OnNotification(JsonElement meta, JsonElement payload)
    {
        string subType = Str(meta, "subscription_type");
        if (payload.ValueKind != JsonValueKind.Object) return;
        if (!payload.TryGetProperty("event", out var ev) || ev.ValueKind != JsonValueKind.Object) return;

        StreamAlertInfo? info = subType switch
        {
            "channel.follow" => new StreamAlertInfo { Kind = StreamAlertKind.Follow, Name = Str(ev, "user_name") },
            "channel.subscribe" => new StreamAlertInfo { Kind = StreamAlertKind.Sub, Name = Str(ev, "user_name"), Detail = TierLabel(Str(ev, "tier")) },
            "channel.subscription.message" => new StreamAlertInfo { Kind = StreamAlertKind.Sub, Name = Str(ev, "user_name"), Detail = Num(ev, "cumulative_months") + " months" },
            "channel.subscription.gift" => new StreamAlertInfo { Kind = StreamAlertKind.Sub, Name = IsAnonymous(ev) ? "Anonymous" : Str(ev, "user_name"), Detail = "gifted " + Num(ev, "total") },
            "channel.cheer" => new StreamAlertInfo { Kind = StreamAlertKind.Bits, Name = IsAnonymous(ev) ? "Anonymous" : Str(ev, "user_name"), Detail = Num(ev, "bits") + " bits" },
            "channel.raid" => new StreamAlertInfo { Kind = StreamAlertKind.Raid, Name = Str(ev, "from_broadcaster_user_name"), Detail = Num(ev, "viewers") + " raiders" },
            _ => null
        };

        if (info != null)
        {
            // Exceptions from the subscriber are swallowed so they cannot reach the read loop.
            try { AlertReceived?.Invoke(info); } catch { }
        }
    }

    /// <summary>
    /// Returns an empty string for a non-object element, a missing key or a non-string value, so
    /// callers never see null.
    /// </summary>
    private static string Str(JsonElement obj, string key)
    {
        return obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? string.Empty)
            : string.Empty;
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string, so "12" gives 12. A fractional 1.5 fails
    /// TryGetInt64 and yields 0, as does anything else.
    /// </summary>
    private static long Num(JsonElement obj, string key)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(key, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
        if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var m)) return m;
        return 0;
    }

    /// <summary>
    /// Only the JSON literal true counts. The string "true" or a missing key means not anonymous.
    /// </summary>
    private static bool IsAnonymous(JsonElement ev)
    {
        return ev.ValueKind == JsonValueKind.Object
            && ev.TryGetProperty("is_anonymous", out var v)
            && v.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Unknown codes give a null Detail rather than a label.
    /// </summary>
    private static string? TierLabel(string tier) => tier switch
    {
        "1000" => "Tier 1",
        "2000" => "Tier 2",
        "3000" => "Tier 3",
        _ => null
    };

    /// <summary>
    /// Setting the flag before Stop means the loop sees _disposed as it unwinds, and a later Start
    /// returns right after its own Stop.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}
