/*
 * Global save-backup settings with per-game overrides keyed by string; RetentionCount defaults to
 * 10.
 */
namespace EvmeRen.Models.SaveBackup;

public class SaveBackupConfig
{
    public bool Enabled { get; set; } = true;
    public int RetentionCount { get; set; } = 10;
    public bool ShareSaveLocations { get; set; } = true;
    public Dictionary<string, EvmeRenBackupSetting> PerGame { get; set; } = new();
}
