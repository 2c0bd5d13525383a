using System.Runtime.InteropServices;
using System.Text;

namespace EvmeRen.Helpers.Win32
{
    /// <summary>
    /// Full image path of a running process by pid, read with QueryFullProcessImageName under the
    /// limited-information access right, so it also works for elevated and protected games.
    /// Null when the process is gone or can't be opened.
    /// </summary>
    public static class ProcessImagePath
    {
        private const uint ProcessQueryLimitedInformation = 0x1000;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder path, ref int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        public static string? Get(int pid)
        {
            if (pid <= 0) return null;
            if (!OperatingSystem.IsWindows())
            {
                try { using var p = System.Diagnostics.Process.GetProcessById(pid); return p.MainModule?.FileName; }
                catch { return null; }
            }
            IntPtr handle = IntPtr.Zero;
            try
            {
                handle = OpenProcess(ProcessQueryLimitedInformation, false, pid);
                if (handle == IntPtr.Zero) return null;
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                return QueryFullProcessImageName(handle, 0, sb, ref size) ? sb.ToString(0, size) : null;
            }
            catch { return null; }
            finally
            {
                if (handle != IntPtr.Zero) CloseHandle(handle);
            }
        }
    }
}
