/*
 * Keeps a short history of backups as an encrypted JSON list in the data folder. Each change
 * reloads the whole list, edits it in memory, then re-encrypts and rewrites the file. Any read or
 * write failure is swallowed, so backups themselves never fail because of this history.
 */
using System.IO;
using EvmeRen.Services.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Data
{
    public class BackupHistoryEntry
    {
        public DateTime Timestamp { get; set; }
        public string FilePath { get; set; } = string.Empty;
        public long FileSizeBytes { get; set; }

        /// <summary>
        /// Timestamps are recorded with DateTime.UtcNow, so this converts them to local time for
        /// display.
        /// </summary>
        public string TimestampFormatted =>
            Timestamp.ToLocalTime().ToString("MM/dd/yyyy  HH:mm:ss");

        public string FileSizeFormatted
        {
            get
            {
                // Uses 1024-based steps, so 1536 bytes shows as "1.5 KB" and 5,242,880 bytes as
                // "5.0 MB".
                if (FileSizeBytes < 1024) return $"{FileSizeBytes} B";
                if (FileSizeBytes < 1048576) return $"{FileSizeBytes / 1024.0:F1} KB";
                if (FileSizeBytes < 1073741824) return $"{FileSizeBytes / 1048576.0:F1} MB";
                return $"{FileSizeBytes / 1073741824.0:F2} GB";
            }
        }

        /// <summary>
        /// Checks the disk on every read, so the result can change if the backup file is moved or
        /// deleted later.
        /// </summary>
        public string FileExists => File.Exists(FilePath) ? "AVAILABLE" : "MISSING";
        public bool IsAvailable => File.Exists(FilePath);
    }

    public static class BackupHistoryService
    {
        private static string HistoryFilePath => System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "BK9HS.sysdat");

        public static async Task<List<BackupHistoryEntry>> LoadHistoryAsync()
        {
            try
            {
                // A missing file, an empty decrypt result and any exception all yield an empty
                // list, so callers cannot tell "no history" from an unreadable file.
                if (!File.Exists(HistoryFilePath)) return new List<BackupHistoryEntry>();

                var encrypted = await File.ReadAllTextAsync(HistoryFilePath);
                var json = EncryptionService.DecryptString(encrypted);
                if (string.IsNullOrEmpty(json)) return new List<BackupHistoryEntry>();

                var entries = JsonSerializer.Deserialize<List<BackupHistoryEntry>>(json);
                return entries ?? new List<BackupHistoryEntry>();
            }
            catch
            {
                return new List<BackupHistoryEntry>();
            }
        }

        public static async Task RecordBackupAsync(string filePath, long fileSizeBytes)
        {
            try
            {
                var history = await LoadHistoryAsync();
                // Inserting at index 0 keeps the list newest first.
                history.Insert(0, new BackupHistoryEntry
                {
                    Timestamp = DateTime.UtcNow,
                    FilePath = filePath,
                    FileSizeBytes = fileSizeBytes
                });

                // Because the newest entry is at the front, taking 20 keeps the 20 most recent and
                // drops the oldest.
                if (history.Count > 20) history = history.Take(20).ToList();

                var json = JsonSerializer.Serialize(history, JsonOptionsProvider.Compact);
                var encrypted = EncryptionService.EncryptString(json);
                await File.WriteAllTextAsync(HistoryFilePath, encrypted);
            }
            catch
            {
                // Don't fail the backup if history recording fails
            }
        }

        public static async Task RemoveEntryAsync(BackupHistoryEntry entry)
        {
            try
            {
                var history = await LoadHistoryAsync();
                // An entry matches only when both the path and the exact timestamp are equal, and
                // every matching entry is removed.
                history.RemoveAll(e => e.FilePath == entry.FilePath && e.Timestamp == entry.Timestamp);
                var json = JsonSerializer.Serialize(history, JsonOptionsProvider.Compact);
                var encrypted = EncryptionService.EncryptString(json);
                await File.WriteAllTextAsync(HistoryFilePath, encrypted);
            }
            catch { }
        }
    }
}
