using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.Core
{
    /// <summary>
    /// Encrypted on-disk copy of the level-up cards still owed (the one on screen first, then the
    /// queue), so a card the app quit before showing is shown on the next launch. The file exists
    /// only while at least one card is owed.
    /// </summary>
    public static class PendingLevelUpStore
    {
        private const string FileName = "LV4QC.sysdat";
        // Saves are queued one at a time, so an older snapshot never overwrites a newer one.
        private static readonly SemaphoreSlim _gate = new(1, 1);
        private static string Path_ => Path.Combine(SettingsService.GetDataFolderPath(), FileName);

        public static async Task<List<PendingLevelUpCelebration>?> LoadAsync()
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                return await Task.Run(() =>
                {
                    if (!File.Exists(Path_)) return new List<PendingLevelUpCelebration>();
                    var raw = SecureFileService.ReadDecryptedWithBackup(Path_);
                    if (string.IsNullOrWhiteSpace(raw)) return new List<PendingLevelUpCelebration>();
                    return JsonSerializer.Deserialize<List<PendingLevelUpCelebration>>(raw);
                }).ConfigureAwait(false);
            }
            catch { return null; }
            finally { _gate.Release(); }
        }

        public static async Task SaveAsync(List<PendingLevelUpCelebration> owed)
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                await Task.Run(() =>
                {
                    // An empty list deletes the file rather than writing an empty one.
                    if (owed == null || owed.Count == 0)
                    {
                        if (File.Exists(Path_)) File.Delete(Path_);
                        return;
                    }
                    var json = JsonSerializer.Serialize(owed);
                    SecureFileService.AtomicWriteAllText(Path_, EvmeRen.Services.Security.EncryptionService.EncryptString(json));
                }).ConfigureAwait(false);
            }
            catch { }
            finally { _gate.Release(); }
        }
    }
}
