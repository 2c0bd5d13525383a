using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using EvmeRen.Models.Rig;
using EvmeRen.Services.Rig;

namespace EvmeRen.Services.Server;

/// <summary>
/// Reads this machine's hardware and OS into a <see cref="RigSpecs"/>: CPU, GPUs, RAM, Windows,
/// motherboard and drives from WMI, the devices through <see cref="RigDevicesGatherer"/>, the
/// machine's identity through <see cref="DeviceIdentityGatherer"/>, and the stored benchmark
/// figures when they were measured on this same hardware. Every part fails soft: what can't be
/// read stays empty or zero.
/// </summary>
public sealed class RigSpecsGatherer
{
    public RigSpecs Gather()
    {
        var rig = new RigSpecs { UpdatedUtc = DateTime.UtcNow };
        Try(() => ReadCpu(rig));
        Try(() => ReadGpus(rig));
        Try(() => ReadRam(rig));
        Try(() => ReadOs(rig));
        Try(() => ReadBoard(rig));
        Try(() => ReadDrives(rig));
        Try(() => new RigDevicesGatherer().Gather(rig));
        Try(() => new DeviceIdentityGatherer().Gather(rig));
        Try(() => ApplyStoredBenchmark(rig));
        return rig;
    }

    private static void Try(Action a)
    {
        try { a(); } catch { }
    }

    private static IEnumerable<ManagementObject> Query(string wql, string? scope = null)
    {
        using var s = scope == null ? new ManagementObjectSearcher(wql) : new ManagementObjectSearcher(scope, wql);
        foreach (ManagementObject o in s.Get()) yield return o;
    }

    private static string Str(ManagementObject o, string name)
    {
        try { return CleanName(o[name]?.ToString() ?? ""); } catch { return ""; }
    }

    private static long Num(ManagementObject o, string name)
    {
        try { return o[name] == null ? 0 : Convert.ToInt64(o[name], CultureInfo.InvariantCulture); } catch { return 0; }
    }

    private static void ReadCpu(RigSpecs rig)
    {
        foreach (var o in Query("SELECT Name, Manufacturer, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor"))
        {
            // Several sockets add up their cores; the name and vendor come from the first.
            if (rig.CpuName.Length == 0)
            {
                rig.CpuName = Str(o, "Name");
                rig.CpuVendor = VendorOf(Str(o, "Manufacturer"));
                rig.CpuBaseClockGhz = Math.Round(Num(o, "MaxClockSpeed") / 1000.0, 2);
                rig.CpuMaxClockGhz = rig.CpuBaseClockGhz;
            }
            rig.CpuCores += (int)Num(o, "NumberOfCores");
            rig.CpuThreads += (int)Num(o, "NumberOfLogicalProcessors");
        }
    }

