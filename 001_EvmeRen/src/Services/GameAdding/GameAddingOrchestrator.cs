using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Controls;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;

namespace EvmeRen.Services.GameAdding
{
    /// <summary>
    /// Orchestrates the entire game adding process across all platforms.
    /// Single responsibility: coordinate platform providers, progress, and results.
    /// </summary>
    public class GameAddingOrchestrator
    {
        private readonly MainWindow _mainWindow;
        private readonly GamePersistenceService _persistenceService;
        private readonly GameAddingPointsService _pointsService;
        private readonly GameAddingProgressService _progressService;

        // Platform stats tracking
        private readonly Dictionary<string, PlatformAddingStats> _stats = new();

        // Adding state tracking
        private bool _isRunning;

        // Truncated PSN library state, captured after fetch and consumed by the results window
        private bool _psnLibraryTruncated;
        private int _psnTitlesRead;
        private int _psnReportedTotal;

        // Total games from the last run (for resume partial-run detection in the Completion screen)
        private int _lastRunTotalGames;

        /// <summary>
        /// When true, RunAsync will not automatically show the GameAddingResultsWindow.
        /// Caller is responsible for calling ShowResultsWindowAsync or ShowResultsWithCustomGamesAsync.
        /// </summary>
        public bool DeferResultsWindow { get; set; }

        /// <summary>
        /// Fires on the UI thread just before the results dialog is shown.
        /// Use this to pause any background polling that could update the games list
        /// while a dialog is open.
        /// </summary>
        public event Action? BeforeResultsShown;

        // Resume state (persisted so interrupted adds can continue)
        private MultiPlatformResumeState? _resumeState = null;

        // Priority order for platform processing
        private static readonly string[] PriorityOrder = { "Steam", "Epic", "GOG", "EA", "Battlenet", "Riot", "itch" };

        public GameAddingOrchestrator(MainWindow mainWindow)
        {
            _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
            _persistenceService = new GamePersistenceService(mainWindow);
            _pointsService = new GameAddingPointsService();
            _progressService = new GameAddingProgressService(mainWindow);
        }

