namespace EvmeRen.ViewModels
{
    /// <summary>
    /// Represents a single store item for display in lists
    /// </summary>
    public class StoreItemViewModel
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string PriceFormatted { get; set; } = string.Empty;
        public string CategoryLabel { get; set; } = string.Empty;
        public string CategoryIcon { get; set; } = string.Empty;
        public bool IsPurchased { get; set; }
        public bool IsProUnlock { get; set; }
        public string BadgeLabel { get; set; } = string.Empty;
        public System.Windows.Media.ImageSource ArtworkImage { get; set; }
        public string ThumbnailPath { get; set; } = string.Empty;
        public string BuyButtonText { get; set; } = string.Empty;
        public bool IsSoldOut { get; set; }
        public bool IsComingSoon { get; set; }
        public bool IsProDiscounted { get; set; }
        public bool IsProBuyToOwn { get; set; }

        // Prestige — IsPrestigeLocked = the user's cached rank is below the requirement;
        // PrestigeRequirementText is the formatted requirement string for the card's lock pill.
        public int RequiredPrestige { get; set; }
        public bool IsPrestigeLocked { get; set; }
        public string PrestigeRequirementText { get; set; } = string.Empty;

        // Tokens — non-CR price for the item. The regular PriceFormatted/BuyButtonText path
        // stays credit-only; these let the grid decide whether — and for how much — the
        // current user can redeem this item. TokenPriceText is pre-formatted for the pill/tooltip.
        public long PriceTokens { get; set; }
        public string TokenPriceText { get; set; } = string.Empty;
        public bool IsTokenRedeemable { get; set; }
    }
}
