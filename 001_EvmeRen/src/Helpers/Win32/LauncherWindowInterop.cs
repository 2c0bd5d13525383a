using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace EvmeRen.Helpers.Win32
{
    /// <summary>
    /// Window plumbing for the pop-up launchers (the GS Launcher and the command palette): a
    /// topmost tool window that stays off the taskbar and Alt+Tab but, unlike the overlays, takes
    /// focus, and a foreground switch that works while a game holds the foreground.
    /// </summary>
    public static class LauncherWindowInterop
    {
        private const int GWL_EXSTYLE = -20;
        private const long WS_EX_TOOLWINDOW = 0x00000080;
        private const long WS_EX_APPWINDOW = 0x00040000;
        private static readonly IntPtr HWND_TOPMOST = new(-1);
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint ZOnly = SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE;

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, IntPtr pid);
        [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);

        /// <summary>Tool-window style (no taskbar button, not in Alt+Tab) at the top of the topmost band.</summary>
        public static void MarkTopmostToolWindow(Window window)
        {
            var h = Handle(window);
            if (h == IntPtr.Zero) return;
            long style = GetWindowLongPtr(h, GWL_EXSTYLE).ToInt64();
            long next = (style | WS_EX_TOOLWINDOW) & ~WS_EX_APPWINDOW;
            if (next != style) SetWindowLongPtr(h, GWL_EXSTYLE, new IntPtr(next));
            SetWindowPos(h, HWND_TOPMOST, 0, 0, 0, 0, ZOnly);
        }

        public static void ReassertTopmost(Window window)
        {
            var h = Handle(window);
            if (h != IntPtr.Zero) SetWindowPos(h, HWND_TOPMOST, 0, 0, 0, 0, ZOnly);
        }

        /// <summary>
        /// Make the window the foreground window. Windows only lets the foreground thread hand the
        /// foreground on, so the input queues are joined for the switch.
        /// </summary>
        public static void ForceForegroundActivate(Window window)
        {
            var h = Handle(window);
            if (h == IntPtr.Zero) return;
            var fg = GetForegroundWindow();
            uint fgThread = fg == IntPtr.Zero ? 0 : GetWindowThreadProcessId(fg, IntPtr.Zero);
            uint me = GetCurrentThreadId();
            bool attached = fgThread != 0 && fgThread != me && AttachThreadInput(me, fgThread, true);
            try
            {
                BringWindowToTop(h);
                SetForegroundWindow(h);
            }
            finally { if (attached) AttachThreadInput(me, fgThread, false); }
        }

        private static IntPtr Handle(Window window)
        {
            if (window is null) return IntPtr.Zero;
            try { return new WindowInteropHelper(window).EnsureHandle(); }
            catch { return IntPtr.Zero; }
        }
    }
}
