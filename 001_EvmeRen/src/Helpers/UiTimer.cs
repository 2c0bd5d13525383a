using System;
using System.Windows;
using System.Windows.Threading;

namespace EvmeRen.Helpers;

/// <summary>
/// Creates DispatcherTimers bound to the application UI dispatcher.
/// </summary>
public static class UiTimer
{
    // Create a timer whose Tick handler is invoked on the WPF UI thread.
    //   - `interval` — tick cadence
    //   - `priority` — defaults to Normal
    //   - `onTick` — optional handler attached for caller convenience.
    public static DispatcherTimer Create(
        TimeSpan interval,
        EventHandler? onTick,
        DispatcherPriority priority = DispatcherPriority.Normal)
    {
        // The timer is returned unstarted, so the caller must call Start. With no Application,
        // UiDispatcher falls back to the calling thread's dispatcher, and ticks then fire only if
        // that thread pumps messages.
        var timer = new DispatcherTimer(priority, UiDispatcher)
        {
            Interval = interval,
        };
        if (onTick is not null)
        {
            // The handler is attached once here; attaching the same handler again later makes it
            // run twice per tick.
            timer.Tick += onTick;
        }
        return timer;
    }

    // Overload without the onTick parameter — callers can attach the Tick
    // handler afterwards.
    public static DispatcherTimer Create(
        TimeSpan interval,
        DispatcherPriority priority = DispatcherPriority.Normal) =>
        new DispatcherTimer(priority, UiDispatcher) { Interval = interval };

    // Exposed for callers that need direct Dispatcher access.
    public static Dispatcher UiDispatcher => Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
}
