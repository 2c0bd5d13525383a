namespace EvmeRen.Models.Platform;

/// <summary>
/// One entry of the server's non-game blocklist: either a store id (Platform + AppId) or a
/// normalized product/company signature, with the title shown for it.
/// </summary>
public sealed class NonGameBlocklistEntry
{
    public string Kind { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string AppId { get; set; } = string.Empty;
    public string NormProduct { get; set; } = string.Empty;
    public string NormCompany { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
}
