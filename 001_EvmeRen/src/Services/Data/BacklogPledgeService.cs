using System.IO;
using EvmeRen.Services.Security;
using System;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// No-buy pledge tracking for the current signed-in user (per-user sealed file).
    /// EnsureLoaded pulls the current state; StartPledge/Break/Kept change it and write it back.
    /// </summary>
    public sealed class BacklogPledgeService
    {
        private const string FeatureKey = "page.backlog";

        /// <summary>
        /// Storage filename (independent of the feature key) so the on-disk name can be
        /// a short junk ID. Changing this name orphans existing entries.
        /// </summary>
        private readonly string _filePath = System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "PM4ZR.sysdat");
        private BacklogPledge? _cache;
        // Sealed file service (explicit storage filename — orphans old entries on name change).
        private static ServerSealedFile? Sealed => App.Services?.GetService<ServerSealedFile>();

        /// <summary>True when the pledge couldn't be read (offline / server unreachable with nothing
        /// on disk).</summary>
        public bool IsLocked { get; private set; }

        /// <summary>
        /// Never null: lazily creates an inactive pledge, so IsActive and TimesKept read false and
        /// 0 before any load.
        /// </summary>
        public BacklogPledge Current => _cache ??= new BacklogPledge();

        public bool IsActive => Current.Active;
        public int TimesKept => Current.TimesKept;

        public async Task EnsureLoadedAsync(CancellationToken ct = default)
        {
            var sealedFile = Sealed;
            // With no sealed-file service the pledge reads as inactive and locked; later saves
            // return false, so changes stay in memory only.
            if (sealedFile == null) { _cache = new BacklogPledge(); IsLocked = true; return; }
            var r = await sealedFile.ReadSealedAsync<BacklogPledge>(_filePath, FeatureKey, ct).ConfigureAwait(false);
            if (r.IsLocked) { _cache = new BacklogPledge(); IsLocked = true; }
            else { _cache = r.Value ?? new BacklogPledge(); IsLocked = false; }
        }

        private async Task<bool> SaveAsync()
        {
            var sealedFile = Sealed;
            if (sealedFile == null) return false;
            return await sealedFile.WriteSealedAsync(_filePath, Current, FeatureKey).ConfigureAwait(false);
        }

        public async Task StartPledgeAsync()
        {
            await EnsureLoadedAsync().ConfigureAwait(false);
            var p = Current;
            p.Active = true;
            // Restarting an already-active pledge resets its start time but leaves TimesKept
            // untouched.
            p.StartedUtc = DateTime.UtcNow;
            await SaveAsync().ConfigureAwait(false);
        }

        public async Task BreakPledgeAsync()
        {
            await EnsureLoadedAsync().ConfigureAwait(false);
            var p = Current;
            // Breaking an inactive pledge is a no-op and writes nothing.
            if (!p.Active) return;
            p.Active = false;
            await SaveAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Called when a game is flagged beaten while a pledge is active — ends the pledge, counts
        /// it as kept, saves, records the activity event and triggers an achievement sweep.
        /// Returns false when no pledge was active.
        /// </summary>
        public async Task<bool> NotifyGameBeatenAsync()
        {
            await EnsureLoadedAsync().ConfigureAwait(false);
            var p = Current;
            if (!p.Active) return false;
            p.Active = false;
            p.TimesKept += 1;
            p.LastKeptUtc = DateTime.UtcNow;
            // State is saved before the activity and achievement calls, so a failure there cannot
            // undo the kept count.
            await SaveAsync().ConfigureAwait(false);
            try
            {
                // Falls back to the local ActivityEvents recorder when no server activity client
                // is registered.
                var activity = App.Services.GetService<EvmeRen.Services.Server.ServerActivityClient>();

                if (activity != null) await activity.RecordEventAsync("no_buy_pledge_kept").ConfigureAwait(false); else EvmeRen.Services.Server.ActivityEvents.RecordNoBuyPledgeKept();
                // Fire-and-forget: the sweep task is not awaited, so its faults are not caught by
                // this try block.
                App.Services.GetService<EvmeRen.Services.Server.ServerEconomyClient>()?.SweepAchievementsAsync(CancellationToken.None);
            }
            catch { }
            return true;
        }
    }
}
