using System;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Helpers.Animations;
using EvmeRen.Services.Speedrun;

namespace EvmeRen.Views.Windows;

/// <summary>
/// Modal "connect a speedrun.com account" window hosting a WebView2:
///   * PRIMARY PATH - an EMBEDDED WebView2 showing the speedrun.com API key page (speedrun.com
///     shows a login screen first if the user isn't signed in). The user pastes the key and
///     presses Connect; SpeedrunSubmissionService.ConnectSpeedrunComAsync validates and stores it.
///   * BROWSER FALLBACK - if WebView2 is unavailable, the key page opens in the default browser
///     (Process.Start) and the window keeps validation and status messages.
/// </summary>
public partial class SpeedrunComKeyWindow : Window
{
    /// <summary>Where users create / manage their speedrun.com API key.</summary>
    private const string KeyPageUrl = "https://www.speedrun.com/settings/api";

    /// <summary>
    /// This guards against re-entry while a key check is awaiting, including a second press of
    /// Enter through the default Connect button.
    /// </summary>
    private bool _busy;
    // Which status message to display - the message is re-applied in the current language whenever
    // the language changes while the window is open (SetStatus is the only writer of StatusText).
    private string _statusKey;

    /// <summary>The verified account login, set only by a successful Connect.</summary>
    public string ConnectedLogin { get; private set; }

    /// <summary>True when the user connected an account this session.</summary>
    public bool Connected { get; private set; }

    public SpeedrunComKeyWindow()
    {
        InitializeComponent();
        try { WebViewWindowMotion.Attach(this); } catch { }
        Loaded += SpeedrunComKeyWindow_Loaded;
        // Keep the open window's labels current if the language changes while it is open.
        Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, RefreshLiveLocalizedText);
    }

    /// <summary>Shows a status message and records its key so a live language change can re-apply it.</summary>
    private void SetStatus(string key)
    {
        // The key is stored even when the lookup throws, so a later language change can still
        // apply the text.
        _statusKey = key;
        try { StatusText.Text = Helpers.Localization.LocalizationManager.Instance[key]; } catch { }
    }

    private void RefreshLiveLocalizedText()
    {
        // Nothing is re-applied until SetStatus has run at least once, which leaves the initially
        // blank status untouched.
        if (string.IsNullOrEmpty(_statusKey)) return;
        try { StatusText.Text = Helpers.Localization.LocalizationManager.Instance[_statusKey]; } catch { }
    }

    private async void SpeedrunComKeyWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Embedded key page; if WebView2 is unavailable, open the key page in the default browser
        // instead. The window keeps validation and status messages in either mode.
        try
        {
            KeyWebView.CreationProperties = new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties
            {
                UserDataFolder = EvmeRen.Helpers.WebView2DataFolder.GetPath()
            };
            // If initialization throws here, control jumps to the catch before Source is set, so
            // the browser fallback opens the page instead of the embedded view.
            await KeyWebView.EnsureCoreWebView2Async();
            var scale = EvmeRen.Services.Core.ResolutionScalingService.CurrentScaleFactor;
            // Zoom is lowered only when the scale is below 0.99 and is never raised above the
            // default. For example, a scale of 0.8 renders the page at 80%.
            if (scale < 0.99)
                KeyWebView.ZoomFactor = scale;
            // External links inside the key page (help links etc.) open a new tab - keep them inside
            // this webview instead of spawning a browser window.
            if (KeyWebView.CoreWebView2 != null)
                KeyWebView.CoreWebView2.NewWindowRequested += KeyWebView_NewWindowRequested;
            KeyWebView.Source = new Uri(KeyPageUrl);
        }
        catch
        {
            // Fallback: key page in the default browser.
            OpenKeyPageInSystemBrowser();
            try { SetStatus("SpeedrunCom_Connect_BrowserFallback"); } catch { }
        }

        // Focus moves to the key box in both modes, so the key can be pasted right away.
        try { KeyBox.Focus(); } catch { }
    }

    private void OpenKeyPageInSystemBrowser()
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(KeyPageUrl) { UseShellExecute = true }); }
        catch { /* default browser unavailable - nothing else to do */ }
    }

    private void KeyWebView_NewWindowRequested(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Suppress the popup; navigate the same webview to the target URL.
        e.Handled = true;
        // Navigation uses the null-conditional operator because the handler may run while the core
        // is being torn down.
        KeyWebView.CoreWebView2?.Navigate(e.Uri);
    }

    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        // Surrounding whitespace from copy-paste is trimmed, and a missing password is treated the
        // same as an empty one.
        var key = KeyBox.Password?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(key))
        {
            SetStatus("SpeedrunCom_Connect_Invalid");
            try { KeyBox.Focus(); } catch { }
            return;
        }

        SetBusy(true);
        SetStatus("SpeedrunCom_Connect_Checking");

        string login = null;
        try
        {
            // If the service is not registered, login stays null and the key is reported as
            // invalid, exactly as if validation had failed.
            var service = App.Services.GetService<SpeedrunSubmissionService>();
            if (service != null)
                login = await service.ConnectSpeedrunComAsync(key);
        }
        catch { login = null; }

        if (login == null)
        {
            SetStatus("SpeedrunCom_Connect_Invalid");
            SetBusy(false);
            try { KeyBox.Focus(); } catch { }
            return;
        }

        // On success the controls stay disabled; the window simply closes with both properties
        // set.
        ConnectedLogin = login;
        Connected = true;

        try { Close(); } catch { }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        KeyBox.IsEnabled = !busy;
        ConnectButton.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Connected = false;
        try { Close(); } catch { }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Connected = false;
        try { Close(); } catch { }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Release the WebView2 controller so the embedded host releases its resources;
        // idempotent no-op when the webview was never initialized (fallback path).
        try { KeyWebView?.Dispose(); } catch { }
        base.OnClosed(e);
    }

    /// <summary>
    /// Shows the modal key window (owned by <paramref name="owner"/> when provided) and returns
    /// the verified login name, or null when the user cancelled or closed without connecting.
    /// </summary>
    public static Task<string> ConnectAsync(System.Windows.Window owner)
    {
        string login = null;
        try
        {
            // ShowDialog blocks until the window closes, so the returned task is always already
            // completed.
            var window = new SpeedrunComKeyWindow();
            try
            {
                // An owner is set only when it is loaded and visible, falling back to the
                // application's main window. Otherwise the window has no owner and centres without
                // one.
                if (owner != null && owner.IsLoaded && owner.IsVisible)
                    window.Owner = owner;
                else
                {
                    var main = System.Windows.Application.Current?.MainWindow;
                    if (main != null && main.IsLoaded && main.IsVisible) window.Owner = main;
                }
            }
            catch { }
            window.ShowDialog();
            login = window.Connected ? window.ConnectedLogin : null;
        }
        catch { login = null; }
        return Task.FromResult(login);
    }
}
