/*
 * Outcome of a restore; Status starts as "error" unless it is set.
 */
namespace EvmeRen.Models.SaveBackup;

public class SaveRestoreResult
{
    public string Status { get; set; } = "error";
    public int FilesRestored { get; set; }
    public string? SourcePath { get; set; }
    public string? PreRestoreSnapshotPath { get; set; }
}
