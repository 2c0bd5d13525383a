using System;

namespace EvmeRen.Models
{
    /// <summary>
    /// A wishlist entry; Id is a 32-character hex Guid with no dashes, generated once per new
    /// instance.
    /// </summary>
    public class WishlistGame
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Title { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
        public string StoreUrl { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public double? MainStoryHours { get; set; }
        public DateTime AddedUtc { get; set; } = DateTime.UtcNow;
        public string NormalizedTitle { get; set; } = string.Empty;
        /// <summary>
        /// ExternalStore and ExternalId are read together; an empty ExternalStore leaves ExternalId
        /// with no store to resolve against.
        /// </summary>
        public string ExternalStore { get; set; } = string.Empty;   // "steam", "xbox", "rawg", "manual"
        public string ExternalId { get; set; } = string.Empty;       // Steam appId, Xbox titleId, etc.
        public string ThumbnailPath { get; set; } = string.Empty;    // cached art URL or local copy path

        // Price tracking - nullable so existing wishlist entries deserialise cleanly.
        public int? TargetPriceCents { get; set; }
        /// <summary>
        /// All prices are in whole cents; null means no price has been seen yet rather than a price
        /// of zero.
        /// </summary>
        public int? LastSeenPriceCents { get; set; }
        public DateTime? LastPriceCheckUtc { get; set; }
        /// <summary>
        /// Holds the price that last raised an alert, so the same price can be told apart from a
        /// new lower one.
        /// </summary>
        public int? AlertedAtPriceCents { get; set; }
        public string LastSeenStore { get; set; } = string.Empty;

        /// <summary>
        /// Empty for manual entries, so an empty value must not be treated as a link to a library
        /// game.
        /// </summary>
        public string SourceGameId { get; set; } = string.Empty; // GameInfo.UniqueID when added from Library; empty when manual
        public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    }
}
