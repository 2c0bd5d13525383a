using System;
using System.Windows;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using Microsoft.Web.WebView2.Core;

namespace EvmeRen.Views.Windows;

/// <summary>
/// Discord authorization in a WebView2, started from a server link session. The server's
/// authorize address carries its own redirect_uri; the server finishes the link there, so the
/// window only watches for that page: loaded without an "error" parameter is success.
/// </summary>
public partial class DiscordLoginWindow : Window
{
    private readonly string _authorizeUrl;
    private readonly string _redirectUri;
    private bool _done;

    /// <summary>True once the server's callback page loaded without an error.</summary>
    public bool Success { get; private set; }

    public DiscordLoginWindow(string authorizeUrl, bool forceReauth = false)
    {
        InitializeComponent();
        _authorizeUrl = forceReauth ? WithConsentPrompt(authorizeUrl) : authorizeUrl;
        _redirectUri = QueryValue(authorizeUrl, "redirect_uri");
        Loaded += DiscordLoginWindow_Loaded;
    }

    private async void DiscordLoginWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!Uri.TryCreate(_authorizeUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                StatusText.Text = LocalizationManager.Tr("Could not start Discord authorization. Please try again.");
                return;
            }
            StatusText.Text = LocalizationManager.Tr("Initializing WebView2...");
            DiscordWebView.CreationProperties = new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties
            {
                UserDataFolder = WebView2DataFolder.GetPath()
            };
            await DiscordWebView.EnsureCoreWebView2Async();
            StatusText.Text = LocalizationManager.Tr("Sign in to Discord and authorize EvmeRen.");
            DiscordWebView.Source = uri;
        }
        catch (Exception ex)
        {
            StatusText.Text = string.Format(LocalizationManager.Tr("Error: {0}"), FriendlyError.For(ex));
        }
    }

    private void DiscordWebView_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (IsCallback(e.Uri)) StatusText.Text = LocalizationManager.Tr("Finishing the Discord connection...");
    }

    private void DiscordWebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        try
        {
            var url = DiscordWebView.CoreWebView2?.Source ?? string.Empty;
            if (_done || !IsCallback(url)) return;
            _done = true;
            Success = e.IsSuccess && string.IsNullOrEmpty(QueryValue(url, "error"));
            if (!Success)
            {
                StatusText.Text = LocalizationManager.Tr("Discord authorization was not completed.");
                return;
            }
            try { DialogResult = true; } catch { }
            Close();
        }
        catch { }
    }

    private bool IsCallback(string? url)
        => !string.IsNullOrEmpty(_redirectUri) && !string.IsNullOrEmpty(url)
           && url.StartsWith(_redirectUri, StringComparison.OrdinalIgnoreCase);

    private static string WithConsentPrompt(string url)
    {
        if (string.IsNullOrEmpty(url) || !string.IsNullOrEmpty(QueryValue(url, "prompt"))) return url;
        return url + (url.Contains('?') ? "&" : "?") + "prompt=consent";
    }

    private static string QueryValue(string url, string key)
    {
        try
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return string.Empty;
            foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                if (string.Equals(Uri.UnescapeDataString(pair[..eq]), key, StringComparison.OrdinalIgnoreCase))
                    return Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
            }
        }
        catch { }
        return string.Empty;
    }
}
