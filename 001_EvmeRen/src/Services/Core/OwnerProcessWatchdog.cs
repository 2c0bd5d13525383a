namespace EvmeRen.Services.Core;

/// <summary>
/// Ends this process when the process that started it with --owner-pid=N ends, so a child start
/// never outlives its owner.
/// </summary>
public static class OwnerProcessWatchdog
{
    public static void WatchParentProcess()
    {
        var arg = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--owner-pid=", StringComparison.OrdinalIgnoreCase));
        if (arg == null || !int.TryParse(arg.Substring("--owner-pid=".Length), out int pid)) return;
        try
        {
            var owner = System.Diagnostics.Process.GetProcessById(pid);
            owner.EnableRaisingEvents = true;
            owner.Exited += (_, _) => Environment.Exit(0);
        }
        catch (ArgumentException)
        {
            // The owner is already gone.
            Environment.Exit(0);
        }
        catch { }
    }
}
