using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Models.Playtime;
using EvmeRen.Models.SaveBackup;

namespace EvmeRen.Services.Data.SaveBackup
{
    /// <summary>
    /// Facade for the per-evmeren auto-backup feature. Listens to ended play
    /// sessions on <see cref="GameSessionCoordinator"/> and snapshots the game's
    /// save data into its backup folder. Games are looked up lazily on each
    /// session end so late library syncs are picked up without re-subscribing.
    /// </summary>
    public class SaveBackupService : IDisposable
    {
        private readonly GameSessionCoordinator _coordinator;
        private readonly SaveBackupSettingsStore _store;
        private readonly Func<IReadOnlyList<GameData>> _gamesProvider;
        private readonly SaveLocationResolver _resolver;
        private readonly SaveSnapshotWriter _writer = new SaveSnapshotWriter();
        private readonly SaveRetentionPruner _pruner = new SaveRetentionPruner();

        /// <summary>
        /// Raised after a backup attempt for a session with a resolved game.
        /// Status is one of: ok, no_saves_found, error.
        /// Handler is expected to be invoked on a background thread; subscribers
        /// that update the UI must marshal themselves.
        /// </summary>
        public event Action<SaveBackupResult?>? BackupCompleted;

        /// <summary>
        /// With serverLocations left null, the resolver gets no server-side location source.
        /// </summary>
        public SaveBackupService(
            GameSessionCoordinator coordinator,
            SaveBackupSettingsStore store,
            Func<IReadOnlyList<GameData>> gamesProvider,
            Server.SaveLocationClient? serverLocations = null)
        {
            _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _gamesProvider = gamesProvider ?? throw new ArgumentNullException(nameof(gamesProvider));
            _resolver = new SaveLocationResolver(serverLocations);
        }

        public void Initialize()
        {
            // Calling this twice subscribes twice, and each session end would then back up twice.
            _coordinator.SessionEnded += OnSessionEnded;
        }

        public void Dispose()
        {
            try
            {
                _coordinator.SessionEnded -= OnSessionEnded;
            }
            catch { }
        }

        private void OnSessionEnded(GamePlaySession session)
        {
            if (session == null || string.IsNullOrEmpty(session.GameId)) return;

            // Detach heavy IO from the close handler.
            GamePlaySession captured = session;
            // Runs as fire-and-forget. SafeBackup swallows every exception, so a failure is never
            // unobserved and never reaches the session-end handler.
            Task.Run(() => SafeBackup(captured));
        }

        private void SafeBackup(GamePlaySession session)
        {
            try
            {
                DoBackup(session);
            }
            catch { }
        }

