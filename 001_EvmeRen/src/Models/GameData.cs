namespace EvmeRen.Models
{
    /// <summary>
    /// How a game's completed status was set.
    /// </summary>
    public enum CompletionSource
    {
        Manual,
        AutoDetected,
        SearchAdded,
        CrowdVerified,
    }

    /// <summary>
    /// Platform grouping used for completions.
    /// </summary>
    public enum CompletionCategory
    {
        PcConsole,
        Handheld,
        Vr,
        Retro,
        CouchCoOp,
    }

    /// <summary>
    /// How game art is arranged on a collage tile.
    /// </summary>
    public enum GameArtCollageLayout
    {
        None,
        Hero,
        Mosaic,
        Single,
    }
}
