/*
 * Saves the chosen games sort mode as JSON of the form {Mode:int}, encrypted in a local file, and
 * mirrors the plain JSON to a synced document. The first Load runs a one-time sync step. If the
 * local file exists, its decrypted content is pushed when nothing was pushed before. Otherwise a
 * background pull saves the remote mode, but only if no local file has appeared by then. Reads and
 * writes of the file take _lock.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Helpers.Sync;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Helpers
{
    public static class PcGamesSortStore
    {
        private const string DocKey = "pcgames.sort";

        private static readonly object _lock = new();
        /// <summary>
        /// Set under _lock on the first Load, so the sync step runs at most once per process.
        /// </summary>
        private static bool _pullAttempted;

        private static string FilePath =>
            Path.Combine(SettingsService.GetDataFolderPath(), "PG5NV.sysdat");

        private static void MaybePull()
        {
            if (_pullAttempted) return;
            _pullAttempted = true;

            if (File.Exists(FilePath))
            {
                // The callback takes _lock itself and returns the decrypted file text, or null if
                // reading or decrypting fails.
                SyncedStoreBridge.PushIfNeverPushed(DocKey, () =>
                {
                    lock (_lock)
                    {
                        try
                        {
                            return File.Exists(FilePath)
                                ? EncryptionService.DecryptString(File.ReadAllText(FilePath))
                                : null;
                        }
                        catch
                        {
                            return null;
                        }
                    }
                });
                return;
            }

            // Started without awaiting, so this Load returns the file's mode or the default, and a
            // pulled mode shows up only in later Loads.
            PullAndApplyAsync();
        }

        private static async Task PullAndApplyAsync()
        {
            try
            {
                var json = await SyncedStoreBridge.PullAsync(DocKey);
                if (string.IsNullOrWhiteSpace(json)) return;
                // A local file written while the pull was running takes precedence over the remote
                // value.
                if (File.Exists(FilePath)) return;

                var state = JsonSerializer.Deserialize<SortState>(json!);
                // Enum.IsDefined rejects integers that do not name a sort mode, so bad remote data
                // is ignored.
                if (state != null && Enum.IsDefined(typeof(PcGamesSortMode), state.Mode))
                    Save((PcGamesSortMode)state.Mode);
            }
            catch { }
        }

        public static PcGamesSortMode Load()
        {
            lock (_lock)
            {
                MaybePull();
                try
                {
                    if (File.Exists(FilePath))
                    {
                        var decrypted = EncryptionService.DecryptString(File.ReadAllText(FilePath));
                        if (!string.IsNullOrWhiteSpace(decrypted))
                        {
                            var state = JsonSerializer.Deserialize<SortState>(decrypted);
                            if (state != null && Enum.IsDefined(typeof(PcGamesSortMode), state.Mode))
                                return (PcGamesSortMode)state.Mode;
                        }
                    }
                }
                catch { }
                // NameAsc is returned when there is no file, when decryption or parsing fails, or
                // when the mode is undefined.
                return PcGamesSortMode.NameAsc;
            }
        }

        public static void Save(PcGamesSortMode mode)
        {
            lock (_lock)
            {
                try
                {
                    var folder = Path.GetDirectoryName(FilePath);
                    if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                        Directory.CreateDirectory(folder);

                    // The local file holds the encrypted text, while the synced document receives
                    // the plain JSON.
                    var plain = JsonSerializer.Serialize(new SortState { Mode = (int)mode });
                    File.WriteAllText(FilePath, EncryptionService.EncryptString(plain));
                    SyncedStoreBridge.Push(DocKey, plain);
                }
                catch { }
            }
        }

        private sealed class SortState
        {
            public int Mode { get; set; }
        }
    }
}
