using System;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Data;

namespace EvmeRen.Services.GameAdding
{
    /// <summary>
    /// The upgrade itself: the local row takes the store identity of the incoming row, keeps its
    /// install, playtime and notes, and its per-game data moves to the new internal id.
    /// </summary>
    public partial class LocalGameUpgradeService
    {
        private readonly GameIdentityMigrator? _migrator;
        private readonly Action<string>? _log;
        private readonly Action<GameData>? _upgraded;

        public LocalGameUpgradeService(GameIdentityMigrator? migrator, Action<string>? log, Action<GameData>? upgraded)
        {
            _migrator = migrator;
            _log = log;
            _upgraded = upgraded;
        }

        public async Task UpgradeLocalToPlatformAsync(GameData local, GameData platformGame)
        {
            if (local == null || platformGame == null || !IsRealStore(platformGame.Platform)) return;
            string oldId = EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(local);
            string oldFolder = EvmeRen.Helpers.SaveBackup.SavedGamesPaths.GetGameFolderName(local);

            local.Platform = platformGame.Platform;
            local.ID = platformGame.ID;
            local.AppId = platformGame.AppId;
            local.PlatformEdition = platformGame.PlatformEdition;
            local.EpicNamespace = platformGame.EpicNamespace;
            local.EpicCatalogItemId = platformGame.EpicCatalogItemId;
            local.LocalSuspectedPlatform = null;
            local.LocalSuspectedAppId = null;
            // The store's playtime only ever raises the local figure.
            if (local.PlaytimeMinutes < platformGame.PlaytimeMinutes) local.PlaytimeMinutes = platformGame.PlaytimeMinutes;

            string newId = EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(local);
            string newFolder = EvmeRen.Helpers.SaveBackup.SavedGamesPaths.GetGameFolderName(local);
            _log?.Invoke($"Local game '{local.Name}' upgraded to {local.Platform} ({oldId} -> {newId})");
            if (_migrator != null)
            {
                try { await _migrator.MigrateAsync(local, oldId, newId, oldFolder, newFolder).ConfigureAwait(false); }
                catch (Exception ex) { _log?.Invoke("Local upgrade migration failed: " + ex.Message); }
            }
            _upgraded?.Invoke(local);
        }
    }
}
