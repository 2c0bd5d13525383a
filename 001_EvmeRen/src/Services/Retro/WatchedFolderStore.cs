/*
 * Stores the watched-folder records as one encrypted JSON file, reading or writing it in full on
 * each call under a single lock. Load returns an empty list both for a missing file and for one it
 * cannot read, decrypt or parse; _loadFailed tells the two apart. Add checks that flag so a bad
 * file is not replaced by a list holding only the new record. Add and Remove match folder paths
 * case-insensitively.
 */
using System.IO;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Retro
{
    public class WatchedFolderStore
    {
        private readonly object _lock = new();
        /// <summary>
        /// Set by the most recent Load. Add reads it right after its own Load while still holding
        /// the lock.
        /// </summary>
        private bool _loadFailed;
        private string _filePath => Path.Combine(SettingsService.GetDataFolderPath(), "WF7KD.sysdat");

        public List<WatchedFolderRecord> Load()
        {
            lock (_lock)
            {
                // A missing or blank file counts as a successful load.
                _loadFailed = false;
                try
                {
                    if (!File.Exists(_filePath))
                        return new List<WatchedFolderRecord>();
                    string encryptedContent = File.ReadAllText(_filePath);
                    if (string.IsNullOrWhiteSpace(encryptedContent))
                        return new List<WatchedFolderRecord>();
                    string json = EncryptionService.DecryptString(encryptedContent);
                    // DecryptString gives null for a file it cannot decrypt: a failed load.
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        _loadFailed = true;
                        return new List<WatchedFolderRecord>();
                    }
                    var list = JsonSerializer.Deserialize<List<WatchedFolderRecord>>(json);
                    // A JSON null literal yields an empty list.
                    return list ?? new List<WatchedFolderRecord>();
                }
                catch (Exception)
                {
                    _loadFailed = true;
                    return new List<WatchedFolderRecord>();
                }
            }
        }

        /// <summary>
        /// Null becomes an empty list, and the file is overwritten directly. Errors are swallowed,
        /// so the caller cannot tell whether the write happened.
        /// </summary>
        public void Save(List<WatchedFolderRecord> records)
        {
            if (records == null) records = new List<WatchedFolderRecord>();
            lock (_lock)
            {
                try
                {
                    string json = JsonSerializer.Serialize(records, JsonOptionsProvider.Compact);
                    string encryptedContent = EncryptionService.EncryptString(json);
                    File.WriteAllText(_filePath, encryptedContent);
                }
                catch (Exception)
                {
                }
            }
        }

        public void Add(WatchedFolderRecord record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.FolderPath)) return;
            // Load and Save take the same lock again; C# lock is re-entrant on one thread, so this
            // does not deadlock.
            lock (_lock)
            {
                var records = Load();
                if (_loadFailed) return;
                // Replaces any existing record for the same folder; "C:\Roms" replaces "c:\roms".
                records.RemoveAll(r => string.Equals(r.FolderPath, record.FolderPath, StringComparison.OrdinalIgnoreCase));
                records.Add(record);
                Save(records);
            }
        }

        public void Remove(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath)) return;
            lock (_lock)
            {
                var records = Load();
                int removed = records.RemoveAll(r => string.Equals(r.FolderPath, folderPath, StringComparison.OrdinalIgnoreCase));
                // No _loadFailed check is needed here: a failed load returns an empty list,
                // nothing is removed, and nothing is saved.
                if (removed > 0) Save(records);
            }
        }
    }
}
