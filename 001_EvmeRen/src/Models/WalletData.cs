/*
 * Holds persisted wallet state: a spendable Balance, a rollover bank, daily earning totals keyed
 * by a date string, lifetime totals, and unlocked feature ids. LifetimeGameAwardedIds is a set and
 * drops duplicates, unlike UnlockedFeatureIds, which is a list. The date fields are plain strings,
 * so their format is whatever their writer uses.
 */
using System;
using System.Collections.Generic;

namespace EvmeRen.Models
{
    public class WalletData
    {
        public string SchemaVersion { get; set; } = "1.1";
        public string LastRolloverPayoutDate { get; set; } = string.Empty;

        // Daily CR budget
        public string DailyCRDate { get; set; } = string.Empty;
        public long DailyCREarned { get; set; } = 0;
        public long DailyRolloverInflow { get; set; } = 0;

        // Rollover bank
        public long RolloverBank { get; set; } = 0;

        // Spendable balance
        public long Balance { get; set; } = 0;

        // Backward compatibility aliases
        public long CurrentCredits => Balance;
        /// <summary>
        /// CurrentCredits, TotalCreditsSpent and TotalCreditsEarned are read-only mirrors, so only
        /// Balance, AllTimeSpent and AllTimeEarned hold values.
        /// </summary>
        public long AllTimeEarned { get; set; } = 0;
        public long AllTimeSpent { get; set; } = 0;
        public long TotalCreditsSpent => AllTimeSpent;
        public long TotalCreditsEarned => AllTimeEarned;

        public DateTime LastActivity { get; set; } = DateTime.UtcNow;

        // Unlocked feature IDs
        public List<string> UnlockedFeatureIds { get; set; } = new List<string>();

        // Explicitly initialised so the set is never null
        public HashSet<string> LifetimeGameAwardedIds { get; set; } = new HashSet<string>();

        public DateTime LastModifiedAt { get; set; } = DateTime.UtcNow;
    }
}
