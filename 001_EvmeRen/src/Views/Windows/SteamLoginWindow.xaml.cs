/*
 * Runs a Steam OpenID 2.0 sign-in inside an embedded WebView2 and captures the result when
 * navigation reaches the configured return URL. On load it sets the WebView's user data folder,
 * optionally clears cookies, reads the realm and return URL from LoginConfig with built-in
 * defaults, and navigates to Steam's OpenID endpoint. NavigationStarting cancels the redirect to
 * the return URL and pulls the Steam ID out of its query. On success it fills SteamId and
 * OpenIdQuery and closes the window shortly after, so callers read them once it has closed. Each
 * status message keeps its English key and colour so it can be translated again when the language
 * changes.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Windows
{
    public partial class SteamLoginWindow : Window
    {
        private const string DefaultRealm = "https://signin.example/";
        private const string DefaultReturn = "https://signin.example/steam/openid-return";

        /// <summary>
        /// Stays null unless a redirect to the return URL yields a Steam ID.
        /// </summary>
        public string? SteamId { get; private set; }

        /// <summary>
        /// Raw query of the return redirect, including its leading '?' as Uri.Query returns it.
        /// </summary>
        public string? OpenIdQuery { get; private set; }
        /// <summary>
        /// Holds the default until OnLoaded reads the config value; it is matched as a prefix.
        /// </summary>
        private string _returnUrl = DefaultReturn;

        private readonly bool _clearSessionOnLoad;
        /// <summary>
        /// Once set, later navigations are no longer inspected.
        /// </summary>
        private bool _completed;
        private string? _lastStatusHex;
        private string? _lastStatusEnglishKey;

        public SteamLoginWindow(bool clearSession = false)
        {
            InitializeComponent();
            _clearSessionOnLoad = clearSession;
            Loaded += OnLoaded;

            EvmeRen.Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, RebuildLiveLocalizedText);
        }

        private void RebuildLiveLocalizedText()
        {
            // Nothing to rebuild before the first status has been shown.
            if (_lastStatusEnglishKey == null || _lastStatusHex == null) return;
            SetStatus(_lastStatusHex, _lastStatusEnglishKey);
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                SetStatus("#777777", "Loading Steam sign-in...");
                // CreationProperties must be set before EnsureCoreWebView2Async, which creates the
                // environment with that data folder.
                SteamWebView.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = WebView2DataFolder.GetPath(null) };
                await SteamWebView.EnsureCoreWebView2Async(null);

                if (SteamWebView.CoreWebView2 != null)
                {

                    // Pop-up requests are loaded in this same view.
                    SteamWebView.CoreWebView2.NewWindowRequested += SteamWebView_NewWindowRequested;
                    if (_clearSessionOnLoad)
                    {

                        // A failure to clear cookies is ignored, and sign-in goes on with the
                        // existing session.
                        try { SteamWebView.CoreWebView2.CookieManager.DeleteAllCookies(); } catch { }
                    }
                }

                string realm = LoginConfig.Get("platform.steam.openid_realm", DefaultRealm);
                _returnUrl = LoginConfig.Get("platform.steam.openid_return", DefaultReturn);

                // OpenID 2.0 identifier_select, used for both identity and claimed_id, lets the
                // provider choose which account signs in; every value is URL-escaped.
                var openIdUrl = "https://steamcommunity.com/openid/login?" +
                    "openid.ns=" + Uri.EscapeDataString("http://specs.openid.net/auth/2.0") +
                    "&openid.mode=checkid_setup" +
                    "&openid.return_to=" + Uri.EscapeDataString(_returnUrl) +
                    "&openid.realm=" + Uri.EscapeDataString(realm) +
                    "&openid.identity=" + Uri.EscapeDataString("http://specs.openid.net/auth/2.0/identifier_select") +
                    "&openid.claimed_id=" + Uri.EscapeDataString("http://specs.openid.net/auth/2.0/identifier_select");

                SetStatus("#3A86FF", "Sign in with your Steam account to continue.");
                SteamWebView.Source = new Uri(openIdUrl);
            }
            catch (Exception ex)
            {
                // Only the exception message goes to the breadcrumb log; the user sees a generic
                // status.
                SetStatus("#FF5252", "Couldn't open Steam sign-in. Please try again.");
                CrashLogger.Breadcrumb($"SteamLoginWindow load (suppressed): {ex.Message}");
            }
        }

        private void SteamWebView_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                if (_completed) return;
                string uri = e.Uri ?? "";
                // The match is a case-insensitive prefix check; any other navigation goes ahead
                // normally, and an empty return URL disables capture.
                if (string.IsNullOrEmpty(_returnUrl) || !uri.StartsWith(_returnUrl, StringComparison.OrdinalIgnoreCase)) return;

                // Cancelling keeps the WebView from loading the return URL itself.
                e.Cancel = true;
                string query = "";
                // If the URI cannot be parsed, the query stays empty, extraction finds no ID and
                // the failure status is shown.
                try { query = new Uri(uri).Query; } catch { }

                var id = SteamHelper.ExtractSteamIdFromOpenIdResponse(query);
                if (!string.IsNullOrEmpty(id))
                {
                    _completed = true;
                    SteamId = id;
                    OpenIdQuery = query;
                    SetStatus("#00C853", "Steam connected!");
                    // After a 700 ms pause the continuation runs off the UI thread, so Close is
                    // marshalled back through Dispatcher.Invoke.
                    _ = System.Threading.Tasks.Task.Delay(700).ContinueWith(
                        _ => Dispatcher.Invoke(() => { try { Close(); } catch { } }));
                }
                else
                    SetStatus("#FF5252", "Steam sign-in didn't complete. Please try again.");
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"SteamLoginWindow capture (suppressed): {ex.Message}");
            }
        }

        private void SteamWebView_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            try
            {
                // Marking the request handled stops WebView2 from opening a separate window.
                e.Handled = true;
                if (!string.IsNullOrEmpty(e.Uri)) SteamWebView.CoreWebView2?.Navigate(e.Uri);
            }
            catch { }
        }

        private void SetStatus(string hex, string englishKey)
        {
            // The key and colour are stored before the UI update, so a language change can replay
            // the status even if drawing it failed.
            _lastStatusHex = hex;
            _lastStatusEnglishKey = englishKey;
            try
            {
                // An invalid colour string throws here and is swallowed, which leaves the previous
                // status visible.
                StatusText.Text = LocalizationManager.Tr(englishKey);
                StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                StatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            }
            catch { }
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) { try { DragMove(); } catch { } }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try { Close(); } catch { }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Opens the link with the system's default handler, outside the embedded view.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Disposes the WebView when the window closes; any error is ignored so the base close
            // logic still runs.
            try { SteamWebView?.Dispose(); } catch { }
            base.OnClosed(e);
        }
    }
}