        private void DoBackup(GamePlaySession session)
        {
            // Retro entries use a "retro:<n>" synthetic GameId. FindGame only
            // indexes real library games, so those sessions always resolve to null --
            // skip them up front.
            if (session.GameId.StartsWith("retro:", StringComparison.OrdinalIgnoreCase)) return;

            GameData? game = FindGame(session.GameId);
            if (game == null) return;

            // GetGame returns a fresh row when none is stored, so the status write below creates
            // the row.
            EvmeRenBackupSetting setting = _store.GetGame(session.GameId);
            // A per-game override, true or false, always beats the global switch. Null means
            // inherit.
            bool enabled = setting.EnabledOverride ?? _store.GetGlobalEnabled();
            if (!enabled)
            {
                setting.LastStatus = "disabled";
                _store.UpsertGame(setting);
                return;
            }

            // Pass any save paths the user chose by hand to the resolver.
            IReadOnlyList<string> customPaths = setting.GetEffectiveManualPaths();
            // An empty manual list is passed as null, so the resolver falls back to
            // auto-detection.
            List<string>? manualPaths = customPaths.Count > 0 ? new List<string>(customPaths) : null;
            ResolvedSaveSet? resolved = _resolver.ResolveAll(game, session.StartedUtc, session.EndedUtc, manualPaths);
            if (resolved == null || resolved.Locations.Count == 0)
            {
                // Cloud-only game: the files live server-side and were never on
                // this device, so "no saves found" would be a lie -- record that
                // the game has no local save to snapshot instead.
                if (resolved != null && resolved.CloudOnlyNoLocalSave)
                {
                    setting.LastStatus = "no_local_save";
                    setting.LastBackupUtc = DateTime.UtcNow;
                    setting.LastResolvedSourcePath = null;
                    _store.UpsertGame(setting);
                    return;
                }

                setting.LastStatus = "no_saves_found";
                setting.LastBackupUtc = DateTime.UtcNow;
                // A failed resolve has no confident source -- clear any path a
                // previous good backup recorded, so it is not shown as today's source.
                setting.LastResolvedSourcePath = null;
                _store.UpsertGame(setting);
                // The cloud-only and disabled paths raise no event. Only no_saves_found, error and
                // ok do.
                Raise("no_saves_found", session.GameId, game, 0, null, null);
                return;
            }

            string signature = SaveSnapshotWriter.ComputeSignature(resolved.Files);
            // A registry-only game has no files, so both its signature and its
            // snapshot are empty -- comparing those against the stored (empty)
            // signature would skip every backup. Exempt it from the dedupe.
            bool registryOnly = EvmeRen.Helpers.SaveBackup.RegistrySaveDetector.GetCandidateKeys(game).Count > 0;
            // Empty signatures never dedupe, so a run that resolves files but yields no signature
            // always writes a new snapshot.
            if (!registryOnly && !string.IsNullOrEmpty(signature) &&
                string.Equals(signature, setting.LastSnapshotSignature, StringComparison.Ordinal))
            {
                setting.LastStatus = "skipped_unchanged";
                setting.LastBackupUtc = DateTime.UtcNow;
                setting.LastResolvedSourcePath = resolved.SourceDisplayPath;
                _store.UpsertGame(setting);
                return;
            }

            // Snapshots are stamped with the local time the session ended. A missing end time
            // falls back to now.
            DateTime playLocal = ToLocal(session.EndedUtc);
            SaveSnapshotInfo snapshot = _writer.WriteSnapshotMulti(game, resolved, playLocal);

            if (snapshot == null || snapshot.FileCount == 0)
            {
                setting.LastStatus = "error";
                setting.LastBackupUtc = DateTime.UtcNow;
                // The error path keeps the previous LastResolvedSourcePath and signature, so the
                // next run retries instead of being skipped as unchanged.
                _store.UpsertGame(setting);
                Raise("error", session.GameId, game, 0, null, resolved.SourceDisplayPath);
                return;
            }

            try
            {
                // Pruning runs only after a successful write, so an old copy is never deleted to
                // make room for a failed one.
                _pruner.Prune(EvmeRen.Helpers.SaveBackup.SavedGamesPaths.GetGameFolder(game), _store.GetRetention());
            }
            catch { }

            setting.LastStatus = "ok";
            setting.LastBackupUtc = DateTime.UtcNow;
            setting.LastResolvedSourcePath = resolved.SourceDisplayPath;
            setting.LastFileCount = snapshot.FileCount;
            // The signature is stored only on success, so a failed write is never mistaken for an
            // unchanged save.
            setting.LastSnapshotSignature = signature;
            _store.UpsertGame(setting);
            Raise("ok", session.GameId, game, snapshot.FileCount, snapshot.FolderPath, resolved.SourceDisplayPath);
        }

        private GameData? FindGame(string gameId)
        {
            try
            {
                IReadOnlyList<GameData>? games = _gamesProvider();
                if (games == null) return null;
                foreach (GameData g in games)
                {
                    if (g == null) continue;
                    // Session GameIds are internal ids, so each library game's id is computed and
                    // compared case-insensitively.
                    if (string.Equals(Services.Economy.InternalIdHelper.ComputeInternalId(g), gameId,
                        StringComparison.OrdinalIgnoreCase))
                        return g;
                }
            }
            catch { }
            return null;
        }

        private void Raise(string status, string gameId, GameData? game, int fileCount, string? snapshotPath, string? sourcePath)
        {
            try
            {
                // Use the first usable image so the toast carries a real cover.
                var cover = game == null ? string.Empty :
                    EvmeRen.Helpers.Achievements.AchievementIconMapper.FirstUsableCover(
                        game.RowThumbnailPath, game.CoverImagePath, game.CustomCoverImagePath, game.HeaderImagePath, game.CapsuleImagePath);

                BackupCompleted?.Invoke(new SaveBackupResult
                {
                    GameId = gameId,
                    GameName = game?.Name ?? string.Empty,
                    Status = status,
                    FileCount = fileCount,
                    SnapshotPath = snapshotPath,
                    SourcePath = sourcePath,
                    CoverPath = cover
                });
            }
            catch { }
        }

        private static DateTime ToLocal(DateTime utc)
        {
            try
            {
                if (utc == default) return DateTime.Now;
                // A Local or Unspecified value is relabeled as UTC, not converted, because session
                // times are assumed to be UTC already.
                var kindSafe = utc.Kind == DateTimeKind.Utc
                    ? utc
                    : DateTime.SpecifyKind(utc, DateTimeKind.Utc);
                return kindSafe.ToLocalTime();
            }
            catch { return DateTime.Now; }
        }
    }
}
