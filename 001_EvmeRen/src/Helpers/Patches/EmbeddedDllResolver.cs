namespace EvmeRen.Helpers.Patches;

/// <summary>
/// Resolves the native libraries the program carries; ExtractVcLtl marks the VC-LTL runtime for
/// extraction.
/// </summary>
public static class EmbeddedDllResolver
{
    public static bool ExtractVcLtl { get; set; }
}
