namespace EvmeRen.Models.SaveBackup;

/// <summary>
/// manifest.json inside a snapshot folder. Schema 1 held one source folder (SourcePath, files at
/// the snapshot root); schema 2 lists every location, each copied into its own subfolder, plus
/// any registry keys exported beside them.
/// </summary>
public class SaveBackupManifest
{
    public int SchemaVersion { get; set; } = 2;
    public string GameId { get; set; } = string.Empty;
    public string GameName { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public string? SourcePath { get; set; }
    public string ReasonCode { get; set; } = string.Empty;
    public int FileCount { get; set; }
    public long TotalBytes { get; set; }
    public string? Signature { get; set; }
    public List<SaveBackupLocationEntry> Locations { get; set; } = new();
    /// <summary>Registry keys exported as .reg files into the "registry" subfolder, in file order.</summary>
    public List<string> RegistryKeys { get; set; } = new();
}
