using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.IO.Compression;
using EvmeRen;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// First-run migration: copies images stored in the old flat layout
    /// (data\img\&lt;type&gt;\&lt;file&gt;) into a per-game layout
    /// (data\img\&lt;Game&gt;\&lt;type&gt;\&lt;Game&gt;.&lt;ext&gt;), verifies that each copy decodes
    /// and rewrites the game's image reference to the new path. Originals can be
    /// archived afterwards into data\backup\ImageLayoutMigration.&lt;yyyy-MM-dd&gt;.OriginalsBackup.zip.
    /// </summary>
    internal static class ImageLayoutMigrationService
    {
        internal sealed class MigrationResult
        {
            public int Scanned { get; set; }
            public int Migrated { get; set; }
            public int Skipped { get; set; }
            public int Failed { get; set; }
            /// <summary>
            /// Old absolute path -> new absolute path, for callers that want to surface what moved.
            /// (Old absolute = &lt;appRoot&gt;\data\img\&lt;type&gt;\&lt;file&gt;; resolved by IsOldFlatLayout.)
            /// </summary>
            public List<(string OldAbsolute, string NewAbsolute)> Manifest { get; } = new();
        }

        /// <summary>
        /// Migrate every game's legacy flat-layout image references on a background task.
        /// BitmapImage decodes are wrapped in ImageDecodeGate.Run().
        /// </summary>
        internal static Task<MigrationResult> MigrateAsync(IEnumerable<GameData> games)
        {
            // The games sequence is enumerated and its setters are invoked on a thread-pool
            // thread, not the UI thread.
            return Task.Run(() => MigrateCore(games));
        }

        private static MigrationResult MigrateCore(IEnumerable<GameData> games)
        {
            var result = new MigrationResult();
            // Old paths resolve against the executable's folder, not the current directory.
            string appRoot = AppDomain.CurrentDomain.BaseDirectory;
            string dataImgRoot = Path.Combine(appRoot, "data", "img");

            foreach (var game in games)
            {
                foreach (var pathRef in GetImagePathRefs(game))
                {
                    string rel = pathRef.Get();
                    // Every reference is counted here, so Scanned always equals Migrated + Skipped
                    // + Failed once the loop ends.
                    result.Scanned++;

                    if (string.IsNullOrWhiteSpace(rel))
                    {
                        result.Skipped++;
                        continue;
                    }

                    try
                    {
                        // Old flat layout: data-folder root / <type> / <file>. References whose
                        // first segment is not a known type folder (absolute URLs, uwp:// refs,
                        // other paths) are left alone.
                        if (!IsOldFlatLayout(rel, dataImgRoot, out var resolvedOldAbs, out var imageType, out var ext))
                        {
                            result.Skipped++;
                            continue;
                        }
                        if (!File.Exists(resolvedOldAbs))
                        {
                            result.Skipped++;
                            continue;
                        }

                        // Game name with invalid file-name characters replaced by '_';
                        // a missing name becomes "unknown".
                        string safe = Path.GetInvalidFileNameChars().Aggregate(game.Name ?? "unknown",
                            (s, c) => s.Replace(c.ToString(), "_"));
                        var gameRoot = Path.Combine(dataImgRoot, safe);
                        var imageTypeDir = Path.Combine(gameRoot, imageType);
                        var resolvedNew = Path.Combine(imageTypeDir, $"{safe}.{ext}");
                        // This stops a file from being copied onto itself when the old and new
                        // paths resolve to the same file.
                        if (string.Equals(resolvedOldAbs, resolvedNew, StringComparison.OrdinalIgnoreCase))
                        {
                            result.Skipped++;
                            continue;
                        }

                        Directory.CreateDirectory(imageTypeDir);
                        // The copy happens before the reference changes. Overwriting replaces a
                        // copy left by an earlier run, or by another reference that maps to the
                        // same per-game path.
                        File.Copy(resolvedOldAbs, resolvedNew, overwrite: true);

                        // Verify-before-rewrite: decode the copy. If it does not decode, the copy
                        // is deleted and the reference is not rewritten; the original stays on disk.
                        bool verified = false;
                        ImageDecodeGate.Run(() =>
                        {
                            var bi = new System.Windows.Media.Imaging.BitmapImage();
                            bi.BeginInit();
                            bi.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
                            // OnLoad reads the whole file during EndInit, so a decode failure
                            // shows up here, and no handle stays open that would block deleting
                            // the copy.
                            bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            bi.UriSource = new Uri(resolvedNew, UriKind.Absolute);
                            bi.EndInit();
                            // Freezing makes the bitmap usable across threads. Reaching the next
                            // line means the image fully decoded.
                            bi.Freeze();
                            verified = true;
                        });
                        if (!verified)
                        {
                            // Deletion failures are swallowed, so an undecodable copy may stay on
                            // disk while the reference keeps its old value.
                            try { File.Delete(resolvedNew); } catch { /* best-effort */ }
                            result.Failed++;
                            continue;
                        }

                        // Rewrite the reference through the caller's setter to the new root-relative path.
                        string rootRel = Path.Combine("Data", "img", safe, imageType, $"{safe}.{ext}");
                        pathRef.Set(rootRel);
                        result.Manifest.Add((resolvedOldAbs, resolvedNew));
                        result.Migrated++;
                    }
                    catch (Exception)
                    {
                        // best-effort: a failed migration leaves the legacy reference in place.
                        result.Failed++;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Package every pre-migration file that was successfully copied into one date-tagged
        /// zip at data\backup\ImageLayoutMigration.&lt;yyyy-MM-dd&gt;.OriginalsBackup.zip. Entry
        /// names are the original paths with forward slashes.
        /// Non-throwing; the caller's migration result is not blocked on archive failure.
        /// </summary>
        internal static void ArchiveOriginals(MigrationResult result, string dateTag)
        {
            // When nothing was migrated, no backup folder or zip is created.
            if (result.Manifest.Count == 0) return;
            try
            {
                // Backups go under the settings data folder, which may differ from the
                // appRoot-based image root used during migration.
                string dataRoot = SettingsService.GetDataFolderPath();
                string backupDir = Path.Combine(dataRoot, "backup");
                Directory.CreateDirectory(backupDir);
                string zipPath = Path.Combine(backupDir, $"ImageLayoutMigration.{dateTag}.OriginalsBackup.zip");

                // Create mode fails if the zip already exists, for example on a second run with
                // the same dateTag. The outer catch then ends archiving without touching the
                // existing file.
                using var zip = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create);
                foreach (var (oldAbs, _) in result.Manifest)
                {
                    try
                    {
                        // An original removed since migration is skipped without an error.
                        if (!File.Exists(oldAbs)) continue;
                        // Zip entry names take forward slashes; backslash gets rejected by some readers.
                        string entryName = oldAbs.Replace('\\', '/');
                        zip.CreateEntryFromFile(oldAbs, entryName, System.IO.Compression.CompressionLevel.Fastest);
                    }
                    catch
                    {
                        // best-effort: a missing original or a locked handle is skipped.
                    }
                }
            }
            catch
            {
                // best-effort: the archive is only a failsafe.
            }
        }

        /// <summary>
        /// Old layout is data\img\&lt;FlatType&gt;\...\&lt;file.ext&gt;: the first segment (after an
        /// optional data\img\ prefix) must be a known flat type folder. The resolved old absolute
        /// path is data\img\&lt;type&gt;\&lt;last segment&gt;.
        /// </summary>
        private static bool IsOldFlatLayout(string relativePath, string dataImgRoot,
                                            out string resolvedAbsolute, out string imageType, out string ext)
        {
            resolvedAbsolute = null;
            imageType = null;
            ext = null;

            // Normalize: strip leading separators, then a "data\img\" prefix if the value
            // already carries one.
            string rel = relativePath.TrimStart('\\', '/');
            if (rel.StartsWith("data\\", StringComparison.OrdinalIgnoreCase) ||
                rel.StartsWith("data/", StringComparison.OrdinalIgnoreCase))
                rel = rel.Substring(5);
            if (rel.StartsWith("img\\", StringComparison.OrdinalIgnoreCase) ||
                rel.StartsWith("img/", StringComparison.OrdinalIgnoreCase))
                rel = rel.Substring(4);

            // Path parts: <flat-type>\...\<file>; at least two segments are required.
            var parts = rel.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            // A bare file name with no type folder is not old layout.
            if (parts.Length < 2) return false;

            string firstSeg = parts[0];
            // The comparison ignores case, so "Cover" and "cover" both match.
            if (!FlatTypeFolders.Contains(firstSeg)) return false;

            imageType = firstSeg;
            string file = parts[parts.Length - 1];
            ext = Path.GetExtension(file).TrimStart('.');
            // A file with no extension gets "jpg" for the new name only. For "cover\abc", the old
            // path stays cover\abc and the new file is <Game>.jpg.
            if (string.IsNullOrEmpty(ext)) ext = "jpg";

            // Intermediate segments are dropped. "img\cover\sub\a.png" resolves to
            // <dataImgRoot>\cover\a.png, so only files sitting directly in the type folder are
            // found.
            resolvedAbsolute = Path.Combine(dataImgRoot, imageType, file);
            return true;
        }

        /// <summary>
        /// These are the legacy shared type folder names. The matched name is reused as the type
        /// folder under each game.
        /// </summary>
        private static readonly HashSet<string> FlatTypeFolders = new(StringComparer.OrdinalIgnoreCase)
        {
            "cover", "logo", "header", "600x900", "capsule", "hero", "background",
            "developerlogo", "publisherlogo", "row", "tile"
        };

        private static IEnumerable<(Func<string> Get, Action<string> Set)> GetImagePathRefs(GameData game)
        {
            yield return (() => game.CoverImagePath, v => game.CoverImagePath = v);
            yield return (() => game.RowThumbnailPath, v => game.RowThumbnailPath = v);
            yield return (() => game.CustomCoverImagePath, v => game.CustomCoverImagePath = v);
            // This reference is written back through SetBackgroundImagePathForMigration instead of
            // the property setter.
            yield return (() => game.CustomBackgroundImagePath, v => game.SetBackgroundImagePathForMigration(v));
            yield return (() => game.LandscapeImagePath, v => game.LandscapeImagePath = v);
            yield return (() => game.LogoImagePath, v => game.LogoImagePath = v);
            yield return (() => game.HeaderImagePath, v => game.HeaderImagePath = v);
            yield return (() => game.CapsuleImagePath, v => game.CapsuleImagePath = v);
            yield return (() => game.HeroImagePath, v => game.HeroImagePath = v);
            yield return (() => game.BackgroundImagePath, v => game.BackgroundImagePath = v);
            yield return (() => game.DeveloperLogoImagePath, v => game.DeveloperLogoImagePath = v);
            yield return (() => game.PublisherLogoImagePath, v => game.PublisherLogoImagePath = v);
        }
    }
}
