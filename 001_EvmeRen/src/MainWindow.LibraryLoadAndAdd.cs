using System.Collections.Generic;
using System.Linq;

namespace EvmeRen {
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        /// <summary>
        /// The single chokepoint into the library. Non-games are skipped; a game that is
        /// already there is merged into the existing card instead of being added again.
        /// Returns true only when a game was added or a removed copy was restored.
        /// </summary>
        public bool TryAddGameDeduped(EvmeRen.Models.GameData game) {
            if ((game == null))
            {
                return false;
            }
            if (EvmeRen.Helpers.NotAGameGate.IsRuledNotAGame(game))
            {
                return false;
            }
            if ((EvmeRen.Models.Platform.ProcessIgnoreList.IsNonGameContentType(game.StoreContentType) || EvmeRen.Models.Platform.ProcessIgnoreList.IsNonGameByName(game.Name)))
            {
                return false;
            }
            string platform = (game.Platform ?? string.Empty).Trim();
            if (((string.Equals(platform, "PSN", System.StringComparison.OrdinalIgnoreCase) 
                        || string.Equals(platform, "Xbox", System.StringComparison.OrdinalIgnoreCase)) 
                        && EvmeRen.Models.Platform.ProcessIgnoreList.IsConsoleMediaApp(game.Name, null)))
            {
                return false;
            }
            // Re-apply the per-account playtime cache to the freshly scanned game.
            try {
                EvmeRen.Services.Career.LocalPlaytimeSyncStore.ApplyTo(game);
            } catch {
            }
            return this.Dispatcher.Invoke<bool>(new System.Func<bool>(() => {
                if ((!ViewModel.UnifiedAddInProgress && (EvmeRen.Services.GameAdding.LocalGameUpgradeService.IsRealStore(game.Platform) && ViewModel.Games.Any((EvmeRen.Models.GameData g) => ((g != null) && string.Equals(g.Platform, "EvmeRen", System.StringComparison.OrdinalIgnoreCase))))))
                {
                    EvmeRen.Models.GameData localCardForUpgrade = EvmeRen.Services.GameAdding.LocalGameMatcher.FindLocalUpgradeTarget(ViewModel.Games, game);
                    if ((localCardForUpgrade != null))
                    {
                        EvmeRen.Models.GameData realOwnerExists = EvmeRen.Services.GameAdding.LibraryDuplicateIndex.FindSameGame(ViewModel.Games, game.Platform, game.AppId, game.Name, game.Path, game.EffectivePlatformEdition, game.EpicNamespace, game.EpicCatalogItemId);
                        if ((realOwnerExists == null))
                        {
                            EvmeRen.Services.GameAdding.LocalGameUpgradeService localUpgradeService = this.BuildLocalUpgradeService();
                            localUpgradeService.UpgradeLocalToPlatformAsync(localCardForUpgrade, game);
                            try {
                                this.SaveGamesAsync();
                            } catch {
                            }
                            return false;
                        }
                    }
                }
                EvmeRen.Models.GameData keeper = EvmeRen.Services.GameAdding.LibraryDuplicateIndex.FindSameGame(ViewModel.Games, game.Platform, game.AppId, game.Name, game.Path, game.EffectivePlatformEdition, game.EpicNamespace, game.EpicCatalogItemId);
                if ((keeper != null))
                {
                    bool wasRemoved = keeper.IsRemovedFromLibrary;
                    bool mergedByDate = EvmeRen.Services.Platform.PlaytimeAccountLedger.MergeDuplicateAccountCopy(keeper, game);
                    bool mergedInstall = false;
                    try {
                        bool keeperInstalled = string.Equals(((keeper.Status ?? string.Empty)).Trim(), "INSTALLED", System.StringComparison.OrdinalIgnoreCase);
                        string keeperPath = (keeper.Path ?? string.Empty);
                        string keeperExe = (keeper.PrimaryExecutablePath ?? string.Empty);
                        System.Collections.Generic.List<string> keeperExes = keeper.ExecutablePaths;
                        string keeperId = EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(keeper);
                        EvmeRen.Services.Data.LibraryDeduplicator.MergeInstallStateInto(keeper, game);
                        string keeperIdAfter = EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(keeper);
                        if (!string.Equals(keeperId, keeperIdAfter, System.StringComparison.Ordinal))
                        {
                            keeper.Path = keeperPath;
                            keeper.PrimaryExecutablePath = keeperExe;
                            keeper.ExecutablePaths = keeperExes;
                        }
                        bool installedNow = string.Equals(((keeper.Status ?? string.Empty)).Trim(), "INSTALLED", System.StringComparison.OrdinalIgnoreCase);
                        mergedInstall = ((keeperInstalled != installedNow) 
                                    || (!string.Equals(keeperPath, (keeper.Path ?? string.Empty), System.StringComparison.OrdinalIgnoreCase) 
                                    || !string.Equals(keeperExe, (keeper.PrimaryExecutablePath ?? string.Empty), System.StringComparison.OrdinalIgnoreCase)));
                    } catch {
                    }
                    if ((mergedByDate | mergedInstall))
                    {
                        try {
                            this.SaveGamesAsync();
                        } catch {
                        }
                        try {
                            this.OnSyncedPlaytimeChanged(keeper);
                        } catch {
                        }
                    }
                    if (wasRemoved)
                    {
                        keeper.IsRemovedFromLibrary = false;
                        if (ViewModel.UnifiedAddInProgress)
                        {
                            int bumpedReadd = (ViewModel.GamesAddedCount + 1);
                            if ((bumpedReadd > ViewModel.TotalGamesToAdd))
                            {
                                ViewModel.TotalGamesToAdd = bumpedReadd;
                            }
                            ViewModel.GamesAddedCount = bumpedReadd;
                            this.UpdateSearchPlaceholders();
                        }
                        EvmeRen.Models.GameData returningGame = keeper;
                        _ = this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(() => EvmeRen.Services.Platform.ImageStorageService.LoadCoverImageForRow(returningGame)));
                        if (!ViewModel.UnifiedAddInProgress)
                        {
                            this.QueueGroupedRefilter();
                        }
                        try {
                            this.SaveGamesAsync();
                        } catch {
                        }
                        return true;
                    }
                    return false;
                }
                if (!ViewModel.UnifiedAddInProgress)
                {
                    string normPlatform = (game.Platform ?? string.Empty).Trim();
                    string normName = EvmeRen.Services.GameAdding.GOGGameAdder.NormalizeGameName((game.Name ?? string.Empty));
                    if (((normPlatform.Length > 0) && (normName.Length > 0)))
                    {
                        bool addingLocal = string.Equals(normPlatform, "EvmeRen", System.StringComparison.OrdinalIgnoreCase);
                        EvmeRen.Models.GameData realOwner = null;
                        bool matchedCrossLocality = false;
                        EvmeRen.Services.GameAdding.LibraryMatchIndex matchIndex = EvmeRen.Services.GameAdding.LibraryMatchIndex.For(ViewModel.Games);
                        if ((matchIndex != null))
                        {
                            realOwner = matchIndex.FindCrossLocalityMatch(normName, addingLocal, out matchedCrossLocality);
                        }
                        // Linear fallback when the match index gave no answer.
                        if (!matchedCrossLocality)
                        {
                            foreach (EvmeRen.Models.GameData g in ViewModel.Games)
                            {
                                if ((g == null))
                                {
                                    continue;
                                }
                                string gPlat = (g.Platform ?? string.Empty).Trim();
                                if ((gPlat.Length == 0))
                                {
                                    continue;
                                }
                                bool gLocal = string.Equals(gPlat, "EvmeRen", System.StringComparison.OrdinalIgnoreCase);
                                if ((gLocal == addingLocal))
                                {
                                    continue;
                                }
                                if ((!string.Equals(EvmeRen.Services.GameAdding.GOGGameAdder.NormalizeGameName((g.Name ?? string.Empty)), normName, System.StringComparison.Ordinal)))
                                {
                                    continue;
                                }
                                realOwner = g;
                                break;
                            }
                        }
                        if ((realOwner != null))
                        {
                            if (addingLocal)
                            {
                                MergeLocalInstallInto(realOwner, game);
                            }
                            else
                            {
                                EvmeRen.Services.GameAdding.LocalGameUpgradeService localUpgradeService = this.BuildLocalUpgradeService();
                                localUpgradeService.UpgradeLocalToPlatformAsync(realOwner, game);
                            }
                            try {
                                this.SaveGamesAsync();
                            } catch {
                            }
                            return false;
                        }
                    }
                }
                if (!game.DateAddedUtc.HasValue)
                {
                    game.DateAddedUtc = System.DateTime.UtcNow;
                }
                game.IsRemovedFromLibrary = false;
                ViewModel.Games.Add(game);
                try {
                    EvmeRen.Services.Platform.GameVideoMetadataService.Current.QueueForFetch(game);
                } catch {
                }
                this.AddToTitleArray(game.Name);
                if (ViewModel.UnifiedAddInProgress)
                {
                    int bumpedAdd = (ViewModel.GamesAddedCount + 1);
                    if ((bumpedAdd > ViewModel.TotalGamesToAdd))
                    {
                        ViewModel.TotalGamesToAdd = bumpedAdd;
                    }
                    ViewModel.GamesAddedCount = bumpedAdd;
                    this.UpdateSearchPlaceholders();
                }
                EvmeRen.Models.GameData pendingImageGame = game;
                _ = this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(() => EvmeRen.Services.Platform.ImageStorageService.LoadCoverImageForRow(pendingImageGame)));
                if (!ViewModel.UnifiedAddInProgress)
                {
                    this.QueueGroupedRefilter();
                }
                return true;
            } ));
        }
        private EvmeRen.Services.GameAdding.LocalGameUpgradeService BuildLocalUpgradeService() {
            EvmeRen.Services.Data.GameIdentityMigrator migrator = EvmeRen.Services.Data.GameIdentityMigrator.FromServices();
            return new EvmeRen.Services.GameAdding.LocalGameUpgradeService(migrator, null, (EvmeRen.Models.GameData updatedGame) => this.Dispatcher.BeginInvoke(
                        new System.Action(() => {
                            try {
                                if (object.ReferenceEquals(ViewModel.SelectedGame, updatedGame)) {
                                    this.PopulateDetailPanel(updatedGame);
                                }
                            } catch {
                            }
                        }), System.Array.Empty<object>()));
        }
        /// <summary>
        /// A local-install candidate matched a real store game: instead of adding a
        /// second card, fold the declared location + INSTALLED into the keeper.
        /// </summary>
        private static void MergeLocalInstallInto(EvmeRen.Models.GameData keeper, EvmeRen.Models.GameData localInstall) {
            if (((keeper == null) || (localInstall == null)))
            {
                return;
            }
            try {
                if (string.Equals(localInstall.Status, "INSTALLED", System.StringComparison.OrdinalIgnoreCase))
                {
                    keeper.Status = "INSTALLED";
                }
                bool keeperHasNoLocation = ((string.IsNullOrWhiteSpace(keeper.Path) 
                            || string.Equals(keeper.Path.Trim(), "N/A", System.StringComparison.OrdinalIgnoreCase)));
                bool localHasLocation = ((!string.IsNullOrWhiteSpace(localInstall.Path) 
                            && !string.Equals(localInstall.Path.Trim(), "N/A", System.StringComparison.OrdinalIgnoreCase)));
                if ((keeperHasNoLocation && localHasLocation))
                {
                    keeper.Path = localInstall.Path;
                }
                if ((string.IsNullOrWhiteSpace(keeper.PrimaryExecutablePath) && !string.IsNullOrWhiteSpace(localInstall.PrimaryExecutablePath)))
                {
                    keeper.PrimaryExecutablePath = localInstall.PrimaryExecutablePath;
                    if (((keeper.ExecutablePaths == null) || keeper.ExecutablePaths.Count == 0) && ((localInstall.ExecutablePaths != null) && localInstall.ExecutablePaths.Count > 0))
                    {
                        keeper.ExecutablePaths = new System.Collections.Generic.List<string>(localInstall.ExecutablePaths);
                    }
                }
            } catch {
            }
        }
        /// <summary>
        /// Parsed-path library load: fills the collection with no per-item event cascade.
        /// <paramref name="precleaned"/>, when non-null, is a cleanup already applied to
        /// <paramref name="loadedGames"/> upstream; otherwise the cleanup runs here.
        /// <c>AnythingChanged</c> persists the library.
        /// </summary>
        public void PopulateFromParsedGames(System.Collections.Generic.List<EvmeRen.Models.GameData> loadedGames, EvmeRen.Services.Data.LibraryLoadCleanupResult precleaned = null) {
            if (((loadedGames == null) && (precleaned == null)))
            {
                ViewModel.StatusMessageText = "";
                return;
            }
            EvmeRen.Services.Data.LibraryLoadCleanupResult cleanupResult = (precleaned ?? EvmeRen.Services.Data.LibraryLoadCleanup.Apply(loadedGames));
            loadedGames = cleanupResult.Games;
            // Report the non-game entries the blocklist purged instead of letting
            // them vanish silently.
            if ((cleanupResult.BlocklistRemoved.Count > 0))
            {
                this.ReportNonGameEntriesRemoved(cleanupResult.BlocklistRemoved);
            }
            this.GamesListControl.ItemsSource = null;
            this._bulkGamesLoad = true;
            try {
                ViewModel.Games.Clear();
                foreach (EvmeRen.Models.GameData game in loadedGames) {
                    ViewModel.Games.Add(game);
                }
            }
            finally {
                this._bulkGamesLoad = false;
            }
            this.UpdateRefreshButtonState();
            this.RebuildPlatformFilterToggles();
            this.UpdateNavbarButtonsVisibility();
            if (cleanupResult.AnythingChanged)
            {
                _ = this.SaveGamesAsync();
            }
            EvmeRen.Services.Data.NonGameGogCleanup.RunAsync(ViewModel.Games, ViewModel.HistoricalGames, this.Dispatcher, new System.Func<System.Threading.Tasks.Task>(this.SaveGamesAsync), new System.Func<System.Threading.Tasks.Task>(this.SaveHistoricalGamesAsync));
            EvmeRen.Services.Data.NonStandaloneEpicDlcCleanup.Run(ViewModel.Games, ViewModel.HistoricalGames, this.Dispatcher, new System.Func<System.Threading.Tasks.Task>(this.SaveGamesAsync), new System.Func<System.Threading.Tasks.Task>(this.SaveHistoricalGamesAsync));
            EvmeRen.Services.Data.BogusBattlenetCleanup.Run(ViewModel.Games, ViewModel.HistoricalGames, this.Dispatcher, new System.Func<System.Threading.Tasks.Task>(this.SaveGamesAsync), new System.Func<System.Threading.Tasks.Task>(this.SaveHistoricalGamesAsync));
            EvmeRen.Services.Data.MisnamedInstalledGameHeal.Run(ViewModel.Games, ViewModel.HistoricalGames, this.Dispatcher, new System.Func<System.Threading.Tasks.Task>(this.SaveGamesAsync), new System.Func<System.Threading.Tasks.Task>(this.SaveHistoricalGamesAsync));
            EvmeRen.Services.Data.BogusReleaseDateCleanup.Run(ViewModel.Games, ViewModel.HistoricalGames, this.Dispatcher, new System.Func<System.Threading.Tasks.Task>(this.SaveGamesAsync), new System.Func<System.Threading.Tasks.Task>(this.SaveHistoricalGamesAsync));
            // Logo sweep over the whole library, deferred until the app has settled.
            System.Collections.Generic.List<EvmeRen.Models.GameData> logoSweepGames = loadedGames.ToList();
            LogoSweepScope logoSweep = new LogoSweepScope { logoSweepGames = logoSweepGames, owner = this };
            logoSweep.onLogosChanged = logoSweep.SaveGames;
            this.RunWhenAppSettled(logoSweep.StartSweep);
            System.ComponentModel.ICollectionView view = System.Windows.Data.CollectionViewSource.GetDefaultView(ViewModel.Games);
            // Restore saved Games page sort before attaching the source.
            this.ApplyPcGamesSort();
            this.GamesListControl.ItemsSource = view;
            EvmeRen.Services.Data.PhantomReAddDateCleanup.Run(ViewModel.Games, ViewModel.HistoricalGames, this.Dispatcher, new System.Func<System.Threading.Tasks.Task>(this.SaveGamesAsync), new System.Func<System.Threading.Tasks.Task>(this.SaveHistoricalGamesAsync));
            ViewModel.TitleArray = loadedGames.Select(g => g.Name).ToArray();
            // Heavier follow-up passes run off the UI thread.
            _ = System.Threading.Tasks.Task.Run(() => this.RunLibraryLoadFollowUp(loadedGames));
            System.Collections.Generic.List<EvmeRen.Models.GameData> installedGames = new List<EvmeRen.Models.GameData>(ViewModel.LibraryGames);
            ViewModel.CareerStats.TotalGameSize = EvmeRen.Services.Data.GameDataService.CalculateTotalGameSize(installedGames);
            ViewModel.CareerStats.TotalGamesInstalled = installedGames.Count;
            this.UpdateSearchPlaceholders();
            ViewModel.StatusMessageText = "";
            this.ApplyGamesFilter();
            // Replay any popup that was skipped while the library was not loaded yet.
            try {
                System.Func<string, EvmeRen.Models.GameData> syncResolver = (string id) => (ViewModel.Games ?? Enumerable.Empty<EvmeRen.Models.GameData>()).Concat(ViewModel.HistoricalGames ?? Enumerable.Empty<EvmeRen.Models.GameData>()).FirstOrDefault((EvmeRen.Models.GameData g) => (g != null) && string.Equals(g.ID, id, System.StringComparison.OrdinalIgnoreCase));
                EvmeRen.Controls.NewGamesOverlay.RegisterModalReplay(syncResolver);
                EvmeRen.Controls.LibrarySyncResultsOverlay.RegisterModalReplay(this, syncResolver);
                EvmeRen.Controls.PurchaseCompleteOverlay.RegisterModalReplay();
                EvmeRen.Controls.PrestigeUpOverlay.RegisterModalReplay();
                EvmeRen.Controls.ExportCompleteOverlay.RegisterModalReplay();
                EvmeRen.Controls.SetCompleteOverlay.RegisterModalReplay();
                try {
                    EvmeRen.Services.Retro.IRomLibraryService romLibrary = App.Services?.GetService<EvmeRen.Services.Retro.IRomLibraryService>();
                    if ((romLibrary != null)) {
                        EvmeRen.Controls.RetroImportCompleteOverlay.RegisterModalReplay((string id) => romLibrary.Games?.FirstOrDefault((EvmeRen.Models.Retro.RetroGame g) => ((g != null) && string.Equals(g.Id, id, System.StringComparison.OrdinalIgnoreCase))));
                    }
                } catch {
                }
                EvmeRen.Services.Core.PopupTrafficController.ReplayPending();
            } catch {
            }
        }
        /// <summary>
        /// Synchronous load for callers that need the data before continuing.
        /// </summary>
        public void LoadGamesSynchronously() {
            try {
                PopulateFromParsedGames(ParseGamesFile(this.SaveFilePath));
            } catch {
                ViewModel.StatusMessageText = "";
            }
        }
        public void AddToTitleArray(string gameName) {
            try {
                System.Collections.Generic.List<string> titleList = ViewModel.TitleArray.ToList();
                titleList.Add(gameName);
                ViewModel.TitleArray = titleList.ToArray();
                // Persist the updated TitleArray
                this.SaveTitleArray();
            } catch {
            }
        }
        public void SaveTitleArray() {
            try {
                string titleText = string.Join("\n", ViewModel.TitleArray);
                string encryptedTitles = EvmeRen.Services.Security.EncryptionService.EncryptString(titleText);
                try {
                    string newTitlePath = System.IO.Path.Combine(EvmeRen.Services.Core.SettingsService.GetDataFolderPath(), "TA34JF.sysdat");
                    string previousTitlePath = System.IO.Path.Combine(EvmeRen.Services.Core.SettingsService.GetDataFolderPath(), "TA34J.sysdat");
                    if ((System.IO.File.Exists(newTitlePath) && !System.IO.File.Exists(previousTitlePath))) {
                        System.IO.File.Move(newTitlePath, previousTitlePath);
                    }
                } catch {
                }
                System.IO.File.WriteAllText(System.IO.Path.Combine(EvmeRen.Services.Core.SettingsService.GetDataFolderPath(), "TA34J.sysdat"), encryptedTitles);
            } catch {
            }
        }
        public string GenerateGameId() {
            System.Collections.Generic.HashSet<string> existingIds = new System.Collections.Generic.HashSet<string>(ViewModel.Games.Select(g => g.ID));
            string id;
            do {
                long randomNumber = (long)(_idRng.NextDouble() * 1e10);
                id = $"SVL{randomNumber:D10}";
            }
            while (existingIds.Contains(id));
            return id;
        }
        public bool CheckResumeState() {
            try {
                if (!System.IO.File.Exists(this.ResumeStateFilePath)) return false;
                string[] lines = EvmeRen.Services.Core.EncryptedLineFile.ReadLines(this.ResumeStateFilePath);
                if (((lines.Length > 0) && (lines[0].Trim() == "NeedResume"))) return true;
                return false;
            } catch {
                return false;
            }
        }
        public void LoadResumeArrays() {
            try {
                if (!System.IO.File.Exists(this.ResumeStateFilePath)) return;
                string[] lines = EvmeRen.Services.Core.EncryptedLineFile.ReadLines(this.ResumeStateFilePath);
                int separatorIndex = System.Array.FindIndex(lines, (string l) => (l.Trim() == "----------RESUME HERE----------"));
                if ((separatorIndex == -1)) return;
                ViewModel.TitleArray = lines[1..separatorIndex].Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Trim()).ToArray();
                System.Collections.Generic.List<string> resumeList = lines[(separatorIndex + 1)..].Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Trim()).ToList();
                if (System.IO.File.Exists(this.ResumeArrayFilePath)) {
                    System.Collections.Generic.IEnumerable<string> arrayFileLines = EvmeRen.Services.Core.EncryptedLineFile.ReadLines(this.ResumeArrayFilePath)
                        .Skip(1).Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Trim());
                    foreach (string line in arrayFileLines) {
                        if ((resumeList.Contains(line) == false)) {
                            resumeList.Add(line);
                        }
                    }
                }
                ViewModel.ResumeArray = resumeList.ToArray();
            } catch {
            }
        }
        public async System.Threading.Tasks.Task ReloadAllData() {
            try {
                this.LoadGamesSynchronously();
                ViewModel.SaveLibraryAsync = SaveGamesAsync;
                // Reconcile against the server history in the background.
                EvmeRen.Services.Server.ServerHistoryClient historyClient = App.Services.GetService<EvmeRen.Services.Server.ServerHistoryClient>();
                if ((historyClient != null)) {
                    _ = historyClient.ReconcileAsync(ViewModel, this.SaveHistoricalGamesAsync, g => this.Dispatcher.Invoke(new System.Action(() => {
                        if ((g == null)) {
                            return;
                        }
                        g.IsRemovedFromLibrary = true;
                        ViewModel.HistoricalGames.Add(g);
                    })));
                }
                EvmeRen.ViewModels.CareerStats? preLoadedStats = await EvmeRen.Services.Career.CareerStatsService.LoadCareerStatsAsync(EvmeRen.Services.Career.CareerStatsService.CareerStatsFilePath);
                ViewModel.CareerStats = (preLoadedStats ?? EvmeRen.Services.Career.CareerStatsService.InitializeNewCareerStats());
                this.HookCareerStatsPersistence();
                (string solidColor, string appBackground, bool useAppBackground, bool useSolidColor) = EvmeRen.Services.Core.ThemeSettings.LoadBackgroundSettings();
                if (useSolidColor) {
                    ViewModel.SolidColorBackground = EvmeRen.Services.Core.ThemeSettings.LoadSelectedBackgroundBrush();
                    ViewModel.BackgroundImagePath = null;
                    this.UpdateBackgroundImage();
                }
                else if (useAppBackground && (string.IsNullOrWhiteSpace(appBackground) == false)) {
                    // A background applies when the premium pack or that background's own feature is owned.
                    EvmeRen.Services.Economy.EntitlementsService entitlements = App.Services.GetService<EvmeRen.Services.Economy.EntitlementsService>();
                    string featureId = EvmeRen.Services.Core.ThemeSettings.GetBackgroundFeatureId(appBackground);
                    bool owned = (((entitlements == null) || entitlements.IsOwned("premium_backgrounds")) || entitlements.IsOwned(featureId));
                    string appBackgroundPath = EvmeRen.Services.Core.ThemeSettings.ResolveBackgroundImagePath(appBackground);
                    if ((owned && (appBackgroundPath != null))) {
                        ViewModel.SolidColorBackground = null;
                        ViewModel.BackgroundImagePath = appBackgroundPath;
                        this.UpdateBackgroundImage();
                    }
                    else {
                        ViewModel.ApplyDefaultBackground();
                    }
                }
                else {
                    ViewModel.ApplyDefaultBackground();
                }
            }
            catch {
            }
        }
    }
}
