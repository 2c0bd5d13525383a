/*
 * Produces synthetic overlay metrics every 500 ms. Start creates the timer and fires one tick
 * immediately. Stop stops and detaches it, and both return early when already in that state. Each
 * tick builds a new snapshot from sine waves plus random noise, stores it in Current and passes
 * that same snapshot to Updated.
 */
using System;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Models.Overlay;

namespace EvmeRen.Services.Overlay
{
    /// <summary>
    /// Generates synthetic overlay metrics on a timer.
    /// </summary>
    public sealed class SampleBasicMetricsSource : IBasicMetricsSource
    {
        private readonly Random _rng = new();
        private readonly DateTime _started = DateTime.Now;
        private DispatcherTimer? _timer;
        private int _tick;
        /// <summary>
        /// Starts at 640 and only grows, by 1 to 5 every sixth tick, which is about every three
        /// seconds.
        /// </summary>
        private long _cr = 640;

        public BasicMetricsSnapshot Current { get; private set; } = new();
        public event Action<BasicMetricsSnapshot>? Updated;

        public void Start()
        {
            if (_timer is not null) return;
            _timer = UiTimer.Create(TimeSpan.FromMilliseconds(500), DispatcherPriority.Normal);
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
            _tick++;
            // Each tick advances the phase by 0.35 radians, and per-metric multipliers give
            // different periods. At tick 1, fps is about 138 + sin(0.35) × 6 ≈ 140.1, plus noise
            // within ±2.5.
            var t = _tick * 0.35;

            var fps     = 138 + Math.Sin(t) * 6 + Wobble(2.5);
            var cpuLoad = Clamp(40 + Math.Sin(t * 0.7) * 12 + Wobble(4), 2, 100);
            var gpuLoad = Clamp(62 + Math.Sin(t * 0.9) * 15 + Wobble(4), 2, 100);
            var gpuTemp = 66 + Math.Sin(t * 0.4) * 3 + Wobble(0.6);
            var ram     = 11.4 + Math.Sin(t * 0.3) * 0.4 + Wobble(0.1);

            if (_tick % 6 == 0)
                _cr += _rng.Next(1, 6);

            // A fresh snapshot is built each tick, so a snapshot already handed to Updated is not
            // changed afterwards; FrameTimeMs is 1000 / fps, about 7.1 ms at 140 fps.
            Current = new BasicMetricsSnapshot
            {
                Fps = fps,
                FrameTimeMs = fps > 1 ? 1000 / fps : null,
                CpuLoadPercent = cpuLoad,
                CpuClockMhz = 4200 + Wobble(120),
                RamUsedGb = ram,
                RamPercent = ram / 32 * 100,
                GpuLoadPercent = gpuLoad,
                GpuTempC = gpuTemp,
                GpuClockMhz = 1830 + Wobble(60),
                VramUsedGb = 6 + Math.Sin(t * 0.5) * 0.6,
                GpuFanPercent = 44 + Math.Sin(t * 0.4) * 6,
                GpuPowerW = 138 + Math.Sin(t * 0.8) * 22,
                NetDownMbps = Clamp(4.5 + Math.Sin(t) * 3 + Wobble(1.5), 0, 999),
                NetUpMbps = Clamp(0.9 + Wobble(0.6), 0, 999),
                DiskPercent = Clamp(7 + Wobble(6), 0, 100),
                BatteryPercent = 84,
                Clock = DateTime.Now,
                SessionTime = DateTime.Now - _started,
                SessionCr = _cr,
            };
            Updated?.Invoke(Current);
        }

        /// <summary>
        /// NextDouble lies in [0, 1), so the result lies in [-amp, amp).
        /// </summary>
        private double Wobble(double amp) => (_rng.NextDouble() - 0.5) * 2 * amp;
        private static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;
    }
}
