/*
 * Describes one purchasable store item with its credit price, category, card extras and
 * availability flags, and Icon derives a display glyph from the category. Price is a read-only
 * mirror of PriceCredits, so only PriceCredits can be set. Nothing in the class ties SoldOut,
 * ComingSoon or IsConsumable to the price.
 */
namespace EvmeRen.Models
{
    // ======================= STORE ITEM =======================
    public class StoreItem
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string? PreviewImagePath { get; set; } = null;  // Optional - crossfade preview for Backgrounds category
        public string? ArtworkResourceKey { get; set; } = null; // Optional - thumbnail PNG resource path, used by Artifacts category
        public long PriceCredits { get; set; }
        public long Price => PriceCredits; // Backward compatibility alias
        public StoreCategory Category { get; set; }
        public bool IsConsumable { get; set; } = false; // Fireworks, etc.
        public string FeatureFlagId { get; set; } = string.Empty;
        public string? BadgeLabel { get; set; }    // "NEW", "POPULAR", "LIMITED"
        public string[]? Features { get; set; }    // Bullet points shown on card
        public string? Requirements { get; set; }  // e.g. "Requires Level 5"
        public bool IsFeatured { get; set; } = false; // Highlighted pack/hero
        public bool SoldOut { get; set; } = false;
        public bool ComingSoon { get; set; } = false;
        public bool IsNagPaywallEnabled { get; set; } = false;
        public int NagIntervalSeconds { get; set; } = 300;

        public bool ProDiscountApplied { get; set; } = false;
        public int RequiredPrestige { get; set; } = 0;
        /// <summary>
        /// PriceTokens and RequiredPrestige default to 0. The class never applies
        /// ProDiscountApplied to PriceCredits, so any discount must already be in the stored price.
        /// </summary>
        public long PriceTokens { get; set; } = 0;

        /// <summary>
        /// Every listed category gets its own glyph, except that Backgrounds and ColorPicker share
        /// the palette. Any category not listed falls to the same mask glyph as Themes.
        /// </summary>
        public string Icon => Category switch
        {
            StoreCategory.Pages => "📄",
            StoreCategory.Backgrounds => "🎨",
            StoreCategory.Themes => "🎭",
            StoreCategory.Integrations => "🔗",
            StoreCategory.Analytics => "📊",
            StoreCategory.Profile => "👤",
            StoreCategory.Utilities => "🔧",
            StoreCategory.Cosmetics => "✨",
            StoreCategory.Career => "🏆",
            StoreCategory.ColorPicker => "🎨",
            StoreCategory.LoadingWindow => "⏳",
            StoreCategory.Startup => "🚀",
            StoreCategory.Filters => "🔍",
            StoreCategory.Boosts => "⚡",
            StoreCategory.Social => "👥",
            StoreCategory.Artifacts => "🗿",
            _ => "🎭"
        };
    }
}
