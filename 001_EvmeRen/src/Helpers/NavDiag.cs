using System;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Navigation and paywall trace: one timestamped line per page change or gate decision, in
    /// the debug folder's nav-diag.txt. Like every debug file it is written on the dev machine only.
    /// </summary>
    public static class NavDiag
    {
        public static void Log(string message)
        {
            try { DebugLog.WriteToDebugFiles("nav-diag.txt", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}"); }
            catch { }
        }
    }
}
