namespace EvmeRen.Helpers;

/// <summary>
/// Configures <see cref="Log"/> at startup: debug lines are kept on the developer's machine only,
/// elsewhere the log starts at Information.
/// </summary>
public static class LogConfig
{
    public const string DebugFileName = "EvmeRen-log.txt";

    public static LogLevel MinimumLevel { get; private set; } = LogLevel.Information;

    public static void Initialize()
    {
        MinimumLevel = DebugLog.IsDevMachine ? LogLevel.Debug : LogLevel.Information;
    }
}
