using System;

namespace EvmeRen.Models.Platform
{
    /// <summary>
    /// One earned-or-not trophy row.
    /// </summary>
    public sealed class PsnTrophy
    {
        /// <summary>
        /// Together with NpCommunicationId, this identifies the trophy within its trophy set.
        /// </summary>
        public int TrophyId { get; set; }
        public string NpCommunicationId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Detail { get; set; } = string.Empty;
        public PsnTrophyGrade Grade { get; set; } = PsnTrophyGrade.Bronze;
        public string IconUrl { get; set; } = string.Empty;
        public bool Earned { get; set; }
        /// <summary>
        /// Expected to be null while Earned is false; nothing here enforces that pairing.
        /// </summary>
        public DateTime? EarnedDateTimeUtc { get; set; }
        /// <summary>True for a base-game trophy; false for a trophy of a DLC group.</summary>
        public bool IsBaseGame { get; set; } = true;
    }
}
