/*
 * Stores per-game totals of CrEarned, GsEarned and XpEarned plus the current CrHeld, with a
 * last-modified timestamp.
 */
using System;
using System.Collections.Generic;

namespace EvmeRen.Models.Economy
{
    /// <summary>Earnings per game, keyed by game id without regard to case.</summary>
    public sealed class GameEarningsData
    {
        public DateTime LastModifiedAt { get; set; }
        /// <summary>
        /// The OrdinalIgnoreCase comparer makes "GameA" and "gamea" one record. Assigning a new
        /// dictionary through the setter replaces this comparer as well.
        /// </summary>
        public Dictionary<string, GameEarningsRecord> Records { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class GameEarningsRecord
    {
        public string GameId   { get; set; } = string.Empty;
        public long   CrEarned { get; set; }
        public long   GsEarned { get; set; }
        public long   XpEarned { get; set; }
        public long   CrHeld   { get; set; }
    }
}
