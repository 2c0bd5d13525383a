using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animations;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace EvmeRen.Views.Windows
{
    /// <summary>
    /// XBOX LOGIN WINDOW: OAuth 2.0 + XBL + XSTS + Profile
    /// 
    /// Uses Microsoft OAuth 2.0 with WebView2 to get access token,
    /// then exchanges it for Xbox Live User Token via XBL endpoint,
    /// then gets XSTS token for authorization,
    /// then fetches the user's Xbox profile.
    /// </summary>
    public partial class XboxLoginWindow : Window
    {
        // Xbox / Microsoft OAuth configuration
        public const string XBOX_CLIENT_ID = "YOUR_XBOX_CLIENT_ID";
        /// <summary>
        /// Both the authorize request and the token request read this through LoginConfig under the
        /// same key, so the two always send the same redirect; the token endpoint rejects a code
        /// whose redirect differs.
        /// </summary>
        private const string REDIRECT_URI = "https://login.live.com/oauth20_desktop.srf";
        private const string AUTH_URL = "https://login.live.com/oauth20_authorize.srf";
        private const string TOKEN_URL = "https://login.live.com/oauth20_token.srf";
        /// <summary>
        /// Passed URL-escaped in the authorize URL and raw in the form body, where
        /// FormUrlEncodedContent does the encoding.
        /// </summary>
        private const string SCOPES = "service::user.auth.xboxlive.com::MBI_SSL";

        // Default page-matching rules for the login router script.
        private const string DEFAULT_MATCH_RULES =
            "{\"emailMatch\":true,\"priority\":[\"email-code\",\"another-way\",\"use-password\",\"more-options\"]," +
            "\"codePhrases\":[\"email a code\",\"email code\",\"send a code\",\"send code\",\"code by email\",\"code to your email\",\"get a code\",\"one-time code\"]," +
            "\"anotherWayPhrases\":[\"sign in another way\",\"other ways to sign in\",\"use another method\",\"try another way\",\"more ways to sign in\"]," +
            "\"usePasswordPhrases\":[\"use a password\",\"use your password\",\"sign in with password\"]," +
            "\"moreOptionsPhrases\":[\"show more options\",\"more options\",\"other options\"]}";

        // OAuth / token state — set when authentication completes.
        public string AccessToken { get; private set; }
        public string RefreshToken { get; private set; }
        public string XblUserHash { get; private set; }
        public string XstsToken { get; private set; }
        public string Xuid { get; private set; }

        // Profile data.
        public string Gamertag { get; private set; }
        public string GamerPicUrl { get; private set; }
        public int Gamerscore { get; private set; }

        // Stable Xbox identity (the Xuid).
        public string AccountId => Xuid;
        /// <summary>
        /// Stays false unless every step of the token chain and the profile fetch finish; the close
        /// button sets it false explicitly.
        /// </summary>
        public bool AuthSuccess { get; private set; } = false;

        // Authentication-sequence plumbing.
        private readonly HttpClient _httpClient;
        private readonly bool _clearSessionOnLoad;

        // Tracks the last authenticating-phase status key for the live language switcher.
        // Set by SetStatus() calls; StatusText is repainted in RebuildLiveLocalizedText().
        private string _lastStatusKey;
        /// <summary>
        /// When this is non-null it wins over _lastStatusKey in RebuildLiveLocalizedText, which is
        /// why SetStatus clears it.
        /// </summary>
        private string _lastStatusFormatKey;   // { formatKey, formatArg } for formatted statuses
        private string _lastStatusFormatArg;
        private string _lastProgressKey;

        #region Initialization

        public XboxLoginWindow(bool clearSession = false)
        {
            InitializeComponent();
            // Wire window motion.
            WebViewWindowMotion.Attach(this);
            _httpClient = new HttpClient();
            _clearSessionOnLoad = clearSession;
            Loaded += XboxLoginWindow_Loaded;
            // Repaint live text on a language switch.
            LocalizationRefresh.OnLanguageChanged(this, RebuildLiveLocalizedText);
        }

        /// <summary>
        /// Sets the authenticating-phase status text to a localized form of the given
        /// English key, remembering the key so a live language switch can repaint it.
        /// </summary>
        private void SetStatus(string englishKey)
        {
            // Clearing the format key matters: otherwise a later language switch would repaint an
            // old formatted error over this plain status.
            _lastStatusKey = englishKey;
            _lastStatusFormatKey = null;
            StatusText.Text = LocalizationManager.Tr(englishKey);
        }

        /// <summary>
        /// Sets <see cref="StatusText"/> to a localized format-string key with one arg,
        /// remembering both the format key and arg so the switcher can re-format on change.
        /// </summary>
        private void SetStatusFormat(string formatKey, string arg)
        {
            // The last plain key becomes stale once a format key is active — clear it so the
            // switcher re-formats with the captured arg.
            _lastStatusKey = null;
            _lastStatusFormatKey = formatKey;
            _lastStatusFormatArg = arg;
            StatusText.Text = string.Format(LocalizationManager.Tr(formatKey), arg);
        }

        /// <summary>
        /// Sets <see cref="ProgressText"/> to a localized form of the given English key,
        /// remembering it so a live language switch can repaint it.
        /// </summary>
        private void SetProgress(string englishKey)
        {
            _lastProgressKey = englishKey;
            ProgressText.Text = LocalizationManager.Tr(englishKey);
        }

        /// <summary>
        /// Repaints the localized text the authenticating phase keeps — the status line and
        /// the (Step n/4) progress line. Driven by <see cref="LocalizationRefresh"/>.
        /// </summary>
        private void RebuildLiveLocalizedText()
        {
            // Format key is checked first because SetStatusFormat nulls the plain key; only one of
            // the two is live at a time.
            if (_lastStatusFormatKey != null)
                StatusText.Text = string.Format(LocalizationManager.Tr(_lastStatusFormatKey),
                                               _lastStatusFormatArg);
            else if (_lastStatusKey != null)
                StatusText.Text = LocalizationManager.Tr(_lastStatusKey);
            if (_lastProgressKey != null)
                ProgressText.Text = LocalizationManager.Tr(_lastProgressKey);
        }

        /// <summary>
        /// async void event handler, so any exception must be caught here or it would reach the
        /// dispatcher unhandled.
        /// </summary>
        private async void XboxLoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                SetStatus("Initializing WebView2...");

                // The WebView is only used to display the OAuth UI; the token exchange
                // itself runs over HttpClient in CompleteAuthenticationAsync.
                XboxWebView.CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = WebView2DataFolder.GetPath()
                };
                await XboxWebView.EnsureCoreWebView2Async();

                double scale = ResolutionScalingService.CurrentScaleFactor;
                // Only shrinks the page when the app is scaled below 100%; larger scale factors
                // leave the WebView at its default zoom.
                if (scale < 0.99) XboxWebView.ZoomFactor = scale;

                if (XboxWebView.CoreWebView2 != null)
                {
                    XboxWebView.CoreWebView2.NewWindowRequested += (s, args) =>
                    {
                        // Pop-ups are folded into this same WebView so that NavigationStarting
                        // still sees the redirect URI and the code is not lost in a separate
                        // window.
                        args.Handled = true;
                        XboxWebView.CoreWebView2.Navigate(args.Uri);
                    };

                    // Receive router misses (unknown login page fingerprints) for logging.
                    XboxWebView.CoreWebView2.WebMessageReceived += XboxWebView_WebMessageReceived;

                    // Install the login page router script with its match rules.
                    await XboxWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                        XboxLoginRouterScript.Build(LoginConfig.Get("xbox.login.match_rules", DEFAULT_MATCH_RULES)));

                    // Disable WebView2 autofill to prevent cached passkey creation dialogs.
                    try
                    {
                        // Wrapped on its own so a runtime lacking these settings does not abort
                        // the whole sign-in setup.
                        XboxWebView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                        XboxWebView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                    }
                    catch { }

                    // Together with prompt=login below, this forces fresh credentials instead of
                    // reusing an earlier session.
                    XboxWebView.CoreWebView2.CookieManager.DeleteAllCookies();
                }

                SetStatus("Sign in with your Microsoft account...");

                string xboxAuthBase = LoginConfig.Get("platform.xbox.auth_url", AUTH_URL);
                string xboxRedirectUri = LoginConfig.Get("platform.xbox.redirect_uri", REDIRECT_URI);
                string authUrl = $"{xboxAuthBase}?client_id={XBOX_CLIENT_ID}&response_type=code" +
                               $"&redirect_uri={Uri.EscapeDataString(xboxRedirectUri)}&scope={Uri.EscapeDataString(SCOPES)}" +
                               "&prompt=login";

                // The later navigation handlers are wired in XAML, so they also fire for this
                // first load.
                XboxWebView.CoreWebView2.Navigate(authUrl);
            }
            catch (Exception ex) { SetStatusFormat("Error: {0}", FriendlyError.For(ex)); }
        }

        /// <summary>Received a router miss — an unknown page fingerprint logged for analysis.</summary>
        private void XboxWebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // Only SSMISS-prefixed strings are acted on; anything else, or a non-string
                // message that throws, is ignored.
                string msg = e.TryGetWebMessageAsString();
                if (string.IsNullOrEmpty(msg)) return;
                if (msg.StartsWith("SSMISS:", StringComparison.Ordinal))
                {
                    // 7 is the length of "SSMISS:", so the snippet is everything after the prefix.
                    string snippet = msg.Substring(7);
                    EvmeRen.Services.Server.ActivityEvents.RecordXboxLoginRouteMiss(snippet);
                }
            }
            catch { }
        }

        #endregion

        #region OAuth Handling

        /// <summary>
        /// Fires for every navigation; only the redirect URI is intercepted, all other pages load
        /// normally.
        /// </summary>
        private async void XboxWebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                if (e.Uri.StartsWith(LoginConfig.Get("platform.xbox.redirect_uri", REDIRECT_URI), StringComparison.OrdinalIgnoreCase))
                {
                    // Cancelled so the WebView never loads the redirect page itself; the code is
                    // read straight from the query string.
                    e.Cancel = true;

                    Uri uri = new Uri(e.Uri);
                    var queryParams = System.Web.HttpUtility.ParseQueryString(uri.Query);
                    string code = queryParams["code"];

                    if (!string.IsNullOrEmpty(code))
                    {
                        SetStatus("Authorization received. Authenticating with Xbox Live...");
                        await CompleteAuthenticationAsync(code);
                    }
                    else
                    {
                        string error = queryParams["error"];
                        string errorDesc = queryParams["error_description"];
                        // error_description is preferred, then the short error code, then a
                        // generic message when the server sent neither.
                        SetStatusFormat("Login failed: {0}", errorDesc ?? error ?? LocalizationManager.Tr("Unknown error"));
                    }
                }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("XboxWebView_NavigationStarting (suppressed): " + ex.Message); }
        }

        private async void XboxWebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // OperationCanceled is excluded because the redirect navigation is cancelled on
            // purpose above, and that must not show as a load failure.
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                SetStatus("Couldn't load that page. Please try again.");
                return;
            }

            // ----- Bounce-page detection -----
            // On passkey bounce pages (/fido/ or npc=7) hide the WebView2 and show the
            // animated overlay instead.
            string currentUrl = XboxWebView.Source?.ToString() ?? "";
            // Plain substring checks against the whole URL, so "npc=7" also matches values such as
            // "npc=70".
            bool isPasskeyBounce =
                currentUrl.Contains("/fido/")
                || currentUrl.Contains("npc=7");

            if (isPasskeyBounce)
            {
                XboxWebView.Visibility = Visibility.Hidden;
                AuthenticatingOverlay.Visibility = Visibility.Visible;
                StartAuthenticatingWave();
                SetStatus("Signing in...");
                // Safety net: if still hidden after 5s, show WebView2 again
                _ = Task.Delay(5000).ContinueWith(_ => Dispatcher.Invoke(() => {
                    if (XboxWebView.Visibility == Visibility.Hidden) {
                        XboxWebView.Visibility = Visibility.Visible;
                        AuthenticatingOverlay.Visibility = Visibility.Collapsed;
                    }
                }));
            }
            else if (XboxWebView.Visibility == Visibility.Hidden)
            {
                // Transient cleared — bring WebView2 back.
                XboxWebView.Visibility = Visibility.Visible;
                AuthenticatingOverlay.Visibility = Visibility.Collapsed;
                SetStatus("Sign in with your Microsoft account...");
            }

            try
            {
                // Polls every 300 ms for up to about 121 tries (roughly 36 s) per page load,
                // calling the router the installed script exposes. A short "something went wrong /
                // try again" page that is not a passkey page triggers a history back.
                string jsCode = @"
(function() {
    var attempts = 0;
    function tryClick() {
        if (attempts++ > 120) return;
        var bodyText = (document.body && document.body.innerText || '').toLowerCase();
        var textLen = bodyText.length;
        var url = window.location.href.toLowerCase();
        var isPasskeyPage = url.indexOf('npc=') !== -1 || url.indexOf('/fido/') !== -1 || bodyText.indexOf('sign in another way') !== -1 || bodyText.indexOf('passkey') !== -1;
        if (!isPasskeyPage && textLen < 500 && bodyText.indexOf('something went wrong') !== -1 && bodyText.indexOf('try again') !== -1) {
            window.history.back();
            return;
        }
        if (window._ssRoute) window._ssRoute();
        setTimeout(tryClick, 300);
    }
    tryClick();
})();";
                await XboxWebView.CoreWebView2.ExecuteScriptAsync(jsCode);
            }
            catch
            {
                // Non-critical
            }
        }

        /// <summary>
        /// Run the post-OAuth-callback Xbox token chain: exchange code → user token → XSTS
        /// → profile. Token exchange uses HttpClient directly (no browser needed).
        /// </summary>
        private async Task CompleteAuthenticationAsync(string authCode)
        {
            // Steps run strictly in order: each one needs the token from the previous one, and the
            // first failure stops the chain with the window left open.
            try
            {
                // Xbox OAuth chain — show loading state
                SetStatus("Exchanging authorization code...");
                SetProgress("(Step 1/4)");
                await ExchangeCodeForTokenAsync(authCode);

                SetStatus("Authenticating with Xbox Live...");
                SetProgress("(Step 2/4)");
                var (userToken, userHash) = await XboxAuthHelper.GetXblUserTokenAsync(AccessToken);
                // The user hash is kept because the profile request header needs both it and the
                // XSTS token.
                XblUserHash = userHash;

                SetStatus("Authorizing with Xbox services...");
                SetProgress("(Step 3/4)");
                var (xstsToken, xuid) = await XboxAuthHelper.GetXstsTokenAsync(userToken);
                XstsToken = xstsToken;
                Xuid = xuid;

                SetStatus("Fetching your Xbox profile...");
                SetProgress("(Step 4/4)");
                await FetchXboxProfileAsync();

                AuthSuccess = true;
                // Closes only after the profile fetch; a null profile still counts as success,
                // leaving Gamertag and the other profile fields unset.
                Close();
            }
            catch (HttpRequestException ex)
            {
                SetStatusFormat("Authentication failed: {0}", FriendlyError.For(ex));
                ClearProgress();
            }
            catch (Exception ex) { SetStatusFormat("Error: {0}", FriendlyError.For(ex)); ClearProgress(); }
        }

        /// <summary>Clears the (Step n/4) progress line on failure.</summary>
        private void ClearProgress()
        {
            // Clearing the key stops a language switch from bringing back a stale step label.
            _lastProgressKey = null;
            ProgressText.Text = "";
        }

        /// <summary>
        /// Exchange authorization code for OAuth 2.0 access token.
        /// </summary>
        private async Task ExchangeCodeForTokenAsync(string code)
        {
            var tokenRequest = new Dictionary<string, string>
            {
                { "client_id", XBOX_CLIENT_ID },
                { "code", code },
                { "grant_type", "authorization_code" },
                { "redirect_uri", LoginConfig.Get("platform.xbox.redirect_uri", REDIRECT_URI) },
                { "scope", SCOPES }
            };

            var content = new FormUrlEncodedContent(tokenRequest);
            var response = await _httpClient.PostAsync(LoginConfig.Get("platform.xbox.token_url", TOKEN_URL), content);
            // Throws HttpRequestException on a non-success status, which the caller reports as an
            // authentication failure.
            response.EnsureSuccessStatusCode();

            var responseText = await response.Content.ReadAsStringAsync();
            var json = JsonDocument.Parse(responseText);
            // access_token is required, and a missing one throws; refresh_token is optional and
            // may stay null.
            AccessToken = json.RootElement.GetProperty("access_token").GetString();
            RefreshToken = json.RootElement.TryGetProperty("refresh_token", out var rt) ? rt.GetString() : null;
        }

        /// <summary>
        /// Fetch Xbox profile metadata.
        /// </summary>
        private async Task FetchXboxProfileAsync()
        {
            string authHeader = XboxAuthHelper.BuildAuthHeader(XblUserHash, XstsToken);
            var manager = new XboxManager();
            XboxProfileData profile = await manager.FetchProfileAsync(Xuid, authHeader);
            if (profile != null)
            {
                Gamertag = profile.Gamertag;
                GamerPicUrl = profile.GamerPicUrl;
                Gamerscore = profile.Gamerscore;
            }
        }

        #endregion

        #region UI Event Handlers

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            AuthSuccess = false;
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        #endregion

        #region Authenticating-Phase Wave Animation

        private void StartAuthenticatingWave()
        {
            var transforms = new[] { XT01, XT02, XT03, XT04, XT05, XT06, XT07, XT08, XT09, XT10, XT11, XT12, XT13, XT14 };
            var wLets = new[] { XL01, XL02, XL03, XL04, XL05, XL06, XL07, XL08, XL09, XL10, XL11, XL12, XL13, XL14 };
            // Each letter is reset to its start pose before every run, so repeated waves begin
            // from the same offset.
            for (int i = 0; i < wLets.Length; i++) { transforms[i].Y = -14; wLets[i].Opacity = 0; }
            var sb = new Storyboard();
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            for (int i = 0; i < wLets.Length; i++)
            {
                // Letters start 80 ms apart; with 14 letters the last begins at 1040 ms and the
                // wave ends at 1340 ms.
                var delay = TimeSpan.FromMilliseconds(i * 80);
                var yAnim = new DoubleAnimation { From = -14, To = 0, Duration = TimeSpan.FromMilliseconds(300), BeginTime = delay, EasingFunction = ease };
                Storyboard.SetTarget(yAnim, wLets[i]); Storyboard.SetTargetProperty(yAnim, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.Y)"));
                sb.Children.Add(yAnim);
                var oAnim = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(200), BeginTime = delay };
                Storyboard.SetTarget(oAnim, wLets[i]); Storyboard.SetTargetProperty(oAnim, new PropertyPath("Opacity"));
                sb.Children.Add(oAnim);
            }
            // Repeats with a 1 s pause for as long as the overlay stays visible; hiding the
            // overlay ends the loop after the current pass.
            sb.Completed += async (s, e) => {
                if (AuthenticatingOverlay.Visibility == Visibility.Visible) {
                    await Task.Delay(1000);
                    if (AuthenticatingOverlay.Visibility == Visibility.Visible) StartAuthenticatingWave();
                }
            };
            sb.Begin(this);
        }

        #endregion
    }
}
