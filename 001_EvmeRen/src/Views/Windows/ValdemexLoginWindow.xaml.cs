using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using EvmeRen.Services.Platform.Valdemex;
using EvmeRen.Models.Platform;
using System.Windows.Documents;
using System.Windows.Controls;
using EvmeRen.Helpers;

namespace EvmeRen.Views.Windows
{
    /// <summary>
    /// Valdemex sign-in: a WebView2 navigating to Valdemex's own login page
    /// (connect.valdemex.com). After the user signs in, the ticket is captured
    /// from the v3/profiles/sessions response body, or from the page storage
    /// once Valdemex lands on the logged-in page, and the window closes.
    /// </summary>
    public partial class ValdemexLoginWindow : Window
    {
        // Valdemex's own login page. After the user signs in, Valdemex lands on
        // .../logged-in(.html).
        private const string LoginUrl =
            "https://connect.valdemex.com/login?appId=YOUR_VALDEMEX_APP_ID" +
            "&nextUrl=https%3A%2F%2Fconnect.valdemex.com%2Flogged-in.html%3FappId%3DYOUR_VALDEMEX_APP_ID" +
            "&lang=en-US&genomeId=YOUR_VALDEMEX_GENOME_ID";

        // Valdemex POSTs sessions with the just-minted ticket — that response body is
        // the richest source (ticket + sessionId + profileId + handle + rememberMe +
        // country + created/expiration).
        private const string SessionsUrlFragment = "/v3/profiles/sessions";

        /// <summary>
        /// Guards both capture paths, the sessions response and the page storage. It is set before
        /// the follow-up work starts, so a second source arriving later is ignored and the
        /// follow-up runs only once.
        /// </summary>
        private bool _completed;       // close once we have a ticket (or give up)
        /// <summary>
        /// NavigationCompleted can fire more than once, for redirects and inner navigations. This
        /// flag keeps the cookie mint to a single attempt, even if that attempt fails.
        /// </summary>
        private bool _silentMintTried;  // run the headless mint exactly once

        // When true, the webview clears its browsing data (Valdemex cookies etc.)
        // BEFORE navigating to the login page, so switching accounts is honored
        // when the user is already signed in.
        private readonly bool _clearSessionOnLoad;

        // When true, the window is a hidden silent re-auth: it is parked off-screen
        // (never visible) and, once the page has loaded, it mints a ticket from the
        // login cookies and tears itself down without a visible popup and without
        // the follow-up requests. See SilentMintAsync.
        private readonly bool _silent;

        // Off-screen position used to park a silent re-auth window.
        private const double SilentParkLeft = -32000;
        private const double SilentParkTop = -32000;
        private bool _reparking;

        /// <summary>True once the profile has been captured with a handle.</summary>
        public bool ProfileCaptured { get; private set; }

        public ValdemexLoginWindow()
            : this(false, false)
        {
        }

        public ValdemexLoginWindow(bool clearSession)
            : this(clearSession, false)
        {
        }

        public ValdemexLoginWindow(bool clearSession, bool silent)
        {
            InitializeComponent();
            _clearSessionOnLoad = clearSession;
            _silent = silent;
            if (silent)
            {
                // Never raise a visible window for a silent re-auth. Park it at a huge
                // negative offset before it ever shows, and keep it out of the taskbar
                // and the active-window z-order so the user sees nothing.
                try
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    ShowActivated = false;
                    ShowInTaskbar = false;
                    Left = SilentParkLeft;
                    Top = SilentParkTop;
                    // Re-pin the off-screen position whenever the window is moved.
                    LocationChanged += OnSilentLocationChanged;
                }
                catch
                {
                    /* best effort */
                }
            }
            Loaded += OnLoaded;
        }

        /// <summary>Re-pin the off-screen position if the window was moved.</summary>
        private void OnSilentLocationChanged(object? sender, EventArgs e)
        {
            // Setting Left and Top below raises LocationChanged again on this handler. _reparking
            // stops that re-entry from recursing.
            if (!_silent || _reparking)
                return;
            try
            {
                // Nothing to do while it is still parked.
                if (Left <= SilentParkLeft && Top <= SilentParkTop)
                    return;
                _reparking = true;
                Left = SilentParkLeft;
                Top = SilentParkTop;
            }
            catch
            {
            }
            finally
            {
                _reparking = false;
            }
        }

