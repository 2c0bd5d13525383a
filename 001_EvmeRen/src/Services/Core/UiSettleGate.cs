using System;
using System.Diagnostics;
using System.Windows.Threading;
using EvmeRen.Helpers;

namespace EvmeRen.Services.Core;

/// <summary>
/// Shared "has the app finished first paint?" gate for the update surfaces.
///
/// A background-priority dispatcher timer probes every 200 ms; a probe that arrives late
/// means the UI thread was busy with other work. The gate opens once at least ten
/// consecutive probes arrived no more than 100 ms late and at least three seconds have
/// passed since arming, or unconditionally after sixty seconds.
/// </summary>
public static class UiSettleGate
{
    /// <summary>Probe period. A probe that arrives well past this interval means the
    /// dispatcher could not service its timer, i.e. the UI thread was busy.</summary>
    private const int ProbeIntervalMs = 200;

    /// <summary>How late a probe may fire and still count as "smooth".</summary>
    private const int SmoothToleranceMs = 100;

    /// <summary>How many consecutive smooth intervals release the gate (≈2 s of quiet).</summary>
    private const int RequiredSmoothProbes = 10;

    /// <summary>Minimum time after arming before a run of smooth probes can release the gate.</summary>
    private const int MinimumWaitMs = 3_000;

    /// <summary>Ceiling after which the gate opens regardless of how busy the window still is.</summary>
    private const int HardCeilingMs = 60_000;

    private static bool _open;
    private static bool _armed;
    private static int _smoothProbes;
    private static DispatcherTimer _probe;

    // Time since arming and time since the previous probe.
    private static readonly Stopwatch _sinceArmed = new();
    private static readonly Stopwatch _sinceLastProbe = new();

    /// <summary>True once the app is deemed settled. Arms the gate on first read — so a caller
    /// that simply polls this property participates in the probe without a dedicated arming.</summary>
    public static bool IsSettled
    {
        get
        {
            if (_open) return true;
            Arm();
            return _open;
        }
    }

    /// <summary>Start probing. Idempotent; a no-op once the gate is open.</summary>
    public static void Arm()
    {
        if (_open || _armed) return;
        var dispatcherApp = System.Windows.Application.Current;
        if (dispatcherApp == null) return;

        // Hop onto the UI thread when called from elsewhere.
        if (!dispatcherApp.Dispatcher.CheckAccess())
        {
            dispatcherApp.Dispatcher.BeginInvoke(Arm);
            return;
        }

        if (_open || _armed) return;
        _armed = true;
        _smoothProbes = 0;
        _sinceArmed.Restart();
        _sinceLastProbe.Restart();

        // Background priority: this timer fires only once higher-priority work has drained,
        // so the gap between its ticks measures how long the thread has been busy.
        _probe = new DispatcherTimer(TimeSpan.FromMilliseconds(ProbeIntervalMs),
            DispatcherPriority.Background, OnProbe, dispatcherApp.Dispatcher);
        _probe.Start();
    }

    // Runs on the UI thread, so an exception must never escape; on failure the gate
    // opens instead of stranding the update announcement.
    private static void OnProbe(object sender, EventArgs e)
    {
        try
        {
            long preTick = _sinceLastProbe.ElapsedMilliseconds;
            _sinceLastProbe.Restart();

            long lag = preTick - ProbeIntervalMs;
            _smoothProbes = lag <= SmoothToleranceMs ? _smoothProbes + 1 : 0;

            long elapsed = _sinceArmed.ElapsedMilliseconds;
            if (elapsed >= MinimumWaitMs && _smoothProbes >= RequiredSmoothProbes)
            {
                Open(onCeiling: false);
            }
            else if (elapsed >= HardCeilingMs)
            {
                Open(onCeiling: true);
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb($"UiSettleGate probe (suppressed): {ex.Message}");
            Open(onCeiling: true); // fail open — never strand the update announcement
        }
    }

    private static void Open(bool onCeiling)
    {
        if (_open) return;
        _open = true;
        try { _probe?.Stop(); } catch { }
        _probe = null;
        _sinceArmed.Stop();
        _sinceLastProbe.Stop();

        if (onCeiling)
        {
            CrashLogger.Breadcrumb("UiSettleGate: released on the time ceiling — the app never went fully quiet.");
        }
    }
}
