using System;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Helpers;
using Microsoft.Web.WebView2.Core;

namespace EvmeRen.Views.Windows
{
    /// <summary>
    /// In-app OAuth sign-in for the stream overlay / chat bot: embeds an
    /// authorize page in a WebView2 and detects the provider's redirect back to
    /// the expected redirect URL.
    /// </summary>
    public partial class StreamOAuthWindow : Window
    {
        /// <summary>
        /// Set together with Success in TryCapture and never cleared, so once a redirect is
        /// captured it stays the result.
        /// </summary>
        public string CapturedRedirectUrl { get; private set; }
        public bool Success { get; private set; }
        /// <summary>Provider name shown in the header ("Twitch" / "Kick").</summary>
        public string HeaderText { get; }

        private readonly string _authorizeUrl;
        private readonly string _redirectMatch;
        /// <summary>
        /// Latches the first match; later navigations, including the completion event for the same
        /// redirect, are ignored.
        /// </summary>
        private bool _captured;
        /// <summary>Current status-footer text's LOC key — re-translated live on
        /// a language hot-swap (stays null until the first status is set).</summary>
        private string _statusKey;

        public StreamOAuthWindow(string headerText, string authorizeUrl, string redirectMatch)
        {
            InitializeComponent();
            HeaderText = headerText ?? string.Empty;
            _authorizeUrl = authorizeUrl ?? string.Empty;
            // Trimmed because TryCapture does a prefix match, where a stray space would make every
            // URL fail. An empty value disables capture entirely.
            _redirectMatch = (redirectMatch ?? string.Empty).Trim();
            try { EvmeRen.Helpers.Animations.WebViewWindowMotion.Attach(this); } catch { }
            HeaderTitle.Text = HeaderText;
            Loaded += StreamOAuthWindow_Loaded;
            // When the user switches language on this window: re-translate the
            // live status text.
            EvmeRen.Helpers.Localization.LocalizationRefresh.OnLanguageChanged(
                this, RefreshLiveLocalizedText);
        }

        /// <summary>Set the footer status line by its LOC key (current culture)
        /// and remember the key so a language hot-swap can re-resolve it.</summary>
        private void SetStatus(string key)
        {
            _statusKey = key;
            try { StatusText.Text = EvmeRen.Helpers.Localization.LocalizationManager.Instance[key]; }
            catch { }
        }

        /// <summary><see cref="EvmeRen.Helpers.Localization.LocalizationRefresh.OnLanguageChanged"/>
        /// callback — re-resolves only the remembered status key; nothing else in
        /// this window is translated at runtime.</summary>
        private void RefreshLiveLocalizedText()
        {
            if (string.IsNullOrEmpty(_statusKey)) return;
            try { StatusText.Text = EvmeRen.Helpers.Localization.LocalizationManager.Instance[_statusKey]; }
            catch { }
        }

        private async void StreamOAuthWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                SetStatus("Speedrun_Stream_AuthInit");
                // Creation properties only take effect before the core is created, so this must
                // stay ahead of EnsureCoreWebView2Async.
                OAuthWebView.CreationProperties = new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties
                {
                    UserDataFolder = WebView2DataFolder.GetPath()
                };
                await OAuthWebView.EnsureCoreWebView2Async();
                // Scale the page zoom down to the resolved processing
                // resolution when it is below 1.0.
                double renderScale = EvmeRen.Services.Core.ResolutionScalingService.CurrentScaleFactor;
                // Zoom is only lowered; a scale of 1.0 or above leaves the page at its default
                // zoom. The 0.99 threshold absorbs rounding just under 1.0.
                if (renderScale < 0.99)
                    OAuthWebView.ZoomFactor = renderScale;
                // Popups are re-routed into this same view, so a provider page that opens a new
                // window still ends in a redirect this window can observe.
                if (OAuthWebView.CoreWebView2 != null)
                    OAuthWebView.CoreWebView2.NewWindowRequested += OAuthWebView_NewWindowRequested;
                SetStatus("Speedrun_Stream_AuthNavigating");
                // An empty or relative authorize URL throws here and shows up as the friendly
                // error text in the footer.
                OAuthWebView.Source = new Uri(_authorizeUrl);
            }
            catch (Exception ex)
            {
                // Written directly rather than through SetStatus, so a later language change
                // re-translates the last status key over this error text.
                StatusText.Text = FriendlyError.For(ex);
            }
        }

        private void OAuthWebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Cancelling stops the browser from requesting the redirect URL, which usually points
            // at a local listener or a page that is not served. The full URL, query included, has
            // already been stored.
            if (TryCapture(e.Uri))
                e.Cancel = true;
        }

        private void OAuthWebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Safety net for the final page state — catches a redirect that
            // slipped past NavigationStarting.
            try
            {
                if (OAuthWebView.CoreWebView2 != null)
                    TryCapture(OAuthWebView.CoreWebView2.Source);
            }
            catch { }
        }

        private bool TryCapture(string url)
        {
            if (_captured || string.IsNullOrEmpty(url) || string.IsNullOrEmpty(_redirectMatch))
                return false;
            if (!url.StartsWith(_redirectMatch, StringComparison.OrdinalIgnoreCase))
                return false;

            _captured = true;
            CapturedRedirectUrl = url;
            Success = true;
            try { SetStatus("Speedrun_Stream_AuthReceived"); } catch { }
            // Close after the navigation event fully unwinds.
            try { Dispatcher.BeginInvoke(new Action(() => { try { Close(); } catch { } })); } catch { }
            return true;
        }

        private void OAuthWebView_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            // Navigating in place keeps the flow in one view. The opened window is marked handled,
            // so no separate browser window appears.
            OAuthWebView.CoreWebView2?.Navigate(e.Uri);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosed(EventArgs e)
        {
            // Disposing releases the browser process and its lock on the user data folder.
            try { OAuthWebView?.Dispose(); } catch { }
            base.OnClosed(e);
        }

        /// <summary>
        /// Show the sign-in window and resolve with the captured redirect URL
        /// (which carries the callback's query string), or null when it was
        /// closed/cancelled before redirecting.
        /// </summary>
        public static Task<string> CaptureAsync(Window owner, string headerText, string authorizeUrl, string redirectMatch)
        {
            var tcs = new TaskCompletionSource<string>();
            try
            {
                var win = new StreamOAuthWindow(headerText, authorizeUrl, redirectMatch);
                if (owner != null)
                {
                    try { win.Owner = owner; } catch { }
                }
                // Success is read when the window closes, so a user-closed window resolves to
                // null. TrySetResult tolerates the catch path below having already completed the
                // task.
                win.Closed += (_, __) => tcs.TrySetResult(win.Success ? win.CapturedRedirectUrl : null);
                // The window is non-modal, so the returned task completes only once it closes.
                win.Show();
            }
            catch
            {
                // If construction or Show throws, the caller gets null, the same as a cancel.
                tcs.TrySetResult(null);
            }
            return tcs.Task;
        }
    }
}
