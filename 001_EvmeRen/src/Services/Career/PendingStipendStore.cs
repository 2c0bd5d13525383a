using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Career
{
    /// <summary>
    /// Encrypted on-disk list of the stipend reward cards still owed, so a stipend granted just
    /// before the app quit is still celebrated on the next launch. Ids are kept once each; the
    /// file exists only while at least one stipend is owed.
    /// </summary>
    public static class PendingStipendStore
    {
        private const string FileName = "ST8PW.sysdat";
        // Writes are queued one at a time, so an older snapshot never overwrites a newer one.
        private static readonly SemaphoreSlim _gate = new(1, 1);
        private static string Path_ => Path.Combine(SettingsService.GetDataFolderPath(), FileName);

        /// <summary>Records an owed stipend by id; an id already stored is not added twice.</summary>
        public static async Task AddAsync(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                await Task.Run(() =>
                {
                    var owed = Read();
                    if (owed.Exists(p => p.Id == id)) return;
                    owed.Add(new PendingStipendCelebration { Id = id, GrantedAtUtc = DateTime.UtcNow });
                    var json = JsonSerializer.Serialize(owed);
                    SecureFileService.AtomicWriteAllText(Path_, EvmeRen.Services.Security.EncryptionService.EncryptString(json));
                }).ConfigureAwait(false);
            }
            catch { }
            finally { _gate.Release(); }
        }

        /// <summary>The stipends still owed, oldest first.</summary>
        public static async Task<List<PendingStipendCelebration>> GetOwedAsync()
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try { return await Task.Run(Read).ConfigureAwait(false); }
            catch { return new List<PendingStipendCelebration>(); }
            finally { _gate.Release(); }
        }

        /// <summary>Forgets one owed stipend once its card was shown; the file goes with the last one.</summary>
        public static async Task RemoveAsync(string id)
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                await Task.Run(() =>
                {
                    var owed = Read();
                    if (owed.RemoveAll(p => p.Id == id) == 0) return;
                    if (owed.Count == 0) { File.Delete(Path_); return; }
                    SecureFileService.AtomicWriteAllText(Path_, EvmeRen.Services.Security.EncryptionService.EncryptString(JsonSerializer.Serialize(owed)));
                }).ConfigureAwait(false);
            }
            catch { }
            finally { _gate.Release(); }
        }

        /// <summary>Forgets every owed stipend (sign-out: they must not carry to the next account).</summary>
        public static void ClearAll()
        {
            _gate.Wait();
            try { if (File.Exists(Path_)) File.Delete(Path_); }
            finally { _gate.Release(); }
        }

        private static List<PendingStipendCelebration> Read()
        {
            if (!File.Exists(Path_)) return new List<PendingStipendCelebration>();
            var raw = SecureFileService.ReadDecryptedWithBackup(Path_);
            if (string.IsNullOrWhiteSpace(raw)) return new List<PendingStipendCelebration>();
            return JsonSerializer.Deserialize<List<PendingStipendCelebration>>(raw) ?? new List<PendingStipendCelebration>();
        }
    }
}
