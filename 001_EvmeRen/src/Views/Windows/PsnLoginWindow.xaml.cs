using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using Microsoft.Web.WebView2.Core;

namespace EvmeRen.Views.Windows;

/// <summary>
/// PlayStation sign-in in a WebView2. Once the account site has set its "npsso" session cookie,
/// the window keeps it in <see cref="Npsso"/>, sets <see cref="AuthSuccess"/> and closes; the
/// caller exchanges it for tokens.
/// </summary>
public partial class PsnLoginWindow : Window
{
    private const string SignInUrl = "https://my.account.sony.com/";
    private static readonly string[] CookieHosts = { "https://ca.account.sony.com/", "https://my.account.sony.com/" };

    private readonly bool _clearSession;
    private bool _done;

    public bool AuthSuccess { get; private set; }
    public string Npsso { get; private set; } = string.Empty;

    public PsnLoginWindow(bool clearSession = false)
    {
        InitializeComponent();
        _clearSession = clearSession;
        Loaded += PsnLoginWindow_Loaded;
    }

    private async void PsnLoginWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            StatusText.Text = LocalizationManager.Tr("Initializing WebView2...");
            PsnWebView.CreationProperties = new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties
            {
                UserDataFolder = WebView2DataFolder.GetPath()
            };
            await PsnWebView.EnsureCoreWebView2Async();
            // A clean session keeps an earlier account from signing in silently.
            if (_clearSession) PsnWebView.CoreWebView2?.CookieManager.DeleteAllCookies();
            StatusText.Text = LocalizationManager.Tr("Sign in with your PlayStation account.");
            PsnWebView.Source = new Uri(SignInUrl);
        }
        catch (Exception ex)
        {
            StatusText.Text = string.Format(LocalizationManager.Tr("Error: {0}"), FriendlyError.For(ex));
        }
    }

    private async void PsnWebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        try
        {
            if (_done) return;
            var npsso = await ReadNpssoAsync();
            if (_done || string.IsNullOrWhiteSpace(npsso)) return;
            _done = true;
            Npsso = npsso;
            AuthSuccess = true;
            Close();
        }
        catch { }
    }

    private async Task<string?> ReadNpssoAsync()
    {
        var manager = PsnWebView.CoreWebView2?.CookieManager;
        if (manager == null) return null;
        foreach (var host in CookieHosts)
        {
            var cookies = await manager.GetCookiesAsync(host);
            var value = cookies.FirstOrDefault(c => string.Equals(c.Name, "npsso", StringComparison.OrdinalIgnoreCase))?.Value;
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }
        return null;
    }
}
