/*
 * Runs an itch.io OAuth implicit-grant sign-in inside a WebView2 control and turns the returned
 * token into verified PlatformCredentials. The Loaded handler prepares WebView2 and opens the
 * authorize page. NavigationCompleted reopens that page once if a login leaves the user elsewhere
 * on itch.io, and NavigationStarting catches the redirect to the callback URL. The window state
 * `_state`, `_completed` and `_reNavigatedAfterLogin` ties these handlers together. The window
 * closes with DialogResult true only after the profile call confirms a user id.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animations;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;
using EvmeRen.Services.GameAdding;
using Microsoft.Web.WebView2.Core;

namespace EvmeRen.Views.Windows;

/// <summary>
/// itch.io OAuth 2.0 implicit login window.
///
/// Flow:
/// 1. WebView2 navigates to https://itch.io/user/oauth with our client_id, scope and state.
/// 2. The user logs in / authorises and itch.io redirects to our callback URL with the access token
///    in the URL fragment: ...#access_token=...&state=...
/// 3. We intercept the navigation, parse the fragment, validate the state, then call
///    https://api.itch.io/profile with `Authorization: Bearer &lt;token&gt;` to get the proper
///    display name and avatar for the user.
/// </summary>
public partial class ItchLoginWindow : Window
{
    private const string ItchOAuthClientId = "YOUR_ITCH_OAUTH_CLIENT_ID";
    private const string ItchOAuthRedirectUri = "https://www.oauth-callback.example/itch-oauth-callback";
    private const string ItchOAuthScope = "profile:me profile:owned";
    private const string ItchAuthorizeBase = "https://itch.io/user/oauth";
    private const string ItchProfileUrl = "https://api.itch.io/profile";

    private readonly bool _clearSessionOnLoad;
    private readonly HttpClient _httpClient = new HttpClient();
    /// <summary>
    /// A random 32-hex-digit value, created per window instance. It is sent with the authorize
    /// request and must come back unchanged in the callback before the token is accepted.
    /// </summary>
    private readonly string _state = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Set once a valid callback is being processed, so that repeated callback navigations and
    /// later page loads are ignored.
    /// </summary>
    private bool _completed;
    /// <summary>
    /// Allows the automatic return to the authorize page only once per window.
    /// </summary>
    private bool _reNavigatedAfterLogin;

    /// <summary>
    /// Stays null unless verification succeeds.
    /// </summary>
    public PlatformCredentials Credentials { get; private set; }

    public ItchLoginWindow(bool clearSession = false)
    {
        InitializeComponent();
        WebViewWindowMotion.Attach(this);
        _clearSessionOnLoad = clearSession;
        Loaded += ItchLoginWindow_Loaded;
    }

    private async void ItchLoginWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            StatusText.Text = LocalizationManager.Tr("Initializing WebView2...");

            ItchWebView.CreationProperties = new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties
            {
                UserDataFolder = WebView2DataFolder.GetPath()
            };
            await ItchWebView.EnsureCoreWebView2Async();

            var scale = ResolutionScalingService.CurrentScaleFactor;
            // Only shrinks the page. For example, a scale of 0.8 sets zoom 0.8, while scales of
            // 0.99 and above keep the default zoom.
            if (scale < 0.99)
                ItchWebView.ZoomFactor = scale;

            // Deleting the cookies drops any existing itch.io session, so the user has to sign in
            // again.
            if (_clearSessionOnLoad && ItchWebView.CoreWebView2 != null)
                ItchWebView.CoreWebView2.CookieManager.DeleteAllCookies();

            StatusText.Text = LocalizationManager.Tr("Navigating to itch.io login...");
            ItchWebView.Source = new Uri(BuildAuthorizeUrl());
        }
        catch (Exception ex)
        {
            StatusText.Text = string.Format(LocalizationManager.Tr("Error: {0}"), FriendlyError.For(ex));
        }
    }

    /// <summary>
    /// Each value is URL-escaped. Setting response_type=token asks itch.io to return the access
    /// token directly in the redirect rather than a code.
    /// </summary>
    private string BuildAuthorizeUrl()
    {
        return $"{ItchAuthorizeBase}" +
               $"?client_id={Uri.EscapeDataString(ItchOAuthClientId)}" +
               $"&scope={Uri.EscapeDataString(ItchOAuthScope)}" +
               $"&response_type=token" +
               $"&redirect_uri={Uri.EscapeDataString(ItchOAuthRedirectUri)}" +
               $"&state={Uri.EscapeDataString(_state)}";
    }

    private void ItchWebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        try
        {
            // After a login on itch.io the user may land on another itch.io page instead of the
            // authorize screen. This handler sends them back to the authorize URL a single time.
            if (_completed || _reNavigatedAfterLogin) return;

            var url = ItchWebView.CoreWebView2?.Source ?? "";
            if (string.IsNullOrEmpty(url)) return;

            Uri uri;
            try { uri = new Uri(url); }
            catch { return; }

            // Uses a suffix match, so subdomains such as a creator page also count as itch.io.
            if (!uri.Host.EndsWith("itch.io", StringComparison.OrdinalIgnoreCase))
                return;

            var path = uri.AbsolutePath ?? "";
            // The user is already on the authorize page, so there is nothing to redirect.
            if (path.StartsWith("/user/oauth", StringComparison.OrdinalIgnoreCase))
                return;

            // Login, registration and two-factor pages still need user input, so the redirect
            // waits until the user moves past them.
            bool awaitingCredentials = path.StartsWith("/login", StringComparison.OrdinalIgnoreCase)
                                    || path.StartsWith("/register", StringComparison.OrdinalIgnoreCase)
                                    || path.Contains("two-factor", StringComparison.OrdinalIgnoreCase)
                                    || path.Contains("totp", StringComparison.OrdinalIgnoreCase);
            if (awaitingCredentials)
                return;

            _reNavigatedAfterLogin = true;
            StatusText.Text = LocalizationManager.Tr("Loading itch.io authorization...");
            ItchWebView.Source = new Uri(BuildAuthorizeUrl());
        }
        catch
        {
            // Never crash the WebView2 navigation handler; the user can navigate manually.
        }
    }

    private async void ItchWebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
        try
        {
            var url = e.Uri ?? "";

            if (!url.StartsWith(ItchOAuthRedirectUri, StringComparison.OrdinalIgnoreCase))
                return;

            // Cancel has to be set before the first await, because WebView2 reads the event args
            // when the async handler first yields. Cancelling also keeps the callback page itself
            // from loading.
            e.Cancel = true;
            if (_completed) return;

            var (accessToken, returnedState) = ParseFragment(url);

            if (string.IsNullOrEmpty(accessToken))
            {
                FinishFailure(LocalizationManager.Tr("itch.io login was cancelled."));
                return;
            }

            if (!string.Equals(returnedState, _state, StringComparison.Ordinal))
            {
                FinishFailure(LocalizationManager.Tr("itch.io login could not be verified."));
                return;
            }

            // Set before the awaited profile call, so a second callback that arrives during
            // verification is cancelled and ignored.
            _completed = true;
            StatusText.Text = LocalizationManager.Tr("Verifying your itch.io account...");

            // The token is only trusted after the profile endpoint accepts it and returns a user
            // id.
            var creds = await BuildVerifiedCredentialsAsync(accessToken);
            if (creds == null)
            {
                _completed = false;
                FinishFailure(LocalizationManager.Tr("Could not read your itch.io profile."));
                return;
            }

            Credentials = creds;
            try { DialogResult = true; } catch { }
            Close();
        }
        catch (Exception ex)
        {
            FinishFailure("Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads the fragment first and falls back to the query string. For example,
    /// "...#access_token=abc&amp;state=xyz" yields ("abc", "xyz"). Keys match case-insensitively, a
    /// later duplicate key wins, and pairs with no '=' or an empty key are skipped. Any parse
    /// failure returns two nulls.
    /// </summary>
    private static (string accessToken, string state) ParseFragment(string url)
    {
        try
        {
            var uri = new Uri(url);
            string fragment = uri.Fragment.TrimStart('#');
            if (string.IsNullOrEmpty(fragment))
                fragment = uri.Query.TrimStart('?');
            if (string.IsNullOrEmpty(fragment))
                return (null, null);

            string token = null;
            string state = null;
            foreach (var pair in fragment.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                string key = Uri.UnescapeDataString(pair.Substring(0, eq));
                string value = Uri.UnescapeDataString(pair.Substring(eq + 1));
                if (key.Equals("access_token", StringComparison.OrdinalIgnoreCase)) token = value;
                else if (key.Equals("state", StringComparison.OrdinalIgnoreCase)) state = value;
            }
            return (token, state);
        }
        catch
        {
            return (null, null);
        }
    }

    private async Task<PlatformCredentials> BuildVerifiedCredentialsAsync(string accessToken)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, ItchProfileUrl);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            using var resp = await _httpClient.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;

            var body = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("user", out var user) || user.ValueKind != JsonValueKind.Object)
                return null;

            string userId = "";
            // A numeric id is turned into its Int64 text, with the raw JSON text as a fallback for
            // values that do not fit. A string id is used as is. A missing or empty id fails the
            // whole verification.
            if (user.TryGetProperty("id", out var idEl))
                userId = idEl.ValueKind == JsonValueKind.Number
                    ? (idEl.TryGetInt64(out var idl) ? idl.ToString() : idEl.GetRawText())
                    : (idEl.GetString() ?? "");

            if (string.IsNullOrEmpty(userId)) return null;

            // Uses display_name when it is a non-empty string and otherwise falls back to
            // username, which may be null. Null values become "" in the result.
            string displayName = user.TryGetProperty("display_name", out var dn) && dn.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(dn.GetString())
                ? dn.GetString()
                : (user.TryGetProperty("username", out var un) ? un.GetString() : null);

            string avatarUrl = user.TryGetProperty("cover_url", out var cu) ? cu.GetString() : null;

            // The itch.io user id fills both UserId and AccountId.
            return new PlatformCredentials
            {
                Platform = "Itch",
                AccessToken = accessToken,
                UserId = userId,
                AccountId = userId,
                ProfileName = displayName ?? "",
                AvatarUrl = avatarUrl ?? ""
            };
        }
        catch
        {
            return null;
        }
    }

    private void FinishFailure(string message)
    {
        StatusText.Text = message;
        // Setting DialogResult throws when the window was not opened with ShowDialog, so the
        // exception is caught and the window still closes.
        try { DialogResult = false; } catch { }
        Close();
    }

    private void CloseButton_Click(object sender, MouseButtonEventArgs e)
    {
        try { DialogResult = false; } catch { }
        Close();
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            // Opens the link in the system's default browser, not inside the WebView. Launch
            // failures are ignored, and the event is marked handled in every case.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
        }
        e.Handled = true;
    }
}
