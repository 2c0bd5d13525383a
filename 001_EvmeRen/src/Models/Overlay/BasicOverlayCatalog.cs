/*
 * Fixes the Basic overlay's metric set. String constants name each metric, and All holds one
 * definition per constant, with the four default-on metrics first. ByKey looks a definition up
 * through a dictionary built from All when the class is first used. Lookups are ordinal, so keys
 * must match the lowercase constants exactly.
 */
using System;
using System.Collections.Generic;

namespace EvmeRen.Models.Overlay
{
    /// <summary>
    /// Catalog of the Basic overlay preset's metrics: their keys, short labels,
    /// friendly names and whether they are on by default.
    /// </summary>
    public static class BasicOverlayCatalog
    {
        /// <summary>
        /// These strings are the lookup keys; changing one changes which key ByKey accepts for that
        /// metric.
        /// </summary>
        public const string Fps = "fps";
        public const string FrameTime = "frametime";
        public const string Cpu = "cpu";
        public const string CpuClock = "cpuclock";
        public const string Ram = "ram";
        public const string RamPct = "rampct";
        public const string Gpu = "gpu";
        public const string GpuTemp = "gputemp";
        public const string GpuClock = "gpuclock";
        public const string Vram = "vram";
        public const string GpuFan = "gpufan";
        public const string GpuPower = "gpupower";
        public const string NetDown = "netdown";
        public const string NetUp = "netup";
        public const string Disk = "disk";
        public const string Battery = "battery";
        public const string Clock = "clock";
        public const string Session = "session";
        public const string Cr = "cr";

        /// <summary>
        /// Each of the 19 constants appears here exactly once, so every constant resolves through
        /// ByKey.
        /// </summary>
        public static readonly IReadOnlyList<BasicOverlayMetricDef> All = new List<BasicOverlayMetricDef>
        {
            // The four headline metrics, on by default.
            new(Fps, "FPS", "Frames per second (FPS)", defaultOn: true),
            new(Cpu, "CPU", "CPU load", defaultOn: true),
            new(Gpu, "GPU", "GPU load", defaultOn: true),
            new(GpuTemp, "GPU T", "GPU temperature", defaultOn: true),
            // The rest of the metric set, opt-in.
            new(FrameTime, "FRAME", "Frame time (ms)", defaultOn: false),
            new(CpuClock, "CPU CLK", "CPU clock speed", defaultOn: false),
            new(Ram, "RAM", "RAM used", defaultOn: false),
            new(RamPct, "RAM %", "RAM used (percent)", defaultOn: false),
            new(GpuClock, "GPU CLK", "GPU clock speed", defaultOn: false),
            new(Vram, "VRAM", "Video memory used", defaultOn: false),
            new(GpuFan, "GPU FAN", "GPU fan speed", defaultOn: false),
            new(GpuPower, "GPU PWR", "GPU power draw", defaultOn: false),
            new(NetDown, "NET DL", "Network download", defaultOn: false),
            new(NetUp, "NET UL", "Network upload", defaultOn: false),
            new(Disk, "DISK", "Disk activity", defaultOn: false),
            new(Battery, "BATT", "Battery level", defaultOn: false),
            new(Clock, "TIME", "Clock (time of day)", defaultOn: false),
            new(Session, "PLAY", "Session play time", defaultOn: false),
            new(Cr, "CR", "CR earned this session", defaultOn: false),
        };

        /// <summary>
        /// Must stay declared after All. Static initializers run in textual order, so if this came
        /// first, BuildIndex would read All while it is still null and throw during type
        /// initialization.
        /// </summary>
        private static readonly Dictionary<string, BasicOverlayMetricDef> _byKey = BuildIndex();

        private static Dictionary<string, BasicOverlayMetricDef> BuildIndex()
        {
            var dict = new Dictionary<string, BasicOverlayMetricDef>(StringComparer.Ordinal);
            // If two entries shared a key, the indexer would keep the later one instead of
            // throwing.
            foreach (var def in All)
                dict[def.Key] = def;
            return dict;
        }

        /// <summary>
        /// Returns null for null, empty or unknown keys, and is case-sensitive: "FPS" finds
        /// nothing, while "fps" finds the FPS definition.
        /// </summary>
        public static BasicOverlayMetricDef ByKey(string key)
            => string.IsNullOrEmpty(key) ? null : (_byKey.TryGetValue(key, out var def) ? def : null);
    }

    /// <summary>
    /// One ordered row of the Custom preset's per-metric layout.
    /// </summary>
    public sealed class BasicOverlayLayoutItem
    {
        /// <summary>
        /// A key outside the catalog makes ByKey return null for this row.
        /// </summary>
        public string Key { get; set; } = string.Empty;
        public bool Enabled { get; set; }
    }

    /// <summary>
    /// One catalog entry — a plain key paired with its user-facing names.
    /// </summary>
    public sealed class BasicOverlayMetricDef
    {
        public string Key { get; }
        public string ShortLabel { get; }
        public string FriendlyName { get; }
        public bool DefaultOn { get; }

        /// <summary>
        /// Values are stored as given with no checks, and the definition cannot change after
        /// construction.
        /// </summary>
        public BasicOverlayMetricDef(string key, string shortLabel, string friendlyName, bool defaultOn)
        {
            Key = key;
            ShortLabel = shortLabel;
            FriendlyName = friendlyName;
            DefaultOn = defaultOn;
        }
    }
}
