namespace EvmeRen.Helpers.Analytics;

/// <summary>
/// Logs once per process where the program was started from (the source handed over by the process
/// before a relaunch).
/// </summary>
public static class LaunchSourceLogger
{
    private static int _logged;

    public static void Log(string source)
    {
        if (Interlocked.Exchange(ref _logged, 1) == 1) return;
        EvmeRen.Helpers.Log.Information($"[LaunchSource] {source}");
    }

    public static void ResetForNewProcess() => Interlocked.Exchange(ref _logged, 0);
}
