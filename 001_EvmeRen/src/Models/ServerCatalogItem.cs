/*
 * Describes one catalogue entry with a key, display text, a price in CR, a level requirement and
 * presentation flags. Fields left unset keep their defaults: available, not coming soon, level 1,
 * no nag paywall and a nag interval of 300 seconds.
 */
namespace EvmeRen.Models
{
    public class ServerCatalogItem
    {
        public string Key { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public long PriceCr { get; set; }
        public bool IsAvailable { get; set; } = true;
        public bool IsComingSoon { get; set; } = false;
        public int RequiredLevel { get; set; } = 1;
        public string? ImageUrl { get; set; }
        public string? BadgeLabel { get; set; }
        public string[]? Features { get; set; }
        public bool IsFeatured { get; set; } = false;
        public int SortOrder { get; set; } = 0;
        public bool IsNagPaywallEnabled { get; set; } = false;
        public int NagIntervalSeconds { get; set; } = 300;
    }
}
