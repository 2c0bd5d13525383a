namespace EvmeRen.Models.Platform;

/// <summary>
/// The VERSIONINFO signature of a game's executable: the raw product / company / copyright /
/// description strings and the normalized product and company tokens used for matching.
/// </summary>
public sealed class ExeIdentity
{
    public string ExePath { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string LegalCopyright { get; set; } = string.Empty;
    public string FileDescription { get; set; } = string.Empty;
    public string NormalizedProduct { get; set; } = string.Empty;
    public string NormalizedCompany { get; set; } = string.Empty;

    /// <summary>True when both a normalized product and a normalized company were read.</summary>
    public bool HasSignature => NormalizedProduct.Length > 0 && NormalizedCompany.Length > 0;
}
