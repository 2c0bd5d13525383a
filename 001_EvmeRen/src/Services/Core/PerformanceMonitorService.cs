namespace EvmeRen.Services.Core;

/// <summary>
/// Watches the program's own memory: StartMemoryMonitor logs the working set once a minute while
/// the program runs.
/// </summary>
public sealed class PerformanceMonitorService
{
    private static Timer? _memoryTimer;

    public static void StartMemoryMonitor()
    {
        if (_memoryTimer != null) return;
        _memoryTimer = new Timer(_ =>
        {
            try
            {
                using var self = System.Diagnostics.Process.GetCurrentProcess();
                EvmeRen.Helpers.Log.Debug($"[Memory] working set {self.WorkingSet64 / (1024 * 1024)} MB, managed {GC.GetTotalMemory(false) / (1024 * 1024)} MB");
            }
            catch { }
        }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }
}
