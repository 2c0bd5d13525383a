using EvmeRen.Helpers;
using EvmeRen.Helpers.Diagnostics;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Core;

/// <summary>
/// Relaunches the app once when startup hangs. The relaunched copy carries a flag so it never
/// schedules a relaunch of its own.
/// </summary>
public static class StartupRecovery
{
    /// <summary>Passed to the relaunched copy on its command line.</summary>
    public const string RetryFlag = "--startup-retry";

    /// <summary>
    /// 0 = none scheduled, 1 = scheduled; swapped atomically so concurrent callers schedule at most
    /// one.
    /// </summary>
    private static int _relaunchScheduled;

    /// <summary>True when this process is itself the one relaunch.</summary>
    public static bool IsRetryLaunch
    {
        get
        {
            try
            {
                // The flag is matched case-insensitively, and any failure reading the arguments
                // counts as a normal launch.
                return Environment.GetCommandLineArgs()
                    .Any(arg => string.Equals(arg, RetryFlag, StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Schedules a single relaunch that starts once this process has exited. Returns false when
    /// this is already the retry launch, one is already scheduled, or it couldn't be set up.
    /// </summary>
    public static bool TryRelaunchOnce()
    {
        if (IsRetryLaunch) return false;
        // The flag is claimed before scheduling, so a second caller running at the same time backs
        // off.
        if (Interlocked.Exchange(ref _relaunchScheduled, 1) != 0) return false;

        bool scheduled = false;
        try
        {
            scheduled = TryScheduleRelaunch();
            return scheduled;
        }
        finally
        {
            // A relaunch that couldn't be set up doesn't use up the one attempt.
            if (!scheduled) Interlocked.Exchange(ref _relaunchScheduled, 0);
        }
    }

    private static bool TryScheduleRelaunch()
    {
        try
        {
            string? exePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath))
                exePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) return false;

            int pid = Environment.ProcessId;
            // The PID in the file name keeps separate processes from overwriting each other's
            // script.
            string scriptPath = Path.Combine(Path.GetTempPath(), $"gs_restart_{pid}.cmd");

            // Waits until this process is gone, starts the app again with the retry flag, then
            // deletes itself.
            string script =
                "@echo off\n" +
                "chcp 65001 >NUL\n" +
                ":wait\n" +
                $"tasklist /FI \"PID eq {pid}\" 2>NUL | find /I \"{pid}\" >NUL\n" +
                "if not errorlevel 1 (\n" +
                "    ping 127.0.0.1 -n 2 -w 100 >NUL\n" +
                "    goto wait\n" +
                ")\n" +
                $"start \"\" \"{exePath}\" {RetryFlag}\n" +
                "del \"%~f0\"\n";
            File.WriteAllText(scriptPath, script);

            Process.Start(new ProcessStartInfo
            {
                FileName = scriptPath,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            // True only means the script started, not that the app relaunched.
            return true;
        }
        catch { return false; }
    }
}

/// <summary>
/// "The app refuses to open — what can I actually do?"
///
/// If the main window hasn't appeared a while after startup, the watchdog logs the hang and
/// relaunches the app once instead of leaving the user with a process that never comes up.
///
/// Two guarantees, both of which have to hold or the watchdog is worse than the problem:
///   1. IT RELAUNCHES AT MOST ONCE. A relaunch that also hangs must not be relaunched again,
///      so the ordinary "close and reopen" remedy still works.
///   2. IT LEAVES A TRAIL. The watchdog writes the same evidence an uncaught exception would,
///      through CrashLogger.
/// </summary>
public static class StartupWatchdog
{
    /// <summary>How long startup may take before it counts as hung.</summary>
    private const int TimeoutSeconds = 180;

    /// <summary>
    /// Guards against a second Arm call starting another timer.
    /// </summary>
    private static int _armed;

    /// <summary>Called once, from App startup.</summary>
    public static void Arm()
    {
        if (Interlocked.Exchange(ref _armed, 1) != 0) return;

        try
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // Delay runs on the thread pool, so a blocked UI thread can't stop the check
                    // from running.
                    await Task.Delay(TimeSpan.FromSeconds(TimeoutSeconds)).ConfigureAwait(false);

                    // The only healthy outcome: the app came up.
                    if (App.MainWindowEverShown) return;

                    // The isolated verify copy is never relaunched. Leave a breadcrumb so a real hang
                    // is still visible.
                    if (App.IsIsolatedVerifyInstance)
                    {
                        try
                        {
                            CrashLogger.Breadcrumb(
                                "StartupWatchdog: startup hung in the isolated verify copy — not relaunching");
                        }
                        catch { }
                        return;
                    }

                    var scheduled = false;
                    try
                    {
                        CrashLogger.Breadcrumb(
                            $"StartupWatchdog: no main window {TimeoutSeconds}s after the sign-in gate — startup is hung");
                        CrashLogger.LogFatal("StartupWatchdog (startup hung, relaunching)",
                            new TimeoutException(
                                $"MainWindow was never shown within {TimeoutSeconds}s of passing the sign-in gate."),
                            false);
                    }
                    catch { }

                    // Only end this process when the replacement is certain to start. Schedule first,
                    // then give up.
                    try { scheduled = StartupRecovery.TryRelaunchOnce(); } catch { }
                    // If the relaunch couldn't be scheduled, the process is left running rather
                    // than killed with nothing to replace it.
                    if (!scheduled) return;

                    // Checked again because logging takes time and the window may have shown
                    // meanwhile.
                    if (App.MainWindowEverShown) return; // it arrived while we were writing the log

                    try
                    {
                        // Marked as a clean exit before the kill, so the forced exit isn't
                        // recorded as a crash.
                        SessionLifecycleLogger.MarkCleanExit(
                            "Startup hung before the main window — watchdog relaunched the app");
                    }
                    catch { }

                    // The replacement waits for this process to exit before it starts.
                    try { Process.GetCurrentProcess().Kill(); }
                    catch { }
                }
                catch { }
            });
        }
        catch { }
    }
}
