/*
 * Persists the public profile design as an encrypted JSON snapshot of
 * PublicProfileCustomization.Current in the app data folder, and loads it back into that same
 * singleton. EnsureLoaded runs the local load once and, when it fails, starts a background fetch
 * of the account copy, which is applied on the UI dispatcher. A save counter guarded by the shared
 * lock Gate lets that fetch tell whether a Save ran after it started, and if so drop its result.
 * Apart from EnsureLoaded, the public members catch their exceptions and report failure as false
 * or null.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Models.Profile;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Profile
{
    // The user's public profile design, stored encrypted in the app's data
    // folder. When no local file can be read, the design is recovered from
    // the user's server account.
    public static class PublicProfileStore
    {
        private const string FileName = "PFL9K.sysdat";
        private static readonly object Gate = new();
        private static bool _loaded;
        /// <summary>
        /// Raised by one on each successful write, inside Gate, so it only grows while the process
        /// runs.
        /// </summary>
        private static int _saveVersion;

        private static string FilePath
            => Path.Combine(SettingsService.GetDataFolderPath(), FileName);

        public static void EnsureLoaded()
        {
            lock (Gate)
            {
                // The flag is set before loading, so a second caller returns at once even while
                // the first is still loading, and a failed load is not retried by later calls.
                if (_loaded) return;
                _loaded = true;
            }
            // Load runs outside the lock. The server restore starts only when Load returns false:
            // no file, an unreadable or blank file, or JSON that deserializes to null or throws.
            if (!Load()) BeginRestoreFromServer();
        }

        // Fire-and-forget: pull the account copy and apply it only if
        // no Save has run since it started (so a local change made while the fetch
        // was in flight is never overwritten).
        private static void BeginRestoreFromServer()
        {
            int startVersion;
            // The counter is taken before the fetch starts. For example, 3 is captured, the user
            // edits and Save raises it to 4, and the fetched state is then discarded.
            lock (Gate) { startVersion = _saveVersion; }
            _ = Task.Run(async () =>
            {
                try
                {
                    var client = App.Services?.GetService<ProfileCustomizationClient>();
                    if (client == null) return;
                    var json = await client.FetchOwnAsync().ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(json)) return;
                    var state = JsonSerializer.Deserialize<ProfileCustomizationState>(json);
                    if (state == null) return;
                    var app = Application.Current;
                    if (app?.Dispatcher == null) return;
                    // ApplyState and Save work on the Current singleton, so they run on the UI
                    // dispatcher rather than on the pool thread that fetched the JSON.
                    app.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        try
                        {
                            lock (Gate) { if (_saveVersion != startVersion) return; }
                            var design = PublicProfileCustomization.Current;
                            design.ApplyState(state);
                            // Writes the recovered design to the local file so the next start can
                            // load it without the server. This also raises the counter.
                            Save();
                        }
                        catch { }
                    }));
                }
                catch { }
            });
        }

        public static bool HasSavedProfile
        {
            get
            {
                try { return File.Exists(FilePath); }
                catch { return false; }
            }
        }

        public static string? CaptureJson()
        {
            try
            {
                // Best-effort: a failed refresh must not block publishing
                // the design itself.
                try { PublicProfileCustomization.Current.RefreshActivityDigest(); }
                catch { }
                // Passes true to CaptureState, unlike Save, which uses the default. Any failure
                // returns null, and the autosave then skips publishing.
                var state = PublicProfileCustomization.Current.CaptureState(true);
                return JsonSerializer.Serialize(state);
            }
            catch { return null; }
        }

        // A detached design instance (never the Current singleton), built
        // from a JSON payload, with local image paths cleared.
        public static PublicProfileCustomization? FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var state = JsonSerializer.Deserialize<ProfileCustomizationState>(json);
                if (state == null) return null;
                var design = new PublicProfileCustomization();
                design.ApplyState(state);
                // Only the detached instance is changed. Current keeps its own image paths.
                design.BackgroundImagePath = string.Empty;
                design.BannerImagePath = string.Empty;
                design.RigPhotoPath = string.Empty;
                return design;
            }
            catch { return null; }
        }

        public static bool Save()
        {
            try
            {
                var state = PublicProfileCustomization.Current.CaptureState();
                var json = JsonSerializer.Serialize(state);
                var encrypted = EncryptionService.EncryptString(json);
                // An empty encryption result returns false before any write, so the existing file
                // stays as it was.
                if (string.IsNullOrEmpty(encrypted)) return false;
                // The write and the counter increment share the lock that the restore check and
                // Delete use.
                lock (Gate) { SecureFileService.AtomicWriteAllText(FilePath, encrypted); _saveVersion++; }
                return true;
            }
            catch { return false; }
        }

        public static bool Load()
        {
            try
            {
                var file = FilePath;
                if (!File.Exists(file)) return false;
                // Tolerant read with backup fallback.
                string? json = SecureFileService.ReadDecryptedWithBackup(file);
                if (string.IsNullOrWhiteSpace(json)) return false;
                var state = JsonSerializer.Deserialize<ProfileCustomizationState>(json);
                if (state == null) return false;
                // Loading changes Current but not _saveVersion, so it cannot cancel a restore in
                // flight.
                PublicProfileCustomization.Current.ApplyState(state);
                return true;
            }
            catch { return false; }
        }

        public static bool Delete()
        {
            try
            {
                lock (Gate)
                {
                    var file = FilePath;
                    if (File.Exists(file)) File.Delete(file);
                    // A missing file or backup is not an error, so Delete returns true even when
                    // nothing existed.
                    var backup = file + ".bak";
                    if (File.Exists(backup)) File.Delete(backup);
                }
                return true;
            }
            catch { return false; }
        }
    }
}
