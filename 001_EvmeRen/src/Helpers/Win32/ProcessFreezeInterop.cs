using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EvmeRen.Helpers.Win32
{
    /// <summary>
    /// Suspends and resumes whole processes for GS Focus (NtSuspendProcess / NtResumeProcess) and
    /// keeps the pids it suspended, so a restore can thaw every one of them even if the caller lost
    /// track of some.
    /// </summary>
    public static class ProcessFreezeInterop
    {
        private const uint ProcessSuspendResume = 0x0800;
        private static readonly object Sync = new();
        private static readonly HashSet<int> Frozen = new();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("ntdll.dll")]
        private static extern int NtSuspendProcess(IntPtr process);

        [DllImport("ntdll.dll")]
        private static extern int NtResumeProcess(IntPtr process);

        /// <summary>Suspends the process; true when it was suspended and is now tracked.</summary>
        public static bool Freeze(int pid)
        {
            if (pid <= 0 || !OperatingSystem.IsWindows()) return false;
            if (!Call(pid, NtSuspendProcess)) return false;
            lock (Sync) Frozen.Add(pid);
            return true;
        }

        /// <summary>Resumes the process and stops tracking it; true when the resume succeeded.</summary>
        public static bool Thaw(int pid)
        {
            lock (Sync) Frozen.Remove(pid);
            if (pid <= 0 || !OperatingSystem.IsWindows()) return false;
            return Call(pid, NtResumeProcess);
        }

        /// <summary>The pids suspended here and not yet thawed.</summary>
        public static IReadOnlyList<int> FrozenPids()
        {
            lock (Sync) return new List<int>(Frozen);
        }

        private static bool Call(int pid, Func<IntPtr, int> op)
        {
            IntPtr h = OpenProcess(ProcessSuspendResume, false, pid);
            if (h == IntPtr.Zero) return false;
            try { return op(h) == 0; }
            finally { CloseHandle(h); }
        }
    }
}
