namespace EvmeRen.Helpers.TaskbarMonitor;

/// <summary>
/// The UI dispatcher the platform credentials are read on: the application's dispatcher while the
/// main window is up, else null.
/// </summary>
public static class TaskbarMonitor
{
    public static System.Windows.Threading.Dispatcher? UiDispatcher
    {
        get
        {
            var app = System.Windows.Application.Current;
            if (app == null) return null;
            try { return app.Dispatcher.Invoke(() => app.MainWindow != null) ? app.Dispatcher : null; }
            catch { return null; }
        }
    }
}
