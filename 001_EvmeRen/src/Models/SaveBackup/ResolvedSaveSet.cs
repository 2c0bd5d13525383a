/*
 * Result of resolving a game's saves: root and display paths, a reason code, truncation and
 * cloud-only flags, file and byte totals, the flat file list and any per-location groupings.
 */
namespace EvmeRen.Models.SaveBackup;

public class ResolvedSaveSet
{
    public string? RootPath { get; set; }
    public string? SourceDisplayPath { get; set; }
    public string ReasonCode { get; set; } = "none";
    public bool Truncated { get; set; }
    public bool CloudOnlyNoLocalSave { get; set; }
    public int TotalFileCount { get; set; }
    public long TotalBytes { get; set; }

    public List<ResolvedSaveFile> Files { get; set; } = new();

    /// <summary>
    /// Present when resolution expanded multiple logical roots.
    /// </summary>
    public List<ResolvedSaveLocation> Locations { get; set; } = new();
}
