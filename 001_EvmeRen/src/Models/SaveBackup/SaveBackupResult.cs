namespace EvmeRen.Models.SaveBackup;

/// <summary>
/// Outcome of one automatic backup after a play session. Status is "ok", "no_saves_found" or
/// "error".
/// </summary>
public class SaveBackupResult
{
    public string GameId { get; set; } = string.Empty;
    public string GameName { get; set; } = string.Empty;
    public string Status { get; set; } = "error";
    public int FileCount { get; set; }
    public string? SnapshotPath { get; set; }
    public string? SourcePath { get; set; }
    public string? CoverPath { get; set; }
}
