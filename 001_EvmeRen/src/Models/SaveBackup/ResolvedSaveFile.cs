namespace EvmeRen.Models.SaveBackup;

/// <summary>
/// One save file found under a resolved save root: its absolute path, its path relative to that
/// root (the layout kept inside a snapshot), size and last write time.
/// </summary>
public class ResolvedSaveFile
{
    public string AbsolutePath { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public long Length { get; set; }
    public DateTime LastWriteUtc { get; set; }
}
