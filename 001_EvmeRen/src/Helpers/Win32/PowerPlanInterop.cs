using System.Runtime.InteropServices;

namespace EvmeRen.Helpers.Win32
{
    /// <summary>Reads and switches the active Windows power scheme (powrprof), for GS Focus.</summary>
    public static class PowerPlanInterop
    {
        /// <summary>The built-in High performance scheme.</summary>
        public static readonly Guid HighPerformance = new("8c5e7fda-e8bf-4a96-9a85-a6e23a8c635c");

        [DllImport("powrprof.dll")]
        private static extern uint PowerGetActiveScheme(IntPtr rootPowerKey, out IntPtr activePolicyGuid);

        [DllImport("powrprof.dll")]
        private static extern uint PowerSetActiveScheme(IntPtr rootPowerKey, ref Guid schemeGuid);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr mem);

        /// <summary>The active scheme, or null when it can't be read.</summary>
        public static Guid? GetActiveScheme()
        {
            if (!OperatingSystem.IsWindows()) return null;
            if (PowerGetActiveScheme(IntPtr.Zero, out var ptr) != 0 || ptr == IntPtr.Zero) return null;
            try { return Marshal.PtrToStructure<Guid>(ptr); }
            finally { LocalFree(ptr); }
        }

        /// <summary>Makes the scheme active; true on success.</summary>
        public static bool SetActiveScheme(Guid scheme)
        {
            if (!OperatingSystem.IsWindows()) return false;
            return PowerSetActiveScheme(IntPtr.Zero, ref scheme) == 0;
        }
    }
}
