/*
 * Signs a user in to GOG through an OAuth authorization-code login shown in an embedded WebView2,
 * then downloads the profile and the list of owned game ids. Control runs from the Loaded handler,
 * which opens the login page, to NavigationStarting, which catches the redirect and pulls out the
 * code. It then goes through ExchangeCodeForTokenAsync, FetchGogUserDataAsync and
 * FetchGogLibraryAsync in that order. These steps share the private token and user id fields and
 * one HttpClient, whose default Authorization header is replaced before each call. Only a
 * non-empty library sets DialogResult to true and publishes the tokens; any failing step closes
 * the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Collections.Specialized;
using System.Web;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using EvmeRen.Models;

namespace EvmeRen.Views.Windows
{
    public partial class GogLoginWindow : Window
    {
        // GOG OAuth constants
        private static string ClientId => Helpers.ApiKeyStore.GogClientId;
        private static string ClientSecret => Helpers.ApiKeyStore.GogClientSecret;
        /// <summary>
        /// These are defaults only: the auth and token URLs are looked up through LoginConfig keys
        /// where they are used.
        /// </summary>
        private const string AuthUrl = "https://login.gog.com/auth";
        private const string TokenUrl = "https://auth.gog.com/token";
        /// <summary>
        /// This value goes into both the login URL and the token request; under OAuth the two must
        /// match for the code exchange to succeed.
        /// </summary>
        private const string RedirectUri = "https://embed.gog.com/on_login_success?origin=client";

        private static void DebugLog(string msg) { }

        /// <summary>
        /// One client is used for every request. Calls change its default headers in place, and it
        /// is disposed in OnClosed.
        /// </summary>
        private readonly HttpClient _httpClient;
        private string _authCode;
        /// <summary>
        /// Filled by the token exchange and kept private; the public AccessToken, RefreshToken and
        /// UserId get copies only after the library fetch succeeds.
        /// </summary>
        private string _accessToken;
        private string _userId;
        private string _refreshToken;
        private readonly bool _clearSessionOnLoad;

        public List<GameData> ImportedGames { get; private set; }
        /// <summary>
        /// Set only when the library response has at least one owned id, together with the public
        /// token properties; read them only after a true DialogResult.
        /// </summary>
        public List<long> ImportedGameIds { get; private set; }
        public string AccessToken { get; private set; }
        public string RefreshToken { get; private set; }
        public string UserId { get; private set; }
        
        // GOG Profile info properties
        private string _gogProfileName = "";
        /// <summary>
        /// Profile fields start empty, are filled by FetchGogUserDataAsync and are copied into each
        /// GameData that FetchGameDetailsAsync builds.
        /// </summary>
        private string _gogProfileUrl = "";
        private string _gogCountryCode = "";
        private string _gogCountryFlagEmoji = "";
        private string _gogMemberSince = "";
        private string _gogAvatarUrl = "";
        
        public string GogProfileName { get => _gogProfileName; set => _gogProfileName = value; }
        public string GogProfileUrl { get => _gogProfileUrl; set => _gogProfileUrl = value; }
        public string GogCountryCode { get => _gogCountryCode; set => _gogCountryCode = value; }
        public string GogCountryFlagEmoji { get => _gogCountryFlagEmoji; set => _gogCountryFlagEmoji = value; }
        public string GogMemberSince { get => _gogMemberSince; set => _gogMemberSince = value; }
        public string GogAvatarUrl { get => _gogAvatarUrl; set => _gogAvatarUrl = value; }

        /// <summary>
        /// With clearSession true, the WebView's cookies are deleted before the login page loads,
        /// so an earlier browser session is not picked up.
        /// </summary>
        public GogLoginWindow(bool clearSession = false)
        {
            InitializeComponent();
            Helpers.Animations.WebViewWindowMotion.Attach(this);
            _httpClient = new HttpClient();
            _clearSessionOnLoad = clearSession;
            // Setup that needs await runs in the Loaded handler, which keeps the constructor
            // synchronous.
            Loaded += GogLoginWindow_Loaded;
        }

        private async void GogLoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                DebugLog("=== GogLoginWindow_Loaded START ===");
                StatusText.Text = Helpers.Localization.LocalizationManager.Tr("Initializing WebView2...");

                // CreationProperties must be set before EnsureCoreWebView2Async, because WebView2
                // reads them only while it initializes.
                GogWebView.CreationProperties = new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties
                {
                    UserDataFolder = Helpers.WebView2DataFolder.GetPath(null)
                };
                await GogWebView.EnsureCoreWebView2Async(null);
                DebugLog("WebView2 initialized OK");

                double scale = Services.Core.ResolutionScalingService.CurrentScaleFactor;
                // Only scale factors below 0.99 change the page zoom; for example, 0.8 zooms the
                // page to 80%, while 1.0 and above keep the default.
                if (scale < 0.99) GogWebView.ZoomFactor = scale;

                // Clear session
                if (_clearSessionOnLoad && GogWebView.CoreWebView2 != null)
                {
                    // This can run only after initialization, because CoreWebView2 and its
                    // CookieManager exist only then.
                    GogWebView.CoreWebView2.CookieManager.DeleteAllCookies();
                }

                StatusText.Text = Helpers.Localization.LocalizationManager.Tr("Navigating to GOG login...");
                
                // Navigate to GOG OAuth login
                string gogAuthBase = Helpers.LoginConfig.Get("platform.gog.auth_url", AuthUrl);
                // The redirect URI has its own '?' and '=', so it is escaped to keep its query
                // apart from the login URL's parameters. The client id is inserted unescaped.
                string authUrl = $"{gogAuthBase}?client_id={ClientId}&response_type=code&layout=client2&redirect_uri={Uri.EscapeDataString(RedirectUri)}";

                // Setting Source starts the navigation; the return trip is caught in
                // GogWebView_NavigationStarting.
                GogWebView.Source = new Uri(authUrl);
            }
            catch (Exception ex)
            {
                StatusText.Text = string.Format(Helpers.Localization.LocalizationManager.Tr("Error: {0}"), Helpers.FriendlyError.For(ex, null));
            }
        }

        private void GogWebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                string currentUrl = e.Uri;
                DebugLog("NavigationStarting: " + currentUrl);

                // A URL is treated as the final callback only when it starts with the redirect
                // prefix and has no client_id parameter; every other navigation goes on normally.
                if (currentUrl.StartsWith(Helpers.LoginConfig.Get("platform.gog.redirect_match", "https://embed.gog.com/on_login_success")) && !currentUrl.Contains("client_id"))
                {
                    DebugLog("Matched on_login_success redirect — cancelling navigation");
                    // Cancelling stops the WebView from loading the success page; the code is read
                    // from the URL string instead.
                    e.Cancel = true;

                    Uri uri = new Uri(currentUrl);
                    string code = null;

                    if (!string.IsNullOrEmpty(uri.Query))
                    {
                        // For example, a query of "?code=abc&x=1" gives "abc"; with no code
                        // parameter the indexer returns null and the else branch runs.
                        NameValueCollection queryParams = HttpUtility.ParseQueryString(uri.Query);
                        code = queryParams["code"];
                    }

                    DebugLog("Auth code extracted: " + (string.IsNullOrEmpty(code) ? "NULL/EMPTY" : code.Substring(0, Math.Min(8, code.Length)) + "..."));

                    if (!string.IsNullOrEmpty(code))
                    {
                        _authCode = code;
                        StatusText.Text = Helpers.Localization.LocalizationManager.Tr("Login successful! Exchanging code for token...");
                        // Called from a synchronous handler without waiting; the method catches
                        // its own exceptions and closes the window on failure.
                        ExchangeCodeForTokenAsync();
                    }
                    else
                    {
                        DebugLog("ERROR: No auth code — closing window");
                        StatusText.Text = Helpers.Localization.LocalizationManager.Tr("Login failed: No authorization code received");
                        // The window closes without setting DialogResult, so a modal ShowDialog
                        // call returns false.
                        Close();
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog("NavigationStarting EXCEPTION: " + ex);
                StatusText.Text = string.Format(Helpers.Localization.LocalizationManager.Tr("Error: {0}"), Helpers.FriendlyError.For(ex, null));
            }
        }

        private async Task ExchangeCodeForTokenAsync()
        {
            try
            {
                DebugLog("ExchangeCodeForTokenAsync START");
                ProgressText.Text = Helpers.Localization.LocalizationManager.Tr("Exchanging code...");
                
                // Standard OAuth token request body, including the client secret; a null code is
                // sent as an empty string.
                Dictionary<string, string> tokenRequest = new Dictionary<string, string>
                {
                    { "client_id", ClientId },
                    { "client_secret", ClientSecret },
                    { "grant_type", "authorization_code" },
                    { "code", _authCode ?? string.Empty },
                    { "redirect_uri", RedirectUri }
                };

                FormUrlEncodedContent content = new FormUrlEncodedContent(tokenRequest);
                // Posted as form-urlencoded to the token URL, which LoginConfig can override.
                HttpResponseMessage response = await _httpClient.PostAsync(Helpers.LoginConfig.Get("platform.gog.token_url", TokenUrl), content);
                DebugLog("Token response status: " + response.StatusCode);

                if (response.IsSuccessStatusCode)
                {
                    string responseContent = await response.Content.ReadAsStringAsync();
                    DebugLog("Token response length: " + responseContent.Length);
                    // The JsonPropertyName attributes on TokenResponse map the snake_case JSON
                    // fields.
                    TokenResponse tokenResponse = System.Text.Json.JsonSerializer.Deserialize<TokenResponse>(responseContent);
                    
                    if (tokenResponse != null)
                    {
                        _accessToken = tokenResponse.access_token;
                        _userId = tokenResponse.user_id;
                        _refreshToken = tokenResponse.refresh_token;
                        DebugLog("Token OK — userId=" + _userId + ", accessToken=" + (_accessToken?.Length > 0 ? "present" : "EMPTY") + ", refreshToken=" + (_refreshToken?.Length > 0 ? "present" : "EMPTY"));
                        
                        StatusText.Text = Helpers.Localization.LocalizationManager.Tr("Token received! Fetching user data...");
                        ProgressText.Text = Helpers.Localization.LocalizationManager.Tr("Fetching account info...");
                        
                        // FetchGogUserDataAsync catches all of its own exceptions, so a profile
                        // failure never stops the library fetch that follows.
                        await FetchGogUserDataAsync();
                        DebugLog("FetchGogUserDataAsync done — profile=" + GogProfileName + ", country=" + GogCountryCode);
                        
                        StatusText.Text = Helpers.Localization.LocalizationManager.Tr("User data received! Fetching library...");
                        ProgressText.Text = Helpers.Localization.LocalizationManager.Tr("Fetching games...");
                        
                        // The library step either sets DialogResult to true, which closes the
                        // dialog, or closes the window itself.
                        await FetchGogLibraryAsync();
                        DebugLog("FetchGogLibraryAsync done — DialogResult=" + DialogResult +
                            ", AccessToken=" + (!string.IsNullOrEmpty(AccessToken) ? "present" : "EMPTY") +
                            ", ImportedGameIds count=" + (ImportedGameIds?.Count ?? -1));
                    }
                    else
                    {
                        DebugLog("ERROR: Token deserialization returned null");
                        StatusText.Text = Helpers.Localization.LocalizationManager.Tr("Token exchange failed");
                        Close();
                    }
                }
                else
                {
                    DebugLog("ERROR: Token exchange failed with status " + response.StatusCode);
                    StatusText.Text = Helpers.Localization.LocalizationManager.Tr("Token exchange failed");
                    Close();
                }
            }
            catch (Exception ex)
            {
                DebugLog("ExchangeCodeForTokenAsync EXCEPTION: " + ex);
                StatusText.Text = string.Format(Helpers.Localization.LocalizationManager.Tr("Error: {0}"), Helpers.FriendlyError.For(ex, null));
                Close();
            }
        }

        /// <summary>
        /// Fetches GOG user profile data from the userData.json endpoint.
        /// </summary>
        private async Task FetchGogUserDataAsync()
        {
            try
            {
                const string userDataUrl = "https://embed.gog.com/userData.json";
                
                // Set headers
                _httpClient.DefaultRequestHeaders.Clear();
                // The header is cleared first because the shared client is reused several times,
                // and Add would otherwise try to attach a second Authorization value.
                _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {_accessToken}");
                
                HttpResponseMessage response = await _httpClient.GetAsync(userDataUrl);
                
                if (response.IsSuccessStatusCode)
                {
                    string responseContent = await response.Content.ReadAsStringAsync();
                    using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(responseContent);
                    System.Text.Json.JsonElement root = doc.RootElement;
                    
                    // Extract username
                    if (root.TryGetProperty("username", out System.Text.Json.JsonElement usernameElement))
                    {
                        // A missing username property leaves the name empty; a JSON null gives
                        // "Unknown".
                        GogProfileName = usernameElement.GetString() ?? "Unknown";
                    }
                    
                    // Extract country code
                    if (root.TryGetProperty("country", out System.Text.Json.JsonElement countryElement))
                    {
                        GogCountryCode = countryElement.GetString() ?? "";
                    }

                    // Extract user ID for profile endpoint
                    if (root.TryGetProperty("userId", out System.Text.Json.JsonElement userIdElement))
                    {
                        // When present, the userId from this response replaces the one from the
                        // token response; a JSON null keeps the token's value. A non-string value
                        // throws here and falls into the catch below.
                        _userId = userIdElement.GetString() ?? _userId;
                    }
                    
                    // Convert country code to flag emoji
                    if (!string.IsNullOrEmpty(GogCountryCode) && GogCountryCode.Length == 2)
                    {
                        // Only exact two-letter codes are used. For "de", uppercasing gives "DE";
                        // 'D'-'A'=3 gives U+1F1E9 and 'E'-'A'=4 gives U+1F1EA, and the pair of
                        // regional indicators renders as one flag.
                        string countryCodeUpper = GogCountryCode.ToUpper();
                        char c1 = countryCodeUpper[0];
                        char c2 = countryCodeUpper[1];
                        // Regional indicator symbols (A-Z maps to U+1F1E6-U+1F1FF)
                        string flagEmoji = char.ConvertFromUtf32(0x1F1E6 + (c1 - 'A')) + 
                                          char.ConvertFromUtf32(0x1F1E6 + (c2 - 'A'));
                        GogCountryFlagEmoji = flagEmoji;
                    }
                    
                    // Set profile URL based on username
                    if (!string.IsNullOrEmpty(GogProfileName))
                    {
                        // The username goes into the path unescaped.
                        GogProfileUrl = $"https://www.gog.com/u/{GogProfileName}";
                    }
                    
                    // Fetch member since date and avatar from profile endpoint
                    if (!string.IsNullOrEmpty(_userId))
                    {
                        // This second request reuses the Bearer header set above, with the
                        // possibly updated _userId.
                        string profileUrl = $"https://embed.gog.com/users/info/{_userId}";
                        HttpResponseMessage profileResponse = await _httpClient.GetAsync(profileUrl);
                        
                        if (profileResponse.IsSuccessStatusCode)
                        {
                            string profileContent = await profileResponse.Content.ReadAsStringAsync();
                            using System.Text.Json.JsonDocument profileDoc = System.Text.Json.JsonDocument.Parse(profileContent);
                            System.Text.Json.JsonElement profileRoot = profileDoc.RootElement;
                            
                            // Extract member since date
                            if (profileRoot.TryGetProperty("userSince", out System.Text.Json.JsonElement userSinceElement))
                            {
                                // userSince is read as Unix seconds; a value that is not a number
                                // throws, and the catch below resets the profile fields.
                                long userSinceTimestamp = userSinceElement.GetInt64();
                                DateTime memberSince = DateTimeOffset.FromUnixTimeSeconds(userSinceTimestamp).UtcDateTime;
                                // In a custom format '/' stands for the current culture's date
                                // separator, so the text matches "MM/dd/yyyy" only where that
                                // separator is '/'.
                                GogMemberSince = memberSince.ToString("MM/dd/yyyy");
                            }
                            
                            // Extract avatar URL
                            if (profileRoot.TryGetProperty("avatars", out System.Text.Json.JsonElement avatarsElement))
                            {
                                // The large2x avatar is preferred over large; if neither exists,
                                // the avatar URL stays empty.
                                if (avatarsElement.TryGetProperty("large2x", out System.Text.Json.JsonElement avatarLarge2x))
                                {
                                    GogAvatarUrl = avatarLarge2x.GetString() ?? "";
                                }
                                else if (avatarsElement.TryGetProperty("large", out System.Text.Json.JsonElement avatarLarge))
                                {
                                    GogAvatarUrl = avatarLarge.GetString() ?? "";
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure resets the name to the localized "Unknown" and clears country, flag
                // and member date. The profile URL and avatar keep whatever was set before the
                // exception.
                GogProfileName = Helpers.Localization.LocalizationManager.Tr("Unknown");
                GogCountryCode = "";
                GogCountryFlagEmoji = "";
                GogMemberSince = "";
            }
        }

        private async Task FetchGogLibraryAsync()
        {
            try
            {
                DebugLog("FetchGogLibraryAsync START");
                ProgressText.Text = Helpers.Localization.LocalizationManager.Tr("Downloading library...");

                const string libraryUrl = "https://embed.gog.com/user/data/games";
                
                // Set authorization header
                _httpClient.DefaultRequestHeaders.Clear();
                // The header is replaced again, because the shared client's headers may have been
                // changed since the profile fetch.
                _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {_accessToken}");

                HttpResponseMessage response = await _httpClient.GetAsync(libraryUrl);
                DebugLog("Library response status: " + response.StatusCode);

                if (response.IsSuccessStatusCode)
                {
                    string responseContent = await response.Content.ReadAsStringAsync();
                    DebugLog("Library response length: " + responseContent.Length);
                    GogOwnedGames ownedGames = System.Text.Json.JsonSerializer.Deserialize<GogOwnedGames>(responseContent);
                    DebugLog("Deserialized ownedGames: null=" + (ownedGames == null) + ", owned count=" + (ownedGames?.owned?.Count ?? -1));

                    // An empty owned list counts as failure, so an account with no games gets the
                    // "Failed to parse library data" message.
                    if (ownedGames != null && ownedGames.owned != null && ownedGames.owned.Count > 0)
                    {
                        // The property points at the deserialized list itself, and the tokens are
                        // published only at this point.
                        ImportedGameIds = ownedGames.owned;
                        AccessToken = _accessToken;
                        RefreshToken = _refreshToken;
                        UserId = _userId;

                        DebugLog("SUCCESS — Setting DialogResult=true, " + ownedGames.owned.Count + " games, AccessToken=" + (AccessToken?.Length > 0 ? "present" : "EMPTY"));
                        // On a window shown with ShowDialog, setting DialogResult also closes it.
                        DialogResult = true;
                    }
                    else
                    {
                        DebugLog("ERROR: ownedGames null or empty");
                        StatusText.Text = Helpers.Localization.LocalizationManager.Tr("Failed to parse library data");
                        Close();
                    }
                }
                else
                {
                    DebugLog("ERROR: Library fetch failed with status " + response.StatusCode);
                    StatusText.Text = Helpers.Localization.LocalizationManager.Tr("Failed to fetch library");
                    Close();
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = string.Format(Helpers.Localization.LocalizationManager.Tr("Error: {0}"), Helpers.FriendlyError.For(ex, null));
                Close();
            }
        }

        /// <summary>
        /// Builds one GameData from the public product endpoint. It returns null on a non-success
        /// status, a null product or any exception. The product request uses whatever default
        /// headers the client holds at that moment.
        /// </summary>
        private async Task<GameData> FetchGameDetailsAsync(long gameId)
        {
            try
            {
                // Fetch game details from GOG API
                string productUrl = $"https://api.gog.com/products/{gameId}?expand=description,screenshots";
                HttpResponseMessage response = await _httpClient.GetAsync(productUrl);

                if (response.IsSuccessStatusCode)
                {
                    string responseContent = await response.Content.ReadAsStringAsync();
                    GogProduct product = System.Text.Json.JsonSerializer.Deserialize<GogProduct>(responseContent);
                    
                    if (product != null)
                    {
                        // Extract cover image
                        string coverUrl = "";
                        if (product.images?.logo != null)
                        {
                            // The logo value is expected to start with "//", so adding "https:"
                            // makes it an absolute URL.
                            coverUrl = "https:" + product.images.logo;
                        }

                        // Extract description
                        string description = "";
                        if (product.description?.full != null)
                        {
                            description = StripHtmlTags(product.description.full);
                        }

                        // Get title
                        string gameTitle = product.title ?? $"GOG Game {gameId}";
                        (string fallbackReleaseDate, string fallbackReleaseYear) = await Services.Platform.ReleaseDateFallbackService.FetchReleaseDateWithFallbackAsync(gameTitle, gameId.ToString(), "GOG");
                        string gogStoreDate = Helpers.UtilityHelpers.NormalizeDateFormat(product.release_date ?? "");
                        // The fallback service's date wins unless it is empty or "N/A"; otherwise
                        // the normalized store date is used.
                        string releaseDate = (!string.IsNullOrEmpty(fallbackReleaseDate) && fallbackReleaseDate != "N/A") ? fallbackReleaseDate : gogStoreDate;
                        // The year is chosen on its own, so it can come from a different source
                        // than the date; for example, a fallback year with an empty fallback date.
                        string releaseYear = !string.IsNullOrEmpty(fallbackReleaseYear) ? fallbackReleaseYear : Helpers.UtilityHelpers.ExtractYearFromFormattedDate(gogStoreDate);
                        
                        // Fetch playtime for this game
                        int playtimeMinutes = await FetchPlaytimeAsync(gameId);
                        // For example, 95 becomes "95 minutes"; 0, including a failed fetch, gives
                        // an empty string.
                        string playtime = playtimeMinutes > 0 ? $"{playtimeMinutes} minutes" : "";
                        
                        GameData gameData = new GameData
                        {
                            Name = gameTitle,
                            Status = "NOT INSTALLED",
                            CoverImagePath = coverUrl,
                            LogoImagePath = "",
                            ReleaseDate = releaseDate,
                            ReleaseYear = releaseYear,
                            Description = description,
                            Genre = "",
                            ExecutablePath = "",
                            UninstallerPath = "",
                            DateInstalled = DateTime.Now.ToString(),
                            AddedTimestampUtc = DateTime.UtcNow,
                            TimeInstalled = "",
                            CompletionTime = playtime,
                            Platform = "GOG",
                            PlatformUsername = GogProfileName,
                            PlatformCountry = GogCountryCode,
                            PlatformFlag = !string.IsNullOrEmpty(GogCountryCode) ? $"https://flagcdn.com/w40/{GogCountryCode.ToLower()}.png" : "",
                            PlatformMemberSince = GogMemberSince,
                            PlatformAvatar = GogAvatarUrl
                        };

                        return gameData;
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Fetches playtime data for a specific game from GOG's gameplay API.
        /// </summary>
        private async Task<int> FetchPlaytimeAsync(long gameId)
        {
            try
            {
                // Uses _userId as last set, which may be the value from userData.json rather than
                // the one from the token response.
                string playtimeUrl = $"https://gameplay.gog.com/games/{gameId}/users/{_userId}/sessions";
                
                // Set headers
                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {_accessToken}");
                
                HttpResponseMessage response = await _httpClient.GetAsync(playtimeUrl);
                
                if (response.IsSuccessStatusCode)
                {
                    string responseContent = await response.Content.ReadAsStringAsync();
                    List<GogPlaytimeSession> sessions = System.Text.Json.JsonSerializer.Deserialize<List<GogPlaytimeSession>>(responseContent);
                    
                    if (sessions != null)
                    {
                        // Adds up each session's time, counting a null as 0; an empty list gives
                        // 0, the same result as a failed request.
                        int totalMinutes = sessions.Sum(s => s.time ?? 0);
                        return totalMinutes;
                    }
                }
            }
            catch (Exception)
            {
            }
            
            return 0;
        }

        private string StripHtmlTags(string html)
        {
            if (string.IsNullOrEmpty(html))
                return "";
            
            try
            {
                // Removes everything from '<' to the next '>', so "<p>Hi</p>" becomes "Hi"; HTML
                // entities such as "&amp;" are left as they are.
                return System.Text.RegularExpressions.Regex.Replace(html, "<[^>]*>", "").Trim();
            }
            catch
            {
                return html;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Both disposables are released here, once, when the window has closed.
            _httpClient?.Dispose();
            GogWebView?.Dispose();
            base.OnClosed(e);
        }

        // Custom close button handler that immediately cancels and closes
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Immediately set result to cancel and close
                DialogResult = false;
                Close();
            }
            catch (Exception)
            {
                // Force close if anything goes wrong
                Close();
            }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Opens the link in the system's default handler through the shell; Handled stops the
            // hyperlink from navigating inside the window.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }

    /// <summary>
    /// Mirrors the token endpoint's JSON. Only the access token, refresh token and user id are read
    /// in this window.
    /// </summary>
    public class TokenResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("access_token")]
        public string access_token { get; set; }
        
        [System.Text.Json.Serialization.JsonPropertyName("refresh_token")]
        public string refresh_token { get; set; }
        
        [System.Text.Json.Serialization.JsonPropertyName("user_id")]
        public string user_id { get; set; }
        
        [System.Text.Json.Serialization.JsonPropertyName("expires_in")]
        public int expires_in { get; set; }
        
        [System.Text.Json.Serialization.JsonPropertyName("token_type")]
        public string token_type { get; set; }
    }

    /// <summary>
    /// The library response; owned holds product ids, which are published as ImportedGameIds.
    /// </summary>
    public class GogOwnedGames
    {
        [System.Text.Json.Serialization.JsonPropertyName("owned")]
        public List<long> owned { get; set; }
    }
}
