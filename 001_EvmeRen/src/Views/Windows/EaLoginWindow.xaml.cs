/*
 * Runs EA's OAuth sign-in inside an embedded WebView2 and, once it succeeds, exposes the tokens,
 * expiry and account identity as public properties. When the window loads, it sets up an isolated
 * browser profile, can clear its cookies and navigates to an auth URL that carries a generated
 * pc_sign value. NavigationStarting catches the redirect that carries the authorisation code, and
 * NavigationCompleted requests the auth URL once more after EA's post-login page loads. The code
 * is exchanged through EaJunoClient, the access token's payload is read for the user and persona
 * ids and the display name, and the window closes with AuthSuccess set. Status text is tracked by
 * its English key so it can be translated again when the language changes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform.Ea;
using EvmeRen.Helpers;

namespace EvmeRen.Views.Windows
{
    /// <summary>
    /// EA OAuth login. EA's sign-in page runs inside WebView2 with the code redirect URI
    /// qrc:///html/login_successful.html. The navigation to login_successful.html carrying the
    /// code is intercepted and the code is exchanged for tokens. Once EA's own post-login page
    /// has finished loading, the auth URL is requested again so the redirect with the code follows.
    /// </summary>
    public partial class EaLoginWindow : Window
    {
        /// <summary>
        /// The token and id properties stay unset until CompleteWithCodeAsync succeeds, so callers
        /// should check AuthSuccess before reading them.
        /// </summary>
        public string AccessToken { get; set; } = null!;
        public string RefreshToken { get; set; } = null!;
        public string UserId { get; set; } = null!;
        public string PersonaId { get; set; } = null!;
        public DateTime TokenExpiresUtc { get; set; }
        public string EaDisplayName { get; set; } = "";
        public string EaCountryCode { get; set; } = "";
        public string EaCountryFlagUrl { get; set; } = "";
        public bool AuthSuccess { get; set; } = false;

        /// <summary>
        /// Stays empty until Loaded builds the URL, and NavigationCompleted does nothing while it
        /// is empty.
        /// </summary>
        private string _authUrl = "";
        private readonly bool _clearSessionOnLoad;
        /// <summary>
        /// Set before the exchange starts, so a repeated code redirect is not exchanged a second
        /// time.
        /// </summary>
        private bool _codeHandled = false;
        /// <summary>
        /// Limits the post-login re-navigation to one attempt, so the window cannot loop back to
        /// the auth URL.
        /// </summary>
        private bool _reNavigatedAfterLogin = false;

        public EaLoginWindow(bool clearSession = false)
        {
            InitializeComponent();
            EvmeRen.Helpers.Animations.WebViewWindowMotion.Attach(this);
            _clearSessionOnLoad = clearSession;
            Loaded += EaLoginWindow_Loaded;
            EvmeRen.Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, RebuildLiveLocalizedText);
        }

        // Translated-status tracking for live language re-render.
        private string? _lastStatusEnglishKey = null;
        private System.Exception? _lastStatusException = null;
        private string _lastStatusExceptionPrefixKey = "Error: ";

        private void SetStatus(string englishKey)
        {
            // The key is stored and any earlier error is cleared, so a language change
            // re-translates the most recent status rather than an older error.
            _lastStatusEnglishKey = englishKey;
            _lastStatusException = null;
            StatusText.Text = EvmeRen.Helpers.Localization.LocalizationManager.Instance[englishKey];
        }

        private void SetStatusError(string prefixKey, System.Exception ex)
        {
            _lastStatusEnglishKey = null;
            // The exception is kept rather than the finished text, so that FriendlyError can
            // format it again along with the translated prefix when the language changes.
            _lastStatusException = ex;
            _lastStatusExceptionPrefixKey = prefixKey;
            StatusText.Text = EvmeRen.Helpers.Localization.LocalizationManager.Instance[prefixKey]
                             + EvmeRen.Helpers.FriendlyError.For(ex);
        }

        private void RebuildLiveLocalizedText()
        {
            // An error takes priority over a plain key; with neither set, the status text is left
            // untouched.
            if (_lastStatusException != null)
                StatusText.Text = EvmeRen.Helpers.Localization.LocalizationManager.Instance[_lastStatusExceptionPrefixKey]
                                 + EvmeRen.Helpers.FriendlyError.For(_lastStatusException);
            else if (_lastStatusEnglishKey != null)
                StatusText.Text = EvmeRen.Helpers.Localization.LocalizationManager.Instance[_lastStatusEnglishKey];
        }

        private async void EaLoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                SetStatus("Initializing WebView2...");

                // Per-platform isolated WebView2 profile.
                EaWebView.CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = EvmeRen.Helpers.WebView2DataFolder.GetPath("EA")
                };
                // WebView2 reads the creation properties during initialisation, so the profile
                // folder must be set before this await.
                await EaWebView.EnsureCoreWebView2Async();

                // Apply resolution scale to WebView2 zoom so content fits on
                // smaller screens without clipping the OAuth consent screen.
                double scale = ResolutionScalingService.CurrentScaleFactor;
                // The zoom is lowered only on scaled-down screens, for example a 0.8 scale factor
                // gives 80% zoom, while scales of 0.99 or more keep the default zoom.
                if (scale < 0.99) EaWebView.ZoomFactor = scale;

                if (EaWebView.CoreWebView2 != null)
                {
                    if (_clearSessionOnLoad)
                    {
                        // Deleting the cookies of the EA profile forces a fresh sign-in rather
                        // than reusing the stored session.
                        EaWebView.CoreWebView2.CookieManager.DeleteAllCookies();
                    }
                }

                SetStatus("Navigating to EA login...");

                // The auth request carries a generated pc_sign query param.
                string pcSign = EaPcSign.Generate(false, 4);
                _authUrl = "https://accounts.ea.com/connect/auth" +
                    "?response_type=code" +
                    "&client_id=JUNO_PC_CLIENT" +
                    "&display=junoClient/login" +
                    "&redirect_uri=qrc:///html/login_successful.html" +
                    "&locale=en_US" +
                    "&pc_sign=" + Uri.EscapeDataString(pcSign);

                // Setting Source starts the navigation that the two navigation handlers then
                // follow.
                EaWebView.Source = new Uri(_authUrl);
            }
            catch (Exception ex)
            {
                SetStatusError("Error: ", ex);
            }
        }

        private void EaWebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                string url = e.Uri ?? "";

                // The final code navigation to login_successful.html?code=...
                // Intercept it so the code is exchanged without loading that page.
                if (!_codeHandled && url.Contains("login_successful.html") && url.Contains("code="))
                {
                    // The flag is set before the async exchange starts, so a second code
                    // navigation during the exchange falls through to the status update instead.
                    _codeHandled = true;
                    e.Cancel = true;
                    string code = ExtractQueryParam(url, "code");
                    // The exchange runs without being awaited, because this handler is
                    // synchronous; CompleteWithCodeAsync reports its own errors in the status
                    // text.
                    _ = CompleteWithCodeAsync(code);
                    return;
                }

                SetStatus("Navigating...");
            }
            catch (Exception ex)
            {
                SetStatusError("Error: ", ex);
            }
        }

        private void EaWebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                // After the code is handled or one re-navigation has happened, later page loads
                // are ignored.
                if (_codeHandled || _reNavigatedAfterLogin || string.IsNullOrEmpty(_authUrl)) return;

                string cur = EaWebView.CoreWebView2?.Source ?? "";
                if (string.IsNullOrEmpty(cur)) return;

                Uri parsed;
                try { parsed = new Uri(cur); }
                catch { return; }

                string curHost = parsed.Host ?? "";
                // Pages outside EA's domains, and sources that cannot be parsed, never trigger the
                // re-navigation.
                if (!curHost.EndsWith("ea.com", StringComparison.OrdinalIgnoreCase)) return;

                // Guard against false-fires during the login flow:
                //
                // 1. signin.ea.com — the user is in the middle of submitting
                //    credentials. Re-navigating back to /connect/auth would
                //    reset the user mid-flow.
                if (curHost.StartsWith("signin.", StringComparison.OrdinalIgnoreCase)) return;

                // 2. Anything under /connect (e.g. /connect/auth with rewritten
                //    query parameters) is still part of the login flow, not
                //    its completion.
                string curPath = parsed.AbsolutePath ?? "";
                if (curPath.StartsWith("/connect", StringComparison.OrdinalIgnoreCase)) return;

                // Anything else on ea.com → re-trigger /connect/auth to get the
                // redirect carrying the code.
                _reNavigatedAfterLogin = true;
                SetStatus("Completing EA sign-in...");
                EaWebView.Source = new Uri(_authUrl);
            }
            catch
            {
                // Silently ignore transient navigation-completed errors
            }
        }

        private async Task CompleteWithCodeAsync(string? code)
        {
            try
            {
                // An empty code comes from ExtractQueryParam when no non-empty-named code pair was
                // found or parsing failed.
                if (string.IsNullOrEmpty(code))
                {
                    SetStatus("EA sign-in failed: no authorization code.");
                    return;
                }

                SetStatus("Token received! Fetching account data...");

                var junoClient = new EaJunoClient();
                var token = await junoClient.ExchangeCodeAsync(code);

                if (token == null || string.IsNullOrEmpty(token.AccessToken))
                {
                    SetStatus("EA sign-in failed: token exchange did not return a token.");
                    return;
                }

                AccessToken = token.AccessToken;
                RefreshToken = token.RefreshToken;
                // A missing or non-positive lifetime falls back to 3599 seconds; a lifetime of
                // 3600 gives an expiry one hour from now.
                TokenExpiresUtc = DateTime.UtcNow.AddSeconds(token.ExpiresIn > 0 ? token.ExpiresIn : 3599);
                DecodeIdentityFromJwt(token.AccessToken);

                // When the payload has no display name, a generic label is used so the account
                // still shows a name.
                if (string.IsNullOrEmpty(EaDisplayName))
                    EaDisplayName = "EA Player";

                AuthSuccess = true;
                // AuthSuccess is set before Close, so a caller reading it after the dialog returns
                // sees true only on this path.
                Close();
            }
            catch (Exception ex)
            {
                // On failure the window stays open with the error shown, and AuthSuccess stays
                // false.
                SetStatusError("EA sign-in error: ", ex);
            }
        }

        private void DecodeIdentityFromJwt(string jwt)
        {
            try
            {
                // JWT layout: header.payload.signature. Payload is base64url-encoded JSON.
                var parts = jwt.Split('.');
                if (parts.Length < 2) return;
                // The payload segment is base64url text, which is decoded to bytes before it is
                // parsed as JSON.
                var payloadBytes = EaPcSign.Base64UrlDecode(parts[1]);
                using var doc = System.Text.Json.JsonDocument.Parse(payloadBytes);
                // Only an object under "nexus" is read, and each missing field leaves its property
                // at the value it already had.
                if (doc.RootElement.TryGetProperty("nexus", out var nexus) && nexus.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    // pid / psid may be numbers or strings. Accept both.
                    if (nexus.TryGetProperty("pid", out var pid))  UserId    = pid.ValueKind  == System.Text.Json.JsonValueKind.Number ? pid.GetInt64().ToString()  : pid.GetString();
                    if (nexus.TryGetProperty("psid", out var psid)) PersonaId = psid.ValueKind == System.Text.Json.JsonValueKind.Number ? psid.GetInt64().ToString() : psid.GetString();
                    if (nexus.TryGetProperty("psif", out var psif) && psif.ValueKind == System.Text.Json.JsonValueKind.Array && psif.GetArrayLength() > 0)
                    {
                        // The display name comes from the first entry of the "psif" array; later
                        // entries are ignored.
                        var first = psif[0];
                        if (first.ValueKind == System.Text.Json.JsonValueKind.Object && first.TryGetProperty("dis", out var dis))
                            EaDisplayName = dis.GetString() ?? EaDisplayName;
                    }
                }
            }
            catch { /* best-effort identity extraction */ }
        }

        /// <summary>Parses a single value out of a URL query string without depending on System.Web.</summary>
        private static string ExtractQueryParam(string url, string key)
        {
            try
            {
                // For "page?code=ab%2Bc&state=1" with key "code", the query is
                // "code=ab%2Bc&state=1", the first pair matches, and the result is "ab+c".
                int q = url.IndexOf('?');
                string query = q >= 0 ? url.Substring(q + 1) : url;
                foreach (var pair in query.Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    // Pairs with no "=" or with an empty name are skipped.
                    if (eq <= 0) continue;
                    if (pair.Substring(0, eq) == key)
                        return Uri.UnescapeDataString(pair.Substring(eq + 1));
                }
            }
            catch { /* fall through */ }
            // Returned both when no pair matches and when parsing throws.
            return "";
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosed(EventArgs e)
        {
            // Disposing the WebView releases its browser resources when the window closes, and any
            // error during disposal is ignored so that closing can finish.
            try { EaWebView?.Dispose(); } catch (Exception) { }
            base.OnClosed(e);
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute is needed for a web address to open in the default browser from
            // .NET.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            // Marking the event handled keeps WPF from also trying to navigate the hyperlink
            // itself.
            e.Handled = true;
        }
    }
}
