namespace EvmeRen.Services.Platform;

/// <summary>
/// The program's open windows as the popup traffic sees them: HasAnyOpenPopup is true while a
/// visible window other than the main window is open.
/// </summary>
public static class WindowRegistry
{
    public static bool HasAnyOpenPopup()
    {
        var app = System.Windows.Application.Current;
        if (app == null) return false;
        if (!app.Dispatcher.CheckAccess()) return app.Dispatcher.Invoke(HasAnyOpenPopup);
        foreach (System.Windows.Window w in app.Windows)
            if (w.IsVisible && !ReferenceEquals(w, app.MainWindow)) return true;
        return false;
    }
}
