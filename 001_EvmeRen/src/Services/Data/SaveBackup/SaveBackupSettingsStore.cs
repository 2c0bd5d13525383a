using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using EvmeRen.Models.SaveBackup;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Data.SaveBackup
{
    /// <summary>
    /// Persists auto save backup preferences in their own encrypted file in
    /// the data folder, keeping this feature self-contained.
    /// </summary>
    public class SaveBackupSettingsStore
    {
        /// <summary>
        /// Recomputed on every access, so a change to the data folder takes effect on the next read
        /// or write.
        /// </summary>
        private static String FilePath =>
            Path.Combine(SettingsService.GetDataFolderPath(), "J9WQX.sysdat");

        /// <summary>
        /// Static, so every instance shares the lock, just as they share the file.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// True when the last read hit an existing file that could not be read, so a
        /// read-modify-write must not replace it with defaults.
        /// </summary>
        private static Boolean _lastReadFailed;

        public SaveBackupConfig Load()
        {
            lock (_lock)
            {
                // There is no cache. Every call reads and decrypts the file from disk.
                return Read();
            }
        }

        public void Save(SaveBackupConfig config)
        {
            lock (_lock)
            {
                _lastReadFailed = false;
                Write(config ?? new SaveBackupConfig());
            }
        }

        public Boolean GetGlobalEnabled()
        {
            lock (_lock) { return Read().Enabled; }
        }

        public void SetGlobalEnabled(Boolean enabled)
        {
            lock (_lock)
            {
                SaveBackupConfig c = Read();
                c.Enabled = enabled;
                // Every setter is a read-modify-write under the lock, so two setters never lose
                // each other's change within this process.
                Write(c);
            }
        }

        /// <summary>
        /// Snapshots kept per game. Not a user setting: Pro keeps 3 rolling
        /// copies, Free keeps 1, based on current Pro status.
        /// </summary>
        public int GetRetention()
        {
            try
            {
                var cache = App.Services?.GetService(typeof(EvmeRen.Services.Server.L6DB2Cache)) as EvmeRen.Services.Server.L6DB2Cache;
                // Anything other than a confirmed active Pro gives 1, including a missing service
                // or a missing cache value.
                return cache?.Current?.IsProActive == true ? 3 : 1;
            }
            catch { return 1; }
        }

        /// <summary>
        /// Kept so callers still compile. Calling it has no effect.
        /// </summary>
        public void SetRetention(int count)
        {
            // Intentional no-op: retention is derived from Pro status
            // (GetRetention), not a stored setting.
        }

        /// <summary>
        /// True when the user opted in to share the auto-detected per-game
        /// save locations via the server.
        /// </summary>
        public Boolean GetShareSaveLocations()
        {
            lock (_lock) { return Read().ShareSaveLocations; }
        }

        public void SetShareSaveLocations(Boolean share)
        {
            lock (_lock)
            {
                SaveBackupConfig c = Read();
                c.ShareSaveLocations = share;
                Write(c);
            }
        }

        public Boolean GetEffectiveEnabled(String? gameId)
        {
            lock (_lock)
            {
                SaveBackupConfig c = Read();
                if (!String.IsNullOrEmpty(gameId)
                    && c.PerGame.TryGetValue(gameId, out EvmeRenBackupSetting? row)
                    && row?.EnabledOverride != null)
                    return row.EnabledOverride.Value;
                // This falls back to the global switch when there is no row or the row inherits.
                return c.Enabled;
            }
        }

        public void SetGameOverride(String gameId, Boolean? value)
        {
            if (String.IsNullOrEmpty(gameId)) return;
            lock (_lock)
            {
                SaveBackupConfig config = Read();
                if (!config.PerGame.TryGetValue(gameId, out EvmeRenBackupSetting? row) || row == null)
                    row = new EvmeRenBackupSetting { GameId = gameId };
                // The GameId is forced to the dictionary key, so a row stored with a stale or
                // empty id stays consistent.
                row.GameId = gameId;
                row.EnabledOverride = value;
                config.PerGame[gameId] = row;
                Write(config);
            }
        }

        public EvmeRenBackupSetting GetGame(String gameId)
        {
            lock (_lock)
            {
                SaveBackupConfig config = Read();
                if (!String.IsNullOrEmpty(gameId)
                    && config.PerGame.TryGetValue(gameId, out EvmeRenBackupSetting? existing)
                    && existing != null)
                {
                    // The returned row is a fresh deserialized copy. Changes to it persist only
                    // through UpsertGame.
                    existing.GameId = gameId;
                    return existing;
                }
                return new EvmeRenBackupSetting { GameId = gameId ?? String.Empty };
            }
        }

        public void UpsertGame(EvmeRenBackupSetting setting)
        {
            if (setting == null || String.IsNullOrEmpty(setting.GameId)) return;
            lock (_lock)
            {
                SaveBackupConfig config = Read();
                // Last write wins. A concurrent UpsertGame for the same game replaces the whole
                // row, status fields included.
                config.PerGame[setting.GameId] = setting;
                Write(config);
            }
        }

        /// <summary>
        /// Moves a per-game setting's storage key from <paramref name="oldId"/>
        /// to <paramref name="newId"/>. No-op when either id is empty, the ids
        /// are equal, or no setting exists under oldId.
        /// </summary>
        public void ReKey(String oldId, String newId)
        {
            if (String.IsNullOrEmpty(oldId) || String.IsNullOrEmpty(newId)
                || String.Equals(oldId, newId, StringComparison.Ordinal))
                return;
            lock (_lock)
            {
                SaveBackupConfig config = Read();
                if (config.PerGame == null
                    || !config.PerGame.TryGetValue(oldId, out EvmeRenBackupSetting? setting)
                    || setting == null)
                    return;

                setting.GameId = newId;
                // A setting that already exists under newId is overwritten.
                config.PerGame[newId] = setting;
                config.PerGame.Remove(oldId);
                Write(config);
            }
        }

        public void RemoveGame(String gameId)
        {
            if (String.IsNullOrEmpty(gameId)) return;
            lock (_lock)
            {
                SaveBackupConfig config = Read();
                if (config.PerGame != null && config.PerGame.Remove(gameId))
                    Write(config);
            }
        }

        // A stored per-game Disabled row written before the tri-state
        // refactor has EnabledOverride == null, which the new model reads as
        // "inherit" rather than "explicitly disabled" -- remap it so
        // existing info stays consistent with what the user sees now.
        private static void MigrateLegacyPerGameEnabled(SaveBackupConfig? c)
        {
            if (c?.PerGame == null) return;
            foreach (var row in c.PerGame.Values)
            {
                if (row == null) continue;
                // Only rows with a false legacy Enabled value and no override are changed. Rows
                // that were legacy-enabled keep inheriting.
                if (row.EnabledOverride == null && !row.Enabled)
                    row.EnabledOverride = false;
            }
        }

        private static SaveBackupConfig Read()
        {
            _lastReadFailed = false;
            try
            {
                if (File.Exists(FilePath))
                {
                    var newContent = File.ReadAllText(FilePath);
                    // A missing file, failed decryption or bad JSON all give default settings. The
                    // next write then replaces the file.
                    var decryptedJson = EvmeRen.Services.Security.EncryptionService.DecryptString(newContent);
                    if (!string.IsNullOrWhiteSpace(decryptedJson))
                    {
                        SaveBackupConfig? c = JsonSerializer.Deserialize<SaveBackupConfig>(decryptedJson);
                        if (c != null)
                        {
                            if (c.PerGame == null) c.PerGame = new Dictionary<String, EvmeRenBackupSetting>();
                            MigrateLegacyPerGameEnabled(c);
                            return c;
                        }
                    }
                }
            }
            catch (IOException) { _lastReadFailed = true; }
            catch (UnauthorizedAccessException) { _lastReadFailed = true; }
            catch { }
            return new SaveBackupConfig();
        }

        private static void Write(SaveBackupConfig config)
        {
            try
            {
                if (_lastReadFailed) return;
                String? dir = Path.GetDirectoryName(FilePath);
                if (!String.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                var json = JsonSerializer.Serialize(config);
                var encryptedJson = EvmeRen.Services.Security.EncryptionService.EncryptString(json);
                // The file is overwritten directly with no temp file, and failures are swallowed,
                // so the caller never learns that a save did not persist.
                File.WriteAllText(FilePath, encryptedJson);
            }
            catch { }
        }
    }
}
