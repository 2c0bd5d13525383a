using Microsoft.Web.WebView2.Core;

namespace EvmeRen.Helpers;

/// <summary>Asks a web view's pages for their dark colour scheme, to match the program.</summary>
public static class WebView2DarkScheme
{
    public static void Apply(CoreWebView2? core)
    {
        if (core == null) return;
        try { core.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Dark; }
        catch { /* older runtimes keep their default */ }
    }
}
