using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.GameAdding
{
    /// <summary>
    /// Tracks per-platform scan progress so interrupted adds can be resumed.
    /// Each platform's state is persisted independently to FW5GQ.sysdat,
    /// encrypted via EncryptionService.
    /// Multiple platforms can have pending resume states simultaneously.
    /// </summary>
    public class PlatformResumeState
    {
        public ResumePlatform Platform { get; set; }
        public string SessionId { get; set; } = Guid.NewGuid().ToString();
        public bool IsInProgress { get; set; } = false;
        public int TotalGames { get; set; } = 0;
        public int AddedCount { get; set; } = 0;
        public int InstalledCount { get; set; } = 0;
        public int NotInstalledCount { get; set; } = 0;
        public int DuplicateCount { get; set; } = 0;
        public List<string> AddedGameIds { get; set; } = new List<string>();
        public List<string> RemainingGameIds { get; set; } = new List<string>();
        public List<string> MinimalOnlyGameIds { get; set; } = new List<string>();
        public DateTime StartedAt { get; set; }
        public DateTime LastUpdatedAt { get; set; }

        // Platform account details needed to continue the scan on resume
        public string AccessToken { get; set; } = "";
        public string AccountId { get; set; } = "";
        public string UserId { get; set; } = "";
    }

    /// <summary>
    /// All platforms share one file keyed by platform name; every write rewrites the whole
    /// dictionary, so writes use read-modify-write.
    /// </summary>
    public static class GameAddingResumeService
    {
        private static string DataFolder => SettingsService.GetDataFolderPath();
        private static string FilePath => Path.Combine(DataFolder, "FW5GQ.sysdat");

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false
        };

        // Legacy hardcoded AES key/IV (pre-existing "encryption" that was trivially decryptable).
        // Kept here ONLY to read+migrate old states still on disk. New writes use
        // EncryptionService.
        private static readonly byte[] LegacyEncKey = Encoding.UTF8.GetBytes("S4v3Sl0t_R3sum3K");
        private static readonly byte[] LegacyEncIV = Encoding.UTF8.GetBytes("tGm_SysDat_IV_01");

        /// <summary>
        /// Runs once per process on first use; the legacy file is only moved when the new file is
        /// absent, so existing new-format state is never overwritten.
        /// </summary>
        static GameAddingResumeService()
        {
            // One-time move of the legacy tgm.sysdat to FW5GQ.sysdat.
            try
            {
                string legacyFile = Path.Combine(DataFolder, "tgm.sysdat");
                if (File.Exists(legacyFile) && !File.Exists(FilePath))
                    File.Move(legacyFile, FilePath);
            }
            catch { }
        }

        /// <summary>
        /// Saves resume state for a specific platform.
        /// Merges with states from other platforms to prevent data loss.
        /// </summary>
        /// <param name="state">Platform state to save</param>
        public static void SaveState(PlatformResumeState state)
        {
            try
            {
                if (!Directory.Exists(DataFolder))
                {
                    Directory.CreateDirectory(DataFolder);
                }

                // The timestamp is in UTC, set here and not by callers.
                state.LastUpdatedAt = DateTime.UtcNow;

                // Load existing states to preserve other platforms
                Dictionary<string, PlatformResumeState> allStates = LoadAllStates();
                // The key is the enum name, so renaming a ResumePlatform member orphans its saved
                // state.
                allStates[state.Platform.ToString()] = state;

                string json = JsonSerializer.Serialize(allStates, JsonOptions);
                string encrypted = EncryptionService.EncryptString(json);
                AtomicWriteText(FilePath, encrypted);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Loads the resume state for a specific platform.
        /// Returns null if no state exists for that platform.
        /// </summary>
        /// <param name="platform">Platform to load state for</param>
        /// <returns>Platform state, or null if none exists</returns>
        public static PlatformResumeState LoadState(ResumePlatform platform)
        {
            try
            {
                Dictionary<string, PlatformResumeState> allStates = LoadAllStates();

                if (allStates.TryGetValue(platform.ToString(), out PlatformResumeState state))
                {
                    return state;
                }

                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Clears resume state for a specific platform.
        /// Does not affect other platforms' states.
        /// </summary>
        /// <param name="platform">Platform to clear state for</param>
        public static void ClearState(ResumePlatform platform)
        {
            try
            {
                Dictionary<string, PlatformResumeState> allStates = LoadAllStates();

                // Nothing is written when the platform had no entry.
                if (allStates.Remove(platform.ToString()))
                {
                    // Delete the file only when no platform states remain; otherwise
                    // re-save the remaining states.
                    if (allStates.Count == 0)
                    {
                        if (File.Exists(FilePath)) File.Delete(FilePath);
                        // Also purge any orphaned FW5GQ.sysdat.tmp left by a kill
                        // between the tmp write and the atomic move.
                        var orphanTmp = FilePath + ".tmp";
                        if (File.Exists(orphanTmp)) File.Delete(orphanTmp);
                    }
                    else
                    {
                        string json = JsonSerializer.Serialize(allStates, JsonOptions);
                        string encrypted = EncryptionService.EncryptString(json);
                        AtomicWriteText(FilePath, encrypted);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Checks if a pending resume exists for a specific platform.
        /// </summary>
        /// <param name="platform">Platform to check</param>
        /// <returns>True if the platform has incomplete scan state</returns>
        public static bool HasPendingResume(ResumePlatform platform)
        {
            try
            {
                var state = LoadState(platform);
                // A saved state with IsInProgress false does not count as a pending resume.
                return state != null && state.IsInProgress;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Loads and decrypts the states for all platforms.
        /// </summary>
        private static Dictionary<string, PlatformResumeState> LoadAllStates()
        {
            try
            {
                // A missing, undecryptable or empty-JSON file all come back as an empty dictionary
                // and never as null.
                if (!File.Exists(FilePath))
                {
                    return new Dictionary<string, PlatformResumeState>();
                }

                string plaintext = ReadAndDecrypt(FilePath);
                if (plaintext == null) return new Dictionary<string, PlatformResumeState>();

                Dictionary<string, PlatformResumeState> allStates =
                    JsonSerializer.Deserialize<Dictionary<string, PlatformResumeState>>(plaintext, JsonOptions);

                return allStates ?? new Dictionary<string, PlatformResumeState>();
            }
            catch (Exception ex)
            {
                return new Dictionary<string, PlatformResumeState>();
            }
        }

        // Read a sysdat file and return decrypted JSON. Handles BOTH the EncryptionService
        // format AND the legacy hardcoded-AES format for migration.
        private static string ReadAndDecrypt(string path)
        {
            // 1) New format: text handled by EncryptionService.
            try
            {
                string content = File.ReadAllText(path);
                string plain = EncryptionService.DecryptString(content);
                if (plain != null) return plain;
            }
            catch { /* fall through to legacy */ }

            // 2) Legacy format: raw AES-CBC bytes with hardcoded key. Migrate by returning the JSON;
            //    the next SaveState writes it in the new encrypted format.
            try
            {
                byte[] mixedBytes = File.ReadAllBytes(path);
                // A file readable in neither format returns null, which callers treat as no saved
                // state.
                return LegacyCbcDecrypt(mixedBytes);
            }
            catch { return null; }
        }

        private static string LegacyCbcDecrypt(byte[] cipherBytes)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = LegacyEncKey;
                aes.IV = LegacyEncIV;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                using (MemoryStream ms = new MemoryStream(cipherBytes))
                using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (StreamReader sr = new StreamReader(cs, Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Writing to a temporary file and then moving it over the target means a crash leaves
        /// either the old file or the new one whole, never half-written.
        /// </summary>
        private static void AtomicWriteText(string path, string data)
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, data);
            File.Move(tmp, path, true);
        }
    }
}
