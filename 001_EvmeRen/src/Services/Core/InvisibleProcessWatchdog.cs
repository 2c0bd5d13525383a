namespace EvmeRen.Services.Core;

/// <summary>
/// Notes a start that leaves the program with no visible window: Starting arms it, and if no window
/// of this process is visible after two minutes it writes the reason (and the emergency shutdown
/// reason of the last run, if any) to the log.
/// </summary>
public static class InvisibleProcessWatchdog
{
    private static string? _emergencyShutdownReason;
    private static Timer? _timer;

    public static void LoadEmergencyShutdownReason(string? reason) => _emergencyShutdownReason = reason;

    public static void Starting()
    {
        if (!string.IsNullOrEmpty(_emergencyShutdownReason))
            EvmeRen.Helpers.Log.Warning($"[Watchdog] last run ended in an emergency shutdown: {_emergencyShutdownReason}");
        _timer?.Dispose();
        _timer = new Timer(_ =>
        {
            try
            {
                var app = System.Windows.Application.Current;
                bool visible = app?.Dispatcher.Invoke(() => app.Windows.Cast<System.Windows.Window>().Any(w => w.IsVisible)) ?? false;
                if (!visible) EvmeRen.Helpers.Log.Warning("[Watchdog] no visible window two minutes after start");
            }
            catch { }
        }, null, TimeSpan.FromMinutes(2), Timeout.InfiniteTimeSpan);
    }
}
