namespace EvmeRen.Models
{
    /// <summary>
    /// One row of a storefront search: the store it came from, the store's own id, the name and
    /// an optional thumbnail.
    /// </summary>
    public class GameSearchHit
    {
        public GameStorefront Storefront { get; set; }
        public string ExternalId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? ThumbnailUrl { get; set; }
    }

    /// <summary>
    /// Store metadata for one game, as fetched from a storefront's details endpoint.
    /// </summary>
    public class GameMetadataResult
    {
        public string Type { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Developer { get; set; } = string.Empty;
        public string Publisher { get; set; } = string.Empty;
        public string Genre { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public DateTime? ReleaseDate { get; set; }
        public string? CoverImageUrl { get; set; }
        public List<string> Categories { get; } = new();
    }
}
