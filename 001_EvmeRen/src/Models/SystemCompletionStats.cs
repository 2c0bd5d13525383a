/*
 * Gives one row of per-system totals: counts, money values as decimal, and text columns that hold
 * ready-to-show labels. Only TotalCollectionValue is derived; every other value is stored exactly
 * as set.
 */
namespace EvmeRen.Models
{
    /// <summary>
    /// Per-system completion statistics for the System Management table in Title Management.
    /// Used to persist and restore exact table values across sessions.
    /// </summary>
    public class SystemCompletionStats
    {
        public string System { get; set; } = string.Empty;
        public int GamesCompleted { get; set; }
        public int TotalBeatInFirstYear { get; set; }
        public int TotalCompletedThisYear { get; set; }
        public int TotalYearsLate { get; set; }
        public int TotalHundredPercent { get; set; }
        public int TotalTimesCompleted { get; set; }
        public decimal TotalGameValue { get; set; }
        /// <summary>
        /// Text columns default to an em dash when there is no preferred value, and percentage
        /// columns to "0.0%". Both are stored as preformatted strings rather than computed from the
        /// counts.
        /// </summary>
        public string PreferredDeveloper { get; set; } = "—";
        public string PreferredPublisher { get; set; } = "—";
        public string PreferredGenre { get; set; } = "—";
        public string PreferredYear { get; set; } = "—";
        public string MostCommonRegion { get; set; } = "—";
        public string CheatingPercentage { get; set; } = "0.0%";
        public string PreferredDifficulty { get; set; } = "—";
        public string PreferredRarity { get; set; } = "—";
        public bool IsRetro { get; set; }
        public int TotalEmulatedGames { get; set; }
        public string PreferredDevice { get; set; } = "—";
        public string PreferredFormat { get; set; } = "—";
        public string SaveStatesPercentage { get; set; } = "0.0%";
        public decimal TotalLooseValue { get; set; }
        public decimal TotalCiBValue { get; set; }
        public decimal TotalSealedValue { get; set; }
        /// <summary>
        /// Worked out on each read and not stored, and TotalGameValue is not part of it. Example:
        /// 10.50 loose + 20.00 CiB + 5.25 sealed = 35.75.
        /// </summary>
        public decimal TotalCollectionValue => TotalLooseValue + TotalCiBValue + TotalSealedValue;
    }
}
