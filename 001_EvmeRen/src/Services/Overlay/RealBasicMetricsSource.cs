using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Models.Overlay;

namespace EvmeRen.Services.Overlay
{
    /// <summary>
    /// The Basic overlay's live metrics from this machine, once a second: CPU load (system
    /// times), RAM (memory status), network throughput (interface byte counters), battery, the
    /// clock, and the running game's session time and CR from Now Playing. Frame rate and the GPU
    /// and disk readings need a present hook or vendor libraries that are not part of these
    /// sources, so they stay empty and the overlay shows "--" for them.
    /// </summary>
    public sealed class RealBasicMetricsSource : IBasicMetricsSource
    {
        private DispatcherTimer? _timer;
        private ulong _lastIdle, _lastKernel, _lastUser;
        private long _lastRx, _lastTx;
        private DateTime _lastNetAt;

        public BasicMetricsSnapshot Current { get; private set; } = new();
        public event Action<BasicMetricsSnapshot>? Updated;

        public void Start()
        {
            if (_timer is not null) return;
            _timer = UiTimer.Create(TimeSpan.FromSeconds(1), DispatcherPriority.Background);
            _timer.Tick += OnTick;
            _timer.Start();
            OnTick(this, EventArgs.Empty);
        }

        public void Stop()
        {
            if (_timer is null) return;
            _timer.Stop();
            _timer.Tick -= OnTick;
            _timer = null;
        }

        private void OnTick(object? sender, EventArgs e)
        {
            var snap = new BasicMetricsSnapshot { Clock = DateTime.Now };
            try { snap.CpuLoadPercent = SampleCpu(); } catch { }
            try
            {
                var mem = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
                if (GlobalMemoryStatusEx(ref mem) && mem.ullTotalPhys > 0)
                {
                    ulong used = mem.ullTotalPhys - mem.ullAvailPhys;
                    snap.RamUsedGb = used / (1024.0 * 1024 * 1024);
                    snap.RamPercent = used * 100.0 / mem.ullTotalPhys;
                }
            }
            catch { }
            try { SampleNetwork(snap); } catch { }
            try
            {
                if (GetSystemPowerStatus(out var power) && power.BatteryLifePercent <= 100)
                    snap.BatteryPercent = power.BatteryLifePercent;
            }
            catch { }
            try
            {
                var np = App.Services?.GetService<ViewModels.NowPlaying.NowPlayingViewModel>();
                if (np is not null && np.IsAnyGameRunning)
                {
                    snap.SessionTime = TimeSpan.FromSeconds(np.ElapsedTotalSeconds);
                    snap.SessionCr = np.SessionEarningsCr;
                }
            }
            catch { }

            Current = snap;
            Updated?.Invoke(snap);
        }

        /// <summary>Busy share of the time since the previous sample; null on the first sample.</summary>
        private double? SampleCpu()
        {
            if (!GetSystemTimes(out var idleFt, out var kernelFt, out var userFt)) return null;
            ulong idle = ToUlong(idleFt), kernel = ToUlong(kernelFt), user = ToUlong(userFt);
            double? load = null;
            if (_lastKernel != 0)
            {
                // Kernel time includes idle time.
                double total = (kernel - _lastKernel) + (user - _lastUser);
                double busy = total - (idle - _lastIdle);
                if (total > 0) load = Math.Clamp(busy * 100.0 / total, 0, 100);
            }
            _lastIdle = idle; _lastKernel = kernel; _lastUser = user;
            return load;
        }

        private void SampleNetwork(BasicMetricsSnapshot snap)
        {
            long rx = 0, tx = 0;
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
                         .Where(n => n.OperationalStatus == OperationalStatus.Up
                                     && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                var stats = nic.GetIPStatistics();
                rx += stats.BytesReceived;
                tx += stats.BytesSent;
            }
            var now = DateTime.UtcNow;
            if (_lastNetAt != default)
            {
                double seconds = (now - _lastNetAt).TotalSeconds;
                if (seconds > 0)
                {
                    snap.NetDownMbps = Math.Max(0, rx - _lastRx) * 8 / 1_000_000.0 / seconds;
                    snap.NetUpMbps = Math.Max(0, tx - _lastTx) * 8 / 1_000_000.0 / seconds;
                }
            }
            _lastRx = rx; _lastTx = tx; _lastNetAt = now;
        }

        private static ulong ToUlong(FILETIME ft) => ((ulong)(uint)ft.dwHighDateTime << 32) | (uint)ft.dwLowDateTime;

        [StructLayout(LayoutKind.Sequential)]
        private struct FILETIME { public int dwLowDateTime; public int dwHighDateTime; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength, dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_POWER_STATUS
        {
            public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
            public int BatteryLifeTime, BatteryFullLifeTime;
        }

        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);
    }
}