        /// <summary>
        /// Valdemex handle captured from the profile. Empty when not captured.
        /// </summary>
        public string VallaraHandle { get; private set; } = "";
        public string VallaraCountryCode { get; private set; } = "";
        public string VallaraCountryFlagUrl { get; private set; } = "";
        /// <summary>Valdemex's avatar URL (no ticket embedded).</summary>
        public string VallaraAvatarUrl { get; private set; } = "";
        /// <summary>Member-since date text ("MM/dd/yyyy"). Empty when not captured.</summary>
        public string VallaraMemberSince { get; private set; } = "";

        /// <summary>
        /// Set true the instant we have a usable ticket.
        /// </summary>
        public bool TicketCaptured { get; private set; }

        // Profile fields parsed off the v3/profiles/sessions response (authoritative).
        private string _sessionsProfileId = "";
        private string _sessionsUserId = "";
        private string _sessionsHandle = "";
        private string _sessionsRememberMe = "";
        private string _sessionsExpiration = "";
        private string _sessionsCreatedDate = "";
        private string _sessionsCountry = "";

        /// <summary>
        /// The vallara_v1 ticket captured off the Valdemex page. Empty if Valdemex never
        /// handed one over this session.
        /// </summary>
        public string VallaraTicket { get; private set; } = "";
        public string VallaraSessionId { get; private set; } = "";
        public string VallaraProfileId { get; private set; } = "";
        public string VallaraUserId { get; private set; } = "";
        public string VallaraRememberMeTicket { get; private set; } = "";
        public string VallaraExpiration { get; private set; } = "";

        // ---- DIAGNOSTICS (no-ops) ---------------------------------------------
        private static void Log(string message) { }
        /// <summary>
        /// Cuts the string to at most n characters and maps null or empty to "". For example,
        /// Trunc("abcdef", 4) gives "abcd".
        /// </summary>
        private static string Trunc(string s, int n) => string.IsNullOrEmpty(s) ? "" : (s.Length <= n ? s : s.Substring(0, n));

