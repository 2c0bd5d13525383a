namespace EvmeRen.Models.Platform
{
    /// <summary>
    /// One folder of a games drive classified by the drive scanner: the store marker found in it,
    /// the store ids read from that marker, the executable picked as the game's, the display name
    /// and whether the folder was confirmed to hold a game.
    /// </summary>
    public class GamesFolderCandidate
    {
        public string Name { get; set; } = string.Empty;
        public string FolderPath { get; set; } = string.Empty;
        public GamesFolderMarker Marker { get; set; }
        public string SteamAppId { get; set; } = string.Empty;
        public long GogGameId { get; set; }
        public string EpicAppName { get; set; } = string.Empty;
        /// <summary>Empty, never null, when no executable was found.</summary>
        public string BestExePath { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string PublisherHint { get; set; } = string.Empty;
        public bool IsConfirmedGame { get; set; }
        /// <summary>The store title the folder was confirmed against, when there was one.</summary>
        public string MatchedTitle { get; set; } = string.Empty;
    }
}
