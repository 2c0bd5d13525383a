using System.Collections.Generic;

namespace EvmeRen.Services.Economy
{
    /// <summary>
    /// Represents the purchase status of a store item for a user
    /// </summary>
    public class ItemPurchaseStatus
    {
        /// <summary>
        /// Whether the item is available in the store
        /// </summary>
        public bool IsAvailable { get; set; }
        
        /// <summary>
        /// Whether the user has already purchased this item
        /// </summary>
        public bool IsPurchased { get; set; }
        
        /// <summary>
        /// Whether the user can afford to purchase this item
        /// </summary>
        public bool CanAfford { get; set; }
        
        /// <summary>
        /// Human-readable status message
        /// </summary>
        public string Status { get; set; } = string.Empty;
        
        /// <summary>
        /// Current wallet balance
        /// </summary>
        public long CurrentBalance { get; set; }
        
        /// <summary>
        /// Item price in credits
        /// </summary>
        public long Price { get; set; }
    }

    /// <summary>
    /// Represents a summary of items across all categories
    /// </summary>
    public class CategorySummary
    {
        /// <summary>
        /// Dictionary of categories and their item counts
        /// </summary>
        public Dictionary<Models.StoreCategory, CategoryInfo> Categories { get; set; } = new();
        
        /// <summary>
        /// Total number of items across all categories
        /// </summary>
        public int TotalItems { get; set; }
        
        /// <summary>
        /// Total number of purchased items
        /// </summary>
        public int TotalPurchased { get; set; }
        
        /// <summary>
        /// Total number of available items
        /// </summary>
        public int TotalAvailable { get; set; }
    }

    /// <summary>
    /// Information about a specific category
    /// </summary>
    public class CategoryInfo
    {
        /// <summary>
        /// Total number of items in this category
        /// </summary>
        public int TotalItems { get; set; }
        
        /// <summary>
        /// Number of purchased items in this category
        /// </summary>
        public int PurchasedItems { get; set; }
        
        /// <summary>
        /// Number of available items in this category
        /// </summary>
        public int AvailableItems { get; set; }
        
        /// <summary>
        /// Completion percentage for this category (0-100)
        /// </summary>
        public double CompletionPercentage => TotalItems > 0 ? (double)PurchasedItems / TotalItems * 100 : 0;
    }

}
