using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Helpers.SaveBackup;
using EvmeRen.Models;
using EvmeRen.Models.SaveBackup;

namespace EvmeRen.Services.Data.SaveBackup
{
    /// <summary>
    /// Copies a snapshot back over the game's live save locations. The live files about to be
    /// overwritten are first copied into a "pre-restore_&lt;stamp&gt;" folder beside the
    /// snapshots (same layout and manifest), so a restore can be undone. Status is "ok",
    /// "no_source" (the snapshot names no place to restore to) or "error".
    /// </summary>
    public class SaveRestoreService
    {
        private sealed record Target(string SourceFolder, string TargetFolder, string Label, SaveBackupLocationEntry Entry);

        public SaveRestoreResult RestoreMulti(GameData game, string snapshotFolder, DateTime nowLocal, IProgress<RestoreProgress>? progress = null)
        {
            var result = new SaveRestoreResult { Status = "error" };
            try
            {
                if (game == null || string.IsNullOrWhiteSpace(snapshotFolder) || !Directory.Exists(snapshotFolder)) return result;
                SaveBackupManifest? manifest = ReadManifest(snapshotFolder);
                List<Target> targets = ResolveTargets(game, snapshotFolder, manifest);
                var regFiles = RegistryFiles(snapshotFolder);
                if (targets.Count == 0 && regFiles.Count == 0)
                {
                    result.Status = "no_source";
                    return result;
                }
                result.SourcePath = targets.Count == 1 ? targets[0].TargetFolder : manifest?.SourcePath;

                string stamp = nowLocal.ToString(SaveSnapshotWriter.SnapshotFolderFormat, System.Globalization.CultureInfo.InvariantCulture);
                string safety = SaveSnapshotWriter.UniqueFolder(Directory.GetParent(snapshotFolder)!.FullName, "pre-restore_" + stamp);
                WriteSafetyCopy(game, targets, safety);
                result.PreRestoreSnapshotPath = safety;

                int restored = 0;
                for (int i = 0; i < targets.Count; i++)
                {
                    Target t = targets[i];
                    var files = SnapshotFiles(t);
                    int done = 0;
                    progress?.Report(new RestoreProgress { LocationIndex = i + 1, LocationCount = targets.Count, Done = 0, Total = files.Count, LocationLabel = t.Label });
                    foreach (string file in files)
                    {
                        string rel = Path.GetRelativePath(t.SourceFolder, file);
                        string dest = Path.Combine(t.TargetFolder, rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                        File.Copy(file, dest, overwrite: true);
                        restored++;
                        done++;
                        progress?.Report(new RestoreProgress { LocationIndex = i + 1, LocationCount = targets.Count, Done = done, Total = files.Count, LocationLabel = t.Label });
                    }
                }
                foreach (string reg in regFiles)
                {
                    if (ImportRegistryFile(reg)) restored++;
                }

                result.FilesRestored = restored;
                result.Status = "ok";
                return result;
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("SaveRestoreService.RestoreMulti failed: " + ex.Message);
                result.Status = "error";
                return result;
            }
        }

        private static SaveBackupManifest? ReadManifest(string folder)
        {
            try
            {
                string p = Path.Combine(folder, SaveSnapshotWriter.ManifestFileName);
                return File.Exists(p) ? JsonSerializer.Deserialize<SaveBackupManifest>(File.ReadAllText(p)) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Schema 2: one target per location, the token pattern expanded on this machine first
        /// and the recorded absolute path as fallback. Schema 1: the snapshot root goes back to
        /// SourcePath.
        /// </summary>
        private static List<Target> ResolveTargets(GameData game, string snapshotFolder, SaveBackupManifest? manifest)
        {
            var targets = new List<Target>();
            if (manifest == null) return targets;
            if (manifest.SchemaVersion >= 2 && manifest.Locations != null && manifest.Locations.Count > 0)
            {
                foreach (var loc in manifest.Locations)
                {
                    string source = Path.Combine(snapshotFolder, loc.Subfolder ?? string.Empty);
                    if (string.IsNullOrWhiteSpace(loc.Subfolder) || !Directory.Exists(source)) continue;
                    string target = string.IsNullOrWhiteSpace(loc.TokenPattern) ? string.Empty : SaveTokenExpander.Expand(loc.TokenPattern, game);
                    if (string.IsNullOrWhiteSpace(target)) target = loc.OriginalAbsolutePath ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(target)) continue;
                    targets.Add(new Target(source, target, loc.Kind ?? string.Empty, loc));
                }
            }
            else if (!string.IsNullOrWhiteSpace(manifest.SourcePath) && Directory.Exists(snapshotFolder))
            {
                var entry = new SaveBackupLocationEntry { Subfolder = string.Empty, OriginalAbsolutePath = manifest.SourcePath, Kind = "folder" };
                targets.Add(new Target(snapshotFolder, manifest.SourcePath, "folder", entry));
            }
            return targets;
        }

        /// <summary>
        /// The save files under a location folder. For a schema-1 snapshot the folder is the
        /// snapshot root, so its manifest and registry exports are left out too.
        /// </summary>
        private static List<string> SnapshotFiles(Target t)
        {
            bool isRoot = string.IsNullOrEmpty(t.Entry.Subfolder);
            return Directory.GetFiles(t.SourceFolder, "*", SearchOption.AllDirectories)
                .Where(f => !SaveProtectStore.IsMarkerFile(f))
                .Where(f =>
                {
                    if (!isRoot) return true;
                    string rel = Path.GetRelativePath(t.SourceFolder, f);
                    return !string.Equals(rel, SaveSnapshotWriter.ManifestFileName, StringComparison.OrdinalIgnoreCase)
                        && !rel.StartsWith(SaveSnapshotWriter.RegistryFolderName + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                })
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static List<string> RegistryFiles(string snapshotFolder)
        {
            string dir = Path.Combine(snapshotFolder, SaveSnapshotWriter.RegistryFolderName);
            try { return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.reg").OrderBy(f => f, StringComparer.Ordinal).ToList() : new List<string>(); }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Copies the live files the restore will overwrite into the safety folder, with a
        /// manifest so the safety copy can itself be restored.
        /// </summary>
        private static void WriteSafetyCopy(GameData game, List<Target> targets, string safetyFolder)
        {
            Directory.CreateDirectory(safetyFolder);
            var manifest = new SaveBackupManifest
            {
                SchemaVersion = 2,
                GameName = game.Name ?? string.Empty,
                CreatedUtc = DateTime.UtcNow,
                ReasonCode = "pre_restore",
            };
            int index = 0;
            foreach (Target t in targets)
            {
                index++;
                var entry = new SaveBackupLocationEntry
                {
                    Subfolder = "loc" + index,
                    OriginalAbsolutePath = t.TargetFolder,
                    TokenPattern = t.Entry.TokenPattern ?? string.Empty,
                    Kind = t.Entry.Kind ?? string.Empty,
                    ReasonCode = t.Entry.ReasonCode ?? string.Empty,
                };
                foreach (string file in SnapshotFiles(t))
                {
                    string live = Path.Combine(t.TargetFolder, Path.GetRelativePath(t.SourceFolder, file));
                    if (!File.Exists(live)) continue;
                    if (!SaveSnapshotWriter.TryCopy(live, Path.Combine(safetyFolder, entry.Subfolder, Path.GetRelativePath(t.SourceFolder, file)), out long len)) continue;
                    entry.FileCount++;
                    entry.TotalBytes += len;
                }
                manifest.FileCount += entry.FileCount;
                manifest.TotalBytes += entry.TotalBytes;
                manifest.Locations.Add(entry);
            }
            manifest.SourcePath = targets.Count == 1 ? targets[0].TargetFolder : targets.Count + " locations";
            File.WriteAllText(Path.Combine(safetyFolder, SaveSnapshotWriter.ManifestFileName),
                JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        }

        private static bool ImportRegistryFile(string regFile)
        {
            if (!OperatingSystem.IsWindows()) return false;
            try
            {
                var psi = new ProcessStartInfo("reg.exe", $"import \"{regFile}\"") { CreateNoWindow = true, UseShellExecute = false };
                using var proc = Process.Start(psi);
                if (proc == null) return false;
                if (!proc.WaitForExit(15000)) { try { proc.Kill(); } catch { } return false; }
                return proc.ExitCode == 0;
            }
            catch { return false; }
        }
    }
}
