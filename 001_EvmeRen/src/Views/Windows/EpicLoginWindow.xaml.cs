/*
 * Signs a user in to an Epic Games account inside a WebView2 window and turns the resulting
 * authorization code into tokens and basic profile data. After Loaded opens the login page, every
 * completed navigation is checked for a code: first in the page's JSON body, then on the redirect
 * page, then in a code query parameter. A found code is posted to the token endpoint and the
 * account profile is fetched. Results go into public properties and the window closes itself. In
 * silent mode the window is hidden off-screen and a TaskCompletionSource tells
 * TrySilentReauthAsync about success, racing a timeout. One HttpClient is shared by every request,
 * and its default headers are cleared and set again for each phase, so the requests must run one
 * after another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animations;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;
using Microsoft.Web.WebView2.Wpf;

namespace EvmeRen.Views.Windows;

public partial class EpicLoginWindow : Window
{
    /// <summary>
    /// Client identifier, used inside the redirect endpoint's query string.
    /// </summary>
    private const string ClientId = "YOUR_EPIC_CLIENT_ID";
    private const string RedirectApiUrl = $"https://www.epicgames.com/id/api/redirect?clientId={ClientId}&responseType=code";
    /// <summary>
    /// Default login page, percent-encoded, whose redirectUrl points back at the redirect endpoint
    /// with the same client id; used only when LoginConfig has no "platform.epic.auth_url" value.
    /// </summary>
    private const string LoginUrl = "https://www.epicgames.com/id/login?redirectUrl=https%3A%2F%2Fwww.epicgames.com%2Fid%2Fapi%2Fredirect%3FclientId%3DYOUR_EPIC_CLIENT_ID%26responseType%3Dcode";
    /// <summary>
    /// Default token endpoint, overridable through "platform.epic.token_url"; internal so other
    /// code in the assembly can reach it.
    /// </summary>
    internal const string OAuthTokenUrl = "https://account-public-service-prod03.ol.epicgames.com/account/api/oauth/token";
    /// <summary>
    /// The account id is appended straight after the trailing slash, so the slash must stay.
    /// </summary>
    private const string AccountUrl = "https://account-public-service-prod03.ol.epicgames.com/account/api/public/account/";
    /// <summary>
    /// Already carries a query string, which is why the paging cursor is appended with "&amp;"
    /// rather than "?".
    /// </summary>
    private const string LibraryItemsUrl = "https://library-service.live.use1a.on.epicgames.com/library/api/public/items?includeMetadata=true&platform=Windows";
    /// <summary>
    /// The item namespace and "/bulk/items" are appended to this during the metadata pass.
    /// </summary>
    private const string CatalogUrl = "https://catalog-public-service-prod06.ol.epicgames.com/catalog/api/shared/namespace/";
    /// <summary>
    /// Sent verbatim after "basic " as the Authorization header of the code exchange.
    /// </summary>
    internal const string AuthEncodedString = "YOUR_EPIC_CLIENT_CREDENTIALS_BASE64";

    /// <summary>
    /// Created in the constructor and disposed in OnClosed; each request phase overwrites its
    /// default Authorization header.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Set by the navigation handler and read by ExchangeCodeForTokenAsync when it builds the form
    /// body.
    /// </summary>
    private string? _authCode;
    /// <summary>
    /// Working copies; they are copied to the public AccessToken and AccountId only after the
    /// exchange (or the library import) gets that far.
    /// </summary>
    private string? _accessToken;
    private string? _accountId;
    private readonly bool _clearSessionOnLoad;
    private readonly bool _silent;
    /// <summary>
    /// Exists only for windows made by TrySilentReauthAsync. Only a successful exchange completes
    /// it (with true); failure paths just close the window, so a silent caller waits until its
    /// timeout.
    /// </summary>
    private System.Threading.Tasks.TaskCompletionSource<bool>? _silentTcs;

    /// <summary>
    /// Assigned only by FetchEpicLibraryAsync, and only when it collected at least one item;
    /// otherwise it stays null.
    /// </summary>
    public List<EpicLibraryItem>? ImportedGames { get; private set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public string? AccountId { get; set; }
    /// <summary>
    /// Set to true only after the token response held both an access token and an account id.
    /// </summary>
    public bool AuthSuccess { get; set; }

    private string _epicDisplayName = "";
    /// <summary>
    /// First filled from the token response ("Unknown" if that value is null), then overwritten by
    /// the account lookup when it returns a name.
    /// </summary>
    public string EpicDisplayName { get => _epicDisplayName; set => _epicDisplayName = value; }
    private string _epicCountryCode = "";
    public string EpicCountryCode { get => _epicCountryCode; set => _epicCountryCode = value; }
    private string _epicCountryFlagUrl = "";
    /// <summary>
    /// Built by FetchAccountDataAsync from the lowercased country code; stays empty when no country
    /// is returned.
    /// </summary>
    public string EpicCountryFlagUrl { get => _epicCountryFlagUrl; set => _epicCountryFlagUrl = value; }

    // SetStatus/SetProgress stash the English key (+ format args) instead of
    // taking the already-translated string, so RebuildLiveLocalizedText can
    // retranslate the last status/progress line verbatim when the language
    // changes mid-login.
    private string? _lastStatusKey;
    /// <summary>
    /// Null when the caller passed no format arguments, so the repaint shows the translated
    /// template without string.Format.
    /// </summary>
    private object[]? _lastStatusArgs;
    private string? _lastProgressKey;
    private object[]? _lastProgressArgs;

    /// <summary>
    /// Stores the key and arguments first, so a later language change can redraw the same message.
    /// </summary>
    private void SetStatus(string englishKey, params object[] args)
    {
        _lastStatusKey = englishKey;
        _lastStatusArgs = args.Length > 0 ? args : null;
        RepaintStatus();
    }

    private void SetProgress(string englishKey, params object[] args)
    {
        _lastProgressKey = englishKey;
        _lastProgressArgs = args.Length > 0 ? args : null;
        RepaintProgress();
    }

    /// <summary>
    /// Does nothing until a status has been set. For example, SetStatus("Error: {0}", msg)
    /// translates "Error: {0}" and then puts msg into the translated template.
    /// </summary>
    private void RepaintStatus()
    {
        if (_lastStatusKey is null) return;
        var template = LocalizationManager.Tr(_lastStatusKey);
        StatusText.Text = _lastStatusArgs is null ? template : string.Format(template, _lastStatusArgs);
    }

    private void RepaintProgress()
    {
        if (_lastProgressKey is null) return;
        var template = LocalizationManager.Tr(_lastProgressKey);
        ProgressText.Text = _lastProgressArgs is null ? template : string.Format(template, _lastProgressArgs);
    }

    /// <summary>
    /// Registered with LocalizationRefresh in the constructor; it redraws both lines from the
    /// stored keys.
    /// </summary>
    private void RebuildLiveLocalizedText()
    {
        RepaintStatus();
        RepaintProgress();
    }

    /// <summary>
    /// clearSession wipes the WebView's cookies when it loads, forcing a fresh login. silent hides
    /// the window for background re-authentication.
    /// </summary>
    public EpicLoginWindow(bool clearSession = false, bool silent = false)
    {
        InitializeComponent();
        _silent = silent;
        // The motion helper is attached only to visible windows.
        if (!silent) WebViewWindowMotion.Attach(this);
        _httpClient = new HttpClient();
        _clearSessionOnLoad = clearSession;
        LocalizationRefresh.OnLanguageChanged(this, RebuildLiveLocalizedText);

        // Silent windows are still shown, but with no frame, no activation and no taskbar entry.
        // They sit at -32000,-32000, away from the visible desktop, with a fixed 600x400 size so
        // the WebView still has an area to lay out in.
        if (silent)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            ShowActivated = false;
            ShowInTaskbar = false;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Width = 600;
            Height = 400;
            Left = -32000;
            Top = -32000;
        }

        // WebView setup waits for Loaded, so it runs only once the window is shown.
        Loaded += EpicLoginWindow_Loaded;
    }

    /// <summary>
    /// Best-effort silent re-auth: opens a hidden WebView2 window that reuses
    /// the existing session cookies to obtain an auth code, exchanges it for a
    /// fresh token, and closes. Resolves to the window if a new token was
    /// obtained, or null if none arrived before the timeout.
    /// </summary>
    public static async Task<EpicLoginWindow?> TrySilentReauthAsync(Window? owner, int timeoutSeconds = 15)
    {
        // Declared outside the try so the catch can still close a window that was created before
        // the failure.
        EpicLoginWindow? win = null;
        try
        {
            win = new EpicLoginWindow(clearSession: false, silent: true);
            if (owner is not null)
            {
                // A failure to set the owner is ignored; the window works without one.
                try { win.Owner = owner; } catch { /* owner not valid */ }
            }
            // Must exist before Show, because showing starts Loaded and the navigation flow that
            // may complete it.
            win._silentTcs = new TaskCompletionSource<bool>();
            win.Show();

            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds));
            var completed = await Task.WhenAny(win._silentTcs.Task, timeoutTask);

            // Success needs all three: the completion source won the race, AuthSuccess is set, and
            // a token is present. With the default 15 seconds, an exchange finishing after 3
            // seconds passes; one still running at 15 seconds returns null.
            var success = completed == win._silentTcs.Task && win.AuthSuccess && !string.IsNullOrEmpty(win.AccessToken);
            // On success the exchange has already closed the window, so this Close may throw; that
            // is ignored. The closed window is returned only so its properties can be read.
            try { win.Close(); } catch { /* already closed via Close() */ }
            return success ? win : null;
        }
        catch
        {
            try { win?.Close(); } catch { /* best-effort cleanup */ }
            return null;
        }
    }

    private async void EpicLoginWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        try
        {
            SetStatus("Initializing WebView2...");

            // Must be assigned before EnsureCoreWebView2Async. Every window shares the folder from
            // WebView2DataFolder, so cookies carry over between windows, and silent re-auth
            // depends on that.
            EpicWebView.CreationProperties = new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties
            {
                UserDataFolder = WebView2DataFolder.GetPath()
            };
            // ConfigureAwait(true) keeps the rest of the handler on the UI thread, which the
            // WebView and text updates need.
            await EpicWebView.EnsureCoreWebView2Async().ConfigureAwait(true);

            var scale = ResolutionScalingService.CurrentScaleFactor;
            // Zoom is only ever lowered: a scale of 0.8 gives ZoomFactor 0.8, while 1.0 or 1.25
            // leaves the default.
            if (scale < 0.99) EpicWebView.ZoomFactor = scale;

            if (EpicWebView.CoreWebView2 is not null)
            {
                // Pop-up requests are sent back into this same view, so a code produced there is
                // still seen by NavigationCompleted.
                EpicWebView.CoreWebView2.NewWindowRequested += EpicWebView_NewWindowRequested;

                if (_clearSessionOnLoad)
                {
                    var cookieManager = EpicWebView.CoreWebView2.CookieManager;
                    // Runs only when the constructor asked for a cleared session, so the login
                    // page cannot reuse an earlier sign-in.
                    cookieManager.DeleteAllCookies();
                }
            }

            SetStatus("Navigating to Epic Games login...");
            // A configured auth URL takes precedence over LoginUrl.
            EpicWebView.Source = new Uri(LoginConfig.Get("platform.epic.auth_url", LoginUrl));
        }
        catch (Exception ex)
        {
            SetStatus("Error: {0}", FriendlyError.For(ex));
        }
    }

    /// <summary>
    /// Only updates the status line; the actual handling happens in NavigationCompleted.
    /// </summary>
    private void EpicWebView_NavigationStarting(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
    {
        try
        {
            SetStatus("Navigating...");
        }
        catch (Exception ex)
        {
            SetStatus("Error: {0}", FriendlyError.For(ex));
        }
    }

    /// <summary>
    /// Three ways of finding a code are tried in order, and the first that yields a non-empty code
    /// starts the exchange and ends the handler.
    /// </summary>
    private async void EpicWebView_NavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
    {
        try
        {
            if (EpicWebView.CoreWebView2 is not null)
            {
                var currentUrl = EpicWebView.CoreWebView2.Source;

                // A plain substring test on the full URL; pages whose URL lacks "epicgames.com"
                // are ignored.
                if (currentUrl.Contains("epicgames.com"))
                {
                    // ExecuteScriptAsync returns the result JSON-encoded, so the body text comes
                    // back as a quoted string containing escape sequences.
                    var pageSource = await EpicWebView.CoreWebView2.ExecuteScriptAsync("document.body.innerText");
                    if (pageSource.Contains("authorizationCode"))
                    {
                        // Undoes the quoting so the body can be parsed. For example,
                        // "{\"authorizationCode\":\"abc\"}" in quotes becomes
                        // {"authorizationCode":"abc"}. Only \n, \" and \t are unescaped.
                        string jsonContent = pageSource.Trim('"').Replace("\\n", "").Replace("\\\"", "\"").Replace("\\t", "");
                        try
                        {
                            // Page text that is not JSON raises JsonException, which is swallowed
                            // so the next strategy is tried.
                            using var doc = JsonDocument.Parse(jsonContent);
                            if (doc.RootElement.TryGetProperty("authorizationCode", out var codeElement))
                            {
                                _authCode = codeElement.GetString();
                                if (!string.IsNullOrEmpty(_authCode))
                                {
                                    SetStatus("Authorization code received! Exchanging for token...");
                                    // The return stops the later strategies from starting a second
                                    // exchange with the same code.
                                    await ExchangeCodeForTokenAsync();
                                    return;
                                }
                            }
                        }
                        catch (JsonException)
                        {
                        }
                    }

                    // The redirect path is configurable and defaults to "/id/api/redirect". The
                    // body is read again and cleaned the same way as above.
                    if (currentUrl.Contains(LoginConfig.Get("platform.epic.redirect_match", "/id/api/redirect")))
                    {
                        var rawJson = await EpicWebView.CoreWebView2.ExecuteScriptAsync("document.body.innerText");
                        if (!string.IsNullOrEmpty(rawJson))
                        {
                            string cleaned = rawJson.Trim('"').Replace("\\n", "").Replace("\\\"", "\"").Replace("\\t", "");
                            try
                            {
                                using var doc = JsonDocument.Parse(cleaned);
                                if (doc.RootElement.TryGetProperty("authorizationCode", out var codeEl))
                                {
                                    _authCode = codeEl.GetString();
                                    if (!string.IsNullOrEmpty(_authCode))
                                    {
                                        SetStatus("Authorization code received! Exchanging for token...");
                                        await ExchangeCodeForTokenAsync();
                                        return;
                                    }
                                }
                            }
                            catch (JsonException) { }
                        }
                    }

                    // Takes the first alphanumeric code parameter. For example,
                    // "...?code=ab12&state=x" yields "ab12"; a value with other characters is cut
                    // off at the first one.
                    var matches = Regex.Matches(currentUrl, @"[?&]code=([a-zA-Z0-9]+)", RegexOptions.IgnoreCase);
                    if (matches.Count > 0)
                    {
                        var code = matches[0].Groups[1].Value;
                        _authCode = code;
                        SetStatus("Authorization code received! Exchanging for token...");
                        await ExchangeCodeForTokenAsync();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure while inspecting the page, or in the exchange it started, is shown as a
            // status and does not close the window.
            SetStatus("Navigation error: {0}", FriendlyError.For(ex));
        }
    }

    private void EpicWebView_NewWindowRequested(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Marking the request handled suppresses the separate pop-up window.
        e.Handled = true;
        EpicWebView.CoreWebView2?.Navigate(e.Uri);
    }

    private async Task ExchangeCodeForTokenAsync()
    {
        try
        {
            SetProgress("Exchanging code...");

            // Clears whatever Authorization header an earlier phase left on the shared client
            // before the basic credentials are added.
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Add("Authorization", "basic " + AuthEncodedString);

            // Form-encoded authorization-code grant asking for an eg1 token; the code is inserted
            // as it stands.
            var content = new StringContent($"grant_type=authorization_code&code={_authCode}&token_type=eg1", Encoding.UTF8, "application/x-www-form-urlencoded");
            var response = await _httpClient.PostAsync(LoginConfig.Get("platform.epic.token_url", OAuthTokenUrl), content);

            if (response.IsSuccessStatusCode)
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(responseContent);
                var root = doc.RootElement;

                // Each field is optional; a missing one leaves the earlier value unchanged.
                if (root.TryGetProperty("access_token", out var tokenElement))
                {
                    _accessToken = tokenElement.GetString();
                }

                if (root.TryGetProperty("refresh_token", out var refreshElement))
                {
                    RefreshToken = refreshElement.GetString();
                }

                if (root.TryGetProperty("account_id", out var accountElement))
                {
                    _accountId = accountElement.GetString();
                }

                if (root.TryGetProperty("displayName", out var displayNameElement))
                {
                    EpicDisplayName = displayNameElement.GetString() ?? "Unknown";
                }

                // Both the token and the account id are needed: the account lookup uses the id in
                // its URL and the token as the bearer.
                if (!string.IsNullOrEmpty(_accessToken) && !string.IsNullOrEmpty(_accountId))
                {
                    SetStatus("Token received! Fetching account data...");
                    SetProgress("Fetching account info...");

                    // Runs before anything is published; it swallows its own errors, so a failed
                    // profile lookup does not block the login.
                    await FetchAccountDataAsync();

                    AccessToken = _accessToken;
                    AccountId = _accountId;
                    AuthSuccess = true;

                    // The silent waiter is signalled before Close, so it sees the completion
                    // source finish rather than the timeout.
                    if (_silent) _silentTcs?.TrySetResult(true);
                    Close();
                }
                else
                {
                    SetStatus("Token exchange failed: missing token or account ID");
                    // The two-second pause leaves the message readable before the window closes.
                    await Task.Delay(2000);
                    Close();
                }
            }
            else
            {
                SetStatus("Token exchange failed");
                await Task.Delay(2000);
                Close();
            }
        }
        catch (Exception ex)
        {
            SetStatus("Error: {0}", FriendlyError.For(ex));
            await Task.Delay(2000);
            Close();
        }
    }

    /// <summary>
    /// Fills the display name and country from the public account endpoint. A non-success status
    /// leaves the existing values as they are.
    /// </summary>
    private async Task FetchAccountDataAsync()
    {
        try
        {
            _httpClient.DefaultRequestHeaders.Clear();
            // Switches the shared client from basic to bearer auth with the new access token.
            _httpClient.DefaultRequestHeaders.Add("Authorization", "bearer " + _accessToken);

            var response = await _httpClient.GetAsync($"{AccountUrl}{_accountId}");

            if (response.IsSuccessStatusCode)
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(responseContent);
                var root = doc.RootElement;

                if (root.TryGetProperty("displayName", out var displayNameElement))
                {
                    // A null name keeps the value taken from the token response.
                    EpicDisplayName = displayNameElement.GetString() ?? EpicDisplayName;
                }

                if (root.TryGetProperty("country", out var countryElement))
                {
                    EpicCountryCode = countryElement.GetString() ?? "";
                    if (!string.IsNullOrEmpty(EpicCountryCode))
                    {
                        // The lowercased code becomes the file name; for example, "DE" gives
                        // "de.png".
                        EpicCountryFlagUrl = $"https://flagcdn.com/w40/{EpicCountryCode.ToLower()}.png";
                    }
                }
            }
        }
        catch (Exception)
        {
            // On any failure, the display name is "Unknown" only if nothing was set before.
            EpicDisplayName = string.IsNullOrEmpty(EpicDisplayName) ? "Unknown" : EpicDisplayName;
        }
    }

    /// <summary>
    /// Pages through the library with a cursor, maps each record to an EpicLibraryItem, then fills
    /// in catalog metadata for items that lack a real title. The result goes into ImportedGames
    /// before the window closes.
    /// </summary>
    private async Task FetchEpicLibraryAsync()
    {
        try
        {
            SetProgress("Downloading library...");

            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Add("Authorization", "bearer " + _accessToken);

            var allItems = new List<EpicLibraryItem>();
            // Starts null so the first request uses the bare URL; each later page sends the cursor
            // returned by the previous one.
            string? cursor = null;
            bool hasMore = true;

            while (hasMore)
            {
                var url = LibraryItemsUrl;
                if (!string.IsNullOrEmpty(cursor))
                {
                    // The cursor is appended without URL-encoding.
                    url += $"&cursor={cursor}";
                }

                var response = await _httpClient.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(responseContent);
                    var root = doc.RootElement;

                    if (root.TryGetProperty("records", out var recordsElement))
                    {
                        foreach (var record in recordsElement.EnumerateArray())
                        {
                            // Every field of the item is filled only if the record contains it.
                            var item = new EpicLibraryItem();

                            if (record.TryGetProperty("appName", out var appNameElement))
                            {
                                item.AppName = appNameElement.GetString() ?? "";
                            }

                            if (record.TryGetProperty("catalogItemId", out var catalogItemIdElement))
                            {
                                item.CatalogItemId = catalogItemIdElement.GetString() ?? "";
                            }

                            if (record.TryGetProperty("namespace", out var namespaceElement))
                            {
                                item.Namespace = namespaceElement.GetString() ?? "";
                            }

                            if (record.TryGetProperty("catalogItem", out var catalogItem))
                            {
                                if (catalogItem.TryGetProperty("title", out var titleElement))
                                {
                                    // A null title falls back to AppName. The metadata pass below
                                    // treats that fallback as a missing title.
                                    item.Title = titleElement.GetString() ?? item.AppName;
                                }

                                if (catalogItem.TryGetProperty("description", out var descElement))
                                {
                                    item.Description = descElement.GetString() ?? "";
                                }

                                if (catalogItem.TryGetProperty("longDescription", out var longDescElement))
                                {
                                    item.LongDescription = longDescElement.GetString() ?? "";
                                }

                                if (catalogItem.TryGetProperty("developer", out var devElement))
                                {
                                    item.Developer = devElement.GetString() ?? "";
                                }

                                if (catalogItem.TryGetProperty("publisher", out var pubElement))
                                {
                                    item.Publisher = pubElement.GetString() ?? "";
                                }

                                if (catalogItem.TryGetProperty("categories", out var categoriesElement))
                                {
                                    // An item counts as a game if any category path is "games",
                                    // "applications" or "games/edition/base". IsGame is assigned
                                    // only when the record has categories.
                                    bool isGame = false;
                                    foreach (var cat in categoriesElement.EnumerateArray())
                                    {
                                        if (cat.TryGetProperty("path", out var pathElement))
                                        {
                                            var path = pathElement.GetString() ?? "";
                                            if (path == "games" || path == "applications" || path == "games/edition/base")
                                            {
                                                isGame = true;
                                                break;
                                            }
                                        }
                                    }
                                    item.IsGame = isGame;
                                }

                                // IsWindows becomes true once any release lists "Windows"; the two
                                // breaks then stop both loops.
                                if (catalogItem.TryGetProperty("releaseInfo", out var releaseInfoElement))
                                {
                                    foreach (var releaseInfo in releaseInfoElement.EnumerateArray())
                                    {
                                        if (releaseInfo.TryGetProperty("platform", out var platformElement))
                                        {
                                            foreach (var platform in platformElement.EnumerateArray())
                                            {
                                                var platformStr = platform.GetString() ?? "";
                                                if (platformStr == "Windows")
                                                {
                                                    item.IsWindows = true;
                                                    break;
                                                }
                                            }
                                        }
                                        if (item.IsWindows) break;
                                    }
                                }

                                // In this first pass, a later image of the same type overwrites an
                                // earlier one.
                                if (catalogItem.TryGetProperty("keyImages", out var keyImagesElement))
                                {
                                    foreach (var keyImage in keyImagesElement.EnumerateArray())
                                    {
                                        if (keyImage.TryGetProperty("type", out var typeElement))
                                        {
                                            var imageType = typeElement.GetString() ?? "";
                                            if (imageType == "DieselGameBoxTall" || imageType == "OfferImageTall")
                                            {
                                                if (keyImage.TryGetProperty("url", out var urlElement))
                                                {
                                                    item.PortraitImageUrl = urlElement.GetString() ?? "";
                                                }
                                            }
                                            else if (imageType == "DieselGameBox" || imageType == "OfferImageWide")
                                            {
                                                if (keyImage.TryGetProperty("url", out var urlElement))
                                                {
                                                    item.WideImageUrl = urlElement.GetString() ?? "";
                                                }
                                            }
                                            else if (imageType == "Thumbnail")
                                            {
                                                if (keyImage.TryGetProperty("url", out var urlElement))
                                                {
                                                    item.ThumbnailUrl = urlElement.GetString() ?? "";
                                                }
                                            }
                                            else if (imageType == "DieselGameBoxLogo")
                                            {
                                                if (keyImage.TryGetProperty("url", out var urlElement))
                                                {
                                                    item.LogoImageUrl = urlElement.GetString() ?? "";
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Records without an appName are dropped.
                            if (!string.IsNullOrEmpty(item.AppName))
                            {
                                allItems.Add(item);
                            }
                        }
                    }

                    // Paging stops when nextCursor is missing or empty, when responseMetadata is
                    // absent, or when a page fails. Items from earlier pages are kept in every
                    // case.
                    if (root.TryGetProperty("responseMetadata", out var metadataElement))
                    {
                        if (metadataElement.TryGetProperty("nextCursor", out var cursorElement))
                        {
                            cursor = cursorElement.GetString();
                            hasMore = !string.IsNullOrEmpty(cursor);
                        }
                        else
                        {
                            hasMore = false;
                        }
                    }
                    else
                    {
                        hasMore = false;
                    }
                }
                else
                {
                    hasMore = false;
                }
            }

            // Fetch metadata for items missing a title
            var itemsMissingTitle = allItems.Where(i => string.IsNullOrEmpty(i.Title) || i.Title == i.AppName).ToList();
            if (itemsMissingTitle.Count > 0)
            {
                SetProgress("Fetching metadata for {0} items...", itemsMissingTitle.Count);

                // Sets the same bearer header again before the catalog requests.
                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Add("Authorization", "bearer " + _accessToken);

                int fetched = 0;
                foreach (var item in itemsMissingTitle)
                {
                    // Items without a namespace or catalog id are skipped before the counter, so
                    // progress counts only the lookups that were attempted.
                    if (string.IsNullOrEmpty(item.Namespace) || string.IsNullOrEmpty(item.CatalogItemId)) continue;
                    try
                    {
                        // The catalog lookup always asks for the US country and the en-US locale.
                        var catalogApiUrl = $"{CatalogUrl}{item.Namespace}/bulk/items?id={item.CatalogItemId}&country=US&locale=en-US&includeMainGameDetails=true";
                        var catResponse = await _httpClient.GetAsync(catalogApiUrl);
                        if (catResponse.IsSuccessStatusCode)
                        {
                            var catJson = await catResponse.Content.ReadAsStringAsync();
                            using var catDoc = JsonDocument.Parse(catJson);
                            var catRoot = catDoc.RootElement;
                            // The bulk response is an object keyed by catalog item id, so only the
                            // entry for this item is read.
                            if (catRoot.TryGetProperty(item.CatalogItemId, out var catItem))
                            {
                                // Title and long description always take the catalog value.
                                // Description, developer, publisher and release date are filled
                                // only if still empty.
                                if (catItem.TryGetProperty("title", out var titleEl)) item.Title = titleEl.GetString() ?? item.AppName;
                                if (string.IsNullOrEmpty(item.Description) && catItem.TryGetProperty("description", out var descEl)) item.Description = descEl.GetString() ?? "";
                                if (catItem.TryGetProperty("longDescription", out var longDescEl)) item.LongDescription = longDescEl.GetString() ?? "";
                                if (string.IsNullOrEmpty(item.Developer) && catItem.TryGetProperty("developer", out var devEl)) item.Developer = devEl.GetString() ?? "";
                                if (string.IsNullOrEmpty(item.Publisher) && catItem.TryGetProperty("publisher", out var pubEl)) item.Publisher = pubEl.GetString() ?? "";
                                if (string.IsNullOrEmpty(item.ReleaseDate) && catItem.TryGetProperty("releaseDate", out var relDateEl))
                                {
                                    var relDateStr = relDateEl.GetString();
                                    // A date that cannot be parsed leaves ReleaseDate empty.
                                    if (!string.IsNullOrEmpty(relDateStr) && DateTime.TryParse(relDateStr, out var relDate))
                                        item.ReleaseDate = relDate.ToString("MM/dd/yyyy");
                                }
                                if (catItem.TryGetProperty("categories", out var catsEl))
                                {
                                    foreach (var cat in catsEl.EnumerateArray())
                                    {
                                        if (cat.TryGetProperty("path", out var pEl))
                                        {
                                            var p = pEl.GetString() ?? "";
                                            // This pass can only set IsGame to true; it never
                                            // clears an earlier true.
                                            if (p == "games" || p == "applications" || p == "games/edition/base") { item.IsGame = true; break; }
                                        }
                                    }
                                }
                                if (catItem.TryGetProperty("keyImages", out var kiEl))
                                {
                                    foreach (var ki in kiEl.EnumerateArray())
                                    {
                                        if (ki.TryGetProperty("type", out var tEl))
                                        {
                                            var imgType = tEl.GetString() ?? "";
                                            // Images fill only empty slots. DieselStoreFrontWide
                                            // acts as an extra source for the wide image.
                                            if ((imgType == "DieselGameBoxTall" || imgType == "OfferImageTall") && string.IsNullOrEmpty(item.PortraitImageUrl))
                                            { if (ki.TryGetProperty("url", out var uEl)) item.PortraitImageUrl = uEl.GetString() ?? ""; }
                                            else if ((imgType == "DieselGameBox" || imgType == "OfferImageWide") && string.IsNullOrEmpty(item.WideImageUrl))
                                            { if (ki.TryGetProperty("url", out var uEl)) item.WideImageUrl = uEl.GetString() ?? ""; }
                                            else if (imgType == "DieselStoreFrontWide" && string.IsNullOrEmpty(item.WideImageUrl))
                                            { if (ki.TryGetProperty("url", out var uEl)) item.WideImageUrl = uEl.GetString() ?? ""; }
                                            else if (imgType == "Thumbnail" && string.IsNullOrEmpty(item.ThumbnailUrl))
                                            { if (ki.TryGetProperty("url", out var uEl)) item.ThumbnailUrl = uEl.GetString() ?? ""; }
                                            else if (imgType == "DieselGameBoxLogo" && string.IsNullOrEmpty(item.LogoImageUrl))
                                            { if (ki.TryGetProperty("url", out var uEl)) item.LogoImageUrl = uEl.GetString() ?? ""; }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                    // A failed lookup for one item is swallowed by the catch, so the rest still
                    // run.
                    fetched++;
                    // Progress is reported every tenth item; with 25 items, updates appear at 10
                    // and 20.
                    if (fetched % 10 == 0) SetProgress("Fetching metadata... {0}/{1}", fetched, itemsMissingTitle.Count);
                }
            }

            // Results are published only when at least one item was collected; otherwise a message
            // is shown briefly before closing.
            if (allItems.Count > 0)
            {
                ImportedGames = allItems;
                AccessToken = _accessToken;
                AccountId = _accountId;
                Close();
            }
            else
            {
                SetStatus("No games found in Epic Games library");
                await Task.Delay(2000);
                Close();
            }
        }
        catch (Exception ex)
        {
            SetStatus("Error: {0}", FriendlyError.For(ex));
            await Task.Delay(2000);
            Close();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (EpicWebView.CoreWebView2 is not null)
            {
                // Detaches the pop-up handler before closing; any error here is ignored so Close
                // still runs.
                EpicWebView.CoreWebView2.NewWindowRequested -= EpicWebView_NewWindowRequested;
            }
        }
        catch (Exception)
        {
        }

        Close();
    }
    protected override void OnClosed(EventArgs e)
    {
        try
        {
            // Disposal errors are swallowed so base.OnClosed always runs.
            _httpClient?.Dispose();
            EpicWebView?.Dispose();
        }
        catch (Exception)
        {
        }

        base.OnClosed(e);
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Opens the link in the system's default handler through the shell; marking the event
        // handled keeps the window itself from navigating.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
