/*
 * Holds one backup file's name, version byte and byte size, and formats that size for display.
 */
using System;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// Lightweight file info returned by GetBackupFiles (no expensive preview parse).
    /// </summary>
    public class BackupFileInfo
    {
        public string FileName { get; set; } = string.Empty;
        public byte Version { get; set; }
        public long FileSizeBytes { get; set; }
        /// <summary>
        /// The unit is chosen by powers of 1024: 500 gives "500 B" and 1536 gives "1.5 KB", while 1
        /// GiB and above uses two decimals.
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
