/*
 * Plain data holder for one row of a purchase-history list; every property is settable, and most
 * strings start empty so bindings show blanks instead of null.
 */
using System;

namespace EvmeRen.ViewModels
{
    /// <summary>
    /// Represents a single purchase history item for display in the list
    /// </summary>
    public class PurchaseHistoryItem
    {
        public string ItemId { get; set; } = string.Empty;
        public string ItemName { get; set; } = string.Empty;
        public long CostCredits { get; set; }
        public string PriceFormatted { get; set; } = string.Empty;
        public string PurchaseDate { get; set; } = string.Empty;
        public DateTime PurchasedAtUtc { get; set; }
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// Unlike the other strings, this stays null until it is assigned.
        /// </summary>
        public string ServerStatus { get; set; }
        public long ServerId { get; set; }
        public System.Windows.Media.Brush StatusBrush { get; set; } = System.Windows.Media.Brushes.Transparent;
    }
}
