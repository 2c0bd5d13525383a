/*
 * Persists in-progress ROM import sessions so an interrupted import can be resumed later. All
 * sessions are kept together in one AES-encrypted JSON file in the folder returned by
 * SettingsService.GetDataFolderPath. Each public operation takes a shared lock, reads the whole
 * container, changes it and writes it back through a temporary file, and the file is deleted once
 * no session remains. Reading turns a missing or undecryptable file into an empty container, and a
 * file holding one bare session into a one-entry container; the public calls swallow errors
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Retro
{
    /// <summary>
    /// One import session as stored in the container, serialized whole with its options, remaining
    /// items and completed lists.
    /// </summary>
    public class RomImportResumeState
    {
        /// <summary>
        /// Defaults to a fresh GUID, so a new state gets a distinct key for SaveState's
        /// replace-or-append match without extra setup.
        /// </summary>
        public string SessionId { get; set; } = Guid.NewGuid().ToString();
        /// <summary>
        /// Only sessions with this flag set are returned by LoadAllPending, so a saved session with
        /// it cleared stays in the file but is never offered for resume.
        /// </summary>
        public bool IsInProgress { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime LastUpdatedAt { get; set; }
        public int TotalGames { get; set; }
        public int GamesImported { get; set; }

        // Original UI/processing options snapshot so resume context mirrors import
        public RomImportResumeOptions Options { get; set; } = new();

        // Items that have not yet been imported/skipped
        public List<RomImportResumeItem> RemainingItems { get; set; } = new();

        // File paths that have already been processed in this scan run
        public List<string> CompletedFilePaths { get; set; } = new();

        // Game IDs for successfully imported library entries
        public List<string> CompletedGameIds { get; set; } = new();
    }

    public class RomImportResumeOptions
    {
        public string FileHandling { get; set; } = "InPlace";
        public bool ScrapeMedia { get; set; } = true;
        public bool ScrapeMetadata { get; set; } = true;
        public bool EnableFolderWatch { get; set; } = false;
        public string FolderPath { get; set; } = "";
        public bool PlatformLocked { get; set; } = false;
    }

    public class RomImportResumeItem
    {
        public string FilePath { get; set; } = "";
        public string CleanTitle { get; set; } = "";
        public string PlatformId { get; set; } = "";
        public double Confidence { get; set; }
        public long FileSizeBytes { get; set; }
        public int Region { get; set; }
    }

    public static class RomImportResumeService
    {
        /// <summary>
        /// Serializes every read-modify-write of the file across threads of this process, so two
        /// saves cannot each read the old container and drop the other's session.
        /// </summary>
        private static readonly object _fileLock = new();
        private static string DataFolder => SettingsService.GetDataFolderPath();
        /// <summary>
        /// Both paths are re-evaluated on each access, so they follow the current value returned by
        /// SettingsService.
        /// </summary>
        private static string FilePath => Path.Combine(DataFolder, "ZR3MK.sysdat");

        /// <summary>
        /// Properties are written under their declared names, which ReadContainer relies on when it
        /// checks for the exact, case-sensitive "Sessions" property.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = false
        };

        /// <summary>
        /// Renames R0mRsm.sysdat to the current file name only when the current file is absent, so
        /// an existing current file is never overwritten. Errors are swallowed because an exception
        /// escaping a static constructor would make every later use of the class fail.
        /// </summary>
        static RomImportResumeService()
        {
            // Migrate legacy R0mRsm.sysdat to ZR3MK.sysdat on startup
            try
            {
                string legacyPath = Path.Combine(DataFolder, "R0mRsm.sysdat");
                if (File.Exists(legacyPath) && !File.Exists(FilePath))
                {
                    File.Move(legacyPath, FilePath);
                }
            }
            catch 
            { 
            }
        }

        // Fixed, deterministic key and IV for securing the local sysdat file
        private static readonly byte[] EncKey = Encoding.UTF8.GetBytes("REPLACE_KEY_16B_"); // 16 bytes AES-128
        /// <summary>
        /// Encrypt and Decrypt both use these same static bytes, so a file written in one run can
        /// be read in the next.
        /// </summary>
        private static readonly byte[] EncIV = Encoding.UTF8.GetBytes("REPLACE_IV_16B__");     // 16 bytes IV

        /// <summary>
        /// Root object of the stored JSON; its Sessions list keeps insertion order, which decides
        /// which session LoadState returns.
        /// </summary>
        private sealed class ResumeContainer
        {
            public List<RomImportResumeState> Sessions { get; set; } = new();
        }

        /// <summary>
        /// Stamps LastUpdatedAt in UTC, then replaces the stored session with the same SessionId or
        /// appends a new one. For example, with sessions A and B stored, saving B again overwrites
        /// index 1 and leaves the order A, B. A null state is ignored.
        /// </summary>
        public static void SaveState(RomImportResumeState state)
        {
            if (state == null) return;

            try
            {
                lock (_fileLock)
                {
                    if (!Directory.Exists(DataFolder))
                        Directory.CreateDirectory(DataFolder);

                    state.LastUpdatedAt = DateTime.UtcNow;
                    ResumeContainer container = ReadContainer();

                    // A state whose ID was blanked gets a new GUID here, so it is appended as a
                    // new session rather than matched against others.
                    if (string.IsNullOrEmpty(state.SessionId))
                    {
                        state.SessionId = Guid.NewGuid().ToString();
                    }

                    int idx = container.Sessions.FindIndex(s => s.SessionId == state.SessionId);
                    if (idx >= 0)
                    {
                        container.Sessions[idx] = state;
                    }
                    else
                    {
                        container.Sessions.Add(state);
                    }

                    WriteContainer(container);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns pending sessions in file order, skipping null entries; any read failure gives an
        /// empty list instead of an exception.
        /// </summary>
        public static List<RomImportResumeState> LoadAllPending()
        {
            try
            {
                lock (_fileLock)
                {
                    ResumeContainer container = ReadContainer();
                    return container.Sessions.Where(s => s != null && s.IsInProgress).ToList();
                }
            }
            catch (Exception)
            {
                return new List<RomImportResumeState>();
            }
        }

        /// <summary>
        /// Yields the earliest stored pending session, or null when none is pending.
        /// </summary>
        public static RomImportResumeState? LoadState()
        {
            return LoadAllPending().FirstOrDefault();
        }

        public static bool HasPendingResume()
        {
            try
            {
                return LoadAllPending().Count > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes every session with the given ID. When nothing matched, the file is left
        /// untouched; when the last session goes, the file is deleted instead of writing an empty
        /// container.
        /// </summary>
        public static void ClearState(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId)) return;
            try
            {
                lock (_fileLock)
                {
                    ResumeContainer container = ReadContainer();
                    int removed = container.Sessions.RemoveAll(s => s.SessionId == sessionId);
                    
                    if (removed == 0) return;

                    if (container.Sessions.Count == 0)
                    {
                        DeleteFile();
                    }
                    else
                    {
                        WriteContainer(container);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static void ClearAll()
        {
            try
            {
                lock (_fileLock)
                {
                    DeleteFile();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Callers must hold _fileLock. A missing file, a decryption failure, blank text or
        /// unparseable JSON each give an empty container, while errors reading the bytes themselves
        /// reach the caller's catch.
        /// </summary>
        private static ResumeContainer ReadContainer()
        {
            if (!File.Exists(FilePath))
                return new ResumeContainer();

            byte[] cipherBytes = File.ReadAllBytes(FilePath);
            string json;

            try
            {
                json = Decrypt(cipherBytes);
            }
            catch
            {
                return new ResumeContainer();
            }

            if (string.IsNullOrWhiteSpace(json))
                return new ResumeContainer();

            // Backward compatibility: check if it's the old single-object format
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                // An object root with a Sessions property is read as a container; anything else is
                // read as one bare RomImportResumeState and wrapped, getting a GUID if its ID is
                // empty.
                if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("Sessions", out _))
                {
                    ResumeContainer? container = JsonSerializer.Deserialize<ResumeContainer>(json, JsonOptions);
                    return container ?? new ResumeContainer();
                }
                else
                {
                    RomImportResumeState? oldState = JsonSerializer.Deserialize<RomImportResumeState>(json, JsonOptions);
                    ResumeContainer container = new ResumeContainer();
                    if (oldState != null)
                    {
                        if (string.IsNullOrEmpty(oldState.SessionId))
                            oldState.SessionId = Guid.NewGuid().ToString();
                        container.Sessions.Add(oldState);
                    }
                    return container;
                }
            }
            catch
            {
                return new ResumeContainer();
            }
        }

        private static void WriteContainer(ResumeContainer container)
        {
            string json = JsonSerializer.Serialize(container, JsonOptions);
            byte[] cipherBytes = Encrypt(json);
            // The container is written through AtomicWrite, so a failed write leaves the previous
            // file content in place.
            AtomicWrite(FilePath, cipherBytes);
        }

        private static void DeleteFile()
        {
            if (File.Exists(FilePath))
                File.Delete(FilePath);

            // A leftover temporary file from an interrupted AtomicWrite is removed too.
            string tmpPath = FilePath + ".tmp";
            if (File.Exists(tmpPath))
                File.Delete(tmpPath);
        }

        /// <summary>
        /// AES-CBC with PKCS7 padding always adds 1 to 16 bytes: encoded text of 20 bytes becomes
        /// 32 bytes of output, and text of exactly 32 bytes becomes 48.
        /// </summary>
        private static byte[] Encrypt(string plainText)
        {
            using Aes aesAlg = Aes.Create();
            aesAlg.Key = EncKey;
            aesAlg.IV = EncIV;
            aesAlg.Mode = CipherMode.CBC;
            aesAlg.Padding = PaddingMode.PKCS7;

            using ICryptoTransform encryptor = aesAlg.CreateEncryptor();
            using MemoryStream msEncrypt = new MemoryStream();
            // The writer and crypto stream must be disposed before ToArray so the final padded
            // block is flushed; MemoryStream.ToArray still returns the buffer after the stream is
            // closed.
            using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
            using (StreamWriter swEncrypt = new StreamWriter(csEncrypt, Encoding.UTF8))
            {
                swEncrypt.Write(plainText);
            }

            return msEncrypt.ToArray();
        }

        /// <summary>
        /// A wrong key or a corrupted or truncated file usually fails the padding check and throws;
        /// ReadContainer catches that and treats the file as empty.
        /// </summary>
        private static string Decrypt(byte[] cipherBytes)
        {
            using Aes aesAlg = Aes.Create();
            aesAlg.Key = EncKey;
            aesAlg.IV = EncIV;
            aesAlg.Mode = CipherMode.CBC;
            aesAlg.Padding = PaddingMode.PKCS7;

            using ICryptoTransform decryptor = aesAlg.CreateDecryptor();
            using MemoryStream msDecrypt = new MemoryStream(cipherBytes);
            using CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);
            using StreamReader srDecrypt = new StreamReader(csDecrypt, Encoding.UTF8);
            return srDecrypt.ReadToEnd();
        }

        private static void AtomicWrite(string path, byte[] data)
        {
            string tmpPath = path + ".tmp";
            File.WriteAllBytes(tmpPath, data);
            // Overwriting the target in a single move means readers see either the old file or the
            // complete new one, never a partly written file.
            File.Move(tmpPath, path, true);
        }
    }
}
