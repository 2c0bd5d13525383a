using System;

namespace EvmeRen.Models.Overlay
{
    /// <summary>
    /// One snapshot of the Basic overlay preset's full metric set. Every value is
    /// optional and stays null until a source feeds it.
    /// </summary>
    public sealed class BasicMetricsSnapshot
    {
        /// <summary>
        /// Null means no value yet, which is different from a measured zero.
        /// </summary>
        public double? Fps { get; set; }
        public double? FrameTimeMs { get; set; }
        public double? CpuLoadPercent { get; set; }
        public double? CpuClockMhz { get; set; }
        public double? RamUsedGb { get; set; }
        public double? RamPercent { get; set; }
        public double? GpuLoadPercent { get; set; }
        public double? GpuTempC { get; set; }
        public double? GpuClockMhz { get; set; }
        public double? VramUsedGb { get; set; }
        public double? GpuFanPercent { get; set; }
        public double? GpuPowerW { get; set; }
        public double? NetDownMbps { get; set; }
        public double? NetUpMbps { get; set; }
        public double? DiskPercent { get; set; }
        public double? BatteryPercent { get; set; }
        /// <summary>
        /// Time of day shown by the clock metric.
        /// </summary>
        public DateTime? Clock { get; set; }
        public TimeSpan? SessionTime { get; set; }
        /// <summary>
        /// CR earned this session, as a whole number.
        /// </summary>
        public long? SessionCr { get; set; }
    }
}
