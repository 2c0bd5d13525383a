namespace EvmeRen.Helpers.Retro;

/// <summary>
/// Curated per-platform flavour entry: a flagship title and a short history text.
/// </summary>
public sealed class ConsoleFact
{
    /// <summary>
    /// Both default to empty, never null, when left out of the initializer.
    /// </summary>
    public string FlagshipTitle { get; init; } = string.Empty;
    public string History       { get; init; } = string.Empty;
}
