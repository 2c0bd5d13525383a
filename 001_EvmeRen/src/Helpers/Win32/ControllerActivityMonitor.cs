using System.Runtime.InteropServices;

namespace EvmeRen.Helpers.Win32
{
    /// <summary>
    /// Seconds since any XInput controller last changed state. XInput's packet number advances on
    /// every input change, so each poll compares it with the last one seen per pad. With no pad
    /// ever active the idle time is int.MaxValue, so a caller taking the minimum with the
    /// keyboard/mouse idle time is decided by the keyboard and mouse alone.
    /// </summary>
    public static class ControllerActivityMonitor
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct XInputGamepad
        {
            public ushort wButtons;
            public byte bLeftTrigger, bRightTrigger;
            public short sThumbLX, sThumbLY, sThumbRX, sThumbRY;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct XInputState { public uint dwPacketNumber; public XInputGamepad Gamepad; }

        [DllImport("xinput1_4.dll")] private static extern int XInputGetState(int dwUserIndex, out XInputState pState);

        private static readonly object _lock = new();
        private static readonly uint?[] _lastPacket = new uint?[4];
        private static DateTime? _lastActivityUtc;
        private static bool _unavailable;

        public static int GetIdleSeconds()
        {
            lock (_lock)
            {
                Poll();
                if (!_lastActivityUtc.HasValue) return int.MaxValue;
                return (int)Math.Max(0, (DateTime.UtcNow - _lastActivityUtc.Value).TotalSeconds);
            }
        }

        private static void Poll()
        {
            if (_unavailable || !OperatingSystem.IsWindows()) return;
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    // A non-zero result means no pad at this index.
                    if (XInputGetState(i, out var state) != 0) { _lastPacket[i] = null; continue; }
                    // The first reading of a pad is its baseline, not activity.
                    if (_lastPacket[i].HasValue && _lastPacket[i] != state.dwPacketNumber)
                        _lastActivityUtc = DateTime.UtcNow;
                    _lastPacket[i] = state.dwPacketNumber;
                }
            }
            catch (DllNotFoundException) { _unavailable = true; }
            catch (EntryPointNotFoundException) { _unavailable = true; }
            catch { }
        }
    }
}
