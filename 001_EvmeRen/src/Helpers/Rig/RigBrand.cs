namespace EvmeRen.Helpers.Rig;

/// <summary>
/// One brand of <see cref="RigBrandCatalog.All"/>: the bundled logo's base name, an optional wide
/// variant, and the upper-case needles that recognise it in a hardware name.
/// </summary>
public sealed class RigBrand
{
    public string File { get; init; } = "";
    public string? Wide { get; init; }
    /// <summary>Substrings of the whole upper-cased name.</summary>
    public string[] Contains { get; init; } = [];
    /// <summary>Whole tokens of the name.</summary>
    public string[] Words { get; init; } = [];
    /// <summary>Starts of a bare part-number token.</summary>
    public string[] ModelPrefixes { get; init; } = [];
}
