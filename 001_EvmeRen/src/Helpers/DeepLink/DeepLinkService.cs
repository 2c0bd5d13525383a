using System.Windows;

namespace EvmeRen.Helpers.DeepLink;

/// <summary>
/// Routes evmeren:// links to the main window. A link that arrives before the main window has
/// loaded is parked (the newest wins) and dispatched by <see cref="ConsumePending"/>.
/// </summary>
public static class DeepLinkService
{
    private static readonly object Gate = new();
    private static string? _pending;

    /// <summary>Dispatches the link now when the main window is loaded, else parks it.</summary>
    public static void Route(string? uri)
    {
        if (!EvmeRenUri.IsDeepLink(uri)) return;
        var app = Application.Current;
        if (app == null) { Park(uri!); return; }
        if (!app.Dispatcher.CheckAccess()) { app.Dispatcher.BeginInvoke(new Action(() => Route(uri))); return; }
        if (app.MainWindow is MainWindow { IsLoaded: true } window) window.HandleDeepLink(uri!);
        else Park(uri!);
    }

    /// <summary>Dispatches the parked link, if any; called once the main window has loaded.</summary>
    public static void ConsumePending()
    {
        string? uri;
        lock (Gate) { uri = _pending; _pending = null; }
        if (uri != null) Route(uri);
    }

    private static void Park(string uri)
    {
        lock (Gate) _pending = uri.Trim();
    }
}
