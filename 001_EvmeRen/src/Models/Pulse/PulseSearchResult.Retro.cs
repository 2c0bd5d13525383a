namespace EvmeRen.Models.Pulse;

public sealed partial class PulseSearchResult
{
    /// <summary>The ROM entry for results from the retro collection; null otherwise.</summary>
    public Retro.RetroGame? RetroGame { get; set; }
}
