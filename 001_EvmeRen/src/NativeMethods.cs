using System.Runtime.InteropServices;

namespace EvmeRen;

/// <summary>Win32 calls App makes at start.</summary>
internal static class NativeMethods
{
    /// <summary>Asks Windows for a finer timer resolution (milliseconds) for smooth animation.</summary>
    [DllImport("winmm.dll")]
    internal static extern uint timeBeginPeriod(uint uPeriod);
}
