using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace EvmeRen.Helpers;

/// <summary>
/// Flashes the main window's taskbar button until the user brings it forward, for arrivals that
/// deserve attention while another window is in front. Does nothing when the window is already
/// active.
/// </summary>
public static class TaskbarAttention
{
    private const uint FlashTray = 0x00000002;
    private const uint FlashTimerNoForeground = 0x0000000C;

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashWInfo
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FlashWindowEx(ref FlashWInfo info);

    public static void RequestMainWindow()
    {
        try
        {
            var window = Application.Current?.MainWindow;
            if (window == null || window.IsActive) return;
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero) return;
            var info = new FlashWInfo
            {
                cbSize = (uint)Marshal.SizeOf<FlashWInfo>(),
                hwnd = hwnd,
                dwFlags = FlashTray | FlashTimerNoForeground,
            };
            FlashWindowEx(ref info);
        }
        catch { /* cosmetic */ }
    }
}
