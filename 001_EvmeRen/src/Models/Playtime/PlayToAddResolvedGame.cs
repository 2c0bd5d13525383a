namespace EvmeRen.Models.Playtime
{
    /// <summary>
    /// An unmatched game resolved to store metadata and a downloaded cover, ready to be offered
    /// for adding to the library.
    /// </summary>
    public class PlayToAddResolvedGame
    {
        public string ExePath { get; set; } = string.Empty;
        public string ResolvedName { get; set; } = string.Empty;
        public string CoverLocalPath { get; set; } = string.Empty;
        public string Developer { get; set; } = string.Empty;
        public string Publisher { get; set; } = string.Empty;
        public string Genre { get; set; } = string.Empty;
        public int ReleaseYear { get; set; }
        public string Description { get; set; } = string.Empty;
        public string? SteamAppId { get; set; }
    }
}