        private async void OnLoaded(object? sender, RoutedEventArgs e)
        {
            try
            {
                Log("=== ValdemexLoginWindow opened @ " + DateTime.Now.ToString("HH:mm:ss") + " ===");
                SetStatus("#777777", "Loading Valdemex sign-in...");

                // Keep the Valdemex login state in its own WebView2 data folder.
                ValdemexWebView.CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = WebView2DataFolder.GetPath("Valdemex")
                };
                await ValdemexWebView.EnsureCoreWebView2Async(null);

                if (ValdemexWebView.CoreWebView2 == null)
                {
                    SetStatus("#E53935", "Could not start the sign-in browser.");
                    return;
                }

                // A fresh connect clears the embedded web data first, so an earlier
                // Valdemex session does not sign the user straight back in and the
                // credential form is shown.
                if (_clearSessionOnLoad)
                {
                    SetStatus("#777777", "Clearing previous Valdemex session...");
                    try
                    {
                        await ValdemexWebView.CoreWebView2.Profile
                            .ClearBrowsingDataAsync(Microsoft.Web.WebView2.Core.CoreWebView2BrowsingDataKinds.AllSite);
                    }
                    catch (Exception clearEx)
                    {
                        // A failed clear does not stop sign-in. The page just loads with whatever
                        // session is left.
                        Log("ClearBrowsingData (fresh login) failed: " + clearEx.Message);
                    }
                }

                // Handlers are attached before Navigate so the sessions response of the first load
                // is not missed.
                ValdemexWebView.CoreWebView2.WebResourceResponseReceived += OnWebResourceResponseReceived;
                ValdemexWebView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                ValdemexWebView.CoreWebView2.Navigate(LoginUrl);
                SetStatus("#777777", "Sign in to Valdemex to import your library...");
            }
            catch (Exception ex)
            {
                Log("OnLoaded FAILED: " + ex?.ToString());
                SetStatus("#E53935", "Sign-in failed to start.");
            }
        }

        /// <summary>Detect the sessions response and pull the ticket + sessionId.</summary>
        private async void OnWebResourceResponseReceived(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            // Once a ticket is captured, other responses, including later sessions calls, are
            // ignored.
            if (_completed)
                return;
            try
            {
                string url = e.Request?.Uri ?? "";
                // Every response in the page passes through here. Only URLs containing the
                // sessions path are read.
                if (!url.Contains(SessionsUrlFragment, StringComparison.OrdinalIgnoreCase))
                    return;

                Log("sessions response seen: " + url + "  status=" + (e.Response?.StatusCode.ToString() ?? "?"));

                string body;
                try
                {
                    // Reading the body can fail, for example for responses without content. In
                    // that case this response is dropped and the handler waits for another one.
                    using (Stream s = await e.Response!.GetContentAsync())
                    using (StreamReader r = new StreamReader(s, System.Text.Encoding.UTF8))
                        body = await r.ReadToEndAsync();
                }
                catch (Exception ex)
                {
                    Log("could not read sessions body: " + ex.Message);
                    return;
                }
                Log("sessions body (first 400): " + Trunc(body, 400));

                CaptureFromSessionsBody(body, "network");
            }
            catch (Exception ex)
            {
                Log("OnWebResourceResponseReceived FAILED: " + ex?.ToString());
            }
        }

        /// <summary>
        /// Parses a v3/profiles/sessions response body (from the WebResourceResponse
        /// event or a cookie mint) and captures ticket + profile fields.
        /// </summary>
        private bool CaptureFromSessionsBody(string? body, string source)
        {
            // These stay local and are copied to the public properties only when both are present.
            // The profile fields below, however, are written to the fields even when the ticket is
            // missing.
            string? ticket = null;
            string? sessionId = null;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(body!);
                JsonElement root = doc.RootElement;
                if (root.TryGetProperty("ticket", out var tEl)) ticket = tEl.GetString();
                if (root.TryGetProperty("sessionId", out var sEl)) sessionId = sEl.GetString();
                if (root.TryGetProperty("profileId", out var pEl)) _sessionsProfileId = pEl.GetString() ?? "";
                if (root.TryGetProperty("userId", out var uEl)) _sessionsUserId = uEl.GetString() ?? "";
                if (root.TryGetProperty("nameOnPlatform", out var hEl)) _sessionsHandle = hEl.GetString() ?? "";
                // "username" is used only when "nameOnPlatform" is missing or empty.
                if (string.IsNullOrEmpty(_sessionsHandle) && root.TryGetProperty("username", out var hEl2)) _sessionsHandle = hEl2.GetString() ?? "";
                if (root.TryGetProperty("rememberMeTicket", out var rEl)) _sessionsRememberMe = rEl.GetString() ?? "";
                if (root.TryGetProperty("expiration", out var expEl)) _sessionsExpiration = expEl.GetString() ?? "";
                if (root.TryGetProperty("createdDate", out var cdEl)) _sessionsCreatedDate = cdEl.GetString() ?? "";
                // The country is trimmed and uppercased, for example " fr" becomes "FR".
                // CaptureProfileAsync uses it only if it then has exactly two characters.
                if (root.TryGetProperty("clientIpCountry", out var ctEl)) _sessionsCountry = (ctEl.GetString() ?? "").Trim().ToUpperInvariant();
                if (string.IsNullOrEmpty(_sessionsCountry) && root.TryGetProperty("country", out var ctEl2)) _sessionsCountry = (ctEl2.GetString() ?? "").Trim().ToUpperInvariant();
                Log($"sessions extras [{source}]: rememberMe={(string.IsNullOrEmpty(_sessionsRememberMe) ? "no" : "YES(" + _sessionsRememberMe.Length + ")")} expiration='{_sessionsExpiration}' createdDate='{_sessionsCreatedDate}' country='{_sessionsCountry}'");
            }
            catch (Exception ex)
            {
                // A body that is not JSON, or a null body, lands here. The missing ticket check
                // below then returns false.
                Log("sessions body not JSON [" + source + "]: " + ex.Message);
            }

            // A ticket without a sessionId is not usable, and neither is the reverse. Both are
            // required before anything is published.
            if (string.IsNullOrEmpty(ticket) || string.IsNullOrEmpty(sessionId))
            {
                // Response existed but no ticket/sessionId here. Keep waiting.
                Log($"ticket/sessionId not present [{source}] (ticket={ticket != null} session={sessionId != null})");
                return false;
            }

            // The completed flag is set first, so the other capture path sees it and stops.
            _completed = true;
            VallaraTicket = ticket;
            VallaraSessionId = sessionId!;
            VallaraProfileId = _sessionsProfileId ?? "";
            VallaraUserId = _sessionsUserId ?? "";
            VallaraRememberMeTicket = _sessionsRememberMe;
            VallaraExpiration = _sessionsExpiration;
            TicketCaptured = true;
            Log($"CAPTURED ticket [{source}] ({ticket!.Length} chars) + sessionId={sessionId}");
            // The status is set through the dispatcher because this method is also reached after
            // awaits in SilentMintAsync.
            Dispatcher.InvokeAsync(() => SetStatus("#00C853", "Signed in. Checking playtime & achievements..."));
            // This runs on the thread pool because FetchOwnedGamesAndReport blocks with GetResult
            // and then marshals back through Dispatcher.Invoke. Blocking like that on the UI
            // thread would freeze the window.
            _ = System.Threading.Tasks.Task.Run(() => FetchOwnedGamesAndReport(ticket!, sessionId!));
            return true;
        }

        /// <summary>
        /// Fallback: once signed in, harvest the ticket from Valdemex's own localStorage
        /// / sessionStorage via script.
        /// </summary>
        private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (_completed)
                return;

            try
            {
                string url = ValdemexWebView.CoreWebView2?.Source ?? "";
                Log("nav completed: " + url + "  success=" + e.IsSuccess);

                // A silent window never uses the storage fallback. It only tries the cookie mint,
                // once, after the first successful load on connect.valdemex.com.
                if (_silent)
                {
                    // Silent re-auth: once the page has loaded on connect.valdemex.com,
                    // mint a ticket from the login cookies in the embedded store and
                    // close. No visible popup.
                    if (!_silentMintTried && e.IsSuccess &&
                        url.Contains("connect.valdemex.com", StringComparison.OrdinalIgnoreCase))
                    {
                        _silentMintTried = true;
                        await SilentMintAsync();
                    }
                    return;
                }

                bool onLoggedInPage;
                try
                {
                    // new Uri throws on an empty or relative source. That case counts as not being
                    // on the logged-in page.
                    onLoggedInPage = new Uri(url).AbsolutePath.Contains("logged-in", StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    onLoggedInPage = false;
                }
                if (!onLoggedInPage)
                    return;

                try
                {
                    CoreWebView2CookieManager mgr = ValdemexWebView.CoreWebView2.CookieManager;
                    // This cookie loop only feeds Log and changes no state.
                    foreach (string host in new[] { "https://connect.valdemex.com", "https://public-ubiservices.vallara.com", "https://valdemex.com" })
                    {
                        var cookies = await mgr.GetCookiesAsync(host);
                        foreach (var c in cookies) Log("cookie[" + host + "] " + c.Name + " = " + Trunc(c.Value, 60));
                    }
                }
                catch (Exception cex) { Log("cookie dump failed: " + cex.Message); }

                try
                {
                    // The script returns the page's localStorage and sessionStorage as one JSON
                    // object with keys "ls" and "ss".
                    string script = "JSON.stringify({ls: Object.keys(localStorage).reduce((o,k)=>{o[k]=localStorage.getItem(k);return o;},{}), ss: Object.keys(sessionStorage).reduce((o,k)=>{o[k]=sessionStorage.getItem(k);return o;},{})})";
                    string storage = await ValdemexWebView.CoreWebView2.ExecuteScriptAsync(script);
                    Log("page storage (first 1200): " + Trunc(storage, 1200));

                    // Both a ticket and a sessionId must be found in storage, otherwise this
                    // navigation is ignored. The profile fields copied below come from any earlier
                    // sessions body and stay "" if there was none.
                    var (t, s) = TryExtractFromStorage(storage);
                    if (!string.IsNullOrEmpty(t) && !string.IsNullOrEmpty(s))
                    {
                        _completed = true;
                        VallaraTicket = t;
                        VallaraSessionId = s;
                        VallaraProfileId = _sessionsProfileId ?? "";
                        VallaraUserId = _sessionsUserId ?? "";
                        VallaraRememberMeTicket = _sessionsRememberMe;
                        VallaraExpiration = _sessionsExpiration;
                        TicketCaptured = true;
                        Log("CAPTURED from storage: ticket(" + t.Length + ") session=" + s);
                        SetStatus("#00C853", "Signed in. Checking playtime & achievements...");
                        // This is awaited here, not fire-and-forget. The handler therefore stays
                        // pending until the follow-up closes the window.
                        await System.Threading.Tasks.Task.Run(() => FetchOwnedGamesAndReport(t, s));
                    }
                }
                catch (Exception sex)
                {
                    Log("storage dump failed: " + sex.Message);
                }
            }
            catch (Exception ex)
            {
                Log("OnNavigationCompleted FAILED: " + ex?.ToString());
            }
        }

        /// <summary>
        /// Silent-session mint: read the login cookies from the WebView2 store, build
        /// a Cookie header from them and let ValdemexTicketService mint a fresh
        /// sessions body server-side. Closes the window when no ticket results.
        /// </summary>
        private async Task SilentMintAsync()
        {
            Log("silent mint: reading WebView2 login cookies to mint an app-scoped ticket server-side (no CORS)...");
            try
            {
                CoreWebView2CookieManager mgr = ValdemexWebView.CoreWebView2.CookieManager;
                var sb = new System.Text.StringBuilder();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // ubiservices is read first, so if two hosts share a cookie name, its value is the
                // one sent.
                foreach (string host in new[] { "https://public-ubiservices.vallara.com", "https://connect.valdemex.com", "https://valdemex.com" })
                {
                    try
                    {
                        var cookies = await mgr.GetCookiesAsync(host);
                        foreach (var c in cookies)
                        {
                            // The first cookie of a given name wins, regardless of case. Unnamed
                            // cookies are skipped.
                            if (string.IsNullOrEmpty(c.Name) || !seen.Add(c.Name)) continue;
                            if (sb.Length > 0) sb.Append("; ");
                            // This produces a header like "a=1; b=2", with "; " placed only
                            // between pairs.
                            sb.Append(c.Name).Append('=').Append(c.Value);
                        }
                    }
                    catch (Exception cex)
                    {
                        Log("silent mint: cookie read failed for " + host + ": " + cex.Message);
                    }
                }
                string cookieHeader = sb.ToString();
                Log($"silent mint: collected {seen.Count} cookie(s) (header len={cookieHeader.Length})");

                // With no cookies there is no session to mint from. The hidden window closes and
                // the caller is left without a ticket.
                if (string.IsNullOrWhiteSpace(cookieHeader))
                {
                    Log("silent mint: no cookies available -> closing (interactive sign-in needed).");
                    Dispatcher.Invoke(() => { try { Close(); } catch { } });
                    return;
                }

                string? body = await ValdemexTicketService.MintSessionBodyViaCookiesAsync(cookieHeader);
                // On success, CaptureFromSessionsBody starts the follow-up, which closes the
                // window. That is why returning here leaves it open.
                if (!string.IsNullOrEmpty(body) && CaptureFromSessionsBody(body, "cookie-mint"))
                    return;

                Log("silent mint: cookie POST returned no usable ticket -> closing (interactive sign-in needed).");
                // Close is marshalled through Dispatcher.Invoke, because the await above may have
                // resumed on another thread.
                Dispatcher.Invoke(() => { try { Close(); } catch { } });
            }
            catch (Exception ex)
            {
                Log("silent mint EXCEPTION: " + ex.Message);
                try { Dispatcher.Invoke(() => { try { Close(); } catch { } }); } catch { }
            }
        }

        /// <summary>Walk a JSON value for a key that looks like the ticket / sessionId.</summary>
        private static void WalkJson(JsonElement el, ref (string? t, string? s) found)
        {
            // Strings are checked by key name, and nested objects and arrays are walked
            // recursively. Numbers, booleans and null are ignored.
            if (el.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty p in el.EnumerateObject())
                {
                    string name = p.Name.ToLowerInvariant();
                    if (p.Value.ValueKind == JsonValueKind.String)
                    {
                        string val = p.Value.GetString() ?? "";
                        // The first match in walk order wins. Any key that contains "ticket"
                        // counts as a match.
                        if (found.t == null && (name.Contains("ticket") || name == "authticket")) found.t = val;
                        if (found.s == null && (name.Contains("sessionid") || name == "sessionid")) found.s = val;
                        // storage values are often themselves JSON strings — go one level deeper
                        if ((val.StartsWith("{") || val.StartsWith("[")) && val.Length < 20000)
                        {
                            // A string that only looks like JSON but fails to parse is skipped
                            // without stopping the walk.
                            try { using JsonDocument inner = JsonDocument.Parse(val); WalkJson(inner.RootElement, ref found); } catch { }
                        }
                    }
                    else WalkJson(p.Value, ref found);
                }
            }
            else if (el.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in el.EnumerateArray()) WalkJson(item, ref found);
            }
        }

        private static (string?, string?) TryExtractFromStorage(string storageJson)
        {
            try
            {
                // ExecuteScriptAsync returns its result JSON-encoded, so the stringified object
                // arrives as a JSON string literal. It must be unwrapped before it is parsed. Any
                // parse failure yields (null, null).
                string inner = JsonSerializer.Deserialize<string>(storageJson) ?? storageJson;
                using JsonDocument doc = JsonDocument.Parse(inner);
                (string? t, string? s) found = (null, null);
                WalkJson(doc.RootElement, ref found);
                return (found.t, found.s);
            }
            catch { }
            return (null, null);
        }

        /// <summary>
        /// Capture the profile, request a rememberMe ticket when none came with the
        /// session, then close the window.
        /// </summary>
        private void FetchOwnedGamesAndReport(string ticket, string sessionId)
        {
            try
            {
                // Profile first: handle + country + avatar ride the freshly captured
                // ticket.
                try
                {
                    // The profile is fetched before the silent exit below, so a silent re-auth
                    // still refreshes the handle, country and avatar.
                    CaptureProfileAsync(ticket, sessionId).GetAwaiter().GetResult();
                }
                catch (Exception pex)
                {
                    Log("CaptureProfile threw: " + pex.Message);
                }

                // Silent re-auth: the caller only needs the fresh ticket, so skip the
                // follow-up requests and close the hidden window.
                if (_silent)
                {
                    Log("silent re-auth: ticket captured (handle='" + VallaraHandle + "'), skipping verify probes; closing.");
                    Dispatcher.Invoke(() => { try { Close(); } catch { } });
                    return;
                }

                // Request a rememberMe ticket when the sessions response carried none,
                // so the ticket can later be refreshed silently.
                try
                {
                    // A rememberMe ticket from the sessions body is kept as is. The follow-up
                    // request is made only when none came with the session.
                    if (string.IsNullOrWhiteSpace(VallaraRememberMeTicket))
                    {
                        ValdemexTicketService.RefreshResult? refresh = ValdemexTicketService.RequestRememberMeTicketAsync(ticket, sessionId).GetAwaiter().GetResult();
                        if (refresh != null)
                        {
                            if (!string.IsNullOrWhiteSpace(refresh.RememberMeTicket))
                            {
                                VallaraRememberMeTicket = refresh.RememberMeTicket;
                                Log("captured rememberMeTicket via follow-up request (len " + refresh.RememberMeTicket.Length + ") -> silent refresh enabled.");
                            }
                            if (!string.IsNullOrWhiteSpace(refresh.Ticket))
                            {
                                VallaraTicket = refresh.Ticket;
                                // The local variables are updated too, so anything after this step
                                // uses the refreshed ticket and session.
                                ticket = refresh.Ticket;
                            }
                            if (!string.IsNullOrWhiteSpace(refresh.SessionId))
                            {
                                VallaraSessionId = refresh.SessionId;
                                sessionId = refresh.SessionId;
                            }
                            if (!string.IsNullOrWhiteSpace(refresh.Expiration)) VallaraExpiration = refresh.Expiration;
                        }
                    }
                }
                catch { }

                // On success the window always closes. Callers read the Vallara* properties after it
                // closes.
                Dispatcher.Invoke(() =>
                {
                    SetStatus("#00C853", "Signed in to Valdemex.");
                    try { Close(); } catch { }
                });
            }
            catch (Exception ex)
            {
                Log("FetchOwnedGamesAndReport FAILED: " + ex?.ToString());
                Dispatcher.Invoke(() =>
                {
                    SetStatus("#E53935", "Signed in, but the Valdemex check hit an error (see log).");
                    try { Close(); } catch { }
                });
            }
        }

        private async System.Threading.Tasks.Task CaptureProfileAsync(string ticket, string sessionId)
        {
            try
            {
                // Fallback values from the sessions response fields, so the profile
                // still surfaces even if the profile fetch fails.
                string handle = _sessionsHandle ?? "";
                // Until the profile fetch answers, the avatar is built from the sessions
                // profileId. It stays "" when there is no profileId.
                string avatar = !string.IsNullOrWhiteSpace(_sessionsProfileId)
                    ? "https://valdemex-avatars.akamaized.net/" + _sessionsProfileId + "/default_256_256.png"
                    : "";
                string country = "";
                string flag = "";
                string memberSince = "";

                ValdemexProfile? profile = await ValdemexProfileFetcher.FetchAsync(
                    ticket ?? "",
                    sessionId ?? "",
                    _sessionsUserId ?? "",
                    _sessionsProfileId ?? "")
                    .ConfigureAwait(false);

                // Fields from the profile fetch replace the fallbacks only when they are
                // non-blank, so a partial profile keeps the sessions values.
                if (profile != null)
                {
                    if (!string.IsNullOrWhiteSpace(profile.Handle)) handle = profile.Handle;
                    if (!string.IsNullOrWhiteSpace(profile.CountryCode)) country = profile.CountryCode;
                    if (!string.IsNullOrWhiteSpace(profile.CountryFlagUrl)) flag = profile.CountryFlagUrl;
                    if (!string.IsNullOrWhiteSpace(profile.AvatarUrl)) avatar = profile.AvatarUrl;
                    if (!string.IsNullOrWhiteSpace(profile.MemberSinceText)) memberSince = profile.MemberSinceText;
                }

                // Country fallback: use the clientIpCountry from the sessions body and
                // derive the flag from flagcdn.com.
                if (string.IsNullOrWhiteSpace(country) && _sessionsCountry.Length == 2)
                {
                    country = _sessionsCountry;
                    flag = "https://flagcdn.com/w40/" + country.ToLowerInvariant() + ".png";
                }

                // Member-since fallback: parse the ISO createdDate from the sessions body.
                {
                    // RoundtripKind keeps the date's kind and offset. For example,
                    // "2015-03-07T12:00:00Z" becomes "03/07/2015".
                    if (string.IsNullOrWhiteSpace(memberSince) && !string.IsNullOrWhiteSpace(_sessionsCreatedDate) &&
                        DateTime.TryParse(_sessionsCreatedDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var ccDt))
                    {
                        memberSince = ccDt.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                    }
                }

                VallaraHandle = handle;
                VallaraCountryCode = country;
                VallaraCountryFlagUrl = flag;
                VallaraAvatarUrl = avatar;
                VallaraMemberSince = memberSince;
                // Only declare the profile captured when we actually have a handle.
                ProfileCaptured = !string.IsNullOrWhiteSpace(handle);
                Log($"profile captured: handle='{VallaraHandle}' country='{VallaraCountryCode}' avatar={(string.IsNullOrWhiteSpace(VallaraAvatarUrl) ? "no" : "yes")} captured={ProfileCaptured}");
            }
            catch (Exception ex)
            {
                Log("CaptureProfileAsync FAILED: " + ex.Message);
            }
        }

        private void SetStatus(string hex, string text)
        {
            try
            {
                // The hex string is parsed on each call. A bad color or a call made after the
                // window is gone is ignored.
                StatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                StatusText.Text = text;
            }
            catch { }
        }

        // ---- Window chrome ---------------------------------------------------

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws if the button is not pressed when it is called. The check and the
            // catch keep that from crashing the window.
            try { if (e.ChangedButton == MouseButton.Left) DragMove(); } catch { }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try { Close(); } catch { }
        }
    }
}
