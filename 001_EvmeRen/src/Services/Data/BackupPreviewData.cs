/*
 * Carries the counts and totals read from one backup's data, for showing before a restore, and
 * formats the file size with the same thresholds as the lighter backup file listing.
 */
using System.Collections.Generic;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// Preview data extracted from a backup's decrypted data.bin.
    /// </summary>
    public class BackupPreviewData
    {
        public string FileName { get; set; } = string.Empty;
        public long FileSizeBytes { get; set; }
        public int DataFileCount { get; set; }
        public int ImageFileCount { get; set; }
        public int BackgroundCount { get; set; }
        public int GameFolderCount { get; set; }
        public int TotalGames { get; set; }
        /// <summary>
        /// Maps a platform name to its game count. It starts empty rather than null, so callers can
        /// enumerate it without a null check.
        /// </summary>
        public Dictionary<string, int> GamesByPlatform { get; set; } = new();
        public long GameScore { get; set; }
        public int TotalGamesAdded { get; set; }
        public int TotalGamesLaunched { get; set; }
        public int ChallengesCompleted { get; set; }
        public int StorePurchases { get; set; }
        public long TotalCreditsSpent { get; set; }
        public long WalletBalance { get; set; }
        public long AllTimeCreditsEarned { get; set; }
        public int CurrentLevel { get; set; }
        public long CurrentXP { get; set; }
        public int PurchaseHistoryCount { get; set; }
        public int AchievementsUnlocked { get; set; }
        /// <summary>
        /// Each unit is picked by powers of 1024: 5,242,880 bytes fails the KB test but passes the
        /// MB test and gives "5.0 MB", and 3,221,225,472 bytes gives "3.00 GB".
        /// </summary>
        public string FileSizeFormatted
        {
            get
            {
                if (FileSizeBytes < 1024) return $"{FileSizeBytes} B";
                if (FileSizeBytes < 1024 * 1024) return $"{FileSizeBytes / 1024.0:F1} KB";
                if (FileSizeBytes < 1024L * 1024 * 1024) return $"{FileSizeBytes / (1024.0 * 1024):F1} MB";
                return $"{FileSizeBytes / (1024.0 * 1024 * 1024):F2} GB";
            }
        }
    }
}
