/*
 * Polls the live chat of the token owner's active YouTube broadcast, turns each page of results
 * into chat-message and alert events, and can post text back to that chat. Start replaces any
 * earlier session with a fresh HttpClient that carries the Bearer token, and launches a background
 * loop; Stop cancels that loop and disposes the client. The loop first resolves a liveChatId
 * through FindLiveChatIdAsync, then calls ListMessagesAsync again and again, passing each
 * response's page token into the next request. ClassifyError maps failed responses to outcomes
 * that decide whether to retry, look up the chat again, or stop for good. SendAsync reuses the
 * current client and chat id, so it can only succeed while a session holds both.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun
{
    /// <summary>
    /// Reads chat from the signed-in channel's own active YouTube live broadcast through the
    /// YouTube Data API, using the channel owner's OAuth token sent as a Bearer header.
    /// The active broadcast's liveChatId is looked up first, then liveChat/messages is polled
    /// at the interval the API suggests. Paid and membership events are raised as alerts.
    /// </summary>
    public sealed class YouTubeChatClient : ISpeedrunChatClient, IDisposable
    {
        /// <summary>
        /// Every request URL in this class is built by appending a path and query to this base.
        /// </summary>
        private const string Api = "https://www.googleapis.com/youtube/v3";

        public YouTubeChatClient() { } // field initializer below keeps it empty until Start
        private string _token = string.Empty;
        /// <summary>
        /// Shared by the background loop and SendAsync; each reader copies it to a local first, so
        /// Stop setting it to null part way through a request does not change the copy in use.
        /// </summary>
        private HttpClient? _http;
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Null means the loop must look the chat up before polling; Stop and a ChatEnded outcome
        /// both clear it.
        /// </summary>
        private string? _liveChatId;
        private string? _pageToken;
        /// <summary>
        /// Volatile because the background loop reads these flags on every pass while other threads
        /// set them.
        /// </summary>
        private volatile bool _disposed;
        private volatile bool _authFailed;

        public event Action<string, string?, string>? MessageReceived;
        public event Action<StreamAlertInfo>? AlertReceived;
        public event Action<bool>? ConnectionChanged;
        public event Action? AuthenticationFailed;
        public event Action? WaitingForBroadcast;
        public bool IsConnected { get; private set; }
        /// <summary>
        /// Nothing in the polling filters by author, so text posted through SendAsync is read back
        /// like any other message once the API lists it.
        /// </summary>
        public bool EchoesOwnMessages => true;

        public void Start(string accessToken)
        {
            // Stopping first means a restart cancels the previous loop and disposes its client
            // before new ones are made.
            Stop();
            if (_disposed) return;
            _token = (accessToken ?? string.Empty).Trim();
            // An empty or whitespace-only token leaves the client stopped, with no loop and no
            // events.
            if (_token.Length == 0) return;
            // Clearing the auth flag lets a new token retry after an earlier AuthenticationFailed,
            // and the chat is resolved fresh.
            _authFailed = false;
            _liveChatId = null;
            _pageToken = null;

            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);

            _cts = new CancellationTokenSource();
            // The token is captured before the loop starts, so that loop keeps watching its own
            // source even after a later Start replaces _cts.
            var ct = _cts.Token;
            _ = Task.Run(() => RunLoopAsync(ct));
        }

        public void Stop()
        {
            try { _cts?.Cancel(); } catch { }
            _cts = null;
            _liveChatId = null;
            // ConnectionChanged(false) fires only on a real change, so calling Stop twice does not
            // raise it twice.
            if (IsConnected)
            {
                IsConnected = false;
                try { ConnectionChanged?.Invoke(false); } catch { }
            }
            // The field is cleared before disposal, so code that reads _http afterwards sees null
            // rather than a disposed client.
            var h = _http;
            _http = null;
            try { h?.Dispose(); } catch { }
        }

        /// <summary>
        /// Runs until cancelled, disposed or rejected for auth: it resolves the chat id when none
        /// is held, then polls messages, raising events and sleeping between polls.
        /// </summary>
        private async Task RunLoopAsync(CancellationToken ct)
        {
            // Wait between failed broadcast lookups; it grows by 4 s each time, up to 30 s: 8, 12,
            // 16, 20, 24, 28, 30, 30 s.
            int broadcastBackoffMs = 8_000;
            // The first page after a chat is resolved holds messages sent before the client
            // joined, and those are not reported.
            bool firstPoll = true;

            while (!ct.IsCancellationRequested && !_authFailed && !_disposed)
            {
                try
                {
                    if (_liveChatId == null)
                    {
                        var (outcome, id) = await FindLiveChatIdAsync(ct).ConfigureAwait(false);
                        // An auth failure ends the loop for good; only a new Start call polls
                        // again.
                        if (outcome == ApiOutcome.AuthFailed)
                        {
                            _authFailed = true;
                            try { AuthenticationFailed?.Invoke(); } catch { }
                            break;
                        }
                        // Empty and Transient are handled alike here: WaitingForBroadcast is
                        // raised on every such attempt, then the loop backs off.
                        if (outcome != ApiOutcome.Ok || string.IsNullOrEmpty(id))
                        {
                            try { WaitingForBroadcast?.Invoke(); } catch { }
                            // Cancelling during the delay throws, and the catch leaves the loop.
                            try { await Task.Delay(broadcastBackoffMs, ct).ConfigureAwait(false); }
                            catch { break; }
                            broadcastBackoffMs = Math.Min(broadcastBackoffMs + 4_000, 30_000);
                            continue;
                        }
                        // A newly found chat starts with no page token, skips its backlog again
                        // and resets the lookup backoff.
                        _liveChatId = id;
                        _pageToken = null;
                        firstPoll = true;
                        broadcastBackoffMs = 8_000;
                    }

                    var (mo, items, alerts, next, pollMs) = await ListMessagesAsync(ct).ConfigureAwait(false);
                    if (mo == ApiOutcome.AuthFailed)
                    {
                        _authFailed = true;
                        try { AuthenticationFailed?.Invoke(); } catch { }
                        break;
                    }
                    if (mo == ApiOutcome.ChatEnded)
                    {
                        // With the id cleared, the next pass looks up the broadcast again at once,
                        // without waiting.
                        _liveChatId = null;
                        if (IsConnected)
                        {
                            IsConnected = false;
                            try { ConnectionChanged?.Invoke(false); } catch { }
                        }
                        continue;
                    }
                    if (mo == ApiOutcome.Transient)
                    {
                        // Transient errors keep both the chat id and the page token, so the retry
                        // resumes at the same point.
                        try { await Task.Delay(5_000, ct).ConfigureAwait(false); } catch { break; }
                        continue;
                    }

                    // The client counts as connected only after a successful message poll, not
                    // after the broadcast lookup.
                    if (!IsConnected)
                    {
                        IsConnected = true;
                        try { ConnectionChanged?.Invoke(true); } catch { }
                    }
                    // On the first poll the items and alerts are dropped, but the page token below
                    // is still kept, so the backlog is never reported.
                    if (!firstPoll && items != null)
                    {
                        foreach (var (author, text) in items)
                        {
                            try { MessageReceived?.Invoke(author, null, text); } catch { }
                        }
                    }
                    if (!firstPoll && alerts != null)
                    {
                        foreach (var a in alerts)
                        {
                            try { AlertReceived?.Invoke(a); } catch { }
                        }
                    }
                    firstPoll = false;
                    // A null token means the next request is sent without pageToken.
                    _pageToken = next;

                    // The API's suggested interval is used if positive, else 5 s, never below 2 s:
                    // 1500 becomes 2000, 0 becomes 5000 and 6000 stays 6000.
                    int delay = pollMs > 0 ? pollMs : 5_000;
                    if (delay < 2_000) delay = 2_000;
                    try { await Task.Delay(delay, ct).ConfigureAwait(false); } catch { break; }
                }
                catch (OperationCanceledException) { break; }
                catch
                {
                    // Any other exception in a pass waits 5 s and retries with the state
                    // unchanged.
                    try { await Task.Delay(5_000, ct).ConfigureAwait(false); } catch { break; }
                }
            }
        }

        /// <summary>
        /// Reads snippet.liveChatId of items[0] from the channel's active broadcast. No items, or an
        /// empty liveChatId, means there is no live chat to read yet (Empty).
        /// </summary>
        private async Task<(ApiOutcome, string?)> FindLiveChatIdAsync(CancellationToken ct)
        {
            var http = _http;
            // A client already cleared by Stop counts as Transient, so the loop waits rather than
            // failing.
            if (http == null) return (ApiOutcome.Transient, null);
            try
            {
                using var resp = await http.GetAsync(
                    Api + "/liveBroadcasts?part=snippet&broadcastStatus=active&broadcastType=all&maxResults=1", ct)
                    .ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    var code = resp.StatusCode;
                    var body = await SafeBodyAsync(resp, ct).ConfigureAwait(false);
                    // A 404 here is classified as ChatEnded, which the loop treats like any non-Ok
                    // lookup and answers by waiting.
                    return (ClassifyError(code, body), null);
                }
                var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array
                    && items.GetArrayLength() > 0
                    && items[0].TryGetProperty("snippet", out var snip) && snip.ValueKind == JsonValueKind.Object
                    && snip.TryGetProperty("liveChatId", out var lc) && lc.ValueKind == JsonValueKind.String)
                {
                    var id = lc.GetString();
                    if (!string.IsNullOrEmpty(id)) return (ApiOutcome.Ok, id);
                }
                return (ApiOutcome.Empty, null);
            }
            catch (OperationCanceledException) { throw; }
            catch { return (ApiOutcome.Transient, null); }
        }

        /// <summary>
        /// Returns the outcome, the chat lines, the alerts, the next page token and the suggested
        /// polling interval in ms (0 when absent or on error).
        /// </summary>
        private async Task<(ApiOutcome, List<(string Author, string Text)>?, List<StreamAlertInfo>?, string?, int)>
            ListMessagesAsync(CancellationToken ct)
        {
            var http = _http;
            var chatId = _liveChatId;
            // Without a client or chat id there is nothing to poll; Transient makes the loop wait
            // 5 s.
            if (http == null || string.IsNullOrEmpty(chatId)) return (ApiOutcome.Transient, null, null, null, 0);
            try
            {
                var url = Api + "/liveChat/messages?liveChatId=" + Uri.EscapeDataString(chatId)
                    + "&part=snippet,authorDetails"
                    + "&maxResults=200";
                // The token comes from the previous response, so each poll returns only items
                // newer than the last page.
                if (!string.IsNullOrEmpty(_pageToken)) url += "&pageToken=" + Uri.EscapeDataString(_pageToken!);
                using var resp = await http.GetAsync(url, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    var code = resp.StatusCode;
                    var body = await SafeBodyAsync(resp, ct).ConfigureAwait(false);
                    return (ClassifyError(code, body), null, null, null, 0);
                }
                var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                string? next = root.TryGetProperty("nextPageToken", out var nt) && nt.ValueKind == JsonValueKind.String
                    ? nt.GetString() : null;
                // A value too large for Int32 makes GetInt32 throw, and the catch below turns the
                // whole poll into Transient.
                int pollMs = root.TryGetProperty("pollingIntervalMillis", out var pi) && pi.ValueKind == JsonValueKind.Number
                    ? pi.GetInt32() : 0;
                var list = new List<(string, string)>();
                var alerts = new List<StreamAlertInfo>();
                if (root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                {
                    foreach (var it in items.EnumerateArray())
                    {
                        var author = it.TryGetProperty("authorDetails", out var ad)
                            && ad.TryGetProperty("displayName", out var dn) && dn.ValueKind == JsonValueKind.String
                                ? (dn.GetString() ?? string.Empty) : string.Empty;
                        bool hasSnippet = it.TryGetProperty("snippet", out var sn) && sn.ValueKind == JsonValueKind.Object;
                        var text = hasSnippet && sn.TryGetProperty("displayMessage", out var dm) && dm.ValueKind == JsonValueKind.String
                            ? (dm.GetString() ?? string.Empty) : string.Empty;
                        // Only items with a non-empty displayMessage become chat lines, with "?"
                        // for a missing author; an event item that has such text yields both a
                        // chat line and an alert.
                        if (!string.IsNullOrEmpty(text)) list.Add((string.IsNullOrEmpty(author) ? "?" : author, text));
                        if (hasSnippet && sn.TryGetProperty("type", out var tp) && tp.ValueKind == JsonValueKind.String)
                        {
                            var type = tp.GetString() ?? string.Empty;
                            // Alerts name a missing author "Someone" rather than "?".
                            var name = string.IsNullOrEmpty(author) ? "Someone" : author;
                            switch (type)
                            {
                                // Super Chats and Super Stickers both map to the SuperChat kind,
                                // with the displayed amount as the detail.
                                case "superChatEvent":
                                    alerts.Add(new StreamAlertInfo { Kind = StreamAlertKind.SuperChat, Name = name,
                                        Detail = ReadNestedString(sn, "superChatDetails", "amountDisplayString") });
                                    break;
                                case "superStickerEvent":
                                    alerts.Add(new StreamAlertInfo { Kind = StreamAlertKind.SuperChat, Name = name,
                                        Detail = ReadNestedString(sn, "superStickerDetails", "amountDisplayString") });
                                    break;
                                case "newSponsorEvent":
                                    alerts.Add(new StreamAlertInfo { Kind = StreamAlertKind.Member, Name = name,
                                        Detail = ReadNestedString(sn, "newSponsorDetails", "memberLevelName") });
                                    break;
                                case "memberMilestoneChatEvent":
                                    // A month count of 6 gives "6 months"; with no count the
                                    // member level name is used, which may be null.
                                    var months = ReadNestedInt(sn, "memberMilestoneChatDetails", "memberMonth");
                                    var detail = months.HasValue
                                        ? months.Value + " months"
                                        : ReadNestedString(sn, "memberMilestoneChatDetails", "memberLevelName");
                                    alerts.Add(new StreamAlertInfo { Kind = StreamAlertKind.Member, Name = name, Detail = detail });
                                    break;
                                case "membershipGiftingEvent":
                                    var count = ReadNestedInt(sn, "membershipGiftingDetails", "giftMembershipsCount");
                                    // A missing count gives "gifted 0".
                                    alerts.Add(new StreamAlertInfo { Kind = StreamAlertKind.Member, Name = name, Detail = "gifted " + (count ?? 0) });
                                    break;
                                case "giftMembershipReceivedEvent":
                                    // Item types not listed here yield no alert.
                                    alerts.Add(new StreamAlertInfo { Kind = StreamAlertKind.Member, Name = name, Detail = null });
                                    break;
                            }
                        }
                    }
                }
                return (ApiOutcome.Ok, list, alerts, next, pollMs);
            }
            catch (OperationCanceledException) { throw; }
            catch { return (ApiOutcome.Transient, null, null, null, 0); }
        }

        /// <summary>
        /// Returns the string at snippet.parent.child, or null when any step is missing, has the
        /// wrong kind, or the value is empty.
        /// </summary>
        private static string? ReadNestedString(JsonElement snippet, string parent, string child)
        {
            if (snippet.TryGetProperty(parent, out var p) && p.ValueKind == JsonValueKind.Object
                && p.TryGetProperty(child, out var c) && c.ValueKind == JsonValueKind.String)
            {
                var s = c.GetString();
                return string.IsNullOrEmpty(s) ? null : s;
            }
            return null;
        }

        /// <summary>
        /// Accepts a JSON number or a numeric string, so 12 and "12" both give 12; a non-integer
        /// number such as 1.5 gives null.
        /// </summary>
        private static int? ReadNestedInt(JsonElement snippet, string parent, string child)
        {
            if (snippet.TryGetProperty(parent, out var p) && p.ValueKind == JsonValueKind.Object
                && p.TryGetProperty(child, out var c))
            {
                if (c.ValueKind == JsonValueKind.Number && c.TryGetInt32(out var n)) return n;
                if (c.ValueKind == JsonValueKind.String && int.TryParse(c.GetString(), out var m)) return m;
            }
            return null;
        }

        public async Task<bool> SendAsync(string text)
        {
            var http = _http;
            var chatId = _liveChatId;
            // Sending needs an active session with a resolved chat, so it fails before the first
            // successful lookup and after Stop.
            if (http == null || string.IsNullOrEmpty(chatId) || string.IsNullOrWhiteSpace(text)) return false;
            // Line breaks become spaces, so "a\r\nb" is sent as "a  b"; text that is only line
            // breaks ends up empty and is refused.
            text = text.Replace("\r", " ").Replace("\n", " ").Trim();
            if (text.Length == 0) return false;
            try
            {
                var payload = new
                {
                    snippet = new
                    {
                        liveChatId = chatId,
                        type = "textMessageEvent",
                        textMessageDetails = new { messageText = text }
                    }
                };
                var json = JsonSerializer.Serialize(payload);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp = await http.PostAsync(Api + "/liveChat/messages?part=snippet", content).ConfigureAwait(false);
                // Only the status code is used; the response body is ignored and any exception
                // also gives false.
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// The order of the checks decides the outcome: chat-ended reasons or a 404 come first,
        /// then quota and rate limits, then 401, then a 403 that mentions scope or permission.
        /// Anything else, including any other 403, counts as Transient.
        /// </summary>
        private static ApiOutcome ClassifyError(HttpStatusCode code, string body)
        {
            var (reason, message) = ExtractError(body);
            // Lowercasing lets "liveChatEnded" from the API match "livechatended".
            reason = reason.ToLowerInvariant();
            message = message.ToLowerInvariant();
            if (reason.Contains("livechatended") || reason.Contains("livechatnotfound") || code == HttpStatusCode.NotFound)
                return ApiOutcome.ChatEnded;
            if (reason.Contains("quotaexceeded") || reason.Contains("ratelimitexceeded") || reason.Contains("userratelimitexceeded")
                || code == HttpStatusCode.TooManyRequests)
                return ApiOutcome.Transient;
            if (code == HttpStatusCode.Unauthorized)
                return ApiOutcome.AuthFailed;
            if (code == HttpStatusCode.Forbidden
                && (reason.Contains("insufficientpermissions") || reason.Contains("insufficientscope")
                    || message.Contains("insufficient authentication scopes") || message.Contains("insufficient permission")))
                return ApiOutcome.AuthFailed;
            return ApiOutcome.Transient;
        }

        /// <summary>
        /// Reads error.message and the reason of the first entry in error.errors; an empty or
        /// unparsable body leaves both strings empty, so ClassifyError then goes by status code
        /// alone.
        /// </summary>
        private static (string Reason, string Message) ExtractError(string body)
        {
            string reason = string.Empty;
            string message = string.Empty;
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var err))
                {
                    if (err.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                        message = m.GetString() ?? string.Empty;
                    if (err.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Array
                        && errors.GetArrayLength() > 0
                        && errors[0].TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String)
                        reason = r.GetString() ?? string.Empty;
                }
            }
            catch { }
            return (reason, message);
        }

        /// <summary>
        /// A failed read gives an empty body instead of an exception, so the error can still be
        /// classified by its status code.
        /// </summary>
        private static async Task<string> SafeBodyAsync(HttpResponseMessage resp, CancellationToken ct)
        {
            try { return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
            catch { return string.Empty; }
        }

        public void Dispose()
        {
            // Dispose can be called more than once; the flag is set before Stop so the loop exits
            // and any later Start returns at once.
            if (_disposed) return;
            _disposed = true;
            Stop();
        }

        private enum ApiOutcome
        {
            Ok = 0,
            /// <summary>
            /// Empty means the lookup request succeeded but found no live chat id.
            /// </summary>
            Empty = 1,
            AuthFailed = 2,
            Transient = 3,
            /// <summary>
            /// Produced only by ClassifyError, from chat-ended or not-found reasons or a 404
            /// status.
            /// </summary>
            ChatEnded = 4,
        }
    }
}
