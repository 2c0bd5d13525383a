using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// A verify instance (started by a script, with the marker file beside the exe that App reads)
    /// runs its windows cloaked, so a scripted second process never shows on the user's desktop.
    /// Call from OnSourceInitialized, once the window has a handle.
    /// </summary>
    public static class VerifyInstanceWindowCloak
    {
        // The same marker App.VerifyInstanceMarkerFile names.
        private const string MarkerFile = "verify-instance.marker";
        private const int DwmwaCloak = 13;

        private static readonly Lazy<bool> IsVerifyInstance = new(() =>
        {
            try { return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, MarkerFile)); }
            catch { return false; }
        });

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        public static void ApplyIfVerifyInstance(Window window)
        {
            if (window == null || !IsVerifyInstance.Value) return;
            try
            {
                IntPtr hwnd = new WindowInteropHelper(window).Handle;
                if (hwnd == IntPtr.Zero) return;
                int on = 1;
                DwmSetWindowAttribute(hwnd, DwmwaCloak, ref on, sizeof(int));
                window.ShowInTaskbar = false;
            }
            catch { }
        }
    }
}
