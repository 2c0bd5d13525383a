using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Models;
using EvmeRen.Services.Career;
using EvmeRen.ViewModels;

namespace EvmeRen.Services.GameAdding
{
    public class GamePersistenceService
    {
        private readonly MainWindow _mainWindow;

        
        public GamePersistenceService(MainWindow mainWindow)
        {
            _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
        }

        
        /// <summary>
        /// Callers name the form they need: an interactive add passes silentDuplicateReject: false
        /// to hear about a duplicate; an import passes suppressNotification: true. The defaults
        /// (no navigation, not an import) are what every caller asks for.
        /// </summary>
        public async Task<bool> AddGameAsync(GameData gameData, bool deferKpiRefresh = false, bool silentDuplicateReject = true,
            bool suppressNotification = false, bool navigateToInstalled = false, bool isFromImport = false)
        {
            
            // Anything the not-a-game gate rejects is never added, art is not generated and the
            // executable is not resolved.
            if (gameData != null && IsRuledNotAGame(gameData)) return false;

            
            
            
            
            
            if (gameData != null)
            {
                // Art is ensured before the dedup check, so generation can run even for a game
                // that is then rejected as a duplicate.
                try { Services.Platform.GeneratedGameArtService.EnsureRequiredArt(gameData); } catch { }
            }

            // Self-healing resolver: if the adapter returned no executable (transient emit failure on a
            // slow first load, e.g. Epic), resolve it HERE from the game's identity so the watcher still
            // starts this session (ExeConfirmed gates it). Saved paths then persist the fix across reboots.
            if (gameData != null &&
                gameData.ExecutablePaths.Count == 0 &&
                gameData.WatchEnabled)
            {
                // Resolution is only attempted for watched games without executables; a null
                // result or failure leaves the paths empty.
                try
                {
                    var _res = await EvmeRen.Services.Platform.Executables.ExecutableResolverFactory
                        .For(gameData).ResolveAsync(gameData);
                    if (_res != null)
                    {
                        gameData.ExecutablePaths = _res.CandidatePaths;
                        gameData.PrimaryExecutablePath = _res.PrimaryPath;
                        gameData.ExeConfirmed = _res.Confident;
                    }
                }
                catch (Exception ex)
                {
                }
            }

            // Returns false for duplicates without saving or pushing history.
            bool added = _mainWindow.TryAddGameDeduped(gameData);
            if (!added)
            {
                if (!silentDuplicateReject && !suppressNotification && gameData != null)
                    _mainWindow.ShowNotificationText(string.Format(Helpers.Localization.LocalizationManager.Tr("{0} is already in your library."), gameData.Name));
                return false;
            }

            await _mainWindow.SaveGamesAsync();
            App.Services.GetService<EvmeRen.Services.Server.ServerHistoryClient>()?.PushOne(gameData);
            
            // Batch callers pass true and call RefreshKpisAsync once at the end instead of once
            // per game.
            if (!deferKpiRefresh)
            {
                await RefreshKpisAsync();
            }
            
            return true;
        }

        
        public async Task RefreshKpisAsync()
        {
            var sourceOfTruth = App.Services.GetService<Data.SourceOfTruthService>();
            if (sourceOfTruth != null)
            {
                // The refresh must finish before the KPI update so the KPIs come from fresh data.
                await sourceOfTruth.RefreshAsync();
                sourceOfTruth.ForceUpdateKPIs();
            }
        }

        // Single shared "is not a game" predicate (EvmeRen.Helpers.NotAGameGate).
        private static bool IsRuledNotAGame(EvmeRen.Models.GameData g)
            => EvmeRen.Helpers.NotAGameGate.IsRuledNotAGame(g);
    }
}
