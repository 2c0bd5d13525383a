using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace EvmeRen.Helpers.Win32
{
    /// <summary>
    /// Reads the desktop from outside a window: which window is the game in the foreground, where a
    /// window and its monitor are (device pixels), whether a window is covered, and whether a game
    /// owns the screen in exclusive fullscreen.
    /// </summary>
    public static class GameWindowProbe
    {
        /// <summary>A monitor as the display settings number it, with its work area in device pixels.</summary>
        public sealed record MonitorInfo(int WindowsNumber, bool IsPrimary, Rect Bounds, Rect WorkArea);

        private const int MinGameWidth = 200;
        private const int MinGameHeight = 150;
        private const uint GA_ROOT = 2;
        private const uint GW_HWNDPREV = 3;
        private const uint MONITOR_DEFAULTTONEAREST = 2;
        private const uint MONITORINFOF_PRIMARY = 1;
        private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
        private const int DWMWA_CLOAKED = 14;
        private const int QUNS_RUNNING_D3D_FULL_SCREEN = 3;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MONITORINFOEX
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
        }

        private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdc, IntPtr lprc, IntPtr data);

        [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
        [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);
        [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);
        [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX info);
        [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);
        [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out RECT value, int size);
        [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out int value, int size);
        [DllImport("shell32.dll")] private static extern int SHQueryUserNotificationState(out int state);

        private static readonly string[] ShellClasses = { "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd" };

        /// <summary>
        /// The foreground top-level window when it can be a game: visible, not minimized, not the
        /// desktop or taskbar, not this program's own window, and at least 200×150 px. Zero otherwise.
        /// </summary>
        public static IntPtr TryGetForegroundGameWindowHandle(uint ownPid)
        {
            try
            {
                var fg = GetForegroundWindow();
                if (fg == IntPtr.Zero) return IntPtr.Zero;
                var root = GetAncestor(fg, GA_ROOT);
                if (root != IntPtr.Zero) fg = root;
                return IsGameCandidate(fg, ownPid) ? fg : IntPtr.Zero;
            }
            catch { return IntPtr.Zero; }
        }

        /// <summary>The foreground game window's rectangle in device pixels, or Rect.Empty.</summary>
        public static Rect TryGetForegroundGameWindowRectPx(uint ownPid)
        {
            var h = TryGetForegroundGameWindowHandle(ownPid);
            return h == IntPtr.Zero ? Rect.Empty : GetWindowRectPx(h);
        }

        /// <summary>
        /// A window's visible frame in device pixels (the DWM frame bounds, without the invisible
        /// resize border), or Rect.Empty for a missing window.
        /// </summary>
        public static Rect GetWindowRectPx(IntPtr hwnd)
        {
            try
            {
                if (hwnd == IntPtr.Zero || !IsWindow(hwnd)) return Rect.Empty;
                RECT r;
                if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out r, Marshal.SizeOf<RECT>()) != 0
                    && !GetWindowRect(hwnd, out r))
                    return Rect.Empty;
                return ToRect(r);
            }
            catch { return Rect.Empty; }
        }

        /// <summary>The work area (screen minus taskbar) of the foreground window's monitor, in device pixels.</summary>
        public static Rect GetForegroundMonitorWorkArea()
        {
            try
            {
                var mon = MonitorFromWindow(GetForegroundWindow(), MONITOR_DEFAULTTONEAREST);
                var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
                if (mon != IntPtr.Zero && GetMonitorInfo(mon, ref info)) return ToRect(info.rcWork);
            }
            catch { }
            return new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
        }

        /// <summary>Every monitor in enumeration order, numbered as display settings number them.</summary>
        public static IReadOnlyList<MonitorInfo> GetAllMonitors()
        {
            var list = new List<MonitorInfo>();
            try
            {
                EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (h, _, _, _) =>
                {
                    var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
                    if (GetMonitorInfo(h, ref info))
                        list.Add(new MonitorInfo(DisplayNumber(info.szDevice, list.Count + 1),
                            (info.dwFlags & MONITORINFOF_PRIMARY) != 0, ToRect(info.rcMonitor), ToRect(info.rcWork)));
                    return true;
                }, IntPtr.Zero);
            }
            catch { }
            return list;
        }

        /// <summary>
        /// True when the window is hidden or minimized, or when a visible window above it in the
        /// z-order covers at least half of it.
        /// </summary>
        public static bool IsWindowOccluded(IntPtr hwnd)
        {
            try
            {
                if (hwnd == IntPtr.Zero || !IsWindowVisible(hwnd) || IsIconic(hwnd)) return true;
                var mine = GetWindowRectPx(hwnd);
                if (mine.IsEmpty || mine.Width * mine.Height <= 0) return true;
                for (var h = GetWindow(hwnd, GW_HWNDPREV); h != IntPtr.Zero; h = GetWindow(h, GW_HWNDPREV))
                {
                    if (!IsWindowVisible(h) || IsIconic(h) || IsCloaked(h)) continue;
                    var other = GetWindowRectPx(h);
                    if (other.IsEmpty) continue;
                    var overlap = Rect.Intersect(mine, other);
                    if (!overlap.IsEmpty && overlap.Width * overlap.Height >= 0.5 * mine.Width * mine.Height) return true;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>True while a Direct3D game holds the screen in exclusive fullscreen.</summary>
        public static bool IsD3dExclusiveFullscreenActive()
        {
            try { return SHQueryUserNotificationState(out int s) == 0 && s == QUNS_RUNNING_D3D_FULL_SCREEN; }
            catch { return false; }
        }

        internal static bool IsGameCandidate(IntPtr hwnd, uint ownPid)
        {
            if (hwnd == IntPtr.Zero || !IsWindow(hwnd) || !IsWindowVisible(hwnd) || IsIconic(hwnd) || IsCloaked(hwnd)) return false;
            GetWindowThreadProcessId(hwnd, out uint pid);
            if (pid == 0 || pid == ownPid) return false;
            var cls = new StringBuilder(64);
            GetClassName(hwnd, cls, cls.Capacity);
            if (ShellClasses.Contains(cls.ToString(), StringComparer.Ordinal)) return false;
            var r = GetWindowRectPx(hwnd);
            return r.Width >= MinGameWidth && r.Height >= MinGameHeight;
        }

        private static bool IsCloaked(IntPtr hwnd) =>
            DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0;

        private static int DisplayNumber(string device, int fallback)
        {
            // "\\.\DISPLAY2" is display 2.
            var digits = new string((device ?? string.Empty).Where(char.IsDigit).ToArray());
            return int.TryParse(digits, out int n) ? n : fallback;
        }

        private static Rect ToRect(RECT r) =>
            r.Right > r.Left && r.Bottom > r.Top ? new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top) : Rect.Empty;
    }
}
