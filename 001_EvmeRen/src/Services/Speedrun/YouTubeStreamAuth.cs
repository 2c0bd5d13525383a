using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Speedrun;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.Services.Speedrun
{
    // YouTube OAuth for the installed-app flow: the system browser opens Google's consent page, the
    // redirect comes back to a loopback listener on this machine, and the code is exchanged with a
    // PKCE verifier. Once connected, the channel's reusable RTMP stream (ingest address + stream
    // name) is read, or created when the channel has none, and saved with the tokens.
    public sealed class YouTubeStreamAuth
    {
        public const string ClientIdKey = "stream.youtube_client_id";
        public const string ClientSecretKey = "stream.youtube_client_secret";
        public const string RedirectUriKey = "stream.youtube_redirect_uri";

        private const string Scopes = "https://www.googleapis.com/auth/youtube https://www.googleapis.com/auth/youtube.upload";
        private const string AuthEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
        private const string TokenEndpoint = "https://oauth2.googleapis.com/token";
        private const string RevokeEndpoint = "https://oauth2.googleapis.com/revoke";
        private const string Api = "https://www.googleapis.com/youtube/v3";

        private readonly SpeedrunStreamStore _store;

        public YouTubeStreamAuth(SpeedrunStreamStore store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        public async Task<StreamAuthResult> ConnectAsync(Window owner)
        {
            string clientId = LoginConfig.Get(ClientIdKey, string.Empty);
            if (string.IsNullOrWhiteSpace(clientId)) return StreamAuthResult.NotConfigured(L("Speedrun_Stream_NotConfiguredMsg"));
            string clientSecret = LoginConfig.Get(ClientSecretKey, string.Empty);
            string redirectUri = LoginConfig.Get(RedirectUriKey, string.Empty);
            if (string.IsNullOrWhiteSpace(redirectUri)) redirectUri = "http://127.0.0.1:" + FreePort() + "/";
            if (!redirectUri.EndsWith('/')) redirectUri += "/";

            string verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
            string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            string state = Base64Url(RandomNumberGenerator.GetBytes(16));
            string url = AuthEndpoint
                + "?client_id=" + Uri.EscapeDataString(clientId)
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                + "&response_type=code"
                + "&scope=" + Uri.EscapeDataString(Scopes)
                + "&code_challenge=" + challenge + "&code_challenge_method=S256"
                + "&access_type=offline&prompt=consent"
                + "&state=" + state;

            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            using var listener = new HttpListener();
            try
            {
                listener.Prefixes.Add(redirectUri);
                listener.Start();
            }
            catch
            {
                return StreamAuthResult.Failed(L("Speedrun_Stream_FailedMsg"));
            }

            var dialog = await ShowWaitDialogAsync(owner, cts).ConfigureAwait(false);
            string? code;
            try
            {
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
                code = await WaitForCodeAsync(listener, state, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await CloseWaitDialogAsync(dialog).ConfigureAwait(false);
                return StreamAuthResult.Cancelled(L("Speedrun_Stream_CancelledMsg"));
            }
            catch
            {
                await CloseWaitDialogAsync(dialog).ConfigureAwait(false);
                return StreamAuthResult.Failed(L("Speedrun_Stream_FailedMsg"));
            }
            await CloseWaitDialogAsync(dialog).ConfigureAwait(false);
            if (string.IsNullOrEmpty(code)) return StreamAuthResult.Failed(L("Speedrun_Stream_FailedMsg"));

            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                var form = new List<KeyValuePair<string, string>>
                {
                    new("code", code),
                    new("client_id", clientId),
                    new("redirect_uri", redirectUri),
                    new("grant_type", "authorization_code"),
                    new("code_verifier", verifier),
                };
                if (!string.IsNullOrWhiteSpace(clientSecret)) form.Add(new("client_secret", clientSecret));
                using var resp = await http.PostAsync(TokenEndpoint, new FormUrlEncodedContent(form)).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return StreamAuthResult.Failed(L("Speedrun_Stream_FailedMsg"));
                var tokens = ParseTokens(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                if (tokens is null) return StreamAuthResult.Failed(L("Speedrun_Stream_FailedMsg"));

                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokens.Value.Access);
                string? channel = await FetchChannelTitleAsync(http).ConfigureAwait(false);
                var (ingest, key) = await FetchOrCreateStreamAsync(http).ConfigureAwait(false);
                if (string.IsNullOrEmpty(ingest) || string.IsNullOrEmpty(key))
                    return StreamAuthResult.Failed(L("Speedrun_Stream_FailedMsg"));

                await _store.EnsureLoadedAsync().ConfigureAwait(false);
                var cfg = _store.Current;
                cfg.Provider = StreamProvider.YouTube;
                cfg.YouTubeAccessToken = tokens.Value.Access;
                if (!string.IsNullOrEmpty(tokens.Value.Refresh)) cfg.YouTubeRefreshToken = tokens.Value.Refresh;
                cfg.YouTubeTokenExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, tokens.Value.ExpiresIn - 60));
                cfg.YouTubeIngestUrl = ingest;
                cfg.YouTubeStreamKey = key;
                cfg.YouTubeChannelTitle = channel;
                await _store.SaveAsync(cfg).ConfigureAwait(false);
                return StreamAuthResult.Connected(L("Speedrun_Stream_ConnectedMsg"), channel);
            }
            catch
            {
                return StreamAuthResult.Failed(L("Speedrun_Stream_FailedMsg"));
            }
        }

        // Renews the access token when it has less than five minutes left. True when a usable token
        // is stored afterwards.
        public async Task<bool> RefreshIfNeededAsync()
        {
            await _store.EnsureLoadedAsync().ConfigureAwait(false);
            var cfg = _store.Current;
            if (!string.IsNullOrEmpty(cfg.YouTubeAccessToken) && cfg.YouTubeTokenExpiresUtc.HasValue
                && cfg.YouTubeTokenExpiresUtc.Value > DateTime.UtcNow.AddMinutes(5))
                return true;
            if (string.IsNullOrEmpty(cfg.YouTubeRefreshToken)) return false;
            string clientId = LoginConfig.Get(ClientIdKey, string.Empty);
            if (string.IsNullOrWhiteSpace(clientId)) return false;
            string clientSecret = LoginConfig.Get(ClientSecretKey, string.Empty);
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                var form = new List<KeyValuePair<string, string>>
                {
                    new("client_id", clientId),
                    new("refresh_token", cfg.YouTubeRefreshToken!),
                    new("grant_type", "refresh_token"),
                };
                if (!string.IsNullOrWhiteSpace(clientSecret)) form.Add(new("client_secret", clientSecret));
                using var resp = await http.PostAsync(TokenEndpoint, new FormUrlEncodedContent(form)).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return false;
                var tokens = ParseTokens(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                if (tokens is null) return false;
                cfg.YouTubeAccessToken = tokens.Value.Access;
                if (!string.IsNullOrEmpty(tokens.Value.Refresh)) cfg.YouTubeRefreshToken = tokens.Value.Refresh;
                cfg.YouTubeTokenExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, tokens.Value.ExpiresIn - 60));
                await _store.SaveAsync(cfg).ConfigureAwait(false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task DisconnectAsync()
        {
            await _store.EnsureLoadedAsync().ConfigureAwait(false);
            var cfg = _store.Current;
            string? token = cfg.YouTubeRefreshToken ?? cfg.YouTubeAccessToken;
            cfg.YouTubeAccessToken = null;
            cfg.YouTubeRefreshToken = null;
            cfg.YouTubeTokenExpiresUtc = null;
            cfg.YouTubeIngestUrl = null;
            cfg.YouTubeStreamKey = null;
            cfg.YouTubeChannelTitle = null;
            if (cfg.Provider == StreamProvider.YouTube) cfg.Provider = StreamProvider.None;
            await _store.SaveAsync(cfg).ConfigureAwait(false);
            // Revoking is best-effort; the local tokens are already gone.
            if (!string.IsNullOrEmpty(token))
            {
                try
                {
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                    await http.PostAsync(RevokeEndpoint, new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("token", token) })).ConfigureAwait(false);
                }
                catch { }
            }
        }

        private static async Task<string?> WaitForCodeAsync(HttpListener listener, string state, CancellationToken ct)
        {
            using var reg = ct.Register(() => { try { listener.Stop(); } catch { } });
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
                catch when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
                var q = ctx.Request.QueryString;
                string? code = q["code"];
                string? error = q["error"];
                if (code is null && error is null)
                {
                    // Favicon or another stray request: answer it and keep waiting.
                    ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                    continue;
                }
                bool ok = code is not null && q["state"] == state;
                byte[] body = Encoding.UTF8.GetBytes(ok
                    ? "<html><body>EvmeRen is connected. You can close this tab.</body></html>"
                    : "<html><body>Sign-in did not complete. You can close this tab.</body></html>");
                ctx.Response.ContentType = "text/html; charset=utf-8";
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body, ct).ConfigureAwait(false);
                ctx.Response.Close();
                return ok ? code : null;
            }
        }

        private static async Task<string?> FetchChannelTitleAsync(HttpClient api)
        {
            try
            {
                using var resp = await api.GetAsync(Api + "/channels?part=snippet&mine=true").ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                if (doc.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array && items.GetArrayLength() > 0
                    && items[0].TryGetProperty("snippet", out var sn))
                    return GetStr(sn, "title");
            }
            catch { }
            return null;
        }

        // The channel's first RTMP stream is reused so the stream key stays the same across
        // connects; a channel without one gets a new reusable stream.
        private static async Task<(string? Ingest, string? Key)> FetchOrCreateStreamAsync(HttpClient api)
        {
            using (var resp = await api.GetAsync(Api + "/liveStreams?part=cdn,snippet&mine=true").ConfigureAwait(false))
            {
                if (resp.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                    if (doc.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in items.EnumerateArray())
                        {
                            var found = ReadIngestion(item);
                            if (!string.IsNullOrEmpty(found.Ingest) && !string.IsNullOrEmpty(found.Key)) return found;
                        }
                    }
                }
            }
            string body = "{\"snippet\":{\"title\":\"EvmeRen Speedrun\"},\"cdn\":{\"frameRate\":\"variable\",\"ingestionType\":\"rtmp\",\"resolution\":\"variable\"},\"contentDetails\":{\"isReusable\":true}}";
            using var create = await api.PostAsync(Api + "/liveStreams?part=snippet,cdn,contentDetails",
                new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false);
            if (!create.IsSuccessStatusCode) return (null, null);
            using var created = JsonDocument.Parse(await create.Content.ReadAsStringAsync().ConfigureAwait(false));
            return ReadIngestion(created.RootElement);
        }

        private static (string? Ingest, string? Key) ReadIngestion(JsonElement stream)
        {
            if (stream.TryGetProperty("cdn", out var cdn) && cdn.TryGetProperty("ingestionInfo", out var info))
                return (GetStr(info, "ingestionAddress"), GetStr(info, "streamName"));
            return (null, null);
        }

        private static (string Access, string? Refresh, int ExpiresIn)? ParseTokens(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var r = doc.RootElement;
                string? access = GetStr(r, "access_token");
                if (string.IsNullOrEmpty(access)) return null;
                int expires = r.TryGetProperty("expires_in", out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out int n) ? n : 3600;
                return (access, GetStr(r, "refresh_token"), expires);
            }
            catch { return null; }
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static Task<StreamAuthWaitDialog?> ShowWaitDialogAsync(Window? owner, CancellationTokenSource cts)
        {
            var disp = System.Windows.Application.Current?.Dispatcher;
            if (disp == null) return Task.FromResult<StreamAuthWaitDialog?>(null);
            Func<StreamAuthWaitDialog?> create = () =>
            {
                try
                {
                    var d = new StreamAuthWaitDialog();
                    d.Cancelled += () => { try { cts.Cancel(); } catch { } };
                    if (owner != null && owner.IsLoaded) d.Owner = owner;
                    d.Show();
                    return d;
                }
                catch { return null; }
            };
            if (disp.CheckAccess()) return Task.FromResult(create());
            var tcs = new TaskCompletionSource<StreamAuthWaitDialog?>();
            disp.BeginInvoke(new Action(() => tcs.TrySetResult(create())));
            return tcs.Task;
        }

        private static Task CloseWaitDialogAsync(StreamAuthWaitDialog? dialog)
        {
            // CompleteAndClose marshals to the dialog's own thread.
            try { dialog?.CompleteAndClose(); } catch { }
            return Task.CompletedTask;
        }

        private static string Base64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static string? GetStr(JsonElement el, string prop)
            => el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        private static string L(string key) => LocalizationManager.Instance[key];
    }
}
