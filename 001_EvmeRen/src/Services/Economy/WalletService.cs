/*
 * Exposes credit figures from the cache's current snapshot, reporting 0 when no snapshot exists
 * yet, and forwards every snapshot change as CreditsAdded. The Task-returning members complete
 * synchronously from cached data, except IsFeatureUnlocked, which defers to the entitlements
 * service.
 */
using System;
using EvmeRen.Models;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Economy
{
    /// <summary>
    /// Wallet balance facade.
    ///
    /// Bound to the L6DB2 cache's snapshot data. WalletService.CreditsAdded
    /// fires whenever the cache publishes a new snapshot, so subscribers
    /// refresh on every update.
    /// </summary>
    public class WalletService
    {
        private readonly L6DB2Cache _cache;
        private readonly EntitlementsService _entitlementsService;

        public WalletService(L6DB2Cache cache, EntitlementsService entitlementsService)
        {
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _entitlementsService = entitlementsService ?? throw new ArgumentNullException(nameof(entitlementsService));

            // Forward cache changes as Credits events.
            _cache.SnapshotChanged += snapshot =>
            {
                // The argument is the snapshot's Cr, the same total that Balance reports, not an
                // amount added. Any exception, including one from a null snapshot, is swallowed.
                try { CreditsAdded?.Invoke(this, snapshot.Cr); } catch { /* handlers shouldn't throw */ }
            };
        }

        public long Balance => _cache.Current?.Cr ?? 0;
        public long AllTimeEarned => _cache.Current?.LifetimeCrEarned ?? 0;
        public long AllTimeSpent => _cache.Current?.LifetimeCrSpent ?? 0;

        public System.Threading.Tasks.Task<WalletData> LoadAsync()
        {
            var s = _cache.Current;
            // Without a snapshot, both timestamps fall back to the current UTC time.
            var data = new WalletData
            {
                Balance = s?.Cr ?? 0,
                AllTimeEarned = s?.LifetimeCrEarned ?? 0,
                AllTimeSpent = s?.LifetimeCrSpent ?? 0,
                LastActivity = s?.LastActivityUtc ?? DateTime.UtcNow,
                LastModifiedAt = s?.CachedUtc ?? DateTime.UtcNow,
            };
            // Returns an already-completed task with no I/O.
            return System.Threading.Tasks.Task.FromResult(data);
        }

        public System.Threading.Tasks.Task<long> GetBalance()
            => System.Threading.Tasks.Task.FromResult(Balance);

        public System.Threading.Tasks.Task<bool> IsFeatureUnlocked(string featureId)
            => _entitlementsService.IsOwnedAsync(featureId);

        /// <summary>
        /// Raised from the constructor's cache subscription, on whatever thread raises
        /// SnapshotChanged.
        /// </summary>
        public event EventHandler<long>? CreditsAdded;
    }
}
