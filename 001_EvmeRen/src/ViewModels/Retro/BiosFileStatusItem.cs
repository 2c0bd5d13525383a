using EvmeRen.Models.Retro;

namespace EvmeRen.ViewModels.Retro;

/// <summary>One row of the BIOS check list: the file, its MD5s and a status dot.</summary>
public class BiosFileStatusItem
{
    public string FileName { get; set; } = string.Empty;
    public string? ExpectedMd5 { get; set; }
    public string ActualMd5 { get; set; } = "—";
    public BiosStatus Status { get; set; }
    public string StatusDot { get; set; } = string.Empty;

    /// <summary>The row text of the dialog's plain list.</summary>
    public override string ToString() => $"{StatusDot}  {FileName}  ({Status})";
}
