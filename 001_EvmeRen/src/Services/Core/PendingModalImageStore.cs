/*
 * Keeps images that belong to queued modal entries in one folder per entry under the data folder's
 * img/pending directory, so that a modal replayed later can still show them. Files get there
 * either by copying a source file or by encoding an in-memory bitmap to PNG. They are named
 * "<label>_<index><ext>" and found again by label prefix. Encoding and decoding run through
 * ImageDecodeGate. A folder is deleted when its entry is discarded, or by SweepOrphans when its
 * name matches no live entry id. Failures are logged as breadcrumbs or swallowed, and the caller
 * gets null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;

namespace EvmeRen.Services.Core
{
    public static class PendingModalImageStore
    {
        private const string FolderName = "pending";
        private static string Root => Path.Combine(SettingsService.GetDataFolderPath(), "img", FolderName);

        /// <summary>
        /// Returns null for blank ids or ids containing any invalid file-name character, which
        /// includes path separators, so the id is always used as a single folder name.
        /// </summary>
        public static string? FolderFor(string? entryId)
        {
            if (string.IsNullOrWhiteSpace(entryId)) return null;
            foreach (var ch in Path.GetInvalidFileNameChars())
                if (entryId.IndexOf(ch) >= 0) return null;
            return Path.Combine(Root, entryId);
        }

        public static string? SaveFile(string? entryId, string? sourcePath, string? label, int index)
        {
            try
            {
                var folder = FolderFor(entryId);
                if (folder is null) return null;
                // A missing source file yields null before any folder is created.
                if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return null;
                Directory.CreateDirectory(folder);
                var ext = Path.GetExtension(sourcePath);
                // Sources without an extension, or with one longer than six characters counting
                // the dot, are saved as ".png". For label "Cover" and index 2, "x.jpeg" becomes
                // "Cover_2.jpeg", while "x.backup1" becomes "Cover_2.png".
                if (string.IsNullOrWhiteSpace(ext) || ext.Length > 6) ext = ".png";
                var target = Path.Combine(folder, $"{Sanitize(label)}_{index}{ext}");
                // Overwrite lets a repeated save with the same label and index replace the earlier
                // file.
                File.Copy(sourcePath, target, overwrite: true);
                return target;
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("PendingModalImageStore.SaveFile (suppressed): " + ex.Message); return null; }
        }

        public static string? SaveImage(string? entryId, System.Windows.Media.ImageSource? source, string? label, int index)
        {
            try
            {
                var folder = FolderFor(entryId);
                if (folder is null) return null;
                // Only a BitmapSource can be encoded; other image sources, such as drawings,
                // return null.
                if (source is not BitmapSource bitmap) return null;
                if (bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0) return null;
                Directory.CreateDirectory(folder);
                var target = Path.Combine(folder, $"{Sanitize(label)}_{index}.png");
                ImageDecodeGate.Run(() =>
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    using var stream = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None);
                    encoder.Save(stream);
                });
                // The return value depends on the file actually being on disk after the gated
                // encode.
                return File.Exists(target) ? target : null;
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("PendingModalImageStore.SaveImage (suppressed): " + ex.Message); return null; }
        }

        public static System.Windows.Media.ImageSource? Load(string? path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
                return ImageDecodeGate.Run<System.Windows.Media.ImageSource>(() =>
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole file during EndInit so no file handle stays open and
                    // Discard can delete the folder while the image is shown. IgnoreImageCache
                    // makes a file rewritten at the same path load fresh. Freeze lets the bitmap
                    // be used from other threads.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bitmap.UriSource = new Uri(path, UriKind.Absolute);
                    bitmap.EndInit();
                    bitmap.Freeze();
                    return bitmap;
                });
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("PendingModalImageStore.Load (suppressed): " + ex.Message); return null; }
        }

        public static string? Find(string? entryId, string? label)
        {
            try
            {
                var folder = FolderFor(entryId);
                if (folder is null || !Directory.Exists(folder)) return null;
                // Only the label and underscore are matched, so a file with that label is returned
                // whatever its index. When several indexes exist, the one returned depends on the
                // order Directory.GetFiles yields.
                var prefix = $"{Sanitize(label)}_";
                foreach (var file in Directory.GetFiles(folder))
                {
                    var name = Path.GetFileName(file);
                    if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return file;
                }
                return null;
            }
            catch { return null; }
        }

        public static void Discard(string? entryId)
        {
            try
            {
                var folder = FolderFor(entryId);
                if (folder is not null && Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("PendingModalImageStore.Discard (suppressed): " + ex.Message); }
        }
        /// <summary>
        /// Receives the ids of entries still pending; blank ids are dropped and the rest trimmed
        /// before being compared with folder names.
        /// </summary>
        public static void SweepOrphans(IEnumerable<string>? liveEntryIds)
        {
            try
            {
                if (!Directory.Exists(Root)) return;
                var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var id in liveEntryIds ?? Array.Empty<string>())
                    if (!string.IsNullOrWhiteSpace(id)) live.Add(id.Trim());
                foreach (var dir in Directory.GetDirectories(Root))
                {
                    var name = Path.GetFileName(dir);
                    if (live.Contains(name)) continue;
                    // A folder that cannot be deleted is skipped so the remaining orphans are
                    // still removed.
                    try { Directory.Delete(dir, recursive: true); } catch { }
                }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("PendingModalImageStore.SweepOrphans (suppressed): " + ex.Message); }
        }

        private static string Sanitize(string? label)
        {
            // Invalid file-name characters become underscores, and the result is trimmed and cut
            // to 40 characters, with blank results falling back to "img". For example, "Boss:
            // Round/2" becomes "Boss_ Round_2".
            if (string.IsNullOrWhiteSpace(label)) return "img";
            var chars = label.ToCharArray();
            foreach (var bad in Path.GetInvalidFileNameChars())
                for (int i = 0; i < chars.Length; i++) if (chars[i] == bad) chars[i] = '_';
            var clean = new string(chars).Trim();
            if (clean.Length > 40) clean = clean.Substring(0, 40);
            return string.IsNullOrWhiteSpace(clean) ? "img" : clean;
        }
    }
}
