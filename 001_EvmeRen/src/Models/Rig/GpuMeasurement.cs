namespace EvmeRen.Models.Rig;

/// <summary>
/// One GPU's measured + identified properties as captured by the benchmark's GPUs
/// step.
/// </summary>
public sealed class GpuMeasurement
{
    public string Name { get; set; } = "";
    public uint VendorId { get; set; }
    public uint DeviceId { get; set; }
    public double VramGb { get; set; }
    public double BandwidthGbs { get; set; }

    /// <summary>
    /// Zero bandwidth means the GPU was identified but not benchmarked.
    /// </summary>
    public bool Measured => BandwidthGbs > 0;
    /// <summary>
    /// PCI vendor IDs decide the brand, not the Name string.
    /// </summary>
    public bool IsNvidia => VendorId == 0x10DE;
    public bool IsAmd => VendorId == 0x1002;
    public bool IsIntel => VendorId == 0x8086;
}
