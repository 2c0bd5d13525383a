/*
 * Summary of one backup snapshot folder: its path, UTC timestamp, file count and size.
 */
namespace EvmeRen.Models.SaveBackup;

public class SaveSnapshotInfo
{
    public string FolderPath { get; set; } = string.Empty;
    public DateTime TimestampUtc { get; set; }
    public int FileCount { get; set; }
    public long TotalBytes { get; set; }
}
