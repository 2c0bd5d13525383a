/*
 * Keeps the Hero-area background choice (mode, solid color, imported image path and image dim
 * level) in an isolated settings store, with getters that fall back to defaults or clamp bad
 * values. Mode, color and dim are mirrored to a cross-device sync document. The static constructor
 * pulls that document when the local file is absent, then pushes once if nothing has been pushed
 * yet. Each setter for these three values pushes a fresh snapshot. ImportImage copies a picked
 * file into the managed img folder, and SetImagePath deletes the replaced image only when it sits
 * inside that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EvmeRen.Helpers.Sync;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Per-user Hero-area background selection, persisted in the document
    /// "QF7ZK.sysdat".
    ///
    /// Modes: "default", "color" (a single solid color), "image" (the user's own
    /// file, copied at import into a per-extension folder under the data dir "img"
    /// tree with a generated filename that keeps the original extension — never
    /// touches game folders). Deletion of a replaced image only happens inside the
    /// managed "img" folder.
    /// </summary>
    public static class HeroBackgroundPreferences
    {
        public const string KeyMode = "HeroBackgroundMode";
        public const string KeyColor = "HeroBackgroundColor";
        public const string KeyImage = "HeroBackgroundImageFile";
        public const string KeyDim = "HeroBackgroundImageDim";

        public const string ModeDefault = "default";
        public const string ModeColor = "color";
        public const string ModeImage = "image";

        public const string DefaultColorHex = "#00C853";
        public const double DefaultDim = 0.35;

        private static readonly IsolatedSettingsStore _store;

        private const string DocKey = "hero.background";

        private static string SyncFilePath
            => Path.Combine(SettingsService.GetDataFolderPath(), "QF7ZK.sysdat");

        static HeroBackgroundPreferences()
        {
            // The store must exist before the pull runs, because the pull callback writes the
            // remote values into it.
            _store = new IsolatedSettingsStore("QF7ZK.sysdat");
            // Cross-device sync of the mode, color and dim values.
            SyncedStoreBridge.PullIfLocalMissing(
                DocKey,
                () => File.Exists(SyncFilePath),
                values => _store.SetMany(values));
            // The push runs after the pull, so a first push on a device that just pulled sends the
            // pulled values rather than defaults.
            SyncedStoreBridge.PushIfNeverPushed(DocKey, () => SyncedStoreBridge.ToJson(BuildSyncValues()));
        }

        /// <summary>
        /// The image path is deliberately absent, so the synced snapshot carries only mode, color
        /// and dim. An imported image file stays local to the device.
        /// </summary>
        private static Dictionary<string, object?> BuildSyncValues() => new(StringComparer.Ordinal)
        {
            [KeyMode] = _store.Get(KeyMode, ModeDefault) ?? ModeDefault,
            [KeyColor] = _store.Get(KeyColor, DefaultColorHex) ?? DefaultColorHex,
            [KeyDim] = _store.Get(KeyDim, DefaultDim),
        };

        private static void PushCurrent() => SyncedStoreBridge.Push(DocKey, SyncedStoreBridge.ToJson(BuildSyncValues()));

        public static string GetMode()
        {
            var raw = _store.Get(KeyMode, ModeDefault);
            // The match is exact and case-sensitive. For example, a stored "Image" or any unknown
            // value reads as "default".
            return raw switch
            {
                ModeColor => ModeColor,
                ModeImage => ModeImage,
                _ => ModeDefault,
            };
        }

        public static void SetMode(string mode)
        {
            var normalized = mode switch
            {
                ModeColor => ModeColor,
                ModeImage => ModeImage,
                _ => ModeDefault,
            };
            _store.Set(KeyMode, normalized);
            PushCurrent();
        }

        public static string GetColorHex()
        {
            var raw = _store.Get(KeyColor, DefaultColorHex);
            return string.IsNullOrWhiteSpace(raw) ? DefaultColorHex : raw;
        }

        public static void SetColorHex(string hex)
        {
            _store.Set(KeyColor, string.IsNullOrWhiteSpace(hex) ? DefaultColorHex : hex);
            PushCurrent();
        }

        public static string? GetImagePath()
        {
            // A stored path whose file has since disappeared reads as null. Any exception from the
            // existence check also yields null.
            var path = _store.Get<string>(KeyImage, null);
            if (string.IsNullOrWhiteSpace(path)) return null;
            try { return File.Exists(path) ? path : null; }
            catch { return null; }
        }

        /// <summary>
        /// This setter does not push, matching the image path's exclusion from sync. Passing null
        /// clears the setting and still deletes the previous managed file.
        /// </summary>
        public static void SetImagePath(string? path)
        {
            var old = _store.Get<string>(KeyImage, null);
            _store.Set(KeyImage, path);
            // The old file is deleted only when the path actually changed, compared
            // case-insensitively. Re-setting the same path therefore keeps the file.
            if (!string.IsNullOrWhiteSpace(old) && !string.Equals(old, path, StringComparison.OrdinalIgnoreCase))
            {
                TryDeleteManagedImage(old);
            }
        }

        public static double GetDim()
        {
            var value = _store.Get<double>(KeyDim, DefaultDim);
            // Out-of-range values are clamped. NaN or negatives give 0, and for example 1.4 gives
            // 1.
            if (double.IsNaN(value) || value < 0) return 0;
            if (value > 1) return 1;
            return value;
        }

        public static void SetDim(double dim)
        {
            // The same clamp is applied before storing, so the persisted dim always lies in 0..1.
            if (double.IsNaN(dim) || dim < 0) dim = 0;
            if (dim > 1) dim = 1;
            _store.Set(KeyDim, dim);
            PushCurrent();
        }

        /// <summary>
        /// Imports the user's chosen file into a data-dir-owned "img/&lt;extension&gt;"
        /// directory (never the source's own folder), preserving the extension so WPF
        /// BitmapImage can still decode it, with a generated filename. Returns
        /// the managed destination path or null on failure.
        /// </summary>
        public static string? ImportImage(string sourcePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return null;
                var ext = Path.GetExtension(sourcePath);
                if (string.IsNullOrWhiteSpace(ext)) ext = ".png";
                // For example, "Sky.JPG" goes to img/jpg/hero_<32 hex digits>.JPG. The folder name
                // is lowercased while the file name keeps the original case. With no extension,
                // ".png" is used for both.
                var sub = ext.TrimStart('.').ToLowerInvariant();
                var imgDir = Path.Combine(SettingsService.GetDataFolderPath(), "img", sub);
                Directory.CreateDirectory(imgDir);
                var name = "hero_" + Guid.NewGuid().ToString("N") + ext;
                var dest = Path.Combine(imgDir, name);
                // Overwrite is off, so a name clash throws and the method returns null.
                File.Copy(sourcePath, dest, false);
                return dest;
            }
            catch { return null; }
        }

        private static void TryDeleteManagedImage(string path)
        {
            try
            {
                var imgDir = Path.Combine(SettingsService.GetDataFolderPath(), "img");
                var full = Path.GetFullPath(path);
                // Both sides are resolved to full paths before the prefix test, so relative or
                // dotted paths are judged by where they really point.
                if (full.StartsWith(Path.GetFullPath(imgDir), StringComparison.OrdinalIgnoreCase) && File.Exists(full))
                {
                    // Clearing the attributes first lets a read-only file be deleted.
                    File.SetAttributes(full, FileAttributes.Normal);
                    File.Delete(full);
                }
            }
            catch { }
        }
    }
}
