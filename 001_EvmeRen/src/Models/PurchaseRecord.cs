/*
 * Records one purchase: item details, credit cost, UTC time, the wallet balance after it and two
 * server fields. Cost, PurchaseDate and BalanceAfter are read-only mirrors of CostCredits,
 * PurchasedAt and WalletBalanceAfter, and each new record gets its own Guid.
 */
using System;

namespace EvmeRen.Models
{
    public class PurchaseRecord
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string ItemId { get; set; } = string.Empty;
        public string ItemName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public long CostCredits { get; set; }
        public long Cost => CostCredits; // Backward compatibility alias
        public DateTime PurchasedAt { get; set; } = DateTime.UtcNow;
        public DateTime PurchaseDate => PurchasedAt; // Backward compatibility alias
        public long BalanceAfter => WalletBalanceAfter; // Backward compatibility alias
        public long WalletBalanceAfter { get; set; }

        public long ServerId { get; set; } = 0;
        public string? ServerStatus { get; set; }
    }
}
