/*
 * Event payloads for currency awards: one per award with balances, amounts and flags describing
 * its kind, and one summarizing a finished batch by count and totals.
 */
using System;

namespace EvmeRen.Models
{
    public class PointsAwardedEventArgs : EventArgs
    {
        public ActivityType ActivityType { get; set; }
        public string ActivityName { get; set; } = string.Empty;
        public long GameScore { get; set; }
        public long WalletBalance { get; set; }
        public long GameScoreAwarded { get; set; }
        public long WalletAwarded { get; set; }
        public long XPAwarded { get; set; }
        public long HeldCr { get; set; }
        public string Detail { get; set; }
        public string Context { get; set; }
        /// <summary>
        /// The Is* flags and Silent are independent booleans, so one event can be marked as more
        /// than one kind at once.
        /// </summary>
        public bool IsPurchase { get; set; }
        public bool IsAchievementClaim { get; set; }
        public bool IsLevelUp { get; set; }
        public bool IsBatchOperation { get; set; }
        public bool Silent { get; set; }
        /// <summary>The account's XP total after this award, which the leveling service levels from.</summary>
        public long UpdatedTotalPoints { get; set; }
    }

    public class BatchCompletedEventArgs : EventArgs
    {
        public int Count { get; set; }
        public long TotalGameScore { get; set; }
        public long TotalWalletCredits { get; set; }
        /// <summary>
        /// OriginalSource returns this same value, so setting ActivityName sets both.
        /// </summary>
        public string ActivityName { get; set; } = string.Empty;
        /// <summary>The activity that opened the batch.</summary>
        public string OriginalSource => ActivityName;
    }
}
