using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace EvmeRen.Helpers.Diagnostics;

/// <summary>
/// Gives memory back after heavy work or while the main window sits idle in the background:
/// a compacting collection, then the working set is trimmed.
/// </summary>
public static class IdleMemoryTrimmer
{
    // The window must stay deactivated or minimized this long before a trim.
    private static readonly TimeSpan IdleDelay = TimeSpan.FromMinutes(2);
    private static DispatcherTimer? _timer;

    /// <summary>Trims once the window has been in the background for a while; activating it cancels.</summary>
    public static void Attach(Window window)
    {
        if (window == null || _timer != null) return;
        _timer = new DispatcherTimer(DispatcherPriority.Background, window.Dispatcher) { Interval = IdleDelay };
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            TrimNow();
        };
        window.Deactivated += (_, _) => _timer.Start();
        window.StateChanged += (_, _) => { if (window.WindowState == WindowState.Minimized) _timer.Start(); };
        window.Activated += (_, _) => _timer.Stop();
        window.Closed += (_, _) => _timer.Stop();
    }

    public static void TrimNow()
    {
        try
        {
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();
            if (OperatingSystem.IsWindows())
                SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, -1, -1);
        }
        catch { }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessWorkingSetSize(IntPtr process, nint minimumWorkingSetSize, nint maximumWorkingSetSize);
}
