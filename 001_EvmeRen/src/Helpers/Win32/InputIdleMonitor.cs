using System.Runtime.InteropServices;

namespace EvmeRen.Helpers.Win32
{
    /// <summary>
    /// Seconds since the last keyboard or mouse input anywhere in the session (GetLastInputInfo).
    /// </summary>
    public static class InputIdleMonitor
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }

        [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        /// <summary>0 when the value cannot be read, so an unknown state never counts as idle.</summary>
        public static int GetIdleSeconds()
        {
            try
            {
                if (!OperatingSystem.IsWindows()) return 0;
                var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
                if (!GetLastInputInfo(ref info)) return 0;
                // Both are 32-bit tick counts, so unsigned subtraction survives the 49-day wrap.
                uint elapsedMs = unchecked((uint)Environment.TickCount - info.dwTime);
                return (int)(elapsedMs / 1000);
            }
            catch { return 0; }
        }
    }
}
