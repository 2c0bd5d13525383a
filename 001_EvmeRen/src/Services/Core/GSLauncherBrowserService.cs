namespace EvmeRen.Services.Core;

/// <summary>
/// The GSLauncher companion: the arguments of its main mode, and bringing its window back after a
/// restart.
/// </summary>
public static class GSLauncherBrowserService
{
    public static string BuildMainModeArguments() => "--mode=main";

    public static void RestoreSession()
    {
        foreach (var p in System.Diagnostics.Process.GetProcessesByName("GSLauncher"))
        {
            try
            {
                if (p.MainWindowHandle != IntPtr.Zero) ShowWindow(p.MainWindowHandle, 9); // SW_RESTORE
            }
            catch { }
            finally { p.Dispose(); }
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
}
