using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace EvmeRen.Services.Core;

/// <summary>
/// Hands a restart from one process to the next: the old process leaves a restart request (and
/// how the update should resume) and exits; the new one consumes them at start. Also holds a
/// window that is to open once the main window has closed.
/// </summary>
public static class TabShutdownCoordinator
{
    private const string RestartRequestFile = "restart_request.flag";

    /// <summary>True in the fresh process of a restart until start-up has taken it in.</summary>
    public static bool RestartInProgress { get; set; }

    private static string RequestPath => Path.Combine(SettingsService.GetGlobalDataFolderPath(), RestartRequestFile);

    /// <summary>
    /// Takes in a restart request an exited process left (a file whose text says how a pending
    /// update resumes, "Velopack" or empty); true when there was one.
    /// </summary>
    public static bool ConsumeRestart()
    {
        try
        {
            if (!File.Exists(RequestPath)) return false;
            _resumeMode = File.ReadAllText(RequestPath).Trim();
            File.Delete(RequestPath);
            RestartInProgress = true;
            return true;
        }
        catch { return false; }
    }

    private static string? _resumeMode;

    /// <summary>How the taken-in restart should resume a pending update, read once.</summary>
    public static string? ConsumeResumeMode()
    {
        var mode = _resumeMode;
        _resumeMode = null;
        return string.IsNullOrEmpty(mode) ? null : mode;
    }

    /// <summary>Starts a fresh copy of this program.</summary>
    public static void TryRelaunchProcess()
    {
        string? exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return;
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
    }

    /// <summary>Opens the window once the main window closes; at once when there is no main window.</summary>
    public static void QueueAfterMainWindowClose(Window window)
    {
        var main = Application.Current?.MainWindow;
        if (main == null || !main.IsLoaded)
        {
            window.Show();
            return;
        }
        main.Closed += (_, _) =>
        {
            try { window.Show(); } catch { }
        };
    }
}
