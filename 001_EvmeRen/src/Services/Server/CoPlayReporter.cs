/*
 * Reports each local game session to a play server and reads back co-play totals. Start subscribes
 * two handlers to the coordinator's start and end events. Each handler derives a local key and
 * queues its HTTP work on the thread pool, so the event raiser does not wait on the network. A
 * start POST stores the returned server session id under that key, and the matching end POST
 * removes that id and sends it. A per-key in-flight gate makes an end wait for its own start.
 * Every POST and the totals GET sends the bearer token from the auth bridge and retries once after
 * a refresh on 401, and each failure ends in a silent return or null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Playtime;
using EvmeRen.Services.Data;

namespace EvmeRen.Services.Server
{
    /// <summary>
    /// Reports game play sessions to the server so friends see "<public_id> played <game>".
    /// Subscribes to GameSessionCoordinator.SessionStarted/SessionEnded;
    /// for each local session, POST /api/play/session/start, then /session/end on close.
    /// Best-effort: no-op when not signed in.
    /// </summary>
    public sealed class CoPlayReporter
    {
        /// <summary>
        /// Supplies the access token, which is read again before each request, and the refresh that
        /// follows a 401.
        /// </summary>
        private readonly ServerAuthBridge _auth;
        /// <summary>
        /// Kept so Start can unsubscribe before it subscribes.
        /// </summary>
        private readonly GameSessionCoordinator _coordinator;
        // local session key -> server session id
        private readonly ConcurrentDictionary<string, long> _serverSessionIds =
            new(StringComparer.Ordinal);
        // START still in flight (keyed identically to _serverSessionIds): OnSessionEnded waits for
        // it before POSTing /session/end, closing the end-before-start-response race that would
        // leave the server session open.
        private readonly ConcurrentDictionary<string, Task> _pendingStarts =
            new(StringComparer.Ordinal);

        public CoPlayReporter(ServerAuthBridge auth, GameSessionCoordinator coordinator)
        {
            _auth = auth;
            _coordinator = coordinator;
        }

        /// <summary>Start listening to play sessions. Safe to call once after login is up.
        /// Unsubscribes first so duplicate Start() calls can never double-subscribe (which would
        /// send two Start + two End per real play).</summary>
        public void Start()
        {
            try
            {
                _coordinator.SessionStarted -= OnSessionStarted;
                _coordinator.SessionEnded -= OnSessionEnded;
                _coordinator.SessionStarted += OnSessionStarted;
                _coordinator.SessionEnded += OnSessionEnded;
            }
            catch
            {
                // non-critical reporting only
            }
        }

        /// <summary>
        /// Runs on whatever thread raises SessionStarted and returns as soon as the gate is stored
        /// and the POST task is queued.
        /// </summary>
        private void OnSessionStarted(GamePlaySession session)
        {
            if (session == null) return;
            try
            {
                string key = LocalKey(session);
                // An empty key means neither Id nor GameId had text, so a later end would have
                // nothing to pair with.
                if (key.Length == 0) return;
                // Publish the in-flight gate BEFORE firing, so an End that races the POST can
                // see it and wait, instead of removing-and-aborting before the server id exists.
                var gate = new TaskCompletionSource();
                // The indexer replaces any gate already stored under the same key.
                _pendingStarts[key] = gate.Task;
                // The task is discarded because ReportStartAsync swallows its own exceptions, and
                // the finally releases the gate whether the POST succeeded, failed or returned
                // early.
                _ = Task.Run(async () =>
                {
                    // ReportStartAsync writes the server id before this finally runs, so an end
                    // that resumes when the gate completes already finds the id.
                    try { await ReportStartAsync(key, session).ConfigureAwait(false); }
                    finally { _pendingStarts.TryRemove(key, out _); gate.TrySetResult(); }
                });
            }
            catch
            {
                // ignored
            }
        }

        private void OnSessionEnded(GamePlaySession session)
        {
            if (session == null) return;
            try
            {
                string key = LocalKey(session);
                if (key.Length == 0) return;
                // No gate is needed here, because ReportEndAsync orders itself after any in-flight
                // start for the same key.
                _ = Task.Run(() => ReportEndAsync(key));
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Prefers the trimmed session Id and falls back to GameId. For example, Id "  abc " gives
        /// "abc", and a null Id with GameId " 570 " gives "570". When both are blank the result is
        /// "", which callers treat as "skip".
        /// </summary>
        private static string LocalKey(GamePlaySession s)
        {
            string id = (s.Id ?? string.Empty).Trim();
            return id.Length > 0 ? id : (s.GameId ?? string.Empty).Trim();
        }

        private async Task ReportStartAsync(string key, GamePlaySession session)
        {
            try
            {
                string name = (session.DisplayName ?? string.Empty).Trim();
                string platform = (session.Platform ?? string.Empty).Trim();
                string appId = (session.GameId ?? string.Empty).Trim();
                // With no name and no appId, nothing is posted and no id is stored, so the later
                // end finds nothing and posts nothing.
                if (name.Length == 0 && appId.Length == 0) return;
                var body = new Dictionary<string, string>
                {
                    ["platform"] = platform,
                    ["appId"] = appId,
                    ["gameName"] = name
                };
                long? id = await PostForSessionIdAsync("/api/play/session/start", body).ConfigureAwait(false);
                // A non-success status or a missing or non-integer sessionId yields null, which
                // leaves no id for this key.
                if (id.HasValue)
                    _serverSessionIds[key] = id.Value;
            }
            catch
            {
                // best-effort
            }
        }

        private async Task ReportEndAsync(string key)
        {
            try
            {
                // Wait for a still-in-flight START for this session (its id is stored only after
                // the POST resolves), bounded so a slow/pending start can never block forever.
                // Only genuinely-in-flight starts have a gate; others no-op.
                if (_pendingStarts.TryGetValue(key, out Task pending))
                {
                    // WaitAsync throws TimeoutException after 25 s while the start task keeps
                    // running. That exception, and any fault, is swallowed here. If the id is
                    // still not stored when the wait ends, the end is skipped.
                    try { await pending.WaitAsync(TimeSpan.FromSeconds(25)).ConfigureAwait(false); }
                    catch { /* timed out / faulted — fall through */ }
                }
                // TryRemove makes the end one-shot: a second end for the same key finds no id and
                // returns.
                if (!_serverSessionIds.TryRemove(key, out long serverId)) return;
                var body = new Dictionary<string, string>
                {
                    ["sessionId"] = serverId.ToString(CultureInfo.InvariantCulture)
                };
                await PostAsync("/api/play/session/end", body).ConfigureAwait(false);
            }
            catch
            {
                // best-effort
            }
        }

        /// <summary>Fetch co-play totals from the server. Returns null on any failure (not signed in,
        /// network error, non-success status, malformed response).</summary>
        public async Task<CoPlayTotals> GetTotalsAsync(string platform, string appId, string gameName,
            string withPublicId, CancellationToken ct = default)
        {
            try
            {
                string token = _auth.AccessToken;
                if (string.IsNullOrEmpty(token)) return null;
                // Each argument is percent-escaped and a null becomes empty. A gameName such as "A
                // & B" becomes "A%20%26%20B", so it cannot split the query string.
                string url = "https://playhub.example/api/play/coplay"
                             + "?platform=" + Uri.EscapeDataString(platform ?? string.Empty)
                             + "&appId=" + Uri.EscapeDataString(appId ?? string.Empty)
                             + "&gameName=" + Uri.EscapeDataString(gameName ?? string.Empty)
                             + "&withPublicId=" + Uri.EscapeDataString(withPublicId ?? string.Empty);

                // Mirror SendAsync's 401 refresh-retry so an expired access token
                // doesn't silently clear co-play.
                HttpResponseMessage? resp = await GetOnceAsync(token, url, ct).ConfigureAwait(false);
                // Mirrors SendAsync: the request is retried once only. A second 401 falls through
                // to the status check below and returns null.
                if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    resp.Dispose();
                    // If the refresh fails or yields no token, the co-play lookup returns null and
                    // is not retried.
                    if (!await _auth.RefreshAsync(ct).ConfigureAwait(false)) return null;
                    string? fresh = _auth.AccessToken;
                    if (string.IsNullOrEmpty(fresh)) return null;
                    resp = await GetOnceAsync(fresh, url, ct).ConfigureAwait(false);
                }

                if (resp == null) return null;
                // Disposes whichever response is final, whether it came from the first attempt or
                // the retry.
                using (resp)
                {
                    if (!resp.IsSuccessStatusCode) return null;
                    string json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    // Parse throws on a malformed body, and the outer catch turns that into null.
                    using var doc = JsonDocument.Parse(json);
                    JsonElement d = doc.RootElement;
                    // A missing or non-integer numeric field becomes 0, and a missing or
                    // non-string name or avatar becomes null, so a partial reply still yields an
                    // object.
                    return new CoPlayTotals
                    {
                        WithThemMinutes = JLong(d, "withThemMinutes"),
                        WithAnyoneMinutes = JLong(d, "withAnyoneMinutes"),
                        YourMinutes = JLong(d, "yourMinutes"),
                        FriendName = JStr(d, "friendName"),
                        FriendAvatar = JStr(d, "friendAvatar")
                    };
                }
            }
            catch
            {
                // Also covers cancellation through ct, which surfaces here as an exception.
                return null;
            }
        }

        // Shared GET request builder: returns null only if constructing/sending threw.
        private static async Task<HttpResponseMessage?> GetOnceAsync(string token, string url, CancellationToken ct)
        {
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // Timeouts and network exceptions give null. An HTTP error status still returns a
                // response, which callers must check.
                return await Http.SendAsync(req, ct).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        private async Task<long?> PostForSessionIdAsync(string path, Dictionary<string, string> body)
        {
            using HttpResponseMessage? resp = await SendAsync(path, body).ConfigureAwait(false);
            if (resp == null || !resp.IsSuccessStatusCode) return null;
            try
            {
                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                // The sessionId must be a JSON number that fits in Int64. A string such as "42" or
                // a value such as 4.2 yields null.
                if (doc.RootElement.TryGetProperty("sessionId", out JsonElement sid) &&
                    sid.TryGetInt64(out long v))
                    return v;
            }
            catch
            {
                // unparseable body
            }
            return null;
        }

        private async Task PostAsync(string path, Dictionary<string, string> body)
        {
            using HttpResponseMessage? resp = await SendAsync(path, body).ConfigureAwait(false);
            // The response is only disposed, and its status is ignored because ending a session is
            // fire-and-forget.
            _ = resp; // best-effort
        }

        /// <summary>
        /// Returns null when there is no token, the send threw, or the refresh failed. Otherwise it
        /// returns the last response, which the caller disposes. A second 401 is returned as-is.
        /// </summary>
        private async Task<HttpResponseMessage?> SendAsync(string path, Dictionary<string, string> body)
        {
            string? token = _auth.AccessToken;
            if (string.IsNullOrEmpty(token)) return null;
            HttpResponseMessage? resp = await SendOnceAsync(token, path, body).ConfigureAwait(false);
            if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                resp.Dispose();
                if (!await _auth.RefreshAsync().ConfigureAwait(false)) return null;
                string? fresh = _auth.AccessToken;
                if (string.IsNullOrEmpty(fresh)) return null;
                resp = await SendOnceAsync(fresh, path, body).ConfigureAwait(false);
            }
            return resp;
        }

        private static async Task<HttpResponseMessage?> SendOnceAsync(string token, string path,
            Dictionary<string, string> body)
        {
            try
            {
                // A new request message is built for each attempt, because HttpClient rejects
                // resending one that was already sent.
                var req = new HttpRequestMessage(HttpMethod.Post, "https://playhub.example" + path)
                {
                    Content = new FormUrlEncodedContent(body)
                };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                return await Http.SendAsync(req).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// One client is shared by every instance of the class, and the 20 s timeout applies to
        /// each start, end and totals request.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        /// <summary>
        /// Minute totals default to 0 when absent from the reply, and both name fields may be null.
        /// </summary>
        public sealed class CoPlayTotals
        {
            public long WithThemMinutes { get; set; }
            public long WithAnyoneMinutes { get; set; }
            public long YourMinutes { get; set; }
            public string? FriendName { get; set; }
            public string? FriendAvatar { get; set; }
        }

        /// <summary>
        /// Returns the named integer, or 0 when the property is missing or not an Int64. For
        /// example, 12.5 or "12" both give 0.
        /// </summary>
        internal static long JLong(JsonElement e, string n)
            => e.TryGetProperty(n, out JsonElement p) && p.TryGetInt64(out long v) ? v : 0L;
        /// <summary>
        /// Returns the string value only when the property is a JSON string. For null, numbers or a
        /// missing property it returns null.
        /// </summary>
        internal static string? JStr(JsonElement e, string n)
            => e.TryGetProperty(n, out JsonElement p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    }
}
