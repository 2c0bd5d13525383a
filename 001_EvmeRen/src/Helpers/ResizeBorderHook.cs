using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Edge and corner resizing for a borderless window: answers WM_NCHITTEST with the resize
    /// hit codes when the pointer is within the border of the window's edges. Nothing happens
    /// while the window is maximized or when the optional suspend check says so.
    /// </summary>
    public static class ResizeBorderHook
    {
        private const int WM_NCHITTEST = 0x0084;
        private const int HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14,
                          HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        /// <param name="borderDip">Width of the grab band, in device-independent units.</param>
        /// <param name="isSuspended">When it returns true the window is not resizable (e.g. fullscreen).</param>
        public static void Attach(Window window, int borderDip, Func<bool>? isSuspended)
        {
            if (window == null) return;
            void Hook()
            {
                var source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
                source?.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
                {
                    if (msg != WM_NCHITTEST || window.WindowState != WindowState.Normal) return IntPtr.Zero;
                    if (window.ResizeMode == ResizeMode.NoResize || (isSuspended?.Invoke() ?? false)) return IntPtr.Zero;
                    int hit = HitTest(hwnd, lParam, borderDip, source);
                    if (hit == 0) return IntPtr.Zero;
                    handled = true;
                    return new IntPtr(hit);
                });
            }
            if (new WindowInteropHelper(window).Handle != IntPtr.Zero) Hook();
            else window.SourceInitialized += (_, _) => Hook();
        }

        private static int HitTest(IntPtr hwnd, IntPtr lParam, int borderDip, HwndSource source)
        {
            if (!GetWindowRect(hwnd, out var r)) return 0;
            long packed = lParam.ToInt64();
            int x = unchecked((short)(packed & 0xFFFF));
            int y = unchecked((short)((packed >> 16) & 0xFFFF));
            double scale = source.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            int band = (int)Math.Ceiling(borderDip * (scale > 0 ? scale : 1.0));
            bool left = x >= r.Left && x < r.Left + band;
            bool right = x < r.Right && x >= r.Right - band;
            bool top = y >= r.Top && y < r.Top + band;
            bool bottom = y < r.Bottom && y >= r.Bottom - band;
            if (top && left) return HTTOPLEFT;
            if (top && right) return HTTOPRIGHT;
            if (bottom && left) return HTBOTTOMLEFT;
            if (bottom && right) return HTBOTTOMRIGHT;
            if (left) return HTLEFT;
            if (right) return HTRIGHT;
            if (top) return HTTOP;
            if (bottom) return HTBOTTOM;
            return 0;
        }
    }
}
