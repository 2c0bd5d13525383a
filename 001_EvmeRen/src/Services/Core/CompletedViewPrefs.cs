/*
 * Stores the sort and filter choices for the completed-games view. The settings are serialized to
 * JSON, encrypted, and kept in one file in the app data folder. `Load` returns a fresh default
 * object when the file is missing, blank, deserializes to null, or throws. `Save` overwrites the
 * file atomically. Failures in either method are only logged as breadcrumbs.
 */
using System;
using System.IO;
using System.Text.Json;

using EvmeRen.Helpers;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Core
{
    public sealed class CompletedViewPrefsData
    {
        public bool SortReversed { get; set; }
        /// <summary>
        /// The default used when no file exists or the stored JSON omits this property.
        /// </summary>
        public string SortBy { get; set; } = "Completed Date";
        public bool HundredPercentOnly { get; set; }
        public bool BeatFirstYearOnly { get; set; }
        /// <summary>Show only emulated completed games.</summary>
        public bool EmulatedOnly { get; set; }
    }

    public static class CompletedViewPrefs
    {
        const string FileCode = "QP7VD.sysdat";

        static string PathOnDisk() => Path.Combine(SettingsService.GetDataFolderPath(), FileCode);

        public static CompletedViewPrefsData Load()
        {
            try
            {
                string p = PathOnDisk();
                if (!File.Exists(p)) return new CompletedViewPrefsData();

                string enc = SecureFileService.ReadDecryptedWithBackup(p);
                // A file that decrypts to blank text is treated like a missing one.
                if (string.IsNullOrWhiteSpace(enc)) return new CompletedViewPrefsData();

                // JSON of `null` deserializes to null and is replaced by defaults.
                return JsonSerializer.Deserialize<CompletedViewPrefsData>(enc) ?? new CompletedViewPrefsData();
            }
            catch (Exception ex)
            {
                // Prefs are cosmetic; corruption must not block startup.
                try { CrashLogger.Breadcrumb("CompletedViewPrefs.Load (suppressed): " + ex.Message); } catch { }
                return new CompletedViewPrefsData();
            }
        }

        public static void Save(CompletedViewPrefsData prefs)
        {
            try
            {
                // Passing null writes nothing, so the existing file stays as it was.
                if (prefs == null) return;
                string json = JsonSerializer.Serialize(prefs);
                SecureFileService.AtomicWriteAllText(PathOnDisk(), EncryptionService.EncryptString(json));
            }
            catch (Exception ex)
            {
                // Prefs are cosmetic and recoverable; never let a save failure crash the app.
                try { CrashLogger.Breadcrumb("CompletedViewPrefs.Save (suppressed): " + ex.Message); } catch { }
            }
        }
    }
}
