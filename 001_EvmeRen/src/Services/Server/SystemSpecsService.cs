namespace EvmeRen.Services.Server;

/// <summary>
/// Gathers this machine's hardware + OS. <see cref="GatherRig"/> returns the full spec sheet;
/// <see cref="Gather"/> flattens it into a compact <see cref="Specs"/> record (storage values
/// rounded to one decimal, drive count from the enumerated drives).
/// </summary>
public sealed class SystemSpecsService
{
    private readonly RigSpecsGatherer _gatherer = new();

    public EvmeRen.Models.Rig.RigSpecs GatherRig() => _gatherer.Gather();

    public Specs Gather()
    {
        var r = GatherRig();
        // Assumes Drives is non-null, unlike the null check in SerializeDrives.
        return new Specs(r.CpuName, r.GpuName, r.GpuVramGb, r.RamGb, r.RamSpeedMhz, r.RamType,
                         r.Windows, Math.Round(r.StorageUsedGb, 1), Math.Round(r.StorageTotalGb, 1),
                         r.Drives.Count);
    }

    public sealed record Specs(string Cpu, string Gpu, double GpuVramGb, double RamGb, int RamSpeedMhz, string RamType, string Windows, double StorageUsedGb, double StorageTotalGb, int DriveCount);
}
