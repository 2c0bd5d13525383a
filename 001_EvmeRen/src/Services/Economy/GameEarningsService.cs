using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Economy;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Economy
{
    /// <summary>
    /// Per-game earnings ledger: the credits, Game Score and XP each game has earned (keyed by
    /// the game's internal id), plus credits held back for it. Stored through SecureFileService;
    /// every read-modify-write runs under one semaphore. Reads are served from the cache, which
    /// is empty (zeros) until the first load.
    /// </summary>
    public class GameEarningsService
    {
        private const string DataFileName = "GER8N.sysdat";
        private readonly SemaphoreSlim _semaphore = new(1, 1);
        private readonly SecureFileService _secureFileService;
        private GameEarningsData? _cachedData;

        /// <summary>Raised with the game id after its record changed.</summary>
        public event EventHandler<string>? EarningsChanged;

        public GameEarningsService(SecureFileService secureFileService)
        {
            _secureFileService = secureFileService ?? throw new ArgumentNullException(nameof(secureFileService));
        }

        private static string GetFilePath() => Path.Combine(SettingsService.GetDataFolderPath(), DataFileName);

        /// <summary>
        /// Reads the ledger from disk, replacing the cache (called again once the account folder
        /// is resolved). A missing or unreadable file gives an empty ledger.
        /// </summary>
        public async Task<GameEarningsData> LoadAsync()
        {
            await _semaphore.WaitAsync();
            try
            {
                var data = await _secureFileService.ReadSecure<GameEarningsData>(GetFilePath());
                _cachedData = Normalize(data);
                return _cachedData;
            }
            finally { _semaphore.Release(); }
        }

        /// <summary>All records, loading the ledger first when nothing is cached.</summary>
        public async Task<IReadOnlyDictionary<string, GameEarningsRecord>> GetAllAsync()
        {
            await _semaphore.WaitAsync();
            try
            {
                var data = await EnsureLoadedLocked();
                lock (data.Records)
                    return new Dictionary<string, GameEarningsRecord>(data.Records, StringComparer.OrdinalIgnoreCase);
            }
            finally { _semaphore.Release(); }
        }

        /// <summary>Adds one award to the game's record. Negative amounts are ignored.</summary>
        public async Task AddAsync(string gameId, long cr, long gs, long xp, long heldCr = 0)
        {
            if (string.IsNullOrEmpty(gameId)) return;
            await _semaphore.WaitAsync();
            try
            {
                var data = await EnsureLoadedLocked();
                lock (data.Records)
                {
                    if (!data.Records.TryGetValue(gameId, out var rec) || rec == null)
                    {
                        rec = new GameEarningsRecord { GameId = gameId };
                        data.Records[gameId] = rec;
                    }
                    rec.CrEarned += Math.Max(0, cr);
                    rec.GsEarned += Math.Max(0, gs);
                    rec.XpEarned += Math.Max(0, xp);
                    rec.CrHeld += Math.Max(0, heldCr);
                }
                data.LastModifiedAt = DateTime.UtcNow;
                await _secureFileService.WriteSecure(GetFilePath(), data);
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb($"GameEarningsService.AddAsync (suppressed): {ex.Message}");
                return;
            }
            finally { _semaphore.Release(); }
            RaiseChanged(gameId);
        }

        /// <summary>The game's earned credits, Game Score and XP; zeros for an unknown game.</summary>
        public (long Cr, long Gs, long Xp) GetEarnings(string gameId)
        {
            var rec = Find(gameId);
            return rec == null ? (0L, 0L, 0L) : (rec.CrEarned, rec.GsEarned, rec.XpEarned);
        }

        public long GetHeldCr(string gameId) => Find(gameId)?.CrHeld ?? 0L;

        /// <summary>
        /// Moves a game's record to its new internal id; when both ids have records, the amounts
        /// are summed under the new id.
        /// </summary>
        public async Task ReKeyAsync(string? oldId, string? newId)
        {
            if (string.IsNullOrEmpty(oldId) || string.IsNullOrEmpty(newId)) return;
            if (string.Equals(oldId, newId, StringComparison.Ordinal)) return;
            await _semaphore.WaitAsync();
            try
            {
                var data = await EnsureLoadedLocked();
                lock (data.Records)
                {
                    if (!data.Records.TryGetValue(oldId, out var oldRec) || oldRec == null) return;
                    data.Records.Remove(oldId);
                    if (data.Records.TryGetValue(newId, out var newRec) && newRec != null)
                    {
                        newRec.CrEarned += oldRec.CrEarned;
                        newRec.GsEarned += oldRec.GsEarned;
                        newRec.XpEarned += oldRec.XpEarned;
                        newRec.CrHeld += oldRec.CrHeld;
                    }
                    else
                    {
                        oldRec.GameId = newId;
                        data.Records[newId] = oldRec;
                    }
                }
                data.LastModifiedAt = DateTime.UtcNow;
                await _secureFileService.WriteSecure(GetFilePath(), data);
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb($"GameEarningsService.ReKeyAsync (suppressed): {ex.Message}");
                return;
            }
            finally { _semaphore.Release(); }
            RaiseChanged(newId);
        }

        private GameEarningsRecord? Find(string gameId)
        {
            if (string.IsNullOrEmpty(gameId)) return null;
            var data = _cachedData;
            if (data == null) return null;
            lock (data.Records)
                return data.Records.TryGetValue(gameId, out var rec) ? rec : null;
        }

        private async Task<GameEarningsData> EnsureLoadedLocked()
        {
            if (_cachedData != null) return _cachedData;
            var data = await _secureFileService.ReadSecure<GameEarningsData>(GetFilePath());
            _cachedData = Normalize(data);
            return _cachedData;
        }

        /// <summary>The deserialised dictionary loses the comparer; keys match without case.</summary>
        private static GameEarningsData Normalize(GameEarningsData? data)
        {
            data ??= new GameEarningsData();
            data.Records = new Dictionary<string, GameEarningsRecord>(
                data.Records ?? new Dictionary<string, GameEarningsRecord>(), StringComparer.OrdinalIgnoreCase);
            return data;
        }

        private void RaiseChanged(string gameId)
        {
            try { EarningsChanged?.Invoke(this, gameId); } catch { /* handlers shouldn't throw */ }
        }
    }
}