        /// <summary>
        /// Start adding games from all configured platforms.
        /// The caller must construct, authenticate, and wire all platform providers before calling this.
        /// The orchestrator manages sorting, iteration, and result display.
        /// </summary>
        public async Task RunAsync(List<IPlatformGameProvider> providers, CancellationToken cancellationToken = default,
                                   Func<int, Task<int>>? computeDisplayTotalAsync = null,
                                   IReadOnlySet<string>? prefetchedPlatforms = null)
        {
            // Re-entry guard for a single instance. A second call while a run is active returns at
            // once without waiting for the first run. The flag is a plain bool, so this assumes
            // callers stay on one thread.
            if (_isRunning) return;
            _isRunning = true;

            // Open the add response gate at the TOP of the run — before the overlay, the long
            // fetch, and the processing loop, so every await regardless of path is covered.
            if (computeDisplayTotalAsync != null)
            {
                // This runs synchronously on the UI thread, so the in-progress flag is set before
                // any await in the run. Exceptions are swallowed so a UI failure cannot stop the
                // add.
                _mainWindow.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        _mainWindow.ViewModel.UnifiedAddInProgress = true;
                        _mainWindow.ViewModel.GamesAddedCount = 0;
                    }
                    catch { }
                });
            }

            // Readiness: register the duration of the whole owned-library add (fetch +
            // process), as a unit. Disposed ONLY in the finally below — when it actually
            // ends — not inside a sub-call.
            var readinessScope = App.Services?.GetService<OwnedGamesReadinessGate>()?.BeginOwnedAdding();

            try
            {
                // Sort by priority
                var sortedProviders = SortByPriority(providers);

                // Wire UI step indicator for whole-run transparency (e.g. "SCANNING BATTLE.NET...")
                WireStepReporters(sortedProviders);

                // Build deduplication set of existing games in the library, keyed by (Platform, AppId).
                var existingGameIds = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                // The existing library is read on the dispatcher because ViewModel.Games belongs
                // to the UI thread. Platform keys ignore case, but AppIds inside a set compare
                // with the default, case-sensitive comparer.
                _mainWindow.Dispatcher.Invoke(() =>
                {
                    foreach (var g in _mainWindow.ViewModel.Games)
                    {
                        if (!string.IsNullOrEmpty(g.Platform) && !string.IsNullOrEmpty(g.AppId))
                        {
                            if (!existingGameIds.TryGetValue(g.Platform, out var set))
                            {
                                set = new HashSet<string>();
                                existingGameIds[g.Platform] = set;
                            }
                            set.Add(g.AppId);
                        }
                    }
                });

                // STEP 1: Fetch lists for all platforms (discover total count)
                // Show UI feedback while fetching — gives the user visual proof stuff is happening before the overlay appears
                _progressService.SetStatusLabel(LocalizationManager.Tr("SCANNING LIBRARIES..."));

                var fetchTasks = new List<Task>();
                foreach (var provider in sortedProviders)
                {
                    // Skip fetch entirely for platforms whose list was resolved upstream.
                    if (prefetchedPlatforms != null && prefetchedPlatforms.Contains(provider.PlatformName))
                        continue;
                    // Pre-filter at fetch time: passing the owned IDs here keeps already-owned
                    // games out of the total, so the progress bar counts genuinely NEW games.
                    PlatformResumeState? dedup = null;
                    // The dedup state marks every owned ID as already added, so the provider
                    // treats the fetch like a resume and leaves those IDs out of RemainingCount.
                    if (existingGameIds.TryGetValue(provider.PlatformName, out var platformIds) && platformIds.Count > 0)
                        dedup = new PlatformResumeState { IsInProgress = true, AddedGameIds = new List<string>(platformIds), AddedCount = platformIds.Count };
                    fetchTasks.Add(provider.FetchGameListAsync(dedup));
                }
                // Task.WhenAll rethrows the first failure from any provider. That skips the whole
                // run into the outer catch, which clears resume state. In ResumeAsync, by
                // contrast, each provider fetch is caught on its own.
                if (fetchTasks.Count > 0)
                    await Task.WhenAll(fetchTasks);

                // Record truncated libraries now, while fetch state is current.
                RecordTruncatedLibraries(sortedProviders);

                // Total counts only games still left after the fetch-time dedup, so a library
                // where everything is already owned gives 0 and takes the early return below.
                // Example: 40 fetched, 35 owned, 5 remaining across two providers gives totalGames
                // = 5.
                int totalGames = sortedProviders.Sum(p => p.RemainingCount);

                // This early return skips RunCoreLoop, so no resume state is saved, no batch mode
                // starts and no results window is shown. The finally block still disposes the
                // readiness scope.
                if (totalGames == 0)
                {
                    _progressService.SetStatusLabel("");
                    ReportNothingToAddOutcome(sortedProviders);
                    _isRunning = false;
                    return;
                }

                // Start from the fetch-time total so the progress bar and the running Checking estimate
                // are one consistent model.
                int displayTotal = totalGames;
                if (computeDisplayTotalAsync != null)
                {
                    _progressService.SetStatusLabel(LocalizationManager.Tr("PREPARING LIBRARY..."));
                    try { displayTotal = await computeDisplayTotalAsync(totalGames); }
                    catch { displayTotal = totalGames; }
                    // Never let the display total fall below the fetched total.
                    if (displayTotal < totalGames) displayTotal = totalGames;

                    // Show the real total on the search bar.
                    _mainWindow.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            // GamesAddedCount was reset to 0 at the top of the run, but games
                            // added in the meantime could already have raised it. The max keeps
                            // the shown total from dropping below the count already displayed.
                            _mainWindow.ViewModel.TotalGamesToAdd = Math.Max(displayTotal, _mainWindow.ViewModel.GamesAddedCount);
                            _mainWindow.UpdateSearchPlaceholders();
                        }
                        catch { }
                    });
                }

                // Initialize per-platform stats
                foreach (var provider in sortedProviders)
                {
                    _stats[provider.PlatformName] = new PlatformAddingStats { Platform = provider.PlatformName };
                }

                // Create resume state for crash recovery with full platform data
                _resumeState = CreateResumeState(sortedProviders, totalGames);
                MultiPlatformResumeService.SaveState(_resumeState);

                // STEP 2-4: Core processing loop (also used by ResumeAsync)
                await RunCoreLoop(sortedProviders, totalGames, displayTotal, 0, cancellationToken);
            }
            catch (Exception)
            {
                // ERROR: Finish adding
                _progressService.FinishAdding();
                MultiPlatformResumeService.ClearState();
            }
            finally
            {
                readinessScope?.Dispose();
                _isRunning = false;
            }
        }

        /// <summary>
        /// Resume adding games from a saved multi-platform state.
        /// Re-fetches lists from each platform, skips already-added games, and continues processing.
        /// </summary>
        public async Task ResumeAsync(List<IPlatformGameProvider> providers, MultiPlatformResumeState savedState,
                                      CancellationToken cancellationToken = default)
        {
            // Same re-entry guard as RunAsync. This path has no readiness scope and no
            // display-total hook.
            if (_isRunning) return;
            _isRunning = true;

            try
            {
                // Sort by priority
                var sortedProviders = SortByPriority(providers);

                // Wire UI step indicator for whole-run transparency
                WireStepReporters(sortedProviders);

                int totalGames = savedState.TotalGamesAcrossAllPlatforms;
                // The offset seeds both the progress bar and gamesAdded, so numbering continues
                // from the saved count. Example: 120 of 300 were saved, so the next added game
                // reports 121/300.
                int resumeOffset = savedState.TotalGamesAdded;

                // Every saved game was already added before the interruption, so the method skips
                // fetching and only rebuilds the stats for the results window. The totalGames > 0
                // condition stops an empty saved state from being treated as complete.
                if (resumeOffset >= totalGames && totalGames > 0)
                {
                    foreach (var provider in sortedProviders)
                    {
                        var stats = new PlatformAddingStats { Platform = provider.PlatformName };
                        if (savedState.PlatformStates.TryGetValue(provider.PlatformName, out var data))
                        {
                            stats.GamesAdded = data.AddedCount;
                            stats.GamesInstalled = data.InstalledCount;
                            stats.GamesNotInstalled = data.NotInstalledCount;
                            PopulateAddedGamesFromLibrary(stats, provider.PlatformName, data.AddedGameIds);
                        }
                        _stats[provider.PlatformName] = stats;
                    }

                    MultiPlatformResumeService.ClearState();

                    _lastRunTotalGames = totalGames;
                    if (!DeferResultsWindow)
                        _ = ShowResultsWindowAsync();
                    return;
                }

                // Show UI feedback while fetching lists
                _progressService.SetStatusLabel(LocalizationManager.Tr("RESUMING — SCANNING LIBRARIES..."));

                // STEP 1: Fetch lists for ALL platforms with resume data (skip already-added games).
                // Don't hide overlay yet — the processing loop will hide it when the first game lands.
                foreach (var provider in sortedProviders)
                {
                    // Convert PlatformResumeData to PlatformResumeState for the provider
                    PlatformResumeState? platformResume = null;
                    if (savedState.PlatformStates.TryGetValue(provider.PlatformName, out var resumeData))
                    {
                        platformResume = ConvertToPlatformResumeState(resumeData);
                    }
                    // A failed fetch for one platform is ignored. That provider's HasMore then
                    // depends on whatever state it kept, and the other platforms still resume.
                    try
                    {
                        _progressService.SetStatusLabel(string.Format(LocalizationManager.Tr("RESUMING — FETCHING {0} LIBRARY..."), provider.PlatformName.ToUpper()));
                        await provider.FetchGameListAsync(platformResume);
                    }
                    catch (Exception)
                    {
                    }
                }

                // Record truncated libraries now, while fetch state is current.
                RecordTruncatedLibraries(sortedProviders);

                // Initialize stats from saved state (carry over counts from before crash/pause/resume)
                foreach (var provider in sortedProviders)
                {
                    var stats = new PlatformAddingStats { Platform = provider.PlatformName };
                    if (savedState.PlatformStates.TryGetValue(provider.PlatformName, out var data))
                    {
                        stats.GamesAdded = data.AddedCount;
                        stats.GamesInstalled = data.InstalledCount;
                        stats.GamesNotInstalled = data.NotInstalledCount;
                        PopulateAddedGamesFromLibrary(stats, provider.PlatformName, data.AddedGameIds);
                    }
                    _stats[provider.PlatformName] = stats;
                }

                // Reuse the loaded state - don't create a new one!
                // The loaded state already has the correct PlatformResumeData with all added games
                _resumeState = savedState;

                // STEP 2-4: Core processing loop (shared with RunAsync)
                await RunCoreLoop(sortedProviders, totalGames, totalGames, resumeOffset, cancellationToken);
            }
            catch (Exception)
            {
                // ERROR: Finish adding
                _progressService.FinishAdding();
                MultiPlatformResumeService.ClearState();
            }
            finally
            {
                _isRunning = false;
            }
        }

        /// <summary>
        /// Populates platform stats with the actual GameData objects for user's games.
        /// Matches addedGameIds to the ViewModel.Games collection by platform + appId.
        /// </summary>
        private void PopulateAddedGamesFromLibrary(PlatformAddingStats stats, string platformName, List<string> addedGameIds)
        {
            // Nothing to match, so the UI-thread pass over the library is skipped.
            if (addedGameIds.Count == 0) return;

            var addedIds = new HashSet<string>(addedGameIds, StringComparer.OrdinalIgnoreCase);
            _mainWindow.Dispatcher.Invoke(() =>
            {
                foreach (var game in _mainWindow.ViewModel.Games)
                {
                    // The platform and the IDs are compared ignoring case here. The fetch-time
                    // dedup set in RunAsync compares IDs with case.
                    if (string.Equals(game.Platform, platformName, StringComparison.OrdinalIgnoreCase)
                        && addedIds.Contains(game.AppId))
                    {
                        stats.AddedGames.Add(game);
                    }
                }
            });
        }

        /// <summary>
        /// Core processing loop shared by RunAsync and ResumeAsync.
        /// Iterates platform providers, fetches game details, persists, awards points,
        /// and shows results.
        /// </summary>
        private async Task RunCoreLoop(List<IPlatformGameProvider> providers, int totalGames,
                                       int displayTotal,
                                       int resumeOffset, CancellationToken cancellationToken)
        {
            // Snapshot existing games for deduplication — prevents duplicates across platforms and sessions
            var existingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // This second snapshot uses a combined "Platform|AppId" key, case-insensitive for both
            // parts. It also catches games from other sessions, and any duplicate a provider
            // yields twice in one run, because keys are added as games are accepted.
            _mainWindow.Dispatcher.Invoke(() =>
            {
                foreach (var g in _mainWindow.ViewModel.Games)
                    if (!string.IsNullOrEmpty(g.Platform) && !string.IsNullOrEmpty(g.AppId))
                        existingKeys.Add($"{g.Platform}|{g.AppId}");
            });

            // Start batch mode for game points while games are being added.
            var batchGatekeeper = App.Services.GetService<Career.PointsGatekeeperService>();
            // Points from individual games are batched under one label until EndBatchMode runs
            // after the loop. EndBatchMode is reached even when the loop is stopped.
            batchGatekeeper?.StartBatchMode("GAMES ADDED TO LIBRARY");

            // STEP 2: Show overlay now that fetching is done and we're about to start processing
            _progressService.StartAdding(displayTotal, resumeOffset);

            // IMPORTANT: Make sure controls panel is visible for add games operation
            _mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    _mainWindow.GameAddingControlsPanel.Visibility = Visibility.Visible;
                }
                catch { }
            }));

            // Baseline for the milestone checks
            long preBatchGamesTotal = 0;
            var gameScoreSvc = App.Services.GetService<Career.GameScoreService>();
            if (gameScoreSvc != null)
            {
                // The baseline is read before the batch starts. Milestones are then checked
                // against baseline + new games. Example: 200 stored and 3 added this run checks
                // 203.
                var gsData = await gameScoreSvc.LoadAsync();
                preBatchGamesTotal = gsData?.TotalGamesAdded ?? 0;
            }

            // gamesAdded includes the resume offset and drives progress and resume state.
            // gamesAddedThisRun counts only this session and drives the milestone total, so games
            // from a previous session are not counted twice on top of the baseline.
            int gamesAdded = resumeOffset;
            int gamesAddedThisRun = 0; // tracks how many were actually added THIS run (not skipped)
            bool isFirstGame = resumeOffset == 0;
            bool defaultWindowSet = resumeOffset > 0; // skip redundant UI update on resume
            bool wasStopped = false;
            var platformFirstGameFired = new HashSet<string>(); // one "connected" celebration per add

            var _durabilityTimer = System.Diagnostics.Stopwatch.StartNew();

            // Pull-based interleaving: round-robin through providers pulling games one at a time
            bool anyProviderHasMore = true;

            while (anyProviderHasMore && !cancellationToken.IsCancellationRequested)
            {
                anyProviderHasMore = false;

                // STEP 3: Handle pause — stop ALL platform activity before any async work
                while (_mainWindow._gameAddingPaused && !cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(200);
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    wasStopped = true;
                    break;
                }

                foreach (var provider in providers)
                {
                    if (!provider.HasMore)
                        continue;

                    anyProviderHasMore = true;

                    // Check if user paused while we were waiting (stops ALL platforms)
                    if (cancellationToken.IsCancellationRequested)
                    {
                        wasStopped = true;
                        break;
                    }
                    // The pause is checked again per provider, so a pause within one pass also
                    // halts the remaining platforms right away.
                    while (_mainWindow._gameAddingPaused && !cancellationToken.IsCancellationRequested)
                    {
                        await Task.Delay(200);
                    }
                    if (cancellationToken.IsCancellationRequested)
                    {
                        wasStopped = true;
                        break;
                    }

                    // Yield so pending UI work runs between pulls.
                    await Task.Delay(1);

                    // Pull next game
                    GameAddResult result;
                    try
                    {
                        result = await provider.GetNextGameAsync();
                    }
                    catch (Exception ex)
                    {
                        EvmeRen.Helpers.CrashLogger.Breadcrumb($"GameAddingOrchestrator.RunCoreLoop: {provider.PlatformName}.GetNextGameAsync failed: {ex.Message}");
                        continue; // skip this platform, don't break the loop
                    }

                    // A null result is counted as a skip, the same as an explicit skip from the
                    // provider.
                    if (result == null || result.WasSkipped)
                    {
                        _stats[provider.PlatformName].GamesSkipped++;
                        continue;
                    }

                    // Deduplication — skip games already in the library (by platform + AppId)
                    string dedupKey = $"{provider.PlatformName}|{result.PlatformGameId}";
                    if (existingKeys.Contains(dedupKey))
                    {
                        _stats[provider.PlatformName].GamesSkipped++;
                        continue;
                    }
                    // The key is added only after it passes the check, so two providers with the
                    // same platform name and ID still add that game only once.
                    existingKeys.Add(dedupKey);

                    // Make sure the required art is present before the game is persisted.
                    try { Platform.GeneratedGameArtService.EnsureRequiredArt(result.GameData); } catch { }
                    // Ensure a transparent logo PNG.
                    try { await Platform.GeneratedGameArtService.EnsureTransparentLogoPngAsync(result.GameData); } catch { }

                    // Persist game
                    bool added = await _persistenceService.AddGameAsync(result.GameData, suppressNotification: true);
                    // A rejected add counts as a skip and leaves progress and resume state
                    // unchanged. The dedup key stays recorded anyway.
                    if (!added)
                    {
                        _stats[provider.PlatformName].GamesSkipped++;
                        continue;
                    }

                    // Track stats
                    var stats = _stats[provider.PlatformName];
                    stats.GamesAdded++;
                    stats.AddedGames.Add(result.GameData);
                    if (result.IsInstalled)
                        stats.GamesInstalled++;
                    else
                        stats.GamesNotInstalled++;

                    // Award points
                    await _pointsService.AwardPointsForGameAsync(result.GameData, provider.PlatformName, result.PlatformGameId);

                    // Update progress and save resume state
                    gamesAdded++;
                    gamesAddedThisRun++;
                    _progressService.UpdateProgress(gamesAdded, displayTotal, result.GameData.Name, result.GameData.ReleaseYear);

                    // Set default window + item count once (skip on resume — UI is already set)
                    if (!defaultWindowSet)
                    {
                        defaultWindowSet = true;
                        _progressService.SetDefaultWindowToPCGames();
                    }

                    // On first game: hide overlay and stop message rotation
                    if (isFirstGame)
                    {
                        isFirstGame = false;
                        _progressService.HideOverlayAndNavigate();
                    }

                    // Check milestones using actual new game count (before + added this run)
                    long currentTotal = preBatchGamesTotal + gamesAddedThisRun;
                    await _pointsService.CheckMilestonesAsync(currentTotal);

                    // First game from a platform triggers its "connected" celebration
                    if (platformFirstGameFired.Add(provider.PlatformName))
                    {
                        string platformAchievement = provider.PlatformName switch
                        {
                            "Steam" => "STEAM_CONNECTED",
                            "Epic" => "EPIC_CONNECTED",
                            "GOG" => "GOG_CONNECTED",
                            "Xbox" => "XBOX_CONNECTED",
                            "EA" => "EA_CONNECTED",
                            "Battlenet" => "BATTLENET_CONNECTED",
                            "PSN" => "PSN_CONNECTED",
                            _ => ""
                        };
                        if (!string.IsNullOrEmpty(platformAchievement))
                        {
                            await _pointsService.TriggerPlatformAchievementAsync(platformAchievement);
                        }
                    }

                    // Update resume state
                    _resumeState!.TotalGamesAdded = gamesAdded;
                    if (_resumeState.PlatformStates.TryGetValue(provider.PlatformName, out var platformData))
                    {
                        platformData.AddedCount = stats.GamesAdded;
                        platformData.InstalledCount = stats.GamesInstalled;
                        platformData.NotInstalledCount = stats.GamesNotInstalled;
                        if (!string.IsNullOrEmpty(result.PlatformGameId))
                        {
                            platformData.AddedGameIds.Add(result.PlatformGameId);
                            platformData.RemainingGameIds.Remove(result.PlatformGameId);
                        }
                    }
                    // Periodically flush pending saves and the resume state as crash safety.
                    if (_durabilityTimer.ElapsedMilliseconds >= 15_000)
                    {
                        try { await _mainWindow.FlushPendingSavesAsync(); } catch { }
                        MultiPlatformResumeService.SaveState(_resumeState!);
                        _durabilityTimer.Restart();
                    }
                }
            }

            if (anyProviderHasMore && cancellationToken.IsCancellationRequested)
                wasStopped = true;

            // Persist any games whose saves are still pending
            try { await _mainWindow.FlushPendingSavesAsync(); } catch { }
            // The final save runs before ClearState further down. It only matters if something
            // between the two throws out of this method.
            MultiPlatformResumeService.SaveState(_resumeState!);

            // Refresh display-only totals ONCE after the whole batch.
            try { await _persistenceService.RefreshKpisAsync(); } catch { }

            // Re-hide controls panel now that add is done
            _mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    _mainWindow.GameAddingControlsPanel.Visibility = Visibility.Collapsed;
                }
                catch { }
            }));

            // End batch mode for game points
            try { if (batchGatekeeper != null) await batchGatekeeper.EndBatchMode(); }
            catch (Exception)
            {
            }

            // Trigger platform-specific library completion achievements only when not stopped
            if (!wasStopped)
            {
                try
                {
                    foreach (var provider in providers)
                    {
                        string platform = provider.PlatformName;

                        // Award platform library complete achievement
                        switch (platform)
                        {
                            case "Steam":
                                await _pointsService.TriggerPlatformAchievementAsync("STEAM_LIBRARY_COMPLETE");
                                break;
                            case "Epic":
                                await _pointsService.TriggerPlatformAchievementAsync("EPIC_LIBRARY_COMPLETE");
                                break;
                            case "GOG":
                                await _pointsService.TriggerPlatformAchievementAsync("GOG_LIBRARY_COMPLETE");
                                break;
                            case "EA":
                                await _pointsService.TriggerPlatformAchievementAsync("EA_LIBRARY_COMPLETE");
                                break;
                            case "Battlenet":
                                await _pointsService.TriggerPlatformAchievementAsync("BATTLENET_LIBRARY_COMPLETE");
                                break;
                            case "PSN":
                                await _pointsService.TriggerPlatformAchievementAsync("PSN_LIBRARY_COMPLETE");
                                break;
                        }

                        // Platform connection achievement
                        await _pointsService.TrackPlatformConnectedAsync(platform);
                    }

                    // Single post-batch pass for one-time/aggregate achievements.
                    await _pointsService.RunPostBatchAchievementChecksAsync();

                    // Steam: queue achievement + playtime refresh now that new Steam games are
                    // in the library. Playtime refresh is background so a slow Steam API call
                    // never blocks the results popup.
                    if (providers.Any(p => p.PlatformName == "Steam"))
                    {
                        var steamAchievementSync = App.Services.GetService<Completion.SteamAchievementSyncService>();
                        steamAchievementSync?.TriggerAsync(
                            () => _mainWindow.Dispatcher.Invoke(() => new System.Collections.Generic.List<Models.GameData>(_mainWindow.ViewModel.Games)),
                            () => _mainWindow.SaveGamesAsync(),
                            _mainWindow.Dispatcher.Invoke(() => _mainWindow.ViewModel.Steam64Id),
                            8000, periodic: false);

                        var steamPlaytimeSync = App.Services.GetService<Completion.SteamPlaytimeSyncService>();
                        steamPlaytimeSync?.TriggerAsync(
                            () => _mainWindow.Dispatcher.Invoke(() => new System.Collections.Generic.List<Models.GameData>(_mainWindow.ViewModel.Games)),
                            () => _mainWindow.SaveGamesAsync(),
                            8000, force: false);
                    }
                    if (providers.Any(p => p.PlatformName == "GOG"))
                    {
                        var gogAchievementSync = App.Services.GetService<Completion.GogAchievementSyncService>();
                        gogAchievementSync?.TriggerAsync(
                            () => _mainWindow.Dispatcher.Invoke(() => new System.Collections.Generic.List<Models.GameData>(_mainWindow.ViewModel.Games)),
                            () => _mainWindow.SaveGamesAsync(),
                            () => _mainWindow.GetFreshGogGalaxyCredsAsync(),
                            8000, force: false);

                        var gogPlaytimeSync = App.Services.GetService<Completion.GogPlaytimeSyncService>();
                        gogPlaytimeSync?.TriggerAsync(
                            () => _mainWindow.Dispatcher.Invoke(() => new System.Collections.Generic.List<Models.GameData>(_mainWindow.ViewModel.Games)),
                            () => _mainWindow.SaveGamesAsync(),
                            () => _mainWindow.GetFreshGogGalaxyCredsAsync(),
                            8000, force: false);
                    }
                    // Epic playtime — background, credentials closure captures the live AuthViewModel at fire time
                    if (providers.Any(p => p.PlatformName == "Epic"))
                    {
                        var epicPlaytimeSync = App.Services.GetService<Completion.EpicPlaytimeSyncService>();
                        epicPlaytimeSync?.TriggerAsync(
                            () => _mainWindow.Dispatcher.Invoke(() => new System.Collections.Generic.List<Models.GameData>(_mainWindow.ViewModel.Games)),
                            () => _mainWindow.SaveGamesAsync(),
                            () => _mainWindow.Dispatcher.Invoke(() =>
                            {
                                var creds = _mainWindow.AuthViewModel.EpicCredentials;
                                return System.Threading.Tasks.Task.FromResult((
                                    AccountId: creds?.AccountId ?? string.Empty,
                                    AccessToken: creds?.AccessToken ?? string.Empty));
                            }),
                            8000, force: false);
                    }
                    // Xbox achievements + playtime
                    if (providers.Any(p => p.PlatformName == "Xbox"))
                    {
                        var xboxAchievementSync = App.Services.GetService<Completion.XboxAchievementSyncService>();
                        xboxAchievementSync?.TriggerAsync(
                            () => _mainWindow.Dispatcher.Invoke(() => new System.Collections.Generic.List<Models.GameData>(_mainWindow.ViewModel.Games)),
                            () => _mainWindow.SaveGamesAsync(),
                            () => _mainWindow.Dispatcher.Invoke(() =>
                            {
                                var creds = _mainWindow.AuthViewModel.XboxCredentials;
                                string uid = creds?.UserId ?? string.Empty;
                                // The auth header is built only when both the user hash and the
                                // XSTS token are present. Otherwise it is an empty string.
                                string hdr = (creds != null && !string.IsNullOrEmpty(creds.XblUserHash) && !string.IsNullOrEmpty(creds.XstsToken))
                                    ? EvmeRen.Helpers.XboxAuthHelper.BuildAuthHeader(creds.XblUserHash, creds.XstsToken)
                                    : string.Empty;
                                return (UserId: uid, AuthHeader: hdr);
                            }),
                            8000
                        );
                        
                        var xboxPlaytimeSync = App.Services.GetService<Completion.XboxPlaytimeSyncService>();
                        xboxPlaytimeSync?.TriggerAsync(
                            () => _mainWindow.Dispatcher.Invoke(() => new System.Collections.Generic.List<Models.GameData>(_mainWindow.ViewModel.Games)),
                            () => _mainWindow.SaveGamesAsync(),
                            () => _mainWindow.Dispatcher.Invoke(() =>
                            {
                                var creds = _mainWindow.AuthViewModel.XboxCredentials;
                                string uid = creds?.UserId ?? string.Empty;
                                string hdr = (creds != null && !string.IsNullOrEmpty(creds.XblUserHash) && !string.IsNullOrEmpty(creds.XstsToken))
                                    ? EvmeRen.Helpers.XboxAuthHelper.BuildAuthHeader(creds.XblUserHash, creds.XstsToken)
                                    : string.Empty;
                                return (UserId: uid, AuthHeader: hdr);
                            }),
                            8000
                        );
                    }
                    // EA achievements + playtime
                    if (providers.Any(p => p.PlatformName == "EA"))
                    {
                        var eaAchievementSync = App.Services.GetService<Completion.EaAchievementSyncService>();
                        eaAchievementSync?.TriggerAsync(
                            () => _mainWindow.Dispatcher.Invoke(() => new System.Collections.Generic.List<Models.GameData>(_mainWindow.ViewModel.Games)),
                            () => _mainWindow.SaveGamesAsync(),
                            () => _mainWindow.Dispatcher.Invoke(() =>
                            {
                                var creds = _mainWindow.AuthViewModel.EaCredentials;
                                return (BearerToken: creds?.AccessToken ?? string.Empty,
                                        PersonaId: creds?.PersonaId ?? string.Empty);
                            }),
                            8000
                        );
                        
                        var eaPlaytimeSync = App.Services.GetService<Completion.EaPlaytimeSyncService>();
                        eaPlaytimeSync?.TriggerAsync(
                            () => _mainWindow.Dispatcher.Invoke(() => new System.Collections.Generic.List<Models.GameData>(_mainWindow.ViewModel.Games)),
                            () => _mainWindow.SaveGamesAsync(),
                            () => _mainWindow.Dispatcher.Invoke(() => _mainWindow.AuthViewModel.EaCredentials?.AccessToken ?? string.Empty),
                            8000
                        );
                    }
                    // Valdemex achievements + playtime
                    if (providers.Any(p => p.PlatformName == "Valdemex"))
                    {
                        var valdemexAchievementSync = App.Services.GetService<Completion.ValdemexAchievementSyncService>();
                        valdemexAchievementSync?.TriggerAsync(
                            () => _mainWindow.Dispatcher.Invoke(() => new System.Collections.Generic.List<Models.GameData>(_mainWindow.ViewModel.Games)),
                            () => _mainWindow.SaveGamesAsync(),
                            () => _mainWindow.Dispatcher.Invoke(() =>
                            {
                                var creds = _mainWindow.AuthViewModel.ValdemexCredentials;
                                return (Ticket: creds?.Ticket ?? string.Empty,
                                        SessionId: creds?.SessionId ?? string.Empty);
                            }),
                            8000
                        );

                        var valdemexPlaytimeSync = App.Services.GetService<Completion.ValdemexPlaytimeSyncService>();
                        valdemexPlaytimeSync?.TriggerAsync(
                            () => _mainWindow.Dispatcher.Invoke(() => new System.Collections.Generic.List<Models.GameData>(_mainWindow.ViewModel.Games)),
                            () => _mainWindow.SaveGamesAsync(),
                            () => _mainWindow.Dispatcher.Invoke(() =>
                            {
                                var creds = _mainWindow.AuthViewModel.ValdemexCredentials;
                                return (Ticket: creds?.Ticket ?? string.Empty,
                                        SessionId: creds?.SessionId ?? string.Empty);
                            }),
                            8000
                        );
                    }
                    // PSN trophies — reads the access token at fire time.
                    if (providers.Any(p => p.PlatformName == "PSN"))
                    {
                        var psnTrophySync = Completion.PsnTrophySyncService.Instance;
                        psnTrophySync.TriggerAsync(
                            () => _mainWindow.Dispatcher.Invoke(() => new System.Collections.Generic.List<Models.GameData>(_mainWindow.ViewModel.Games)),
                            () => _mainWindow.SaveGamesAsync(),
                            () => _mainWindow.Dispatcher.Invoke(() => _mainWindow.AuthViewModel.PsnCredentials?.AccessToken ?? string.Empty),
                            8000,
                            periodic: false
                        );
                    }
                }
                catch (Exception)
                {
                }
            }

            // DONE: Finish adding
            _progressService.FinishAdding();
            MultiPlatformResumeService.ClearState();

            // Store for partial-run detection (Completion screen shows Resume button if run was incomplete)
            _lastRunTotalGames = totalGames;

            // Show results popup here only when the caller does not drive the results window itself
            // (e.g. ImportGamesScreen, Onboarding with custom games) via DeferResultsWindow.
            if (!DeferResultsWindow)
                _ = ShowResultsWindowAsync();
        }

        /// <summary>
        /// Creates the initial resume state for crash recovery
        /// </summary>
        private MultiPlatformResumeState CreateResumeState(List<IPlatformGameProvider> providers, int totalGames)
        {
            var state = new MultiPlatformResumeState
            {
                IsInProgress = true,
                StartedAt = DateTime.UtcNow,
                TotalGamesAcrossAllPlatforms = totalGames,
                TotalGamesAdded = 0
            };

            foreach (var provider in providers)
            {
                state.PlatformStates[provider.PlatformName] = new PlatformResumeData
                {
                    Platform = provider.PlatformName,
                    TotalGames = provider.RemainingCount,
                    AddedCount = 0,
                    InstalledCount = 0,
                    NotInstalledCount = 0,
                    AccessToken = provider.Credentials.AccessToken,
                    AccountId = provider.Credentials.AccountId,
                    UserId = provider.Credentials.UserId,
                    RefreshToken = provider.Credentials.RefreshToken,
                    PersonaId = provider.Credentials.PersonaId,
                    ProfileName = provider.Credentials.ProfileName,
                    CountryCode = provider.Credentials.CountryCode,
                    CountryFlagUrl = provider.Credentials.CountryFlagUrl,
                    MemberSince = provider.Credentials.MemberSince,
                    AvatarUrl = provider.Credentials.AvatarUrl,
                    XblUserHash = provider.Credentials.XblUserHash,
                    XstsToken = provider.Credentials.XstsToken
                };
            }

            return state;
        }

        /// <summary>
        /// Shows the results window and finishes. Used by RunAsync (after full loop) and
        /// ResumeAsync early-exit (when all games are already added before resume).
        /// When nothing was added, reports the outcome and returns a completed task.
        /// </summary>
        private Task ShowResultsWindowAsync()
        {
            ReportTruncatedLibraries();

            // When nothing was added, the results overlay is skipped. The notice below depends on
            // whether games were fetched at all.
            bool hasAnyGames = _stats.Values.Sum(s => s.GamesAdded) > 0;
            if (!hasAnyGames)
            {
                // Nothing was added this run.
                // If the platforms had no games at all, don't falsely report a "failure".
                // Only report failure when games WERE fetched but ALL failed to process.
                try
                {
                    int totalSkipped = _stats.Values.Sum(s => s.GamesSkipped);
                    // notAdded = total - skipped. Example: total 10 with 4 skipped gives 6, which
                    // is reported as a failure. If every game was skipped, notAdded is 0 and
                    // nothing is reported. _lastRunTotalGames is only set at the end of
                    // RunCoreLoop or on the resume early exit.
                    int notAdded = _lastRunTotalGames - 0 - totalSkipped;

                    if (notAdded > 0)
                    {
                        // Platforms returned games but ALL were skipped/failed — genuine failure
                        var platformNames = _stats.Keys.ToList();
                        if (platformNames.Count > 0)
                        {
                            _mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                                ImportOutcomeNotifier.NotifyImportFailed(_mainWindow, platformNames)));
                        }
                    }
                    // else: user has no games at all — nothing to notify about
                }
                catch { }

                // BeforeResultsShown fires on this path too, so callers that pause polling still
                // get their signal even though no dialog opens.
                try { BeforeResultsShown?.Invoke(); } catch { }
                return Task.CompletedTask;
            }

            // RunContinuationsAsynchronously keeps awaiters from resuming inline on the thread
            // that closes the overlay.
            var closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Present through the foreground popup guard so other popups wait until the results close.
            EvmeRen.Helpers.ForegroundPopupGuard.Present(_mainWindow, () =>
            {
                try { BeforeResultsShown?.Invoke(); } catch { }
                try
                {
                    LibrarySyncResultsOverlay.PresentAsync(_mainWindow, _stats, null)
                        .ContinueWith(
                            _ => closed.TrySetResult(true),
                            TaskScheduler.Default);
                }
                catch (Exception ex)
                {
                    // The overlay could not be presented — must NOT bubble out of this callback,
                    // and closed.Task must complete so nothing waits on it forever.
                    EvmeRen.Helpers.CrashLogger.Breadcrumb($"ShowResultsWindowAsync (suppressed): {ex.Message}");
                    closed.TrySetResult(true);
                }
            });
            return closed.Task;
        }

        /// <summary>
        /// Friendly "already in your library" outcome for add runs where the fetch found
        /// games but every one turned out to be owned already.
        /// Must never throw out of the add flow.
        /// </summary>
        private void ReportNothingToAddOutcome(List<IPlatformGameProvider> providers)
        {
            try
            {
                if (providers == null) return;
                // FetchedIdentities is used as the count of owned titles seen. When nothing was
                // fetched, the notice is suppressed.
                int alreadyOwned = providers.Sum(p => p?.FetchedIdentities?.Count ?? 0);
                if (alreadyOwned <= 0) return;

                var platformNames = providers
                    .Where(p => p != null)
                    .Select(p => p.PlatformName)
                    .Distinct()
                    .ToList();
                if (platformNames.Count == 0) return;

                _mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    ImportOutcomeNotifier.NotifyAlreadyOwned(_mainWindow, platformNames)));
            }
            catch { }
        }

        // ──────────────────────────────────────────────────────────────────────
        // Truncated-library surfacing. A provider whose owned index came back
        // incomplete is recorded after fetch and reported when the results are
        // shown. Must never throw into the add flow.
        // ──────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Snapshots the PSN provider's truncation state while the fetch for that
        /// batch is still current. It is consumed exactly once by ReportTruncatedLibraries.
        /// </summary>
        private void RecordTruncatedLibraries(List<IPlatformGameProvider> providers)
        {
            try
            {
                if (providers == null) return;
                foreach (var provider in providers)
                {
                    // Only the PSN provider is checked. If more than one PSN provider is passed,
                    // the last incomplete one wins.
                    if (provider is not PsnGameProvider psnProvider) continue;
                    if (psnProvider.LastFetchComplete) continue;
                    _psnLibraryTruncated = true;
                    _psnTitlesRead = psnProvider.FetchedIdentities?.Count ?? 0;
                    _psnReportedTotal = psnProvider.LastFetchReportedTotal;
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows a notice that the PlayStation library was only partly read.
        /// </summary>
        private void ReportTruncatedLibraries()
        {
            // Reads and clears the flags so the notice shows at most once for each recorded
            // truncation.
            if (!_psnLibraryTruncated) return;
            int read = _psnTitlesRead;
            int reported = _psnReportedTotal;
            // Consume so a second results presentation (resume flow) cannot surface
            // the same notice twice.
            _psnLibraryTruncated = false;
            _psnTitlesRead = 0;
            _psnReportedTotal = 0;
            try
            {
                _mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    _mainWindow.ShowPartialPlayStationLibraryToast(read, reported)));
            }
            catch { }
        }

        /// <summary>
        /// For use cases where games were added outside GameAddingService
        /// (e.g., ImportGamesScreen with Epic CSV/Legendary scan).
        /// Injects a synthetic "EvmeRen" platform entry so LibrarySyncResultsOverlay shows them.
        /// </summary>
        public Task ShowResultsWithCustomGamesAsync(List<Models.GameData> customGames)
        {
            if (customGames != null && customGames.Count > 0)
            {
                // The synthetic "EvmeRen" entry overwrites any earlier one. A game counts as
                // installed only when its Status equals "INSTALLED", ignoring case.
                var syntheticStats = new PlatformAddingStats { Platform = "EvmeRen", GamesAdded = customGames.Count };
                syntheticStats.AddedGames.AddRange(customGames);
                syntheticStats.GamesInstalled = customGames.Count(g => string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase));
                syntheticStats.GamesNotInstalled = customGames.Count - syntheticStats.GamesInstalled;
                _stats["EvmeRen"] = syntheticStats;
            }
            return ShowResultsWindowAsync();
        }


        /// <summary>
        /// Wires each provider's OnStep delegate to update the UI progress overlay with
        /// what it is currently doing (e.g. "SCANNING XBOX...").
        /// Must be called before FetchGameListAsync — providers fire OnStep during fetch and during
        /// item-by-item processing.
        /// </summary>
        private void WireStepReporters(List<IPlatformGameProvider> providers)
        {
            foreach (var provider in providers)
            {
                // This replaces any OnStep handler already set on the provider. Label errors are
                // swallowed so status updates never break a fetch.
                provider.OnStep = text =>
                {
                    try { _progressService.SetStatusLabel(text); } catch { }
                };
            }
        }

        /// <summary>
        /// Sorts providers by priority order
        /// </summary>
        private static List<IPlatformGameProvider> SortByPriority(List<IPlatformGameProvider> providers)
        {
            return providers.OrderBy(p =>
            {
                int index = Array.IndexOf(PriorityOrder, p.PlatformName);
                // Platforms not in PriorityOrder sort after the listed ones. OrderBy is stable, so
                // unlisted platforms keep the order they came in.
                return index >= 0 ? index : 99;
            }).ToList();
        }

        /// <summary>
        /// Converts PlatformResumeData back to PlatformResumeState for provider resume
        /// </summary>
        private static PlatformResumeState ConvertToPlatformResumeState(PlatformResumeData data)
        {
            // Platform names not listed here fall back to Steam, which includes "PSN", "itch" and
            // "Valdemex".
            var platformEnum = data.Platform switch
            {
                "Steam" => ResumePlatform.Steam,
                "Epic" => ResumePlatform.Epic,
                "GOG" => ResumePlatform.GOG,
                "Xbox" => ResumePlatform.Xbox,
                "EA" => ResumePlatform.EA,
                "Battlenet" => ResumePlatform.Battlenet,
                "Riot" => ResumePlatform.Riot,
                _ => ResumePlatform.Steam
            };

            return new PlatformResumeState
            {
                Platform = platformEnum,
                IsInProgress = true,
                TotalGames = data.TotalGames,
                AddedCount = data.AddedCount,
                InstalledCount = data.InstalledCount,
                NotInstalledCount = data.NotInstalledCount,
                AddedGameIds = new List<string>(data.AddedGameIds),
                RemainingGameIds = new List<string>(data.RemainingGameIds),
                AccessToken = data.AccessToken,
                AccountId = data.AccountId,
                UserId = data.UserId
            };
        }
    }
}
