/*
 * Describes one snapshot sub-folder: its source path, the token pattern, kind and reason code from
 * resolution, and its file count and byte total.
 */
namespace EvmeRen.Models.SaveBackup;

/// <summary>
/// One on-disk sub-folder in a backup snapshot.
/// </summary>
public class SaveBackupLocationEntry
{
    public string Subfolder { get; set; } = string.Empty;
    public string OriginalAbsolutePath { get; set; } = string.Empty;
    public string TokenPattern { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string ReasonCode { get; set; } = string.Empty;
    public int FileCount { get; set; }
    public long TotalBytes { get; set; }
}
