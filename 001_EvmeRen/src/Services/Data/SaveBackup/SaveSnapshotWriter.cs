using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Helpers.SaveBackup;
using EvmeRen.Models;
using EvmeRen.Models.SaveBackup;

namespace EvmeRen.Services.Data.SaveBackup
{
    /// <summary>
    /// Writes one snapshot of a game's resolved saves: a "yyyy-MM-dd_HH-mm-ss" folder under the
    /// game's backup folder holding one subfolder per location ("loc1", "loc2", ...), the game's
    /// registry keys as .reg files under "registry", and a schema-2 manifest.json.
    /// </summary>
    public class SaveSnapshotWriter
    {
        public const string SnapshotFolderFormat = "yyyy-MM-dd_HH-mm-ss";
        public const string ManifestFileName = "manifest.json";
        public const string RegistryFolderName = "registry";

        /// <summary>
        /// Order-independent fingerprint of a file set (path, size and write time of each file);
        /// empty for no files. Two runs over unchanged saves give the same signature.
        /// </summary>
        public static string ComputeSignature(IEnumerable<ResolvedSaveFile>? files)
        {
            if (files == null) return string.Empty;
            var lines = files.Where(f => f != null)
                .Select(f => (f.AbsolutePath ?? string.Empty).ToLowerInvariant() + "|" + f.Length + "|" + f.LastWriteUtc.Ticks)
                .OrderBy(l => l, StringComparer.Ordinal)
                .ToList();
            if (lines.Count == 0) return string.Empty;
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", lines)));
            return Convert.ToHexString(hash);
        }

        /// <summary>
        /// Copies every location of the set into a new snapshot folder. Returns null when nothing
        /// could be written; a file that can't be read (in use) is skipped.
        /// </summary>
        public SaveSnapshotInfo? WriteSnapshotMulti(GameData game, ResolvedSaveSet resolved, DateTime playLocal)
        {
            if (game == null || resolved == null) return null;
            string gameFolder = SavedGamesPaths.GetGameFolder(game);
            string folder = UniqueFolder(gameFolder, playLocal.ToString(SnapshotFolderFormat, System.Globalization.CultureInfo.InvariantCulture));
            Directory.CreateDirectory(folder);

            var manifest = new SaveBackupManifest
            {
                SchemaVersion = 2,
                GameName = game.Name ?? string.Empty,
                CreatedUtc = DateTime.UtcNow,
                SourcePath = resolved.SourceDisplayPath ?? resolved.RootPath,
                ReasonCode = resolved.ReasonCode,
                Signature = ComputeSignature(resolved.Files),
            };

            int fileCount = 0;
            long totalBytes = 0;
            int index = 0;
            foreach (ResolvedSaveLocation location in resolved.Locations)
            {
                index++;
                string sub = "loc" + index;
                var entry = new SaveBackupLocationEntry
                {
                    Subfolder = sub,
                    OriginalAbsolutePath = location.OriginalAbsolutePath,
                    TokenPattern = location.TokenPattern,
                    Kind = location.Kind,
                    ReasonCode = location.ReasonCode,
                };
                foreach (ResolvedSaveFile file in location.Files)
                {
                    if (!TryCopy(file.AbsolutePath, Path.Combine(folder, sub, file.RelativePath), out long len)) continue;
                    entry.FileCount++;
                    entry.TotalBytes += len;
                }
                fileCount += entry.FileCount;
                totalBytes += entry.TotalBytes;
                manifest.Locations.Add(entry);
            }

            int regIndex = 0;
            foreach (string key in RegistrySaveDetector.GetCandidateKeys(game))
            {
                string regFile = Path.Combine(folder, RegistryFolderName, (regIndex + 1) + ".reg");
                if (!ExportRegistryKey(key, regFile)) continue;
                regIndex++;
                manifest.RegistryKeys.Add(key);
                fileCount++;
                try { totalBytes += new FileInfo(regFile).Length; } catch { }
            }

            if (fileCount == 0)
            {
                try { Directory.Delete(folder, true); } catch { }
                return null;
            }

            manifest.FileCount = fileCount;
            manifest.TotalBytes = totalBytes;
            File.WriteAllText(Path.Combine(folder, ManifestFileName),
                JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));

            return new SaveSnapshotInfo
            {
                FolderPath = folder,
                TimestampUtc = manifest.CreatedUtc,
                FileCount = fileCount,
                TotalBytes = totalBytes,
            };
        }

        /// <summary>Two sessions ending in the same second get "_2", "_3" after the stamp.</summary>
        internal static string UniqueFolder(string parent, string name)
        {
            string path = Path.Combine(parent, name);
            for (int n = 2; Directory.Exists(path); n++) path = Path.Combine(parent, name + "_" + n);
            return path;
        }

        internal static bool TryCopy(string source, string target, out long length)
        {
            length = 0;
            try
            {
                string? dir = Path.GetDirectoryName(target);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Saves are often held open by the game; shared read lets the copy go through.
                using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var output = new FileStream(target, FileMode.Create, FileAccess.Write))
                    input.CopyTo(output);
                try { File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(source)); } catch { }
                length = new FileInfo(target).Length;
                return true;
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("SaveSnapshotWriter copy skipped (suppressed): " + ex.Message);
                return false;
            }
        }

        /// <summary>reg.exe export of one HKCU key; false off Windows or on failure.</summary>
        internal static bool ExportRegistryKey(string key, string regFile)
        {
            if (!OperatingSystem.IsWindows()) return false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(regFile)!);
                var psi = new ProcessStartInfo("reg.exe", $"export \"{key}\" \"{regFile}\" /y")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                };
                using var proc = Process.Start(psi);
                if (proc == null) return false;
                if (!proc.WaitForExit(15000)) { try { proc.Kill(); } catch { } return false; }
                return proc.ExitCode == 0 && File.Exists(regFile);
            }
            catch { return false; }
        }
    }
}
