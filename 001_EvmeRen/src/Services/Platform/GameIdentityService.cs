/*
 * Derives a content-based identity for an installed game and tracks which games have already been
 * awarded in GameScoreData. A game is recognised either by a platform-plus-app-id key or by a
 * SHA-256 fingerprint of its executables. It counts as awarded if either one was recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform
{
    public class GameIdentityService
    {
        private const int MaxExeFiles = 5000;

        /// <summary>
        /// The walk skips reparse points so links cannot loop back, skips folders it cannot open,
        /// and stops 32 levels down.
        /// </summary>
        private static readonly EnumerationOptions WalkOptions = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible    = true,
            AttributesToSkip      = FileAttributes.ReparsePoint,
            MaxRecursionDepth     = 32
        };

        public string ComputeGameFolderHash(string gameFolderPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(gameFolderPath) || !Directory.Exists(gameFolderPath))
                    return string.Empty;

                var exeFiles = Directory.EnumerateFiles(gameFolderPath, "*.exe", WalkOptions)
                    .Take(MaxExeFiles)
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // An empty string means no fingerprint, and the award checks ignore empty values.
                if (exeFiles.Count == 0) return string.Empty;

                var hashes = new List<string>();
                using (var sha256 = SHA256.Create())
                {
                    foreach (var exePath in exeFiles)
                    {
                        try
                        {
                            using var stream = File.OpenRead(exePath);
                            var raw = sha256.ComputeHash(stream);
                            hashes.Add(BitConverter.ToString(raw).Replace("-", "").ToLowerInvariant());
                        }
                        catch (Exception)
                        {
                            // An unreadable executable is left out, so the fingerprint covers only
                            // the files that could be hashed.
                            continue;
                        }
                    }
                }

                if (hashes.Count == 0) return string.Empty;

                // Digests are sorted by value rather than by path, so renaming or moving an
                // executable inside the folder leaves the fingerprint unchanged.
                hashes.Sort(StringComparer.OrdinalIgnoreCase);
                // The per-file hex digests are joined with "|" and hashed again, giving one
                // 64-character lowercase hex string.
                var combined = string.Join("|", hashes);

                using var sha256Combined = SHA256.Create();
                var combinedBytes = Encoding.UTF8.GetBytes(combined);
                var finalRaw = sha256Combined.ComputeHash(combinedBytes);
                return BitConverter.ToString(finalRaw).Replace("-", "").ToLowerInvariant();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public string BuildAppIdKey(string platform, string appId)
        {
            if (string.IsNullOrWhiteSpace(platform) || string.IsNullOrWhiteSpace(appId))
                return string.Empty;

            // Only the platform is lowercased, so ("PC", "Ab1") gives "pc_Ab1".
            return platform.ToLowerInvariant() + "_" + appId;
        }

        public bool IsAlreadyAwarded(GameScoreData data, string appIdKey, string folderHash)
        {
            if (data == null) return false;

            if (!string.IsNullOrEmpty(appIdKey) && data.AwardedAppIds.Contains(appIdKey))
                return true;

            if (!string.IsNullOrEmpty(folderHash) && data.AwardedGameHashes.Contains(folderHash))
                return true;

            return false;
        }

        public void MarkAsAwarded(GameScoreData data, string appIdKey, string folderHash)
        {
            if (data == null) return;

            if (!string.IsNullOrEmpty(appIdKey))
                data.AwardedAppIds.Add(appIdKey);

            if (!string.IsNullOrEmpty(folderHash))
                data.AwardedGameHashes.Add(folderHash);
        }
    }
}
