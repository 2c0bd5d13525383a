using System.Collections.Generic;
using System.Linq;

namespace EvmeRen.Models.Rig;

/// <summary>
/// The user's machine as the My Rig tab shows it and the server receives it: hardware read by
/// <see cref="EvmeRen.Services.Server.RigSpecsGatherer"/>, the benchmark figures of the last run on
/// this hardware, and the Rig Score derived from both.
/// </summary>
public sealed class RigSpecs
{
    // CPU
    public string CpuName { get; set; } = "";
    public string CpuVendor { get; set; } = "";
    public int CpuCores { get; set; }
    public int CpuThreads { get; set; }
    public double CpuBaseClockGhz { get; set; }
    public double CpuMaxClockGhz { get; set; }

    /// <summary>"8 cores / 16 threads"; empty when the core count is unknown.</summary>
    public string CpuTopology => CpuCores <= 0 ? ""
        : CpuThreads > 0 ? $"{CpuCores} cores / {CpuThreads} threads" : $"{CpuCores} cores";

    // GPU
    public string GpuName { get; set; } = "";
    public string GpuVendor { get; set; } = "";
    public double GpuVramGb { get; set; }
    public int GpuCoreClockMhz { get; set; }
    public int GpuMemoryClockMhz { get; set; }
    public string GpuDriver { get; set; } = "";
    public int GpuCount { get; set; }
    public string GpuSecondName { get; set; } = "";
    public double GpuSecondBandwidthGbs { get; set; }
    public bool GpuLinked { get; set; }
    public string GpuLinkKind { get; set; } = "";
    public int GpuLinkedCount { get; set; }

    // RAM
    public double RamGb { get; set; }
    public int RamSpeedMhz { get; set; }
    public string RamType { get; set; } = "";
    public string RamBrand { get; set; } = "";
    public string RamPartNumber { get; set; } = "";
    public int RamSlotsUsed { get; set; }
    public int RamSlotsTotal { get; set; }

    /// <summary>"32 GB DDR5 @ 6,000 MHz", with the parts that are known.</summary>
    public string RamSummary
    {
        get
        {
            var parts = new List<string>();
            if (RamGb > 0) parts.Add(RamGb.ToString("0") + " GB");
            if (!string.IsNullOrWhiteSpace(RamType)) parts.Add(RamType);
            var s = string.Join(" ", parts);
            if (RamSpeedMhz > 0) s += (s.Length > 0 ? " @ " : "") + RamSpeedMhz.ToString("#,0") + " MHz";
            return s;
        }
    }

    // System
    public string Windows { get; set; } = "";
    public string WindowsBuild { get; set; } = "";
    public string Motherboard { get; set; } = "";
    public string Resolution { get; set; } = "";
    public int RefreshHz { get; set; }
    public int DisplayCount { get; set; }
    public string DeviceManufacturer { get; set; } = "";
    public string DeviceModel { get; set; } = "";
    /// <summary>SMBIOS enclosure code; 0 when unknown.</summary>
    public int ChassisType { get; set; }
    /// <summary>Win32_ComputerSystem PCSystemType; 0 when unknown.</summary>
    public int PcSystemType { get; set; }
    public bool HasBattery { get; set; }
    public string ComputerName { get; set; } = "";

    // Storage
    public List<RigDrive> Drives { get; set; } = new();
    /// <summary>Number of RAID arrays among the drives; their members are listed as one drive each array.</summary>
    public int RaidArrayCount { get; set; }
    public string RaidLevel { get; set; } = "";
    public int DriveCountForDisplay => Drives?.Count ?? 0;
    public double StorageTotalGb => Drives?.Sum(d => d.TotalGb) ?? 0;
    public double StorageUsedGb => Drives?.Sum(d => d.UsedGb) ?? 0;
    public string StorageTotalDisplay => RigDrive.FormatSize(StorageTotalGb);
    public string StorageFreeDisplay => RigDrive.FormatSize(System.Math.Max(0, StorageTotalGb - StorageUsedGb));

    // Devices
    public List<RigDevice> Controllers { get; set; } = new();
    public List<RigDevice> Audio { get; set; } = new();
    public List<RigDevice> Displays { get; set; } = new();
    public List<RigDevice> Peripherals { get; set; } = new();

    // Benchmark (copied from the stored run for this hardware)
    public double GpuBandwidthGbs { get; set; }
    public double CpuSingleMops { get; set; }
    public double CpuMultiMops { get; set; }
    public double RamBandwidthGbs { get; set; }
    /// <summary>True when the benchmark figures above were measured on this hardware.</summary>
    public bool BenchMeasured { get; set; }

    public DateTime UpdatedUtc { get; set; }

    /// <summary>
    /// The Rig Score: a hardware part from threads × clock, RAM and VRAM, plus, once the benchmark
    /// has measured this machine, its GPU bandwidth (each further linked GPU adding half again),
    /// multi- and single-core throughput and RAM bandwidth. Unknown figures add nothing.
    /// </summary>
    public long RigScore
    {
        get
        {
            double clock = CpuMaxClockGhz > 0 ? CpuMaxClockGhz : CpuBaseClockGhz;
            int threads = CpuThreads > 0 ? CpuThreads : CpuCores;
            double score = System.Math.Max(0, threads) * System.Math.Max(0, clock) * 50
                           + System.Math.Max(0, RamGb) * 10
                           + System.Math.Max(0, GpuVramGb) * 100;
            if (BenchMeasured)
            {
                double gpu = System.Math.Max(0, GpuBandwidthGbs) * 10;
                if (GpuLinked && GpuLinkedCount > 1) gpu *= 1 + 0.5 * (GpuLinkedCount - 1);
                score += gpu
                         + System.Math.Max(0, CpuMultiMops)
                         + System.Math.Max(0, CpuSingleMops) * 4
                         + System.Math.Max(0, RamBandwidthGbs) * 20;
            }
            return (long)System.Math.Round(score);
        }
    }
}
