namespace EvmeRen.Models.Rig;

public sealed class RigBenchmark
{
    /// <summary>
    /// Cache format version; caches with another version are not usable.
    /// </summary>
    public const int CurrentVersion = 4;

    public int Version { get; set; }
    public double GpuBandwidthGbs { get; set; }

    /// <summary>GPU model string captured during the GPUs step.</summary>
    public string GpuPrimaryName { get; set; } = "";

    /// <summary>Second GPU bandwidth + name. <see cref="GpuCount"/> tells the
    /// reader how many GPUs to expect.</summary>
    public int GpuCount { get; set; }
    public double GpuSecondBandwidthGbs { get; set; }
    public string GpuSecondName { get; set; } = "";

    /// <summary>
    /// True when both GPUs were benched as one linked SLI / CrossFire pair.
    /// </summary>
    public bool GpuLinked { get; set; }

    /// <summary>
    /// Number of GPUs in the SLI / CrossFire chain when <see cref="GpuLinked"/>
    /// is true.
    /// </summary>
    public int GpuLinkedCount { get; set; }

    /// <summary>
    /// Empty when the GPUs are not linked.
    /// </summary>
    public string GpuLinkKind { get; set; } = "";
    public double CpuSingleMops { get; set; }
    public double CpuMultiMops { get; set; }
    public double RamBandwidthGbs { get; set; }
    public DateTime MeasuredUtc { get; set; }
    /// <summary>
    /// Identifies the hardware the results were measured on.
    /// </summary>
    public string HardwareFingerprint { get; set; } = "";
    /// <summary>
    /// False when the GPU step did not produce a measurement.
    /// </summary>
    public bool GpuMeasured { get; set; }
    /// <summary>
    /// Cached results count only at the current version with a positive multi-core CPU score; GPU
    /// fields may still be zero.
    /// </summary>
    public bool IsUsable => Version == CurrentVersion && CpuMultiMops > 0;
}
