using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Keeps the windows of an isolated verify copy (<see cref="App.IsIsolatedVerifyInstance"/>,
    /// the second process a verify script drives) off the user's screen: each window is cloaked
    /// by the desktop window manager, so it still lays out and runs but is never painted. In a
    /// normal run this does nothing.
    /// </summary>
    public static class VerifyInstanceWindowCloak
    {
        private const int DWMWA_CLOAK = 13;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>Call once the window's handle exists (OnSourceInitialized or later).</summary>
        public static void ApplyIfVerifyInstance(Window window)
        {
            try
            {
                if (window == null || !App.IsIsolatedVerifyInstance) return;
                var h = new WindowInteropHelper(window).Handle;
                if (h == IntPtr.Zero) return;
                int on = 1;
                DwmSetWindowAttribute(h, DWMWA_CLOAK, ref on, sizeof(int));
            }
            catch { }
        }
    }
}
