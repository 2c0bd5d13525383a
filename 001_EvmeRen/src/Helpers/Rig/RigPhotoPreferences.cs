using System.IO;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers.Rig
{
    /// <summary>
    /// The photo of this PC shown on the My Rig tab, persisted in "RGPH1.sysdat". The user's file
    /// is copied at import into the data folder's "img/&lt;extension&gt;" tree under a generated
    /// name; only such managed copies are ever deleted when the photo is replaced or cleared.
    /// </summary>
    public static class RigPhotoPreferences
    {
        public const string KeyPhoto = "RigPhotoFile";

        private static readonly IsolatedSettingsStore _store = new("RGPH1.sysdat");

        /// <summary>The stored photo's path, or null when none is set or the file is gone.</summary>
        public static string? GetPhotoPath()
        {
            var path = _store.Get<string>(KeyPhoto, null);
            if (string.IsNullOrWhiteSpace(path)) return null;
            try { return File.Exists(path) ? path : null; }
            catch { return null; }
        }

        /// <summary>Stores the photo's path; a replaced managed copy is deleted.</summary>
        public static void SetPhotoPath(string? path)
        {
            var old = _store.Get<string>(KeyPhoto, null);
            _store.Set(KeyPhoto, path);
            if (!string.IsNullOrWhiteSpace(old) && !string.Equals(old, path, StringComparison.OrdinalIgnoreCase))
                TryDeleteManagedImage(old);
        }

        public static void Clear() => SetPhotoPath(null);

        /// <summary>
        /// Copies the chosen file into the managed image folder, keeping its extension. Returns the
        /// copy's path, or null when the file can't be copied.
        /// </summary>
        public static string? ImportPhoto(string sourcePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return null;
                var ext = Path.GetExtension(sourcePath);
                if (string.IsNullOrWhiteSpace(ext)) ext = ".png";
                var dest = NewManagedPath(ext);
                File.Copy(sourcePath, dest, false);
                return dest;
            }
            catch { return null; }
        }

        /// <summary>A fresh path in the managed image folder for a file of this extension.</summary>
        internal static string NewManagedPath(string ext)
        {
            var imgDir = Path.Combine(SettingsService.GetDataFolderPath(), "img", ext.TrimStart('.').ToLowerInvariant());
            Directory.CreateDirectory(imgDir);
            return Path.Combine(imgDir, "rig_" + Guid.NewGuid().ToString("N") + ext);
        }

        private static void TryDeleteManagedImage(string path)
        {
            try
            {
                var imgDir = Path.Combine(SettingsService.GetDataFolderPath(), "img");
                var full = Path.GetFullPath(path);
                if (full.StartsWith(Path.GetFullPath(imgDir), StringComparison.OrdinalIgnoreCase) && File.Exists(full))
                {
                    File.SetAttributes(full, FileAttributes.Normal);
                    File.Delete(full);
                }
            }
            catch { }
        }
    }
}
