using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace EvmeRen.Helpers.Win32
{
    /// <summary>
    /// What is in front of the user: the foreground window's process, its image path and, for a
    /// packaged (Store / Xbox app) game, its package family name; and which processes own a
    /// visible top-level window at all.
    /// </summary>
    public static class ForegroundWindowMonitor
    {
        public readonly struct ForegroundContext
        {
            public int Pid { get; init; }
            public string ImagePath { get; init; }
            public string ForegroundWindowPfn { get; init; }

            /// <summary>True when the foreground process is one of the session's pids or runs the session's exe.</summary>
            public bool Matches(IEnumerable<int>? pids, string? exePath)
            {
                if (Pid == 0) return false;
                if (pids != null)
                    foreach (int p in pids) if (p == Pid) return true;
                return !string.IsNullOrWhiteSpace(exePath) && !string.IsNullOrWhiteSpace(ImagePath)
                       && string.Equals(System.IO.Path.GetFullPath(exePath), System.IO.Path.GetFullPath(ImagePath), System.StringComparison.OrdinalIgnoreCase);
            }
        }

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);

        public static int GetForegroundProcessId()
        {
            if (!OperatingSystem.IsWindows()) return 0;
            try
            {
                IntPtr hwnd = GetForegroundWindow();
                if (hwnd == IntPtr.Zero) return 0;
                GetWindowThreadProcessId(hwnd, out uint pid);
                return (int)pid;
            }
            catch { return 0; }
        }

        public static ForegroundContext GetForegroundContext()
        {
            int pid = GetForegroundProcessId();
            if (pid == 0) return new ForegroundContext { ImagePath = string.Empty, ForegroundWindowPfn = string.Empty };
            return new ForegroundContext
            {
                Pid = pid,
                ImagePath = ProcessImagePath.Get(pid) ?? string.Empty,
                ForegroundWindowPfn = ProcessPackageFamily.Get(pid),
            };
        }

        public static HashSet<int> GetPidsWithVisibleTopLevelWindow()
        {
            var pids = new HashSet<int>();
            if (!OperatingSystem.IsWindows()) return pids;
            EnumWindows((hWnd, _) =>
            {
                if (IsWindowVisible(hWnd) && GetWindow(hWnd, 4 /* GW_OWNER */) == IntPtr.Zero)
                {
                    GetWindowThreadProcessId(hWnd, out uint pid);
                    if (pid != 0) pids.Add((int)pid);
                }
                return true;
            }, IntPtr.Zero);
            return pids;
        }
    }

    /// <summary>The package family name of a packaged (Store / Xbox app) process; empty for a plain desktop process.</summary>
    public static class ProcessPackageFamily
    {
        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern int GetPackageFamilyName(IntPtr process, ref uint length, StringBuilder? name);

        public static string Get(int pid)
        {
            if (pid <= 0 || !OperatingSystem.IsWindows()) return string.Empty;
            IntPtr handle = IntPtr.Zero;
            try
            {
                handle = OpenProcess(0x1000 /* PROCESS_QUERY_LIMITED_INFORMATION */, false, pid);
                if (handle == IntPtr.Zero) return string.Empty;
                uint length = 0;
                if (GetPackageFamilyName(handle, ref length, null) != 122 /* ERROR_INSUFFICIENT_BUFFER */ || length == 0) return string.Empty;
                var sb = new StringBuilder((int)length);
                return GetPackageFamilyName(handle, ref length, sb) == 0 ? sb.ToString() : string.Empty;
            }
            catch { return string.Empty; }
            finally { if (handle != IntPtr.Zero) CloseHandle(handle); }
        }
    }
}
