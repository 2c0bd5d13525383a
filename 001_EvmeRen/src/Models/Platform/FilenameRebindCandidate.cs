namespace EvmeRen.Models.Platform
{
    /// <summary>
    /// A running exe whose file name matches a library game whose recorded exe is gone: the game
    /// has moved, and its exe path can be rebound to the new one.
    /// </summary>
    public sealed class FilenameRebindCandidate
    {
        public string GameId { get; init; } = string.Empty;
        public string NewExePath { get; init; } = string.Empty;
        public string OldPrimaryPath { get; init; } = string.Empty;
    }
}
