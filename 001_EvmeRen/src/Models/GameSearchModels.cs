using System.Collections.Generic;

namespace EvmeRen.Models
{
    /// <summary>One result of a store search (Steam, Epic, GOG): enough to show it and fetch its details.</summary>
    public class GameSearchHit
    {
        public GameStorefront Storefront { get; set; }
        /// <summary>The store's own id for the game (Steam app id, Epic namespace, GOG product id).</summary>
        public string ExternalId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? ThumbnailUrl { get; set; }
    }

    /// <summary>A game's details as a store or catalog reports them; blank strings and a null date mean unknown.</summary>
    public class GameMetadataResult
    {
        /// <summary>The store's kind of entry, e.g. Steam's "game" or "dlc".</summary>
        public string Type { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Developer { get; set; } = string.Empty;
        public string Publisher { get; set; } = string.Empty;
        public string Genre { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public DateTime? ReleaseDate { get; set; }
        public string? CoverImageUrl { get; set; }
        /// <summary>Store feature labels ("Single-player", "Online Co-op", ...).</summary>
        public List<string> Categories { get; set; } = new List<string>();
    }
}
