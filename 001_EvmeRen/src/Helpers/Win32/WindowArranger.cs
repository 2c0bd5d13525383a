using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace EvmeRen.Helpers.Win32
{
    /// <summary>
    /// Moves, resizes, and strips the border from a foreign game window so it
    /// fills its assigned cell. The window stays top-level and is positioned
    /// with SetWindowPos() rather than being re-parented.
    /// </summary>
    public static class WindowArranger
    {
        // GWL_STYLE — the GetWindowLong/SetWindowLong index for the window style flags.
        private const int GWL_STYLE = -16;
        /// <summary>
        /// MonitorFromWindow falls back to the nearest monitor, so a window that sits off every
        /// screen still yields a handle rather than zero.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 2;
        /// <summary>
        /// Effective DPI is the per-monitor scale the user picked, which is the one that maps
        /// physical pixels to WPF DIPs.
        /// </summary>
        private const int MDT_EFFECTIVE_DPI = 0;

        // WS_* bits stripped by MakeBorderless — Caption/Thickframe (the title bar + resize border),
        // MinimizeBox/MaximizeBox/SysMenu (the chrome buttons). All other style bits are left untouched.
        private const int WS_CAPTION     = 0x00C00000;
        private const int WS_THICKFRAME  = 0x00040000;
        private const int WS_MINIMIZEBOX = 0x00020000;
        private const int WS_MAXIMIZEBOX = 0x00010000;
        private const int WS_SYSMENU     = 0x00080000;
        /// <summary>
        /// Only frame and chrome bits are cleared, so WS_VISIBLE, WS_CHILD and any other bits the
        /// game set survive the strip.
        /// </summary>
        private const int BorderlessStripMask = WS_CAPTION | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX | WS_SYSMENU;

        // SWP_* flags. NOZORDER|NOACTIVATE positions without changing focus/Z-order;
        // FRAMECHANGED makes a WS_* style change actually apply.
        private const uint SWP_NOSIZE       = 0x0001;
        private const uint SWP_NOMOVE       = 0x0002;
        private const uint SWP_NOZORDER     = 0x0004;
        private const uint SWP_NOACTIVATE   = 0x0010;
        private const uint SWP_FRAMECHANGED = 0x0020;
        /// <summary>
        /// Passed as the insert-after handle, but every call here also sets SWP_NOZORDER, so the
        /// Z-order is never changed.
        /// </summary>
        private static readonly IntPtr HWND_TOP = IntPtr.Zero;

        /// <summary>
        /// What Capture returns — enough to restore a foreign window to its original
        /// style and placement. Style is the raw style word; Placement is written back
        /// with SetWindowPlacement when HasPlacement is set.
        /// </summary>
        public sealed class OriginalWindowState
        {
            /// <summary>
            /// The handle is stored so Restore needs nothing but this object; if the window has
            /// since closed, Restore does nothing.
            /// </summary>
            internal nint Hwnd;
            internal int Style;              // Win32 GWL_STYLE bitfield
            internal WINDOWPLACEMENT Placement;
            /// <summary>
            /// False when GetWindowPlacement failed; Restore then resets only the style and leaves
            /// position and size where they are.
            /// </summary>
            internal bool HasPlacement;
        }

        [StructLayout(LayoutKind.Sequential)] private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;   // monitor bounds
            public RECT rcWork;      // monitor work area (minus taskbar)
            public uint dwFlags;
        }
        [StructLayout(LayoutKind.Sequential)] internal struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)] internal struct POINT { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] internal struct WINDOWPLACEMENT
        {
            public int length; public int flags; public int showCmd;
            public POINT ptMinPosition; public POINT ptMaxPosition; public RECT rcNormalPosition;
        }

        [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hWnd, out RECT lpRect);
        [DllImport("user32.dll")] private static extern int GetWindowLong(nint hWnd, int nIndex);
        [DllImport("user32.dll")] private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hwnd, uint dwFlags);
        [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);
        [DllImport("user32.dll")] private static extern bool GetWindowPlacement(nint hWnd, ref WINDOWPLACEMENT lpwndpl);
        [DllImport("user32.dll")] private static extern bool SetWindowPlacement(nint hWnd, [In] ref WINDOWPLACEMENT lpwndpl);
        [DllImport("user32.dll")] private static extern bool IsWindow(nint hWnd);

        // GetDpiForMonitor lives in shcore.dll, not user32.
        [DllImport("shcore.dll", SetLastError = false)] private static extern int GetDpiForMonitor(nint hmonitor, int dpiType, out uint dpiX, out uint dpiY);

        /// <summary>True if hwnd is non-zero and still a live window (IsWindow — never throws).</summary>
        public static bool IsValidWindow(nint hwnd) => hwnd != IntPtr.Zero && IsWindow(hwnd);

        /// <summary>
        /// The work area of whatever monitor hwnd currently sits on
        /// (MonitorFromWindow(MONITOR_DEFAULTTONEAREST) + GetMonitorInfo().rcWork) in
        /// absolute screen pixels. Returns <see cref="Rect.Empty"/> when hwnd has no monitor.
        /// Never throws (returns Empty on any failure).
        /// </summary>
        public static Rect GetMonitorWorkAreaPx(nint hwnd)
        {
            try
            {
                var hMon = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                if (hMon == IntPtr.Zero) return Rect.Empty;
                // cbSize must be set before the call, or GetMonitorInfo fails and this returns
                // Empty.
                var mi = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
                if (!GetMonitorInfo(hMon, ref mi)) return Rect.Empty;
                // The width and height come from the work area, so a bottom taskbar 48 px tall on
                // a 1920x1080 screen gives a height of 1032.
                double w = mi.rcWork.Right - mi.rcWork.Left, h = mi.rcWork.Bottom - mi.rcWork.Top;
                // A zero-sized or inverted work area is treated as no monitor, so callers only
                // need to test for Empty.
                if (w <= 0 || h <= 0) return Rect.Empty;
                return new Rect(mi.rcWork.Left, mi.rcWork.Top, w, h);
            }
            catch { return Rect.Empty; }
        }

        /// <summary>
        /// The effective DPI of whatever monitor hwnd sits on, expressed as a DIP scale
        /// factor: (96 / dpiX, 96 / dpiY) — how many WPF DIPs one physical pixel on that
        /// monitor spans. A monitor at 150% scale returns (0.6667, 0.6667); at 100% it
        /// returns (1.0, 1.0). Returns (1.0, 1.0) when the monitor is missing or
        /// GetDpiForMonitor fails. Never throws.
        /// </summary>
        public static (double X, double Y) GetMonitorDipScale(nint hwnd)
        {
            try
            {
                var hMon = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                if (hMon == IntPtr.Zero) return (1.0, 1.0);
                // GetDpiForMonitor returns an HRESULT, so any nonzero value counts as failure and
                // falls back to a scale of 1.
                if (GetDpiForMonitor(hMon, MDT_EFFECTIVE_DPI, out uint dpiX, out uint dpiY) != 0) return (1.0, 1.0);
                // This guards the division below; a reported DPI of zero would otherwise give an
                // infinite scale.
                if (dpiX == 0 || dpiY == 0) return (1.0, 1.0);
                // For example, 144 DPI (150%) gives 96/144 = 0.6667, and 96 DPI (100%) gives 1.0.
                return ((double)96 / dpiX, (double)96 / dpiY);
            }
            catch { return (1.0, 1.0); }
        }

        /// <summary>Snapshots hwnd's style bitfield + placement for a later Restore.</summary>
        public static OriginalWindowState Capture(nint hwnd)
        {
            try
            {
                // Returns null rather than throwing, and Restore treats null as nothing to undo.
                if (!IsValidWindow(hwnd)) return null;
                var state = new OriginalWindowState { Hwnd = hwnd, Style = GetWindowLong(hwnd, GWL_STYLE) };
                // GetWindowPlacement requires length to hold the struct size before the call.
                var placement = new WINDOWPLACEMENT { length = Marshal.SizeOf(typeof(WINDOWPLACEMENT)) };
                if (GetWindowPlacement(hwnd, ref placement))
                {
                    state.Placement = placement;
                    state.HasPlacement = true;
                }
                return state;
            }
            catch { return null; }
        }

        /// <summary>
        /// Strips the OS border (caption bar, resize/minimize/maximize/sysmenu chrome) from
        /// hwnd so it can be moved/resized to fill a cell edge-to-edge. Returns the result of
        /// the SetWindowPos that applies the new frame; false on failure (never throws).
        /// </summary>
        public static bool MakeBorderless(nint hwnd)
        {
            try
            {
                if (!IsValidWindow(hwnd)) return false;
                // The style is read fresh each time, so calling this twice just clears bits that
                // are already clear.
                int style = GetWindowLong(hwnd, GWL_STYLE);
                int stripped = style & ~BorderlessStripMask;
                // SetWindowLong alone does not redraw the frame; the SetWindowPos that follows is
                // what applies it.
                SetWindowLong(hwnd, GWL_STYLE, stripped);
                // FRAMECHANGED so the new style actually takes effect.
                bool ok = SetWindowPos(hwnd, HWND_TOP, 0, 0, 0, 0,
                    SWP_NOACTIVATE | SWP_NOZORDER | SWP_NOMOVE | SWP_NOSIZE | SWP_FRAMECHANGED);
                return ok;
            }
            catch { return false; }
        }

        /// <summary>
        /// Positions + resizes the game window to rectPx, given in absolute screen pixels.
        /// Uses SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED — no focus or Z-order change.
        /// Never throws; returns false on any failure.
        /// </summary>
        public static bool MoveResize(nint hwnd, Rect rectPx) // absolute screen pixels
        {
            try
            {
                if (!IsValidWindow(hwnd)) return false;
                // Zero or negative sizes are refused before SetWindowPos is called, and false is
                // returned.
                if (rectPx.Width <= 0 || rectPx.Height <= 0) return false;
                // Each edge is rounded on its own, so a rect of 10.5 wide gives cx = 10 under
                // banker's rounding.
                return SetWindowPos(hwnd, HWND_TOP,
                    X: (int)Math.Round(rectPx.Left),
                    Y: (int)Math.Round(rectPx.Top),
                    cx: (int)Math.Round(rectPx.Width),
                    cy: (int)Math.Round(rectPx.Height),
                    uFlags: SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
            }
            catch { return false; }
        }

        /// <summary>Puts the window back as captured (style + placement). Never throws.</summary>
        public static void Restore(OriginalWindowState state)
        {
            if (state == null) return;
            try
            {
                var hwnd = state.Hwnd;
                if (!IsValidWindow(hwnd)) return;
                // Captured style bits are written back as a whole, which also restores any bits
                // MakeBorderless cleared.
                SetWindowLong(hwnd, GWL_STYLE, state.Style);
                // Re-apply the style first (FRAMECHANGED makes the window re-read GWL_STYLE) before
                // restoring placement.
                SetWindowPos(hwnd, HWND_TOP, 0, 0, 0, 0,
                    SWP_NOACTIVATE | SWP_NOZORDER | SWP_NOMOVE | SWP_NOSIZE | SWP_FRAMECHANGED);
                if (state.HasPlacement)
                {
                    var p = state.Placement;
                    // The length is reset before the call because SetWindowPlacement rejects a
                    // struct without its size.
                    p.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
                    SetWindowPlacement(hwnd, ref p);
                }
            }
            catch { }
        }
    }
}
