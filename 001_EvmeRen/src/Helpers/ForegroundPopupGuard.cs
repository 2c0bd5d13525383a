using System.Windows;
using System.Windows.Threading;

namespace EvmeRen.Helpers;

/// <summary>
/// Presents a popup only while the main window is in the foreground. A popup that arrives while
/// the user is in another application is held and shown on their next visit, instead of being
/// painted over whatever they are doing.
/// </summary>
public static class ForegroundPopupGuard
{
    private static readonly object _gate = new();
    private static readonly Queue<Action> _pending = new();
    private static Window? _anchor;
    private static bool _hooked;
    private static bool _flushing;
    private static DispatcherTimer? _anchorWatch;

    /// <param name="anchor">Main window, to watch foreground state. Passing null uses the current app's MainWindow.</param>
    /// <param name="showAction">The existing showAction delegate the popup already had.</param>
    public static void Present(Window? anchor, Action showAction)
    {
        if (showAction is null) return;
        anchor ??= Application.Current?.MainWindow;

        // No window yet (early startup): defer until one exists.
        if (anchor is null)
        {
            var app = Application.Current;
            if (app is null) return;
            lock (_gate) { _pending.Enqueue(showAction); }
            app.Dispatcher.BeginInvoke(BeginAnchorWatch);
            return;
        }

        var dispatcher = anchor.Dispatcher;
        if (dispatcher is null) return;

        if (!dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => Present(anchor, showAction));
            return;
        }

        if (IsForeground(anchor))
        {
            try { showAction(); } catch { /* never crash the app for a popup */ }
            return;
        }

        lock (_gate) { _pending.Enqueue(showAction); }
        Hook(anchor);
    }

    /// <summary>True only when the window is visible, not minimized, and its app owns the foreground.</summary>
    public static bool IsForeground(Window? anchor)
    {
        anchor ??= Application.Current?.MainWindow;
        return anchor is not null
               && anchor.IsLoaded
               && anchor.IsVisible
               && anchor.WindowState != WindowState.Minimized
               && anchor.IsActive;
    }

    private static void Hook(Window anchor)
    {
        if (_hooked && ReferenceEquals(_anchor, anchor)) return;
        if (_anchor is not null)
        {
            _anchor.Activated -= OnForegroundChanged;
            _anchor.StateChanged -= OnForegroundChanged;
        }
        _anchor = anchor;
        anchor.Activated += OnForegroundChanged;
        anchor.StateChanged += OnForegroundChanged;
        _hooked = true;
    }

    private static void OnForegroundChanged(object? sender, EventArgs e) => Flush();

    /// <summary>Catches the case where the window does not exist yet when Present is first called.</summary>
    private static void BeginAnchorWatch()
    {
        if (_anchorWatch is not null) return;
        var app = Application.Current;
        if (app is null) return;
        _anchorWatch = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, OnAnchorWatchTick, app.Dispatcher);
        _anchorWatch.Start();
    }

    private static void OnAnchorWatchTick(object? sender, EventArgs e)
    {
        var main = Application.Current?.MainWindow;
        if (main is null) return;

        _anchorWatch?.Stop();
        _anchorWatch = null;
        Hook(main);
        Flush();
    }

    /// <summary>
    /// Presents everything held, in order, while the window is in the foreground. Stops early if a
    /// showAction takes focus away (a taskbar click) so the remaining popups wait their turn rather
    /// than stacking on top of the one the user just asked for.
    /// </summary>
    private static void Flush()
    {
        if (_flushing) return;
        if (!IsForeground(_anchor)) return;

        _flushing = true;
        try
        {
            while (true)
            {
                Action action;
                lock (_gate)
                {
                    if (_pending.Count == 0) break;
                    action = _pending.Dequeue();
                }
                try
                {
                    action();
                }
                catch { /* never crash the app for a popup */ }

                if (!IsForeground(_anchor)) break;
            }
        }
        finally
        {
            _flushing = false;
        }
    }
}
