using System.Runtime.InteropServices;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// Finds the visible top-level windows of a game's processes and asks them to close with
    /// WM_CLOSE, the same request the window's own close button sends.
    /// </summary>
    public static class GameWindowCloser
    {
        private const uint WmClose = 0x0010;

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);
        [DllImport("user32.dll")] private static extern bool IsHungAppWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        public static List<nint> FindGameWindows(IEnumerable<int> pids)
        {
            var found = new List<nint>();
            var wanted = new HashSet<int>(pids ?? Array.Empty<int>());
            if (wanted.Count == 0 || !OperatingSystem.IsWindows()) return found;
            try
            {
                EnumWindows((hWnd, _) =>
                {
                    // Owned windows (dialogs, tool windows) close with their owner.
                    if (!IsWindowVisible(hWnd) || GetWindow(hWnd, 4 /* GW_OWNER */) != IntPtr.Zero) return true;
                    GetWindowThreadProcessId(hWnd, out uint pid);
                    if (wanted.Contains((int)pid)) found.Add(hWnd);
                    return true;
                }, IntPtr.Zero);
            }
            catch { }
            return found;
        }

        /// <summary>True when there is at least one window and every one has stopped answering messages.</summary>
        public static bool AllHung(IReadOnlyCollection<nint> windows)
        {
            if (windows == null || windows.Count == 0 || !OperatingSystem.IsWindows()) return false;
            try { return windows.All(w => IsHungAppWindow(w)); }
            catch { return false; }
        }

        /// <summary>Posts WM_CLOSE to each window; returns how many posts went through.</summary>
        public static int PostClose(IEnumerable<nint> windows)
        {
            int posted = 0;
            if (windows == null || !OperatingSystem.IsWindows()) return 0;
            foreach (var w in windows)
            {
                try { if (PostMessage(w, WmClose, IntPtr.Zero, IntPtr.Zero)) posted++; }
                catch { }
            }
            return posted;
        }
    }

    /// <summary>
    /// Disk I/O and CPU time summed over a set of processes, so the close flow can tell a game
    /// that is still writing its save from one that sits idle.
    /// </summary>
    public static class ProcessActivityProbe
    {
        public readonly record struct ActivitySample(bool Complete, long IoBytes, long CpuTicks);

        [StructLayout(LayoutKind.Sequential)]
        private struct IoCounters
        {
            public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount;
            public ulong ReadTransferCount, WriteTransferCount, OtherTransferCount;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessIoCounters(IntPtr process, out IoCounters counters);

        /// <summary>Complete is false when any process could not be read, so the totals can't be compared.</summary>
        public static ActivitySample Sample(IEnumerable<int> pids)
        {
            bool complete = true;
            long io = 0, cpu = 0;
            foreach (int pid in pids ?? Array.Empty<int>())
            {
                try
                {
                    using var p = System.Diagnostics.Process.GetProcessById(pid);
                    cpu += p.TotalProcessorTime.Ticks;
                    if (OperatingSystem.IsWindows() && GetProcessIoCounters(p.Handle, out var c))
                        io += (long)(c.ReadTransferCount + c.WriteTransferCount);
                    else if (OperatingSystem.IsWindows())
                        complete = false;
                }
                catch { complete = false; }
            }
            return new ActivitySample(complete, io, cpu);
        }
    }
}
