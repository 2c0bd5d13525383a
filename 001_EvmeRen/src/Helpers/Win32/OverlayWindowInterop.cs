using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace EvmeRen.Helpers.Win32
{
    /// <summary>
    /// Window-style and z-order plumbing for windows drawn over a game: topmost without taking
    /// focus, click-through, keeping a slot in the z-order, and handing keyboard focus to the
    /// overlay and back to the game.
    /// </summary>
    public static class OverlayWindowInterop
    {
        private const int GWL_EXSTYLE = -20;
        private const long WS_EX_TRANSPARENT = 0x00000020;
        private const long WS_EX_TOOLWINDOW = 0x00000080;
        private const long WS_EX_LAYERED = 0x00080000;
        private const long WS_EX_NOACTIVATE = 0x08000000;
        private static readonly IntPtr HWND_TOPMOST = new(-1);
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_NOOWNERZORDER = 0x0200;
        private const uint ZOnly = SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_NOOWNERZORDER;

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, IntPtr pid);
        [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);

        public static IntPtr GetForegroundWindowHandle() => GetForegroundWindow();

        /// <summary>Topmost, kept off the taskbar and Alt+Tab, and never activated by a click.</summary>
        public static void MakeTopmostNoActivate(Window window)
        {
            var h = Handle(window);
            if (h == IntPtr.Zero) return;
            SetExStyle(h, WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE, true);
            SetWindowPos(h, HWND_TOPMOST, 0, 0, 0, 0, ZOnly);
        }

        /// <summary>Lets mouse input fall through to the window below (the game) or takes it back.</summary>
        public static void SetClickThrough(Window window, bool on)
        {
            var h = Handle(window);
            if (h == IntPtr.Zero) return;
            SetExStyle(h, WS_EX_TRANSPARENT | (on ? WS_EX_LAYERED : 0), on);
        }

        /// <summary>Puts the window back at the top of the topmost band.</summary>
        public static void ReassertTopmost(Window window)
        {
            var h = Handle(window);
            if (h != IntPtr.Zero) SetWindowPos(h, HWND_TOPMOST, 0, 0, 0, 0, ZOnly);
        }

        /// <summary>Slots the window directly below <paramref name="anchor"/> in the z-order.</summary>
        public static void ReassertBelow(Window window, IntPtr anchor)
        {
            var h = Handle(window);
            if (h == IntPtr.Zero) return;
            if (anchor == IntPtr.Zero || anchor == h) { ReassertTopmost(window); return; }
            SetWindowPos(h, anchor, 0, 0, 0, 0, ZOnly);
        }

        /// <summary>Lets the overlay take keyboard focus from the game (for typing).</summary>
        public static void EnterInteractiveFocus(Window window)
        {
            var h = Handle(window);
            if (h == IntPtr.Zero) return;
            SetExStyle(h, WS_EX_NOACTIVATE, false);
            ForceForeground(h);
        }

        /// <summary>Makes the overlay focus-less again and hands the keyboard back to the game.</summary>
        public static void ExitInteractiveFocus(Window window, IntPtr game)
        {
            var h = Handle(window);
            if (h != IntPtr.Zero) SetExStyle(h, WS_EX_NOACTIVATE, true);
            if (game != IntPtr.Zero) ForceForeground(game);
        }

        // Windows only lets the foreground thread hand out the foreground, so the input queues are
        // joined for the switch.
        private static void ForceForeground(IntPtr target)
        {
            var fg = GetForegroundWindow();
            uint fgThread = fg == IntPtr.Zero ? 0 : GetWindowThreadProcessId(fg, IntPtr.Zero);
            uint me = GetCurrentThreadId();
            bool attached = fgThread != 0 && fgThread != me && AttachThreadInput(me, fgThread, true);
            try { SetForegroundWindow(target); }
            finally { if (attached) AttachThreadInput(me, fgThread, false); }
        }

        private static void SetExStyle(IntPtr h, long bits, bool on)
        {
            long style = GetWindowLongPtr(h, GWL_EXSTYLE).ToInt64();
            long next = on ? style | bits : style & ~bits;
            if (next != style) SetWindowLongPtr(h, GWL_EXSTYLE, new IntPtr(next));
        }

        private static IntPtr Handle(Window window)
        {
            if (window is null) return IntPtr.Zero;
            try { return new WindowInteropHelper(window).EnsureHandle(); }
            catch { return IntPtr.Zero; }
        }
    }
}
