namespace EvmeRen.Models.SaveBackup;

/// <summary>
/// One logical save root after token expansion (multi-location games use multiple instances).
/// </summary>
public class ResolvedSaveLocation
{
    /// <summary>
    /// Files belong to this one root only; ResolvedSaveSet.Files covers the whole set.
    /// </summary>
    public string TokenPattern { get; set; } = string.Empty;
    public string OriginalAbsolutePath { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "heuristic" until a stronger source is set.
    /// </summary>
    public string ReasonCode { get; set; } = "heuristic";
    public bool Trusted { get; set; }
    public List<ResolvedSaveFile> Files { get; set; } = new();
}
