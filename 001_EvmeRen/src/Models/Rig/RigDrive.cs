/*
 * Holds one drive's capacity and usage in gigabytes and derives free space, a used percentage and
 * display strings from those two stored figures.
 */
namespace EvmeRen.Models.Rig;

public sealed class RigDrive
{
    public string Model { get; set; } = "";
    public string Letters { get; set; } = "";
    public string Kind { get; set; } = "";
    public double TotalGb { get; set; }
    public double UsedGb { get; set; }
    public double FreeGb => Math.Max(0, TotalGb - UsedGb);
    /// <summary>
    /// Clamped to 0–100, so UsedGb above TotalGb shows 100; a zero or negative total returns 0
    /// instead of dividing by zero.
    /// </summary>
    public double UsedPercent => TotalGb <= 0 ? 0 : Math.Min(100, Math.Max(0, (UsedGb / TotalGb) * 100.0));
    public string TotalDisplay => FormatSize(TotalGb);
    public string UsedDisplay => FormatSize(UsedGb);
    public string FreeDisplay => FormatSize(FreeGb);

    /// <summary>
    /// Steps are decimal (1000): 1500 gives "1.50 TB", 0.5 gives "500.00 MB", and zero or below
    /// gives a dash.
    /// </summary>
    public static string FormatSize(double gb)
    {
        if (gb <= 0) return "—";
        if (gb >= 1000) return (gb / 1000.0).ToString("0.00") + " TB";
        if (gb >= 1) return gb.ToString("0.00") + " GB";
        return (gb * 1000.0).ToString("0.00") + " MB";
    }
}