    private static readonly Regex NotAGamingGpu = new(@"Microsoft Basic|Remote Display|Virtual|Parsec|Meta Virtual|Citrix|VMware|Hyper-V", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static void ReadGpus(RigSpecs rig)
    {
        var gpus = new List<(string Name, string Vendor, double VramGb, string Driver)>();
        foreach (var o in Query("SELECT Name, AdapterCompatibility, AdapterRAM, DriverVersion FROM Win32_VideoController"))
        {
            var name = Str(o, "Name");
            if (name.Length == 0 || NotAGamingGpu.IsMatch(name)) continue;
            gpus.Add((name, VendorOf(Str(o, "AdapterCompatibility") + " " + name), Num(o, "AdapterRAM") / 1073741824.0, Str(o, "DriverVersion")));
        }
        // The card with the most memory is the primary one.
        gpus.Sort((a, b) => b.VramGb.CompareTo(a.VramGb));
        rig.GpuCount = gpus.Count;
        if (gpus.Count > 0)
        {
            rig.GpuName = gpus[0].Name;
            rig.GpuVendor = gpus[0].Vendor;
            rig.GpuVramGb = Math.Round(gpus[0].VramGb);
            rig.GpuDriver = gpus[0].Driver;
        }
        if (gpus.Count > 1) rig.GpuSecondName = gpus[1].Name;
        try
        {
            var link = GpuLinkDetector.Detect(gpus.Count);
            rig.GpuLinked = link.Linked;
            rig.GpuLinkKind = link.Kind ?? "";
            rig.GpuLinkedCount = link.LinkedGpuCount;
        }
        catch { }
    }

    private static void ReadRam(RigSpecs rig)
    {
        long bytes = 0;
        foreach (var o in Query("SELECT Capacity, ConfiguredClockSpeed, Speed, SMBIOSMemoryType, Manufacturer, PartNumber FROM Win32_PhysicalMemory"))
        {
            bytes += Num(o, "Capacity");
            rig.RamSlotsUsed++;
            var speed = (int)Num(o, "ConfiguredClockSpeed");
            if (speed <= 0) speed = (int)Num(o, "Speed");
            if (speed > rig.RamSpeedMhz) rig.RamSpeedMhz = speed;
            if (rig.RamType.Length == 0) rig.RamType = MemoryType((int)Num(o, "SMBIOSMemoryType"));
            if (rig.RamBrand.Length == 0) rig.RamBrand = Str(o, "Manufacturer");
            if (rig.RamPartNumber.Length == 0) rig.RamPartNumber = Str(o, "PartNumber");
        }
        rig.RamGb = Math.Round(bytes / 1073741824.0);
        foreach (var o in Query("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray"))
            rig.RamSlotsTotal += (int)Num(o, "MemoryDevices");
    }

    /// <summary>SMBIOS memory type codes to their names; unknown codes give "".</summary>
    public static string MemoryType(int smbios) => smbios switch
    {
        20 => "DDR",
        21 => "DDR2",
        24 => "DDR3",
        26 => "DDR4",
        27 => "LPDDR",
        28 => "LPDDR2",
        29 => "LPDDR3",
        30 => "LPDDR4",
        34 => "DDR5",
        35 => "LPDDR5",
        _ => "",
    };

    private static void ReadOs(RigSpecs rig)
    {
        foreach (var o in Query("SELECT Caption, BuildNumber FROM Win32_OperatingSystem"))
        {
            rig.Windows = Str(o, "Caption").Replace("Microsoft ", "");
            rig.WindowsBuild = Str(o, "BuildNumber");
            return;
        }
    }

    private static void ReadBoard(RigSpecs rig)
    {
        foreach (var o in Query("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
        {
            rig.Motherboard = (Str(o, "Manufacturer") + " " + Str(o, "Product")).Trim();
            return;
        }
    }

    /// <summary>Each physical disk with the letters of its volumes and their size and use.</summary>
    private static void ReadDrives(RigSpecs rig)
    {
        foreach (var disk in Query("SELECT DeviceID, Model, Size, InterfaceType FROM Win32_DiskDrive"))
        {
            var drive = new RigDrive { Model = Str(disk, "Model") };
            var model = drive.Model.ToUpperInvariant();
            drive.Kind = model.Contains("NVME") ? "NVMe SSD" : model.Contains("SSD") ? "SSD"
                : Str(disk, "InterfaceType").Equals("USB", StringComparison.OrdinalIgnoreCase) ? "USB" : "HDD";
            var letters = new List<string>();
            var id = disk["DeviceID"]?.ToString()?.Replace("\\", "\\\\") ?? "";
            foreach (var part in Query($"ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{id}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition"))
                foreach (var vol in Query($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{part["DeviceID"]}'}} WHERE AssocClass=Win32_LogicalDiskToPartition"))
                {
                    letters.Add(vol["DeviceID"]?.ToString() ?? "");
                    var size = Num(vol, "Size") / 1e9;
                    drive.TotalGb += size;
                    drive.UsedGb += size - Num(vol, "FreeSpace") / 1e9;
                }
            // A disk without a mounted volume still counts with its raw size.
            if (drive.TotalGb <= 0) drive.TotalGb = Num(disk, "Size") / 1e9;
            drive.Letters = string.Join(" ", letters.Where(l => l.Length > 0));
            rig.Drives.Add(drive);
        }
        rig.Drives.Sort((a, b) => string.CompareOrdinal(SortKey(a), SortKey(b)));
    }

    private static string SortKey(RigDrive d) => d.Letters.Length == 0 ? "~" + d.Model : d.Letters;

    private static void ApplyStoredBenchmark(RigSpecs rig)
    {
        var fingerprint = BuildFingerprint(rig);
        var bench = RigBenchmarkService.PeekCachedAsync().GetAwaiter().GetResult();
        if (bench == null || !bench.IsUsable || bench.HardwareFingerprint != fingerprint) return;
        rig.GpuBandwidthGbs = bench.GpuBandwidthGbs;
        rig.CpuSingleMops = bench.CpuSingleMops;
        rig.CpuMultiMops = bench.CpuMultiMops;
        rig.RamBandwidthGbs = bench.RamBandwidthGbs;
        rig.GpuSecondBandwidthGbs = bench.GpuSecondBandwidthGbs;
        if (bench.GpuLinked)
        {
            rig.GpuLinked = true;
            rig.GpuLinkedCount = bench.GpuLinkedCount;
            if (bench.GpuLinkKind.Length > 0) rig.GpuLinkKind = bench.GpuLinkKind;
        }
        rig.BenchMeasured = bench.GpuMeasured && bench.CpuMultiMops > 0;
    }

    /// <summary>
    /// Identifies the hardware a benchmark ran on: CPU, thread count, GPUs, RAM size and speed.
    /// Names compare case-insensitively and blank parts still take their place, so the same
    /// machine always gives the same 16 hex digits and any change of those parts a new one.
    /// </summary>
    public static string BuildFingerprint(RigSpecs specs)
    {
        if (specs == null) return "";
        var key = string.Join("|",
            specs.CpuName.Trim().ToUpperInvariant(),
            specs.CpuThreads.ToString(CultureInfo.InvariantCulture),
            specs.GpuName.Trim().ToUpperInvariant(),
            specs.GpuSecondName.Trim().ToUpperInvariant(),
            specs.GpuCount.ToString(CultureInfo.InvariantCulture),
            specs.RamGb.ToString("0", CultureInfo.InvariantCulture),
            specs.RamSpeedMhz.ToString(CultureInfo.InvariantCulture));
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        return Convert.ToHexString(hash, 0, 8);
    }

    private static readonly Regex Marks = new(@"\((R|TM|C)\)|®|™", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// A hardware name as WMI gives it, made readable: trademark marks dropped, "CPU @ 3.60GHz"
    /// tails cut, runs of spaces collapsed and the ends trimmed. Null gives "".
    /// </summary>
    public static string CleanName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var s = Marks.Replace(raw, "");
        var at = s.IndexOf(" @ ", StringComparison.Ordinal);
        if (at > 0) s = s[..at];
        s = Regex.Replace(s, @"\s+CPU\s*$", "", RegexOptions.IgnoreCase);
        return Spaces.Replace(s, " ").Trim();
    }

    private static string VendorOf(string text)
    {
        var t = text.ToUpperInvariant();
        if (t.Contains("NVIDIA")) return "NVIDIA";
        if (t.Contains("AMD") || t.Contains("ADVANCED MICRO") || t.Contains("ATI ") || t.Contains("RADEON")) return "AMD";
        if (t.Contains("INTEL")) return "Intel";
        if (t.Contains("QUALCOMM")) return "Qualcomm";
        return CleanName(text.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault());
    }
}
