using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace EvmeRen.Helpers.Win32
{
    /// <summary>
    /// Finds a launched game's window by its executable: among the visible top-level windows whose
    /// process runs one of the expected executables (matched by file name), the largest one.
    /// </summary>
    public static class GameWindowResolver
    {
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);
        [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

        public static IntPtr FindGameWindow(IReadOnlyCollection<string> expectedExecutables, uint ownPid)
        {
            if (expectedExecutables is null || expectedExecutables.Count == 0) return IntPtr.Zero;
            var names = new HashSet<string>(
                expectedExecutables.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => Path.GetFileName(p.Trim())),
                StringComparer.OrdinalIgnoreCase);
            if (names.Count == 0) return IntPtr.Zero;

            IntPtr best = IntPtr.Zero;
            long bestArea = 0;
            var exeByPid = new Dictionary<uint, string?>();
            try
            {
                EnumWindows((h, _) =>
                {
                    // Owned windows (dialogs, tool palettes) are skipped; the game's main window is unowned.
                    if (GetWindow(h, 4 /* GW_OWNER */) != IntPtr.Zero) return true;
                    if (!GameWindowProbe.IsGameCandidate(h, ownPid)) return true;
                    GetWindowThreadProcessId(h, out uint pid);
                    if (!exeByPid.TryGetValue(pid, out var exe)) exeByPid[pid] = exe = ImagePath(pid);
                    if (exe is null || !names.Contains(Path.GetFileName(exe))) return true;
                    long area = WindowArea(h);
                    if (area > bestArea) { bestArea = area; best = h; }
                    return true;
                }, IntPtr.Zero);
            }
            catch { }
            return best;
        }

        /// <summary>The window's area in square device pixels (0 for a missing window).</summary>
        public static long WindowArea(IntPtr hwnd)
        {
            var r = GameWindowProbe.GetWindowRectPx(hwnd);
            return r.IsEmpty ? 0 : (long)r.Width * (long)r.Height;
        }

        private static string? ImagePath(uint pid)
        {
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
            }
            catch { return null; }
            finally { CloseHandle(h); }
        }
    }
}
