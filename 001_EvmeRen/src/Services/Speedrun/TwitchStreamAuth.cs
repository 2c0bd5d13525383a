/*
 * Connects the app to a Twitch account with the OAuth device code grant, then reads the account's
 * channel id, stream key and ingest server and saves them with the tokens in the shared
 * SpeedrunStreamStore. ConnectAsync drives the whole path: it requests a device code and shows a
 * non-modal wait dialog on the UI thread. It then opens the verification page and polls the token
 * endpoint until approval, cancel, a terminal error or expiry, and finally calls Helix with the
 * new token. RefreshIfNeededAsync, ValidateAsync and DisconnectAsync work on the saved config
 * afterwards, each first calling EnsureLoadedAsync so _store.Current is populated. ConnectAsync
 * and RefreshIfNeededAsync catch network and parse errors and report them as StreamAuthResult
 * values or false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Speedrun;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.Services.Speedrun
{
    // Twitch OAuth via the Device Code Grant.
    // The user opens a verification URL and types a short user code, and Twitch hands back an access token; EvmeRen never sees the user's
    // password. Once connected, EvmeRen calls the Helix API to fetch the stream key and looks up the ingest (RTMP) server to stream to.
    //
    // The Device Code Grant needs the client id set but no client SECRET.

    public sealed class TwitchStreamAuth
    {
        /// <summary>
        /// Config key read through LoginConfig for the app's client id; while it is blank,
        /// ConnectAsync reports NotConfigured and RefreshIfNeededAsync returns false.
        /// </summary>
        public const string ClientIdKey = "stream.twitch_client_id";
        /// <summary>
        /// Config key for an override of the requested scopes; a blank value falls back to
        /// DefaultScopes, and the chat and alert scopes are appended either way.
        /// </summary>
        public const string ScopesKey   = "stream.twitch_scopes";

        // Default scopes: stream key and broadcast management, chat, and the follower/subscription/bits alert scopes.
        private const string DefaultScopes = "channel:read:stream_key channel:manage:broadcast chat:read chat:edit moderator:read:followers channel:read:subscriptions bits:read";

        /// <summary>
        /// Saved as the ingest server when the ingest list can't be fetched or yields no usable
        /// template.
        /// </summary>
        private const string DefaultIngest = "rtmp://live.twitch.tv/app";
        private const string DeviceEndpoint = "https://id.twitch.tv/oauth2/device";
        private const string TokenEndpoint = "https://id.twitch.tv/oauth2/token";
        private const string ValidateEndpoint = "https://id.twitch.tv/oauth2/validate";
        /// <summary>
        /// Grant type sent on every poll of the token endpoint; the refresh request sends
        /// "refresh_token" instead.
        /// </summary>
        private const string DeviceGrantType = "urn:ietf:params:oauth:grant-type:device_code";

        /// <summary>
        /// Shared config store; the public methods read _store.Current after EnsureLoadedAsync, and
        /// all but ValidateAsync write it back with SaveAsync.
        /// </summary>
        private readonly SpeedrunStreamStore _store;

        public TwitchStreamAuth(SpeedrunStreamStore store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        // Runs the browser Device Code Grant, discovers the channel's ingest + stream key, and saves both.
        public async Task<StreamAuthResult> ConnectAsync(Window owner)
        {
            // Without a client id no device code can be requested, so the flow stops before any
            // network call.
            string clientId = LoginConfig.Get(ClientIdKey, string.Empty);
            if (string.IsNullOrWhiteSpace(clientId)) return StreamAuthResult.NotConfigured(L("Speedrun_Stream_NotConfiguredMsg"));

            string scopes = LoginConfig.Get(ScopesKey, DefaultScopes);
            // A stored value that is empty or only whitespace is treated as unset.
            if (string.IsNullOrWhiteSpace(scopes)) scopes = DefaultScopes;
            // The one connect token also carries the chat scopes and the follower, subscription and bits alert scopes.
            scopes = EnsureChatScopes(scopes);
            scopes = EnsureAlertScopes(scopes);

            // This client serves both the device-code request and every poll, with a 30-second
            // limit per request.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            DeviceCodeResponse? device;
            try
            {
                // Exceptions here (network, timeout, malformed JSON) map to Failed; a non-success
                // status arrives as a null device and is handled below.
                device = await RequestDeviceCodeAsync(http, clientId, scopes).ConfigureAwait(false);
            }
            catch
            {
                return StreamAuthResult.Failed(L("Speedrun_Stream_FailedMsg"));
            }
            // Polling needs the device code, and the user needs the verification URI to approve,
            // so either one missing ends the flow.
            if (device == null || string.IsNullOrEmpty(device.DeviceCode) || string.IsNullOrEmpty(device.VerificationUri))
                return StreamAuthResult.Failed(L("Speedrun_Stream_FailedMsg"));

            // Shared by the dialog's Cancelled event and the polling loop; disposed when
            // ConnectAsync returns.
            using var cts = new CancellationTokenSource();

            // Open the dialog first (on the UI thread) so the user can read the code, then kick off the browser + polling.
            var dialog = await ShowWaitDialogAsync(owner, device, cts).ConfigureAwait(false);

            TokenResponse? tokens;
            try
            {
                // Open the verification page in the system default browser.
                OpenSystemBrowser(device.VerificationUri!);

                // Returns on approval, a terminal error, the expiry deadline or a cancel seen at
                // the loop check; a cancel during a delay or request throws
                // OperationCanceledException instead.
                tokens = await PollForTokenAsync(http, clientId, scopes, device, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The dialog is closed on every exit path so it never outlives the flow.
                await CloseWaitDialogAsync(dialog).ConfigureAwait(false);
                return StreamAuthResult.Cancelled(L("Speedrun_Stream_CancelledMsg"));
            }
            catch (Exception)
            {
                await CloseWaitDialogAsync(dialog).ConfigureAwait(false);
                return StreamAuthResult.Failed(L("Speedrun_Stream_FailedMsg"));
            }

            await CloseWaitDialogAsync(dialog).ConfigureAwait(false);

            // A null result covers a cancel noticed at the loop check, an expired or rejected
            // device code, an ended deadline and a success body without access_token; only the
            // first is reported as Cancelled.
            if (tokens == null || string.IsNullOrEmpty(tokens.AccessToken))
            {
                return cts.IsCancellationRequested
                    ? StreamAuthResult.Cancelled(L("Speedrun_Stream_CancelledMsg"))
                    : StreamAuthResult.Failed(L("Speedrun_Stream_FailedMsg"));
            }

            try
            {
                // A second client carries the Client-Id and Bearer headers the Helix calls need;
                // the device-flow client has none.
                using var api = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                api.DefaultRequestHeaders.Add("Client-Id", clientId);
                api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);

                // Capture the channel id + login of the token's owner.
                var (broadcasterId, login, _) = await FetchUserAsync(api).ConfigureAwait(false);
                // A failed or empty user lookup leaves the id null, and the stream key can't be
                // requested without it.
                if (string.IsNullOrEmpty(broadcasterId))
                    return StreamAuthResult.Failed(L("Speedrun_Stream_FailedMsg"));

                // Get the stream key used for broadcasting, and the default ingest (RTMP) server.
                string? streamKey = await FetchStreamKeyAsync(api, broadcasterId).ConfigureAwait(false);
                // A non-success response or missing stream_key stops here, before the store is
                // touched, so no partial connection is saved.
                if (string.IsNullOrEmpty(streamKey))
                    return StreamAuthResult.Failed(L("Speedrun_Stream_FailedMsg"));

                // This call does not fail the flow: it falls back to DefaultIngest on its own.
                string ingest = await ResolveIngestAsync(api).ConfigureAwait(false);

                // The store is loaded only after every remote value is known, so a failure above
                // leaves the saved config unchanged.
                await _store.EnsureLoadedAsync().ConfigureAwait(false);
                var cfg = _store.Current;
                cfg.Provider = StreamProvider.Twitch;
                cfg.TwitchAccessToken = tokens.AccessToken;
                cfg.TwitchRefreshToken = tokens.RefreshToken;
                cfg.TwitchBroadcasterId = broadcasterId;
                // An empty login is stored as null, and that null is also what Connected receives.
                cfg.TwitchLogin = string.IsNullOrEmpty(login) ? null : login;
                cfg.TwitchIngestUrl = ingest;
                cfg.TwitchStreamKey = streamKey;
                // ParseTokenResponse already gives 14,400 when expires_in is missing; this check
                // also covers zero or negative values. An expires_in of 14,400 puts the expiry
                // four hours after now.
                cfg.TwitchTokenExpiresUtc = DateTime.UtcNow.AddSeconds(tokens.ExpiresIn > 0 ? tokens.ExpiresIn : 14_400);
                cfg.TwitchReconnectNeeded = false;
                await _store.SaveAsync(cfg).ConfigureAwait(false);

                return StreamAuthResult.Connected(L("Speedrun_Stream_ConnectedMsg"), cfg.TwitchLogin);
            }
            catch
            {
                // Catches errors from the Helix calls, JSON parsing and the store alike; the
                // dialog is already closed by this point.
                return StreamAuthResult.Failed(L("Speedrun_Stream_FailedMsg"));
            }
        }

        // Refreshes an expired access token with the refresh token. Returns true when there's a usable token afterwards.
        public async Task<bool> RefreshIfNeededAsync()
        {
            await _store.EnsureLoadedAsync().ConfigureAwait(false);
            var cfg = _store.Current;
            // Without a refresh token nothing can be renewed, so this reports false even when an
            // access token is still stored.
            if (string.IsNullOrEmpty(cfg.TwitchRefreshToken)) return false;

            // Five-minute margin: an expiry four minutes away triggers a refresh, one six minutes
            // away returns true with no network call. A missing expiry or access token also forces
            // a refresh.
            if (cfg.TwitchTokenExpiresUtc.HasValue && cfg.TwitchTokenExpiresUtc.Value > DateTime.UtcNow.AddMinutes(5) && !string.IsNullOrEmpty(cfg.TwitchAccessToken))
                return true; // still valid

            string clientId = LoginConfig.Get(ClientIdKey, string.Empty);
            if (string.IsNullOrWhiteSpace(clientId)) return false;

            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                // Only client_id identifies the app; no client secret is sent.
                var form = new List<KeyValuePair<string, string>>
                {
                    new("grant_type", "refresh_token"),
                    new("refresh_token", cfg.TwitchRefreshToken!),
                    new("client_id", clientId),
                };
                using var resp = await http.PostAsync(TokenEndpoint, new FormUrlEncodedContent(form)).ConfigureAwait(false);
                // A rejected refresh sets TwitchReconnectNeeded and clears the stream key, so the
                // user must run ConnectAsync again.
                if (!resp.IsSuccessStatusCode)
                {
                    await MarkReconnectNeededAsync().ConfigureAwait(false);
                    return false;
                }

                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                var tokens = ParseTokenResponse(json);
                if (tokens == null || string.IsNullOrEmpty(tokens.AccessToken))
                {
                    await MarkReconnectNeededAsync().ConfigureAwait(false);
                    return false;
                }

                cfg.TwitchAccessToken = tokens.AccessToken;
                // The old refresh token is kept when the response omits a new one.
                if (!string.IsNullOrEmpty(tokens.RefreshToken)) cfg.TwitchRefreshToken = tokens.RefreshToken;
                cfg.TwitchTokenExpiresUtc = DateTime.UtcNow.AddSeconds(tokens.ExpiresIn > 0 ? tokens.ExpiresIn : 14_400);
                cfg.TwitchReconnectNeeded = false;
                await _store.SaveAsync(cfg).ConfigureAwait(false);
                return true;
            }
            catch
            {
                // Network errors and timeouts also mark a reconnect as needed, not only rejected
                // refreshes.
                await MarkReconnectNeededAsync().ConfigureAwait(false);
                return false;
            }
        }

        /// <summary>
        /// Asks Twitch's validate endpoint whether the saved access token is still accepted; it
        /// only reads the store and never refreshes or marks a reconnect.
        /// </summary>
        public async Task<bool> ValidateAsync()
        {
            await _store.EnsureLoadedAsync().ConfigureAwait(false);
            var cfg = _store.Current;
            if (string.IsNullOrEmpty(cfg.TwitchAccessToken)) return false;
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                // Uses the "OAuth" scheme, unlike the "Bearer" scheme of the Helix calls in
                // ConnectAsync.
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("OAuth", cfg.TwitchAccessToken);
                using var resp = await http.GetAsync(ValidateEndpoint).ConfigureAwait(false);
                // Any non-success status gives false; the body is not read.
                return resp.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears every saved Twitch credential and channel value, resets the reconnect flag and
        /// saves.
        /// </summary>
        public async Task DisconnectAsync()
        {
            await _store.EnsureLoadedAsync().ConfigureAwait(false);
            var cfg = _store.Current;
            cfg.TwitchAccessToken = null;
            cfg.TwitchRefreshToken = null;
            cfg.TwitchStreamKey = null;
            cfg.TwitchIngestUrl = null;
            cfg.TwitchLogin = null;
            cfg.TwitchTokenExpiresUtc = null;
            cfg.TwitchBroadcasterId = null;
            cfg.TwitchReconnectNeeded = false;
            // The provider is switched off only when Twitch was selected, so another provider's
            // selection stays as it is.
            if (cfg.Provider == StreamProvider.Twitch) cfg.Provider = StreamProvider.None;
            await _store.SaveAsync(cfg).ConfigureAwait(false);
        }

        // ---------------------------------------------------------------
        //  Device Code Grant flow
        // ---------------------------------------------------------------

        private static async Task<DeviceCodeResponse?> RequestDeviceCodeAsync(HttpClient http, string clientId, string scopes)
        {
            // Posts the client id and scope list; a non-success status returns null, while a
            // malformed body throws from JsonDocument.Parse into ConnectAsync's catch.
            var form = new List<KeyValuePair<string, string>>
            {
                new("client_id", clientId),
                new("scopes", scopes),
            };
            using var resp = await http.PostAsync(DeviceEndpoint, new FormUrlEncodedContent(form)).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Missing interval and expires_in fall back to 5 and 1800 seconds; missing strings
            // stay null and are checked by ConnectAsync.
            return new DeviceCodeResponse
            {
                DeviceCode = GetStr(root, "device_code"),
                UserCode = GetStr(root, "user_code"),
                VerificationUri = GetStr(root, "verification_uri"),
                Interval = GetInt(root, "interval", 5),
                ExpiresIn = GetInt(root, "expires_in", 1800),
            };
        }

        // Polls the token endpoint until the user approves, slows down, or the device code expires.
        private async Task<TokenResponse?> PollForTokenAsync(HttpClient http, string clientId, string scopes, DeviceCodeResponse device, CancellationToken ct)
        {
            // A zero or negative interval is replaced by 5 so the loop always waits between
            // requests.
            int intervalSeconds = device.Interval > 0 ? device.Interval : 5;
            // The deadline is fixed once; with expires_in 1800 polling stops 30 minutes after this
            // line even if the server keeps answering pending.
            var deadline = DateTime.UtcNow.AddSeconds(device.ExpiresIn > 0 ? device.ExpiresIn : 1800);

            while (!ct.IsCancellationRequested && DateTime.UtcNow < deadline)
            {
                // The delay comes first, so the first token request goes out one interval after
                // the dialog opens; a cancel during the wait throws out to ConnectAsync.
                await Task.Delay(TimeSpan.FromSeconds(intervalSeconds), ct).ConfigureAwait(false);

                var form = new List<KeyValuePair<string, string>>
                {
                    new("client_id", clientId),
                    new("scopes", scopes),
                    new("device_code", device.DeviceCode!),
                    new("grant_type", DeviceGrantType),
                };

                using var resp = await http.PostAsync(TokenEndpoint, new FormUrlEncodedContent(form), ct).ConfigureAwait(false);
                // The body is read for both outcomes, since failures carry the error text that
                // decides whether to keep polling.
                string json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                if (resp.IsSuccessStatusCode)
                {
                    // A success body without access_token makes ParseTokenResponse return null,
                    // which ConnectAsync reports as Failed.
                    var tokens = ParseTokenResponse(json);
                    return tokens;
                }

                string? error = null;
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    // "message" is preferred over "error"; a body that isn't JSON leaves error
                    // null, which counts as pending below.
                    error = GetStr(doc.RootElement, "message") ?? GetStr(doc.RootElement, "error");
                }
                catch { }

                string e = (error ?? string.Empty).ToLowerInvariant();
                if (e.Contains("slow_down") || e.Contains("slow down"))
                {
                    // Each slow-down adds five seconds: three in a row take the interval from 5 to
                    // 10, 15 and 20, and it stays raised for the rest of the loop.
                    intervalSeconds += 5;
                    continue;
                }
                // An expired or unknown device code ends polling with null.
                if (e.Contains("expired") || e.Contains("invalid device code"))
                    return null;

                // "authorization_pending" or no error text: keep polling. Any other error ends the flow.
                if (e.Contains("authorization_pending") || e.Contains("authorization pending") || string.IsNullOrEmpty(e)) continue;
                // Any other error text also ends polling with null.
                return null;
            }
            // Reached when the deadline passes or when the loop sees cancellation before its next
            // delay.
            return null;
        }

        /// <summary>
        /// Fields parsed from the device endpoint; init-only, so they are set once in
        /// RequestDeviceCodeAsync.
        /// </summary>
        private sealed class DeviceCodeResponse
        {
            public string? DeviceCode { get; init; }
            public string? UserCode { get; init; }
            public string? VerificationUri { get; init; }
            public int Interval { get; init; }
            public int ExpiresIn { get; init; }
        }

        /// <summary>
        /// Token fields produced by ParseTokenResponse for both the device-grant poll and the
        /// refresh request.
        /// </summary>
        private sealed class TokenResponse
        {
            public string? AccessToken { get; init; }
            public string? RefreshToken { get; init; }
            public int ExpiresIn { get; init; }
        }

        /// <summary>
        /// Returns null for invalid JSON or a missing or empty access_token; refresh_token may stay
        /// null, and expires_in defaults to 14,400 seconds.
        /// </summary>
        private static TokenResponse? ParseTokenResponse(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                string? access = GetStr(root, "access_token");
                if (string.IsNullOrEmpty(access)) return null;
                return new TokenResponse
                {
                    AccessToken = access,
                    RefreshToken = GetStr(root, "refresh_token"),
                    ExpiresIn = GetInt(root, "expires_in", 14_400),
                };
            }
            catch
            {
                return null;
            }
        }

        // Calls /helix/users (no query params) to get the owner of the token (the broadcaster) plus their login. Returns
        // (broadcasterId, login, displayName).
        private static async Task<(string? Id, string? Login, string? DisplayName)> FetchUserAsync(HttpClient api)
        {
            // A non-success status returns all nulls; a malformed body throws to ConnectAsync's
            // catch.
            using var resp = await api.GetAsync("https://api.twitch.tv/helix/users").ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return (null, null, null);
            string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            // Only the first entry of data is read; a missing or empty array also gives all nulls.
            if (doc.RootElement.TryGetProperty("data", out var dataEl) && dataEl.GetArrayLength() > 0)
            {
                var u = dataEl[0];
                return (GetStr(u, "id"), GetStr(u, "login"), GetStr(u, "display_name"));
            }
            return (null, null, null);
        }

        // GET /helix/streams/key?broadcaster_id={id} returns the stream key used for broadcasting.
        private static async Task<string?> FetchStreamKeyAsync(HttpClient api, string broadcasterId)
        {
            // The id is escaped before it goes into the query string.
            using var resp = await api.GetAsync("https://api.twitch.tv/helix/streams/key?broadcaster_id=" + Uri.EscapeDataString(broadcasterId)).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            // Only the first entry of data is read; a missing stream_key gives null.
            if (doc.RootElement.TryGetProperty("data", out var dataEl) && dataEl.GetArrayLength() > 0)
                return GetStr(dataEl[0], "stream_key");
            return null;
        }

        // GET https://ingest.twitch.tv/ingests lists the ingest endpoints, each with a url_template_secure (rtmps) and url_template (rtmp)
        // carrying an {stream_key} placeholder. We prefer a "default" endpoint and return its secure template with the placeholder stripped.
        // Falls back to rtmp://live.twitch.tv/app when the discovery endpoint is unreachable.
        private static async Task<string> ResolveIngestAsync(HttpClient http)
        {
            try
            {
                // Called with the Helix client, so its Client-Id and Bearer headers are sent with
                // this request too.
                using var resp = await http.GetAsync("https://ingest.twitch.tv/ingests").ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                {
                    string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("ingests", out var arr) && arr.GetArrayLength() > 0)
                    {
                        // The first entry is used when none has default set to true; otherwise the
                        // first default entry wins.
                        JsonElement chosen = arr[0];
                        foreach (var ing in arr.EnumerateArray())
                        {
                            if (ing.TryGetProperty("default", out var def) && def.ValueKind == JsonValueKind.True) { chosen = ing; break; }
                        }
                        string? tmpl = GetStr(chosen, "url_template_secure");
                        // Only the chosen entry is considered: if both its templates are empty,
                        // the method falls through to DefaultIngest.
                        if (string.IsNullOrEmpty(tmpl)) tmpl = GetStr(chosen, "url_template");
                        if (!string.IsNullOrEmpty(tmpl))
                        {
                            // A template ending in "/app/{stream_key}" is cut before the
                            // placeholder and the trailing slash trimmed, leaving the part ending
                            // in "/app"; a template without the placeholder is used whole.
                            int idx = tmpl.IndexOf("{stream_key}", StringComparison.OrdinalIgnoreCase);
                            string server = idx >= 0 ? tmpl.Substring(0, idx) : tmpl;
                            return server.TrimEnd('/');
                        }
                    }
                }
            }
            catch { }
            // Reached on any exception, a non-success status, a missing or empty ingests array, or
            // a chosen entry without templates.
            return DefaultIngest;
        }

        private static void OpenSystemBrowser(string url)
        {
            // UseShellExecute lets the shell open the URL in the default browser; failures are
            // ignored because the dialog still shows the URL and code.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        // Shows the stream-connect dialog after marshalling construction to the Application dispatcher. The flow runs on a thread-pool thread,
        // so constructing WPF Window here would be cross-thread UI work unless we BeginInvoke back to the UI thread.
        private static Task<DeviceCodeWaitDialog?> ShowWaitDialogAsync(Window? owner, DeviceCodeResponse device, CancellationTokenSource cts)
        {
            // Without a running WPF Application there's no dispatcher, so no dialog is shown and
            // the flow runs on without a cancel button.
            var disp = System.Windows.Application.Current?.Dispatcher;
            if (disp == null) return Task.FromResult<DeviceCodeWaitDialog?>(null);

            Func<DeviceCodeWaitDialog?> create = () =>
            {
                try
                {
                    // A missing user code or URI is passed as an empty string.
                    var d = new DeviceCodeWaitDialog(
                        device.UserCode ?? string.Empty,
                        device.VerificationUri ?? string.Empty);
                    // The catch covers a cancel raised after ConnectAsync has returned and
                    // disposed cts.
                    d.Cancelled += () => { try { cts.Cancel(); } catch { } };
                    // An owner that isn't loaded is skipped, and the dialog opens unowned.
                    if (owner != null && owner.IsLoaded) d.Owner = owner;
                    // Show is non-modal and returns at once, so the task completes and polling
                    // starts while the dialog stays open.
                    d.Show();
                    return d;
                }
                catch
                {
                    // A dialog that fails to build yields null, and the flow continues without it.
                    return null;
                }
            };

            // Already on the UI thread: the dialog is created inline.
            if (disp.CheckAccess())
                return Task.FromResult(create());

            var tcs = new TaskCompletionSource<DeviceCodeWaitDialog?>();
            // Queues creation on the UI thread; the returned task completes only after the dialog
            // has been shown or has failed.
            disp.BeginInvoke(new Action(() => tcs.TrySetResult(create())));
            return tcs.Task;
        }

        private static Task CloseWaitDialogAsync(DeviceCodeWaitDialog? dialog)
        {
            // A null dialog, from no dispatcher or a failed creation, needs no closing.
            if (dialog == null) return Task.CompletedTask;
            var disp = System.Windows.Application.Current?.Dispatcher;
            if (disp == null) return Task.CompletedTask;

            if (disp.CheckAccess())
            {
                try { dialog.CompleteAndClose(); }
                catch { }
                return Task.CompletedTask;
            }

            // Completed only after CompleteAndClose has run, so callers awaiting it know the
            // dialog is gone before they return.
            var tcs = new TaskCompletionSource();
            disp.BeginInvoke(new Action(() =>
            {
                try { dialog.CompleteAndClose(); }
                catch { }
                tcs.TrySetResult();
            }));
            return tcs.Task;
        }

        /// <summary>
        /// Sets TwitchReconnectNeeded and drops the stream key, which only ConnectAsync fills
        /// again; store errors are swallowed so the caller can still return false.
        /// </summary>
        private async Task MarkReconnectNeededAsync()
        {
            try
            {
                // No EnsureLoadedAsync here; its only caller has already loaded the store.
                var cfg = _store.Current;
                cfg.TwitchReconnectNeeded = true;
                cfg.TwitchStreamKey = null;
                await _store.SaveAsync(cfg).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>
        /// Only JSON strings count; a number, null or missing property gives null.
        /// </summary>
        private static string? GetStr(JsonElement el, string prop)
            => el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>
        /// A numeric string such as "5", or a number beyond int range, returns the fallback.
        /// </summary>
        private static int GetInt(JsonElement el, string prop, int fallback)
            => el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : fallback;

        private static string EnsureChatScopes(string scopes)
        {
            // The check is a case-insensitive substring match, not per scope;
            // "channel:read:stream_key" becomes "channel:read:stream_key chat:read chat:edit".
            string s = scopes ?? string.Empty;
            if (s.IndexOf("chat:read", StringComparison.OrdinalIgnoreCase) < 0) s += " chat:read";
            if (s.IndexOf("chat:edit", StringComparison.OrdinalIgnoreCase) < 0) s += " chat:edit";
            return s.Trim();
        }

        // Adds the alert read scopes: moderator:read:followers (follows), channel:read:subscriptions (subs) and bits:read (cheers).
        private static string EnsureAlertScopes(string scopes)
        {
            // Same pattern as EnsureChatScopes; with DefaultScopes all three are already present
            // and nothing is added.
            string s = scopes ?? string.Empty;
            if (s.IndexOf("moderator:read:followers", StringComparison.OrdinalIgnoreCase) < 0) s += " moderator:read:followers";
            if (s.IndexOf("channel:read:subscriptions", StringComparison.OrdinalIgnoreCase) < 0) s += " channel:read:subscriptions";
            if (s.IndexOf("bits:read", StringComparison.OrdinalIgnoreCase) < 0) s += " bits:read";
            return s.Trim();
        }

        /// <summary>
        /// Looks up the user-facing text for a key in the current localization.
        /// </summary>
        private static string L(string key) => LocalizationManager.Instance[key];
    }
}
