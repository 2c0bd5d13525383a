namespace EvmeRen.Models
{
    /// <summary>
    /// The art a game's Now Playing backdrop shows: the local image files to lay out (one for
    /// Hero and Single, one per column for Mosaic) and an optional logo watermark.
    /// </summary>
    public sealed class GameArtCollagePlan
    {
        /// <summary>The key of the game the plan was built for; stale plans are dropped by it.</summary>
        public string GameKey { get; init; } = string.Empty;
        public GameArtCollageLayout Layout { get; init; } = GameArtCollageLayout.None;
        public IReadOnlyList<string> Panels { get; init; } = Array.Empty<string>();
        public string? LogoPath { get; init; }
        public bool HasArt => Layout != GameArtCollageLayout.None && Panels.Count > 0;
    }
}
