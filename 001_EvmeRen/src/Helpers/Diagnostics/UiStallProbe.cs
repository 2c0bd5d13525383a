using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace EvmeRen.Helpers.Diagnostics;

/// <summary>
/// Hitch probe for the UI thread. Mark records where the UI code is; once started, a background
/// thread pings the dispatcher and, when a ping waits longer than the threshold, leaves a
/// breadcrumb naming the stall and the last mark before it.
/// </summary>
public static class UiStallProbe
{
    private static readonly TimeSpan PingInterval = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan StallThreshold = TimeSpan.FromMilliseconds(500);
    private static string _lastMark = "(none)";
    private static int _started;

    public static void Mark(string label)
    {
        _lastMark = DateTime.UtcNow.ToString("HH:mm:ss.fff") + " " + label;
    }

    public static void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null) return;
        var thread = new Thread(() => Watch(dispatcher)) { IsBackground = true, Name = "UiStallProbe" };
        thread.Start();
    }

    private static void Watch(Dispatcher dispatcher)
    {
        while (!dispatcher.HasShutdownStarted)
        {
            Thread.Sleep(PingInterval);
            var pending = dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { }));
            var watch = Stopwatch.StartNew();
            if (pending.Wait(StallThreshold) == DispatcherOperationStatus.Completed) continue;
            string markAtStall = _lastMark;
            pending.Wait();
            SessionLifecycleLogger.RecordBreadcrumb("UI stall " + watch.ElapsedMilliseconds + " ms; last mark: " + markAtStall);
        }
    }
}
