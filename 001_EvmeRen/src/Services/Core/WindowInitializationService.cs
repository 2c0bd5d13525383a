/*
 * Connects the main window to the app's services at startup, then restores interrupted work once
 * the window has loaded. InitializeMainWindow subscribes to game-status, executable-learning,
 * playtime, session, rebind and presence events, and moves each handler's work onto the window's
 * dispatcher before it touches the games collection. It then hands the services to the window,
 * starts a one-second app-time timer, binds and filters the games list, sizes the window and
 * queues a final selection reset. InitializeLoadedEvent clears selection and picks the start page.
 * It then resumes pending metadata downloads, ROM imports and game-adding runs, trying a
 * multi-platform run before any single platform, and finally reapplies the saved background. The
 * static presence-row fields and PendingRomResumeStates hold state across calls, and
 * FetchGogOwnedGamesDirectAsync supplies owned GOG ids to the GOG resume path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.ViewModels;
using EvmeRen.Views.Windows;

namespace EvmeRen.Services.Core
{
    /// <summary>
    /// Holds no per-call instance state. Its only state is three static members, so the two
    /// presence-row services are built at most once per process even if InitializeMainWindow runs
    /// again.
    /// </summary>
    public static class WindowInitializationService
    {
        /// <summary>
        /// Assigned by InitializeLoadedEvent only when at least one saved ROM import session is
        /// still unfinished, and always just before the retro page is queued to load. When every
        /// session is complete, or none exist, it keeps its earlier value, which starts as null.
        /// </summary>
        public static List<EvmeRen.Services.Retro.RomImportResumeState> PendingRomResumeStates { get; set; }

        /// <summary>
        /// The null check on this field in InitializeMainWindow builds the PSN row service only on
        /// the first call where the presence service exists. The static field keeps the instance
        /// reachable after that method returns.
        /// </summary>
        private static EvmeRen.Services.Platform.Psn.PsnNowPlayingRowService _psnNowPlayingRowService;
        /// <summary>
        /// Built and guarded the same way as the PSN field, but from the Xbox presence service.
        /// </summary>
        private static EvmeRen.Services.Platform.Xbox.XboxNowPlayingRowService _xboxNowPlayingRowService;

        /// <summary>
        /// Matches games by computing each game's internal id and comparing it with gameId,
        /// ignoring case, and returns the first hit. It returns null when gameId is null or empty,
        /// when Games is null, or when nothing matches. The id is recomputed for every game on each
        /// call, so the cost grows linearly with library size. Every caller here runs it on the UI
        /// thread through the dispatcher.
        /// </summary>
        private static EvmeRen.Models.GameData FindGameByInternalId(MainWindow mainWindow, string gameId)
        {
            if (string.IsNullOrEmpty(gameId)) return null;
            return mainWindow.ViewModel.Games?.FirstOrDefault(x =>
                string.Equals(EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(x), gameId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Marks a game that was just seen running as installed. It adopts the running executable
        /// only when the stored primary path is blank or no longer exists on disk. It returns true
        /// only if it changed something, so the session handler saves and reindexes only then.
        /// Example: status "NOT INSTALLED" with a valid primary path gives one change and true,
        /// while status already "INSTALLED" with a valid path returns false. An exception is logged
        /// as a breadcrumb, and any changes made before it are still reported.
        /// </summary>
        private static bool FlipNowPlayingGameToInstalled(EvmeRen.Models.GameData g, string runningExePath)
        {
            if (g == null) return false;

            bool anyChange = false;
            try
            {
                // The comparison ignores case, so a status of "installed" is left alone and does
                // not count as a change.
                if (!string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase))
                {
                    g.Status = "INSTALLED";
                    anyChange = true;
                }

                // A primary path that still exists is never overwritten, even when a different
                // executable is running.
                if (string.IsNullOrWhiteSpace(g.PrimaryExecutablePath) ||
                    !File.Exists(g.PrimaryExecutablePath))
                {
                    // A blank, missing or rejected running path leaves the executable fields
                    // untouched while the status flip above still counts.
                    if (IsAdoptableRunningExe(runningExePath))
                    {
                        g.PrimaryExecutablePath = runningExePath;
                        // The list is created if absent. The running exe is inserted at index 0,
                        // and the case-insensitive check keeps a differently cased copy of the
                        // same path from being added twice.
                        g.ExecutablePaths ??= new List<string>();
                        if (!g.ExecutablePaths.Contains(runningExePath, StringComparer.OrdinalIgnoreCase))
                            g.ExecutablePaths.Insert(0, runningExePath);
                        // The adopted path is flagged as confirmed and watching is turned on for
                        // the game.
                        g.ExeConfirmed = true;
                        g.WatchEnabled = true;
                        anyChange = true;
                    }
                }
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb($"FlipNowPlayingGameToInstalled (suppressed): {ex.Message}");
            }
            return anyChange;
        }

        /// <summary>
        /// Accepts a path only if it is not blank, exists on disk, and its file name is not
        /// gamelaunchhelper.exe (compared ignoring case). That process is therefore never recorded
        /// as a game's executable. Any file-system exception makes the path not adoptable rather
        /// than letting it escape.
        /// </summary>
        private static bool IsAdoptableRunningExe(string runningExePath)
        {
            if (string.IsNullOrWhiteSpace(runningExePath)) return false;
            try
            {
                if (!File.Exists(runningExePath)) return false;

                var fileName = Path.GetFileName(runningExePath);
                if (string.Equals(fileName, "gamelaunchhelper.exe", StringComparison.OrdinalIgnoreCase))
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Must run on the UI thread: it touches controls directly and creates a DispatcherTimer,
        /// which binds to the calling thread's dispatcher. The event subscriptions come first, so
        /// events raised during the rest of startup already reach the window. Handlers are only
        /// added and never removed here, so a second call would attach every handler again. The two
        /// presence-row services are the exception, because their static fields guard them.
        /// </summary>
        public static void InitializeMainWindow(
            MainWindow mainWindow,
            MainViewModel viewModel,
            AIAgentService aiAgent,
            UpdateService updateService,
            EvmeRen.Services.Platform.SteamManager steamManager,
            EvmeRen.Services.Platform.GameImageManager gameImageManager,
            EvmeRen.Models.SteamProgressState steamProgressState)
        {
            // StatusChanged is a static event on GameData. These handlers therefore hear every
            // game's status change, and they keep mainWindow referenced for as long as the
            // subscription lives.
            EvmeRen.Models.GameData.StatusChanged += mainWindow.OnGameStatusChanged;
            // On each status change the installed-counts reporter is triggered with a snapshot
            // factory. The factory copies Games into a new list on the UI thread through
            // Dispatcher.Invoke, so the reporter gets its own list instead of the live collection.
            // The returned task is discarded, and a failure to resolve or start the reporter is
            // swallowed.
            EvmeRen.Models.GameData.StatusChanged += (_, __) =>
            {
                try
                {
                    var reporter = App.Services?.GetService<EvmeRen.Services.Server.InstalledCountsReporter>();
                    _ = reporter?.TriggerAsync(() => mainWindow.Dispatcher.Invoke(() => new System.Collections.Generic.List<EvmeRen.Models.GameData>(mainWindow.ViewModel.Games)), 5000);
                }
                catch { }
            };
            // When the launch-capture helper learns an executable, the handler saves the whole
            // library, not just the learned game. It then rebuilds the process watcher's index and
            // asks it to poll at once. The learned game argument is not otherwise used.
            EvmeRen.Services.Platform.Executables.LaunchCaptureHelper.ExeLearned += learnedGame =>
            {
                mainWindow.Dispatcher.InvokeAsync(async () =>
                {
                    // Save and reindex sit in separate try blocks, so a failed save still lets the
                    // watcher rebuild its index and poll.
                    try { await mainWindow.SaveGamesAsync(); } catch { }
                    try
                    {
                        var pw = App.Services.GetService<EvmeRen.Services.Platform.ProcessWatcherService>();
                        pw?.RebuildIndex();
                        pw?.PollNow();
                    }
                    catch { }
                });
            };

            // Playtime loading is started but not awaited, so the window does not wait on it.
            // Records that arrive later are applied through the PlaytimeUpdated handler.
            var gamePlaytimeService = App.Services.GetService<EvmeRen.Services.Career.GamePlaytimeService>();
            if (gamePlaytimeService != null)
            {
                _ = gamePlaytimeService.LoadAsync();
                // Each non-null record is applied on the dispatcher. The game whose computed
                // internal id matches record.GameId, ignoring case, receives the record, and the
                // library is saved.
                gamePlaytimeService.PlaytimeUpdated += (s, record) =>
                {
                    if (record == null) return;
                    mainWindow.Dispatcher.InvokeAsync(async () =>
                    {
                        try
                        {
                            var match = mainWindow.ViewModel.Games?.FirstOrDefault(
                                g => string.Equals(EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(g), record.GameId, StringComparison.OrdinalIgnoreCase));
                            if (match != null)
                            {
                                gamePlaytimeService.ApplyToGameData(match, record);
                                await mainWindow.SaveGamesAsync();
                            }
                            // Runs whether or not a game matched, so the displayed playtime is
                            // refreshed on every update.
                            mainWindow.RefreshDisplayedGamePlaytime();
                        }
                        catch { }
                    });
                };
            }

            var playtimeCoordinator = App.Services.GetService<EvmeRen.Services.Data.GameSessionCoordinator>();
            if (playtimeCoordinator != null)
            {
                // BeginInvoke queues the check without blocking whoever raised NowPlayingChanged.
                // The refresh happens only when the spotlight game is the one open in the detail
                // pane. An empty spotlight id, no open detail game or a different game means
                // nothing is done.
                playtimeCoordinator.NowPlayingChanged += () =>
                {
                    mainWindow.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            string spotlightId = playtimeCoordinator.SpotlightGameId;
                            if (string.IsNullOrEmpty(spotlightId)) return;
                            var current = mainWindow.CurrentDetailGame;
                            if (current == null) return;
                            // Example: a spotlight id of "abc" and a detail game whose computed id
                            // is "ABC" match, because the comparison ignores case, so the playtime
                            // display refreshes.
                            var currentId = EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(current);
                            if (string.Equals(currentId, spotlightId, StringComparison.OrdinalIgnoreCase))
                                mainWindow.RefreshDisplayedGamePlaytime();
                        }
                        catch { }
                    }));
                };
            }

            var processWatcherForRebind = App.Services.GetService<EvmeRen.Services.Platform.ProcessWatcherService>();
            if (processWatcherForRebind != null)
            {
                // Handles a suggestion that a game's executable has moved. The game is found by
                // internal id and receives the new path as its primary executable. The path is
                // appended to its executable list if absent, using the list's default
                // case-sensitive comparison, and the game is marked confirmed. Null candidates and
                // unknown game ids are ignored.
                processWatcherForRebind.RebindSuggested += candidate =>
                {
                    if (candidate == null) return;
                    mainWindow.Dispatcher.InvokeAsync(async () =>
                    {
                        try
                        {
                            var match = mainWindow.ViewModel.Games?.FirstOrDefault(
                                g => string.Equals(EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(g), candidate.GameId, StringComparison.OrdinalIgnoreCase));
                            if (match == null) return;
                            match.PrimaryExecutablePath = candidate.NewExePath;
                            // The new path is appended at the end of the list, while the adoption
                            // code above inserts at index 0.
                            match.ExecutablePaths ??= new List<string>();
                            if (!match.ExecutablePaths.Contains(candidate.NewExePath))
                                match.ExecutablePaths.Add(candidate.NewExePath);
                            match.ExeConfirmed = true;
                            try
                            {
                                // The install folder is replaced only when it is blank or gone.
                                // Example: with Path "D:\Games\X" deleted and a new exe at
                                // "E:\X\x.exe", Path becomes "E:\X". A folder that still exists is
                                // kept even if it differs from the exe's folder.
                                if (string.IsNullOrWhiteSpace(match.Path) || !Directory.Exists(match.Path))
                                {
                                    var movedDir = Path.GetDirectoryName(candidate.NewExePath);
                                    if (!string.IsNullOrWhiteSpace(movedDir) && Directory.Exists(movedDir))
                                        match.Path = movedDir;
                                }
                            }
                            catch { }
                            // RebindAccepted runs only after the save completes. A save that
                            // throws lands in the outer catch, so the watcher is not told the
                            // rebind was accepted.
                            await mainWindow.SaveGamesAsync();
                            processWatcherForRebind.RebindAccepted();
                        }
                        catch { }
                    });
                };
            }

            try
            {
                var psnPresence = App.Services?.GetService<EvmeRen.Services.Platform.Psn.PsnPresenceService>();
                // Builds the service only when presence is available and no instance exists yet.
                // Its games getter reads mainWindow.ViewModel.Games fresh on each call, so it sees
                // the current collection, or null while ViewModel is null. Its dispatch callback
                // posts work to the UI thread.
                if (psnPresence != null && _psnNowPlayingRowService == null)
                {
                    _psnNowPlayingRowService =
                        new EvmeRen.Services.Platform.Psn.PsnNowPlayingRowService(
                            psnPresence,
                            () => mainWindow.ViewModel?.Games,
                            action =>
                            {
                                // InvokeAsync is not awaited here. Only a failure while queuing
                                // the action is swallowed by this catch.
                                try { mainWindow.Dispatcher.InvokeAsync(action); } catch { }
                            });
                }
            }
            catch { }

            try
            {
                var xboxPresence = App.Services?.GetService<EvmeRen.Services.Platform.Xbox.XboxPresenceService>();
                // Built on the same pattern as the PSN row service and guarded by its own static
                // field, so each service exists at most once.
                if (xboxPresence != null && _xboxNowPlayingRowService == null)
                {
                    _xboxNowPlayingRowService =
                        new EvmeRen.Services.Platform.Xbox.XboxNowPlayingRowService(
                            xboxPresence,
                            () => mainWindow.ViewModel?.Games,
                            action =>
                            {
                                try { mainWindow.Dispatcher.InvokeAsync(action); } catch { }
                            });
                }
            }
            catch { }

            var sessionCoordinatorForEvents = App.Services.GetService<EvmeRen.Services.Data.GameSessionCoordinator>();
            if (sessionCoordinatorForEvents != null)
            {
                // Each non-null play marks its game as running, then may flip the game to
                // installed and adopt its running exe. Only when that changed something is the
                // library saved and the watcher index rebuilt, so a routine launch of a fully
                // set-up game writes nothing. A play whose game id matches no game is ignored.
                sessionCoordinatorForEvents.SessionStarted += play =>
                {
                    if (play == null) return;
                    mainWindow.Dispatcher.InvokeAsync(async () =>
                    {
                        var g = FindGameByInternalId(mainWindow, play.GameId);
                        if (g == null) return;

                        // IsRunning is set even when the flip reports no change.
                        g.IsRunning = true;

                        bool changed = FlipNowPlayingGameToInstalled(g, play.ExePath);

                        if (changed)
                        {
                            try { await mainWindow.SaveGamesAsync(); } catch { }
                            try
                            {
                                var pw = App.Services.GetService<EvmeRen.Services.Platform.ProcessWatcherService>();
                                pw?.RebuildIndex();
                            }
                            catch { }
                        }
                    });
                };
                // Clears the running and idle flags on the UI thread and triggers the playtime
                // report client with the same kind of UI-thread snapshot factory the status
                // handler uses. The trigger is issued right after the flag update is queued and
                // does not wait for it.
                sessionCoordinatorForEvents.SessionEnded += play =>
                {
                    if (play == null) return;

                    mainWindow.Dispatcher.InvokeAsync(() =>
                    {
                        var g = FindGameByInternalId(mainWindow, play.GameId);
                        if (g != null)
                        {
                            g.IsRunning = false;
                            // IsIdle is reset as well, so a session that ended while idle does not
                            // leave the game marked idle.
                            g.IsIdle = false;
                        }
                    });

                    try
                    {
                        var reporter = App.Services?.GetService<EvmeRen.Services.Server.PlaytimeReportClient>();
                        reporter?.TriggerAsync(() => mainWindow.Dispatcher.Invoke(() => new System.Collections.Generic.List<EvmeRen.Models.GameData>(mainWindow.ViewModel.Games)), 8000);
                    }
                    catch { }
                };
                // No separate null check is needed: FindGameByInternalId returns null for a null
                // or empty id, and unknown ids are ignored.
                sessionCoordinatorForEvents.IdleStateChanged += (gameId, isIdle) =>
                {
                    mainWindow.Dispatcher.InvokeAsync(() =>
                    {
                        var g = FindGameByInternalId(mainWindow, gameId);
                        if (g != null) g.IsIdle = isIdle;
                    });
                };
            }

            try
            {
                // Restores saved platform credentials into the auth view model. A failure here is
                // swallowed, and startup continues without them.
                EvmeRen.Services.Platform.PlatformCredentialStore.RestoreInto(mainWindow.AuthViewModel);
            }
            catch { }

            // The shutdown token source and the injected services are stored on the window before
            // any of the window methods below run.
            mainWindow._shutdownCancellationTokenSource = new System.Threading.CancellationTokenSource();
            mainWindow.aiAgent = aiAgent;
            mainWindow.updateService = updateService;

            mainWindow._steamManager = steamManager;
            mainWindow._gameImageManager = gameImageManager;
            mainWindow._steamProgressState = steamProgressState;

            // A new CareerStats object is created on each call and becomes the career page's
            // DataContext before any counter changes, so the page binds to this instance.
            viewModel.CareerStats = new ViewModels.CareerStats();
            mainWindow.CareerProfilePageGrid.DataContext = viewModel.CareerStats;

            // Each call counts one session and adds 1 to HoursAppOpened whatever the session's
            // length. AppStartTime anchors the timer's elapsed-time calculation.
            viewModel.CareerStats.AppSessions++;
            viewModel.CareerStats.HoursAppOpened += 1;
            viewModel.CareerStats.AppStartTime = DateTime.Now;

            // Called without awaiting a result, so startup continues past it.
            mainWindow.LoadAndHookCareerStatsAsync();

            var activityTracker = App.Services.GetService<EvmeRen.Services.Career.ActivityTracker>();
            // Runs on the thread pool and the task is discarded, so any failure inside Track is
            // not observed here.
            if (activityTracker != null) _ = Task.Run(async () =>
            {
                await activityTracker.Track(EvmeRen.Models.ActivityType.AppOpened, "App session started", 0, null, null);
            });

            var serverSyncStartup = App.Services.GetService<EvmeRen.Services.Server.ServerSyncStartupService>();
            // Started without awaiting. The null-conditional call skips it when the service is not
            // registered.
            serverSyncStartup?.StartAsync();

            // Both locals are captured by the tick handler and live as long as the timer. One
            // counts ticks toward the next minute, and the other holds the last UTC date that
            // earned a daily launch record.
            int _appTimerTickCount = 0;
            DateTime _lastDailyRewardUtcDate = DateTime.UtcNow.Date;
            // Each tick recomputes time spent from AppStartTime rather than adding one second. A
            // late or skipped tick therefore does not make the total drift, and the handler can
            // touch CareerStats directly because it runs on the UI thread.
            var appTimer = new System.Windows.Threading.DispatcherTimer();
            appTimer.Interval = TimeSpan.FromSeconds(1);
            appTimer.Tick += (s, e) =>
            {
                try
                {
                    TimeSpan timeSpent = DateTime.Now - viewModel.CareerStats.AppStartTime;
                    // Example: a start at 10:00:00 and a tick at 10:02:05.7 give 125.7 seconds,
                    // which the int cast truncates to 125.
                    viewModel.CareerStats.TimeSpentInAppSeconds = (int)timeSpent.TotalSeconds;

                    _appTimerTickCount++;
                    // On every 60th tick, about once a minute, the counter resets. Achievements
                    // are checked, one app minute is registered with the easter-egg service, and
                    // the UTC date rollover is tested.
                    if (_appTimerTickCount >= 60)
                    {
                        _appTimerTickCount = 0;
                        // Adds this session's hours to the stored total. Example: a
                        // TotalAppOpenTime of 12.5 and 75 minutes in this session pass 13.75 to
                        // the achievement check.
                        double totalHours = viewModel.CareerStats.TotalAppOpenTime + timeSpent.TotalHours;
                        var engine = App.Services?.GetService<EvmeRen.Services.Career.AchievementEngine>();
                        if (engine != null) _ = System.Threading.Tasks.Task.Run(async () =>
                        {
                            await engine.CheckAppUsageAchievementsAsync(totalHours);
                        });

                        try { App.Services?.GetService<EvmeRen.Services.EasterEggs.EasterEggService>()?.RegisterAppMinute(); }
                        catch { }

                        // Compares UTC dates, so a daily launch record is written once when the
                        // app stays open past UTC midnight. Example: the app starts at 23:59:30
                        // UTC on day D and the minute tick at 00:00:30 on D+1 sees the later date
                        // and fires. The check runs only on the minute boundary, so it can land up
                        // to a minute after midnight.
                        var nowUtcDate = DateTime.UtcNow.Date;
                        if (nowUtcDate > _lastDailyRewardUtcDate)
                        {
                            // The stored date is advanced before tracking starts, so a slow or
                            // failing Track call does not trigger a repeat on the next minute.
                            _lastDailyRewardUtcDate = nowUtcDate;
                            var dailyTracker = App.Services?.GetService<EvmeRen.Services.Career.ActivityTracker>();
                            if (dailyTracker != null) _ = System.Threading.Tasks.Task.Run(async () =>
                            {
                                await dailyTracker.Track(EvmeRen.Models.ActivityType.AppOpened,
                                    "Daily launch (app kept running past midnight UTC)", 0, null, null);
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from any tick are logged and swallowed, which keeps them from
                    // reaching the dispatcher and lets the timer keep running.
                    EvmeRen.Helpers.CrashLogger.Breadcrumb($"AppTime tick (suppressed): {ex.Message}");
                }
            };
            appTimer.Start();

            // Does nothing while _bulkGamesLoad is set, so a bulk load does not refilter and
            // rebuild the toggles once per item. Otherwise each change refreshes the refresh
            // button and rebuilds the platform toggles. Filtering is reapplied only when certain
            // filters or a search are active.
            viewModel.Games.CollectionChanged += (s, e) => {
                try
                {
                    if (mainWindow._bulkGamesLoad) return;
                    mainWindow.UpdateRefreshButtonState();
                    // Filtering is reapplied only for these four status filters or when the search
                    // box holds non-blank text. Any other filter with a blank search skips
                    // ApplyGamesFilter on collection changes.
                    if (mainWindow.ViewModel.CurrentGamesFilter == "Installed" ||
                        mainWindow.ViewModel.CurrentGamesFilter == "NotInstalled" ||
                        mainWindow.ViewModel.CurrentGamesFilter == "Backlog" ||
                        mainWindow.ViewModel.CurrentGamesFilter == "Completed" ||
                        !string.IsNullOrWhiteSpace(mainWindow.SplitDetailSearchBox?.Text?.TrimStart()))
                    {
                        mainWindow.ApplyGamesFilter();
                    }
                    mainWindow.RebuildPlatformFilterToggles();

                    // Runs once, when _shouldNavigateOnFirstGameAdd is set and the collection is
                    // non-empty. The flag is cleared first, the authenticating label is hidden and
                    // the installed games page opens. One success message is shown, checking GOG,
                    // then Steam, then Epic, and only the first with a profile name is announced.
                    if (mainWindow._shouldNavigateOnFirstGameAdd &&
                        viewModel.Games != null &&
                        viewModel.Games.Count > 0)
                    {
                        mainWindow._shouldNavigateOnFirstGameAdd = false;
                        mainWindow.AuthenticatingLabel.Visibility = Visibility.Collapsed;
                        mainWindow.Installed_Click(null, null);

                        if (!string.IsNullOrEmpty(viewModel.GogProfileName))
                        {
                            mainWindow.ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("AUTHENTICATED WITH GOG SUCCESSFULLY"), false);
                        }
                        else if (!string.IsNullOrEmpty(viewModel.SteamProfileName))
                        {
                            mainWindow.ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("AUTHENTICATED WITH STEAM SUCCESSFULLY"), false, -40);
                        }
                        else if (!string.IsNullOrEmpty(viewModel.EpicDisplayName))
                        {
                            mainWindow.ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("AUTHENTICATED WITH EPIC GAMES SUCCESSFULLY"), false);
                        }
                    }
                }
                catch { }
            };

            try
            {
                // The duplicate sweeper is created and attached after the collection handler
                // above. If construction or Attach throws, startup continues without it.
                mainWindow._libraryDuplicateSweeper = new EvmeRen.Services.Data.LibraryDuplicateSweeper(mainWindow);
                mainWindow._libraryDuplicateSweeper.Attach();
            }
            catch { }

            mainWindow.UpdateRefreshButtonState();

            // The default view is sorted before it becomes ItemsSource. Selection is then cleared
            // so no game starts selected, and the filter and platform toggles are applied once for
            // the initial contents.
            var gamesView = System.Windows.Data.CollectionViewSource.GetDefaultView(viewModel.Games);
            mainWindow.ApplyPcGamesSort();
            mainWindow.GamesListControl.ItemsSource = gamesView;

            mainWindow.GamesListControl.SelectedItem = null;
            mainWindow.GamesListControl.SelectedIndex = -1;
            mainWindow.ApplyGamesFilter();
            mainWindow.RebuildPlatformFilterToggles();

            try
            {
                // A blank setting uses the local time zone. An unknown id makes
                // FindSystemTimeZoneById throw, and the catch falls back to the local zone as
                // well.
                var timezone = SettingsService.GetTimezone();
                mainWindow.selectedTimezone = string.IsNullOrWhiteSpace(timezone)
                    ? TimeZoneInfo.Local
                    : TimeZoneInfo.FindSystemTimeZoneById(timezone);
            }
            catch
            {
                mainWindow.selectedTimezone = TimeZoneInfo.Local;
            }

            // Only when no saved placement was restored is the window sized to 85% of the primary
            // screen in each dimension. Example: a 1920x1080 screen gives 1632x918. Resolution
            // scaling is applied in both cases.
            if (!mainWindow.PlacementWasRestored)
            {
                double screenWidth = SystemParameters.PrimaryScreenWidth;
                double screenHeight = SystemParameters.PrimaryScreenHeight;
                double preferredWidth = screenWidth * 0.85;
                double preferredHeight = screenHeight * 0.85;

                mainWindow.Width = preferredWidth;
                mainWindow.Height = preferredHeight;
            }
            ResolutionScalingService.ApplyScaling(mainWindow, mainWindow.RootScaleTransform);
            mainWindow.Closing += mainWindow.MainWindow_Closing;

            // A thread-pool task blocks on Dispatcher.Invoke, and the UI thread is still busy in
            // this method. The cleanup therefore runs only after the current UI work returns to
            // the dispatcher. It marks initial loading complete, registers global hotkeys and
            // clears every selection.
            _ = Task.Run(() =>
            {
                try
                {
                    mainWindow.Dispatcher.Invoke(() =>
                    {
                        mainWindow.StatusText.Text = "";
                        mainWindow._isInitialLoadingComplete = true;
                        mainWindow.InitializeGlobalHotkeys();
                        mainWindow._lastSelectedGameInListView = null;
                        mainWindow.ViewModel.SelectedGame = null;
                        mainWindow.GamesListControl.SelectedItem = null;
                        mainWindow.GamesListControl.SelectedIndex = -1;

                        if (viewModel.Games != null)
                        {
                            foreach (var game in viewModel.Games)
                            {
                                game.IsSelected = false;
                            }
                        }
                    });
                }
                catch (Exception) 
                {
                    // Reached when the first Invoke threw, for example from hotkey registration.
                    // It repeats the same resets except hotkey setup, so loading is still marked
                    // complete. If this Invoke throws too, the exception ends the discarded task
                    // unobserved.
                    mainWindow.Dispatcher.Invoke(() =>
                    {
                        mainWindow.StatusText.Text = "";
                        mainWindow._isInitialLoadingComplete = true;
                        mainWindow._lastSelectedGameInListView = null;
                        mainWindow.ViewModel.SelectedGame = null;
                        mainWindow.GamesListControl.SelectedItem = null;
                        mainWindow.GamesListControl.SelectedIndex = -1;

                        if (viewModel.Games != null)
                        {
                            foreach (var game in viewModel.Games)
                            {
                                game.IsSelected = false;
                            }
                        }
                    });
                }
            });
        }

        /// <summary>
        /// The selection reset and the start page apply every time this runs. The ROM,
        /// multi-platform and single-platform resume checks run at most once per window because of
        /// _resumeCheckCompleted. On a later call, that early return also skips the background and
        /// navbar steps at the end. A multi-platform resume that starts returns before the
        /// single-platform loop and the background steps.
        /// </summary>
        public static void InitializeLoadedEvent(
            MainWindow mainWindow,
            MainViewModel viewModel,
            EvmeRen.Services.Platform.GameImageManager gameImageManager,
            EvmeRen.Models.SteamProgressState steamProgressState)
        {
            // Clears the list, the view model and each game's IsSelected flag before
            // _isInitializationComplete is set.
            mainWindow._lastSelectedGameInListView = null;
            mainWindow.ViewModel.SelectedGame = null;
            mainWindow.GamesListControl.SelectedItem = null;
            mainWindow.GamesListControl.SelectedIndex = -1;
            if (viewModel.Games != null)
            {
                foreach (var game in viewModel.Games)
                {
                    game.IsSelected = false;
                }
            }
            mainWindow._isInitializationComplete = true;

            // The start page chosen in settings; the window opens on Home otherwise.
            if (string.Equals(SettingsService.GetDefaultWindow(), "PCGAMES", StringComparison.OrdinalIgnoreCase))
                try { mainWindow.Installed_Click(null, null); } catch { }

            // Run without awaiting, so the steps below do not wait for them. Each call is wrapped
            // in its own try.
            try { mainWindow.ReflectRestoredPlatformLinksOnHome(); } catch { }

            try { EvmeRen.Services.Platform.LocalGameRestampMigrator.RunOnceIfEnabledAsync(mainWindow); } catch { }

            try { EvmeRen.Services.GameAdding.LocalUpgradeSelfTest.RunIfEnabledAsync(); } catch { }

            if (mainWindow.SplitDetailSearchPlaceholder != null)
            {
                mainWindow.SplitDetailSearchPlaceholder.Visibility = Visibility.Visible;
            }
            if (mainWindow.NoGameSelectedPlaceholder != null)
            {
                mainWindow.NoGameSelectedPlaceholder.Visibility = Visibility.Visible;
            }

            // A saved metadata-download flag is cleared when the library is empty, and the
            // download is resumed in the background when there are titles. When there are games
            // but TitleArray is empty, neither branch runs and the flag is kept.
            var processState = gameImageManager.LoadGlobalProcessState();
            if (processState.IsDownloadingMetadata && (viewModel.Games == null || viewModel.Games.Count == 0))
            {
                gameImageManager.ClearGlobalProcessState();
            }
            else if (processState.IsDownloadingMetadata && viewModel.TitleArray.Length > 0)
            {
                mainWindow.DownloadingMetadataContainer.Visibility = Visibility.Visible;
                mainWindow.ProgressContainersWrapper.Visibility = Visibility.Visible;

                // A local function lets Task.Run take it directly. Exceptions from FetchMetadata
                // are swallowed, so the discarded task does not fault.
                async Task FetchMetadataAsync()
                {
                    try
                    {
                        await gameImageManager.FetchMetadata(
                            viewModel.TitleArray,
                            mainWindow.DownloadingMetadataContainer,
                            mainWindow.DownloadingMetadataTextLabel,
                            mainWindow.AdditionalImagesProgressBar,
                            mainWindow.AdditionalImagesDownloadPercentage,
                            mainWindow.DetailGameArt,
                            mainWindow.ThirdDetailGameThumbnails,
                            viewModel.Games,
                            mainWindow.Dispatcher);
                    }
                    catch (Exception) { }
                }

                _ = Task.Run(FetchMetadataAsync);
            }

            // Limits everything below to one run per window. The flag is set before the work, so
            // an exception later on does not cause a retry on the next load event.
            if (mainWindow._resumeCheckCompleted) return;
            mainWindow._resumeCheckCompleted = true;

            try
            {
                // A ROM import session counts as finished when it has imported at least its total
                // and the total is positive. Finished sessions have their saved state cleared, and
                // the rest are kept. Example: 40 of 40 is cleared, 12 of 40 is kept, and 0 of 0 is
                // kept because a zero total never counts as finished. Null entries are skipped.
                var pending = EvmeRen.Services.Retro.RomImportResumeService.LoadAllPending();
                if (pending.Count > 0)
                {
                    var live = new List<EvmeRen.Services.Retro.RomImportResumeState>();
                    foreach (var s in pending)
                    {
                        if (s == null) continue;
                        if (s.GamesImported >= s.TotalGames && s.TotalGames > 0)
                        {
                            EvmeRen.Services.Retro.RomImportResumeService.ClearState(s.SessionId);
                        }
                        else
                        {
                            live.Add(s);
                        }
                    }

                    if (live.Count > 0)
                    {
                        PendingRomResumeStates = live;
                        // PendingRomResumeStates is assigned before the page load is queued, so it
                        // is already set when the page loads. Background priority makes the load
                        // wait behind higher-priority dispatcher work.
                        mainWindow.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try { mainWindow.EnsureRetroPageLoaded(); }
                            catch { }
                        }), System.Windows.Threading.DispatcherPriority.Background);
                    }
                }
            }
            catch { }

            // An in-progress Steam add with an empty library is replaced on the window by a fresh
            // progress state. The steamProgressState argument itself is left unchanged.
            if (steamProgressState.IsAddingGames && (viewModel.Games == null || viewModel.Games.Count == 0))
            {
                mainWindow._steamProgressState = new EvmeRen.Models.SteamProgressState();
            }

            if (EvmeRen.Services.GameAdding.MultiPlatformResumeService.HasPendingResume())
            {
                var multiState = EvmeRen.Services.GameAdding.MultiPlatformResumeService.LoadState();

                if (multiState != null)
                {
                    // A saved multi-platform run that is complete, meaning it added at least its
                    // total and the total is positive, is cleared, and the code falls through to
                    // the single-platform checks. A null state falls through as well. Example: 300
                    // of 300 is cleared, while 120 of 300 is resumed.
                    if (multiState.TotalGamesAdded >= multiState.TotalGamesAcrossAllPlatforms &&
                        multiState.TotalGamesAcrossAllPlatforms > 0)
                    {
                        EvmeRen.Services.GameAdding.MultiPlatformResumeService.ClearState();
                    }
                    else
                    {
                        // Dispatcher.Invoke with an async lambda returns at the lambda's first
                        // incomplete await. The resume keeps running on the UI thread while this
                        // method reaches the return below.
                        mainWindow.Dispatcher.Invoke(async () =>
                        {
                            MainWindow.GameAddingInitiated = true;
                            mainWindow._shouldNavigateOnFirstGameAdd = false;
                            mainWindow.ViewModel.CurrentDisplayMode = "SplitDetail";
                            mainWindow.Installed_Click(null, null);
                            mainWindow.ViewModel.IsAddingGames = true;
                            // The progress counters and placeholder are seeded from the saved
                            // totals. Example: 120 added of 300 fills the "ADDED {0} OF {1} GAMES"
                            // text with 120 and 300.
                            mainWindow.ViewModel.TotalGamesToAdd = multiState.TotalGamesAcrossAllPlatforms;
                            mainWindow.ViewModel.GamesAddedCount = multiState.TotalGamesAdded;
                            mainWindow.UpdateSearchBoxStateBasedOnAddingGames();
                            mainWindow.ViewModel.SearchPlaceholderText = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADDED {0} OF {1} GAMES"), multiState.TotalGamesAdded, multiState.TotalGamesAcrossAllPlatforms);
                            mainWindow.UpdateSearchPlaceholders();
                            if (mainWindow.SplitDetailSearchEqualizer != null)
                                mainWindow.SplitDetailSearchEqualizer.Visibility = Visibility.Visible;
                            mainWindow.ViewModel.StatusLabelText = EvmeRen.Helpers.Localization.LocalizationManager.Tr("RESUMING...");
                            App.DismissLoadingWindow?.Invoke();

                            // Steam, GOG and Epic logins are disabled while the resume runs.
                            // BeforeResultsShown, the failure catch or the no-provider branch
                            // below re-enables them.
                            mainWindow.ViewModel.IsSteamLoginEnabled = false;
                            mainWindow.ViewModel.IsGogLoginEnabled = false;
                            mainWindow.ViewModel.IsEpicLoginEnabled = false;

                            // The first pass restores profile details into the view model for
                            // Steam, Epic, GOG and Xbox only. Other saved platform keys change
                            // nothing here and are handled in the provider pass.
                            foreach (var platformEntry in multiState.PlatformStates)
                            {
                                var platformKey = platformEntry.Key;
                                var platformData = platformEntry.Value;

                                switch (platformKey)
                                {
                                    case "Steam":
                                        // Steam64Id is overwritten only by a non-empty saved id.
                                        // The other Steam profile fields are copied even when they
                                        // are null.
                                        if (!string.IsNullOrEmpty(platformData.UserId))
                                            mainWindow.ViewModel.Steam64Id = platformData.UserId;
                                        mainWindow.ViewModel.SteamProfileName = platformData.ProfileName;
                                        mainWindow.ViewModel.SteamCountryCode = platformData.CountryCode;
                                        mainWindow.ViewModel.SteamCountryFlagUrl = platformData.CountryFlagUrl;
                                        mainWindow.ViewModel.SteamMemberSince = platformData.MemberSince;
                                        mainWindow.ViewModel.SteamAvatarUrl = platformData.AvatarUrl;
                                        break;

                                    case "Epic":
                                        mainWindow.ViewModel.EpicDisplayName = platformData.ProfileName;
                                        mainWindow.ViewModel.EpicAccountId = platformData.AccountId;
                                        mainWindow.ViewModel.EpicCountryCode = platformData.CountryCode;
                                        mainWindow.ViewModel.EpicCountryFlagUrl = platformData.CountryFlagUrl;
                                        break;

                                    case "GOG":
                                        mainWindow.ViewModel.GogProfileName = platformData.ProfileName;
                                        mainWindow.ViewModel.GogCountryCode = platformData.CountryCode;
                                        // The GOG flag property is filled from the saved
                                        // CountryFlagUrl value.
                                        mainWindow.ViewModel.GogCountryFlagEmoji = platformData.CountryFlagUrl;
                                        mainWindow.ViewModel.GogMemberSince = platformData.MemberSince;
                                        mainWindow.ViewModel.GogAvatarUrl = platformData.AvatarUrl;
                                        mainWindow.ViewModel.GogUserId = platformData.UserId;
                                        break;

                                    case "Xbox":
                                        mainWindow.ViewModel.XboxProfileName = platformData.ProfileName;
                                        mainWindow.ViewModel.XboxAvatarUrl = platformData.AvatarUrl;

                                        // For Xbox, the saved MemberSince text is parsed as a
                                        // gamerscore after its commas are stripped, and a positive
                                        // result counts as a full profile. Example: "12,345" gives
                                        // 12345 and skips the network fetch, while empty text or
                                        // "0" does not.
                                        int savedGs = 0;
                                        bool hasFullXboxProfile = !string.IsNullOrEmpty(platformData.MemberSince)
                                            && int.TryParse(platformData.MemberSince.Replace(",", ""), out savedGs) && savedGs > 0;
                                        if (hasFullXboxProfile)
                                            mainWindow.ViewModel.XboxGamerscore = savedGs;

                                        // The profile is fetched only when no full profile was
                                        // saved, tenure is still unknown, and the saved user hash,
                                        // token and user id are all present. A failed fetch or a
                                        // null profile leaves the view model as restored, and the
                                        // catch keeps the resume going.
                                        if (!hasFullXboxProfile && mainWindow.ViewModel.XboxTenureYears <= 0 &&
                                            !string.IsNullOrEmpty(platformData.XblUserHash) &&
                                            !string.IsNullOrEmpty(platformData.XstsToken) &&
                                            !string.IsNullOrEmpty(platformData.UserId))
                                        {
                                            try
                                            {
                                                var authHeader = EvmeRen.Helpers.XboxAuthHelper.BuildAuthHeader(
                                                    platformData.XblUserHash, platformData.XstsToken);
                                                var xboxManager = new EvmeRen.Services.Platform.XboxManager();
                                                var profileData = await xboxManager.FetchProfileAsync(
                                                    platformData.UserId, authHeader);
                                                if (profileData != null)
                                                {
                                                    if (profileData.TenureYears > 0)
                                                        mainWindow.ViewModel.XboxTenureYears = profileData.TenureYears;
                                                    // A positive gamerscore is written back into
                                                    // platformData.MemberSince in the same "N0" form the
                                                    // parse above reads. That value also feeds the
                                                    // MemberSince credential built below. The formatted
                                                    // value is copied to Xbox games whose
                                                    // PlatformMemberSince is empty.
                                                    if (profileData.Gamerscore > 0)
                                                    {
                                                        mainWindow.ViewModel.XboxGamerscore = profileData.Gamerscore;
                                                        platformData.MemberSince = profileData.Gamerscore.ToString("N0");
                                                        var gsFormatted = profileData.Gamerscore.ToString("N0");
                                                        foreach (var g in mainWindow.ViewModel.Games?.Where(g =>
                                                            g.Platform == "Xbox" && string.IsNullOrEmpty(g.PlatformMemberSince)))
                                                            g.PlatformMemberSince = gsFormatted;
                                                    }
                                                }
                                            }
                                            catch { }
                                        }
                                        break;
                                }
                            }

                            // The second pass builds one provider for each recognized platform key
                            // and marks that platform's login button as connected for the resume.
                            // Unknown keys add no provider.
                            var providers = new List<EvmeRen.Services.GameAdding.IPlatformGameProvider>();

                            foreach (var platformEntry in multiState.PlatformStates)
                            {
                                var platformKey = platformEntry.Key;
                                var platformData = platformEntry.Value;

                                // Every provider receives the same full set of saved fields,
                                // whatever its platform.
                                var platformCreds = new EvmeRen.Services.GameAdding.PlatformCredentials
                                {
                                    Platform = platformKey,
                                    AccessToken = platformData.AccessToken,
                                    AccountId = platformData.AccountId,
                                    UserId = platformData.UserId,
                                    RefreshToken = platformData.RefreshToken,
                                    PersonaId = platformData.PersonaId,
                                    ProfileName = platformData.ProfileName,
                                    CountryCode = platformData.CountryCode,
                                    CountryFlagUrl = platformData.CountryFlagUrl,
                                    MemberSince = platformData.MemberSince,
                                    AvatarUrl = platformData.AvatarUrl,
                                    XblUserHash = platformData.XblUserHash,
                                    XstsToken = platformData.XstsToken
                                };

                                switch (platformKey)
                                {
                                    case "Steam":
                                        providers.Add(new EvmeRen.Services.GameAdding.SteamGameProvider(mainWindow, platformCreds));
                                        mainWindow.MarkLoginButtonAsAuthenticatedForResume(
                                            mainWindow.AddSteamLibrariesButton,
                                            mainWindow.AddSteamLibrariesButtonBorder,
                                            EvmeRen.Helpers.Localization.LocalizationManager.Tr("STEAM CONNECTED"));
                                        break;

                                    case "Epic":
                                        providers.Add(new EvmeRen.Services.GameAdding.EpicGameProvider(mainWindow, platformCreds));
                                        mainWindow.MarkLoginButtonAsAuthenticatedForResume(
                                            mainWindow.LoginToEpicButton,
                                            mainWindow.LoginToEpicButtonBorder,
                                            EvmeRen.Helpers.Localization.LocalizationManager.Tr("EPIC CONNECTED"));
                                        break;

                                    case "GOG":
                                        providers.Add(new EvmeRen.Services.GameAdding.GogGameProvider(mainWindow, platformCreds));
                                        mainWindow.MarkLoginButtonAsAuthenticatedForResume(
                                            mainWindow.LoginToGogButton,
                                            mainWindow.LoginToGogButtonBorder,
                                            EvmeRen.Helpers.Localization.LocalizationManager.Tr("GOG CONNECTED"));
                                        break;

                                    case "Xbox":
                                        providers.Add(new EvmeRen.Services.GameAdding.XboxGameProvider(mainWindow, platformCreds));
                                        mainWindow.MarkLoginButtonAsAuthenticatedForResume(
                                            mainWindow.LoginToXboxButton,
                                            mainWindow.LoginToXboxButtonBorder,
                                            EvmeRen.Helpers.Localization.LocalizationManager.Tr("XBOX CONNECTED"));
                                        break;

                                    case "EA":
                                        providers.Add(new EvmeRen.Services.GameAdding.EaGameProvider(mainWindow, platformCreds));
                                        mainWindow.MarkLoginButtonAsAuthenticatedForResume(
                                            mainWindow.LoginToEaButton,
                                            mainWindow.LoginToEaButtonBorder,
                                            EvmeRen.Helpers.Localization.LocalizationManager.Tr("EA CONNECTED"));
                                        break;

                                    case "Itch":
                                        providers.Add(new EvmeRen.Services.GameAdding.ItchGameProvider(mainWindow, platformCreds));
                                        mainWindow.MarkLoginButtonAsAuthenticatedForResume(
                                            mainWindow.LoginToItchButton,
                                            mainWindow.LoginToItchButtonBorder,
                                            EvmeRen.Helpers.Localization.LocalizationManager.Tr("ITCH CONNECTED"));
                                        break;

                                    case "Valdemex":
                                        providers.Add(new EvmeRen.Services.GameAdding.ValdemexGameProvider(mainWindow, platformCreds));
                                        mainWindow.MarkLoginButtonAsAuthenticatedForResume(
                                            mainWindow.ScanValdemexButton,
                                            mainWindow.ScanValdemexButtonBorder,
                                            EvmeRen.Helpers.Localization.LocalizationManager.Tr("Valdemex_Connected"));
                                        break;

                                    case "Battlenet":
                                        providers.Add(new EvmeRen.Services.GameAdding.BattlenetGameProvider(mainWindow, platformCreds));
                                        mainWindow.MarkLoginButtonAsAuthenticatedForResume(
                                            mainWindow.LoginToBattlenetButton,
                                            mainWindow.LoginToBattlenetButtonBorder,
                                            EvmeRen.Helpers.Localization.LocalizationManager.Tr("BATTLE.NET CONNECTED"));
                                        break;

                                    case "Riot":
                                        providers.Add(new EvmeRen.Services.GameAdding.RiotGameProvider(mainWindow, platformCreds));
                                        mainWindow.MarkLoginButtonAsAuthenticatedForResume(
                                            mainWindow.ConnectRiotButton,
                                            mainWindow.ConnectRiotButtonBorder,
                                            EvmeRen.Helpers.Localization.LocalizationManager.Tr("RIOT GAMES CONNECTED"));
                                        break;

                                    case "PSN":
                                        providers.Add(new EvmeRen.Services.GameAdding.PsnGameProvider(mainWindow, platformCreds));
                                        mainWindow.MarkLoginButtonAsAuthenticatedForResume(
                                            mainWindow.ConnectPsnButton,
                                            mainWindow.ConnectPsnButtonBorder,
                                            EvmeRen.Helpers.Localization.LocalizationManager.Tr("PLAYSTATION CONNECTED"));
                                        break;
                                }
                            }

                            // Any earlier game-adding run is cancelled before a new token source
                            // replaces it, and the paused flag is cleared. The resume then runs
                            // under the new token.
                            if (providers.Count > 0)
                            {
                                mainWindow._gameAddingCts?.Cancel();
                                mainWindow._gameAddingCts = new System.Threading.CancellationTokenSource();
                                mainWindow._gameAddingPaused = false;

                                var multiOrchestrator = new EvmeRen.Services.GameAdding.GameAddingOrchestrator(mainWindow);
                                // Re-enables the listed login buttons just before the orchestrator
                                // shows its results.
                                multiOrchestrator.BeforeResultsShown += () =>
                                {
                                    mainWindow.ViewModel.IsSteamLoginEnabled = true;
                                    mainWindow.ViewModel.IsGogLoginEnabled = true;
                                    mainWindow.ViewModel.IsEpicLoginEnabled = true;
                                    mainWindow.ViewModel.IsXboxLoginEnabled = true;
                                    mainWindow.ViewModel.IsEaLoginEnabled = true;
                                    mainWindow.ViewModel.IsItchLoginEnabled = true;
                                    mainWindow.ViewModel.IsValdemexLoginEnabled = true;
                                    mainWindow.ViewModel.IsBattleNetLoginEnabled = true;
                                };

                                try
                                {
                                    // ResumeAsync runs on the thread pool and is awaited, so the
                                    // UI thread stays free. Any exception clears the saved
                                    // multi-platform state, so a failed resume is not picked up
                                    // again, and restores the adding UI and login buttons.
                                    await System.Threading.Tasks.Task.Run(async () =>
                                        await multiOrchestrator.ResumeAsync(
                                            providers,
                                            multiState,
                                            mainWindow._gameAddingCts.Token));
                                }
                                catch (Exception)
                                {
                                    EvmeRen.Services.GameAdding.MultiPlatformResumeService.ClearState();
                                    mainWindow.ViewModel.IsAddingGames = false;
                                    mainWindow.UpdateSearchBoxStateBasedOnAddingGames();
                                    mainWindow.ViewModel.IsSteamLoginEnabled = true;
                                    mainWindow.ViewModel.IsGogLoginEnabled = true;
                                    mainWindow.ViewModel.IsEpicLoginEnabled = true;
                                    mainWindow.ViewModel.IsXboxLoginEnabled = true;
                                    mainWindow.ViewModel.IsEaLoginEnabled = true;
                                    mainWindow.ViewModel.IsItchLoginEnabled = true;
                                    mainWindow.ViewModel.IsValdemexLoginEnabled = true;
                                    mainWindow.ViewModel.IsBattleNetLoginEnabled = true;
                                }
                            }
                            else
                            {
                                // Reached when no saved platform key matched a provider: adding
                                // mode ends and the login buttons are re-enabled.
                                mainWindow.ViewModel.IsAddingGames = false;
                                mainWindow.UpdateSearchBoxStateBasedOnAddingGames();
                                mainWindow.ViewModel.IsSteamLoginEnabled = true;
                                mainWindow.ViewModel.IsGogLoginEnabled = true;
                                mainWindow.ViewModel.IsEpicLoginEnabled = true;
                                mainWindow.ViewModel.IsXboxLoginEnabled = true;
                                mainWindow.ViewModel.IsEaLoginEnabled = true;
                                mainWindow.ViewModel.IsItchLoginEnabled = true;
                                mainWindow.ViewModel.IsValdemexLoginEnabled = true;
                                mainWindow.ViewModel.IsBattleNetLoginEnabled = true;
                            }
                        });
                        // Returning here means no single-platform resume starts alongside the
                        // multi-platform one. It also skips the background and navbar steps at the
                        // end of the method.
                        return;
                    }
                }
            }

            // Walks ResumePlatform in enum order and resumes only the first platform whose saved
            // state loads. States that load as null are skipped, and the break after a resume
            // stops the loop.
            foreach (EvmeRen.Services.GameAdding.ResumePlatform platform in Enum.GetValues(typeof(EvmeRen.Services.GameAdding.ResumePlatform)))
            {
                if (EvmeRen.Services.GameAdding.GameAddingResumeService.HasPendingResume(platform))
                {
                    var state = EvmeRen.Services.GameAdding.GameAddingResumeService.LoadState(platform);
                    if (state != null)
                    {
                        // The first Invoke seeds the adding UI synchronously. Steam shows the
                        // "added X of Y" text, while other platforms show only "added X". Example:
                        // GOG with 35 added fills "ADDED {0} GAMES" with 35.
                        mainWindow.Dispatcher.Invoke(() =>
                        {
                            mainWindow.ViewModel.CurrentDisplayMode = "SplitDetail";
                            mainWindow.Installed_Click(null, null);
                            mainWindow.ViewModel.IsAddingGames = true;
                            mainWindow.UpdateSearchBoxStateBasedOnAddingGames();
                            mainWindow.ViewModel.TotalGamesToAdd = state.TotalGames;
                            mainWindow.ViewModel.GamesAddedCount = state.AddedCount;
                            string resumeText = platform == EvmeRen.Services.GameAdding.ResumePlatform.Steam
                                ? string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADDED {0} OF {1} GAMES"), state.AddedCount, state.TotalGames)
                                : string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADDED {0} GAMES"), state.AddedCount);
                            mainWindow.ViewModel.SearchPlaceholderText = resumeText;
                            mainWindow.UpdateSearchPlaceholders();
                        });

                        // Like the multi-platform path, this async lambda returns control at its
                        // first incomplete await. The loop's break then runs while the resume
                        // continues on the UI thread.
                        mainWindow.Dispatcher.Invoke(async () =>
                        {
                            try
                            {
                                MainWindow.GameAddingInitiated = true;
                                mainWindow._shouldNavigateOnFirstGameAdd = false;

                                // Steam is never resumed here. Its saved state is cleared, a
                                // notice is shown and adding mode ends.
                                if (platform == EvmeRen.Services.GameAdding.ResumePlatform.Steam)
                                {
                                    EvmeRen.Services.GameAdding.GameAddingResumeService.ClearState(EvmeRen.Services.GameAdding.ResumePlatform.Steam);
                                    mainWindow.ShowNotificationText(
                                        EvmeRen.Helpers.Localization.LocalizationManager.Tr("Steam resume is handled automatically on the next add — please re-add your Steam library if games are missing."),
                                        false);
                                    mainWindow.ViewModel.IsAddingGames = false;
                                    mainWindow.ViewModel.SearchPlaceholderText = null;
                                    mainWindow.UpdateSearchPlaceholders();
                                }
                                else if (platform == EvmeRen.Services.GameAdding.ResumePlatform.GOG && !string.IsNullOrEmpty(state.AccessToken))
                                {
                                    var gogGameAdder = new EvmeRen.Services.GameAdding.GOGGameAdder(mainWindow);
                                    // Ids already added, held as strings, are skipped in both
                                    // phases.
                                    var alreadyAdded = new HashSet<string>(state.AddedGameIds);
                                    int gamesAdded = state.AddedCount;
                                    int gamesInstalled = state.InstalledCount;
                                    int gamesNotInstalled = state.NotInstalledCount;

                                    mainWindow.Dispatcher.Invoke(() =>
                                    {
                                        mainWindow.ViewModel.SearchPlaceholderText = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADDED {0} GAMES"), gamesAdded);
                                        mainWindow.UpdateSearchPlaceholders();
                                    });

                                    var directories = gogGameAdder.LoadDirectoriesFromSettings();
                                    var installedIds = new HashSet<long>();

                                    var pointsGatekeeper = App.Services.GetService<EvmeRen.Services.Career.PointsGatekeeperService>();
                                    // Batch mode wraps both phases and is closed by the awaited
                                    // EndBatchMode after the owned-games loop.
                                    pointsGatekeeper?.StartBatchMode("GOG GAMES ADDED TO LIBRARY");

                                    foreach (var directory in directories)
                                    {
                                        // Missing folders and Steam library folders are skipped.
                                        // Each folder's search runs in its own try, so an error in
                                        // one folder does not stop the others.
                                        if (!System.IO.Directory.Exists(directory) || EvmeRen.Helpers.SteamHelper.IsSteamLibrary(directory))
                                            continue;

                                        try
                                        {
                                            // Searches each folder recursively for goggame-*.info
                                            // files. A parsed entry is used only with a non-empty
                                            // name, a positive id, and an id not already added.
                                            var infoFiles = System.IO.Directory.GetFiles(directory, "goggame-*.info", System.IO.SearchOption.AllDirectories);

                                            foreach (var infoFile in infoFiles)
                                            {
                                                var (gameName, gameId) = gogGameAdder.ParseGogGameInfoFile(infoFile);

                                                if (!string.IsNullOrEmpty(gameName) && gameId > 0 && !alreadyAdded.Contains(gameId.ToString()))
                                                {
                                                    installedIds.Add(gameId);
                                                    string exePath = EvmeRen.Services.Platform.GOGManager.FindGameExePath(infoFile);
                                                    // For this single id, the adder is told the game is
                                                    // installed at the exe path just found, and
                                                    // forceInstalled is set.
                                                    var preSetInfo = new Dictionary<long, (bool isInstalled, string exePath)>();
                                                    preSetInfo[gameId] = (true, exePath);

                                                    int addedInstalled = await gogGameAdder.AddGameToMyLibrary(
                                                        new List<long> { gameId },
                                                        state.AccessToken, state.UserId,
                                                        preSetInfo,
                                                        forceInstalled: true,
                                                        suppressResults: true);

                                                    // The adder's return value is added to the running
                                                    // totals. The id is marked as added even when that
                                                    // value is 0, so the owned phase does not retry it.
                                                    gamesAdded += addedInstalled;
                                                    gamesInstalled += addedInstalled;
                                                    alreadyAdded.Add(gameId.ToString());
                                                    state.AddedCount = gamesAdded;
                                                    state.InstalledCount = gamesInstalled;
                                                    state.NotInstalledCount = gamesNotInstalled;
                                                    state.AddedGameIds.Add(gameId.ToString());
                                                    state.RemainingGameIds.Remove(gameId.ToString());
                                                    EvmeRen.Services.GameAdding.GameAddingResumeService.SaveState(state);

                                                    mainWindow.Dispatcher.Invoke(() =>
                                                    {
                                                        mainWindow.ViewModel.GamesAddedCount = gamesAdded;
                                                        mainWindow.ViewModel.SearchPlaceholderText = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADDED {0} GAMES"), gamesAdded);
                                                        mainWindow.UpdateSearchPlaceholders();
                                                    });
                                                }
                                            }
                                        }
                                        catch (Exception) { }
                                    }

                                    // Owned ids come directly from the account endpoint. If none
                                    // of them are new but saved remaining ids exist, the numeric
                                    // ones are used instead. Example: the fetch returns nothing
                                    // and RemainingGameIds holds "1", "x" and "2" with 2 already
                                    // added, so only game 1 is attempted.
                                    var ownedGameIds = await FetchGogOwnedGamesDirectAsync(state.AccessToken);

                                    var ownedRemaining = ownedGameIds.Where(id => !alreadyAdded.Contains(id.ToString())).ToList();
                                    if (ownedRemaining.Count == 0 && state.RemainingGameIds.Count > 0)
                                        ownedRemaining = state.RemainingGameIds
                                            .Where(s => long.TryParse(s, out _))
                                            .Select(long.Parse)
                                            .Where(id => !alreadyAdded.Contains(id.ToString()))
                                            .ToList();

                                    // Each owned game is added on its own, with no install info
                                    // and forceInstalled false. The state is saved after each one,
                                    // and the id is recorded even when the adder returns 0.
                                    foreach (var ownedGameId in ownedRemaining)
                                    {
                                        int addedOwned = await gogGameAdder.AddGameToMyLibrary(
                                            new List<long> { ownedGameId },
                                            state.AccessToken, state.UserId,
                                            null,
                                            forceInstalled: false,
                                            suppressResults: true);

                                        gamesAdded += addedOwned;
                                        // Games added from the owned list are counted as not
                                        // installed for the results window.
                                        gamesNotInstalled += addedOwned;
                                        state.AddedCount = gamesAdded;
                                        state.InstalledCount = gamesInstalled;
                                        state.NotInstalledCount = gamesNotInstalled;
                                        state.AddedGameIds.Add(ownedGameId.ToString());
                                        state.RemainingGameIds.Remove(ownedGameId.ToString());
                                        EvmeRen.Services.GameAdding.GameAddingResumeService.SaveState(state);
                                        mainWindow.Dispatcher.Invoke(() =>
                                        {
                                            mainWindow.ViewModel.GamesAddedCount = gamesAdded;
                                            mainWindow.ViewModel.SearchPlaceholderText = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADDED {0} GAMES"), gamesAdded);
                                            mainWindow.UpdateSearchPlaceholders();
                                        });
                                    }

                                    // Batch mode is ended before adding mode is switched off and
                                    // the results dialog opens.
                                    if (pointsGatekeeper != null)
                                        await pointsGatekeeper.EndBatchMode();

                                    mainWindow.Dispatcher.Invoke(() =>
                                    {
                                        mainWindow.ViewModel.IsAddingGames = false;
                                        mainWindow.ViewModel.SearchPlaceholderText = null;
                                        mainWindow.UpdateSearchPlaceholders();
                                    });
                                    // The results dialog shows the combined counts from both
                                    // phases and is presented through ForegroundPopupGuard with
                                    // the main window as owner. ShowDialog blocks until the dialog
                                    // closes.
                                    EvmeRen.Helpers.ForegroundPopupGuard.Present(mainWindow, () =>
                                    {
                                        var gogResultsWindow = new GOGResultsWindow(gamesAdded, gamesInstalled, gamesNotInstalled)
                                        {
                                            Owner = mainWindow
                                        };
                                        gogResultsWindow.ShowDialog();
                                    });
                                }
                                else if (platform == EvmeRen.Services.GameAdding.ResumePlatform.Epic && !string.IsNullOrEmpty(state.AccessToken))
                                {
                                    // An Epic run with a token passes the saved token and account
                                    // id to the Epic adder. Saved counts and ids are not passed to
                                    // it.
                                    var epicGameAdder = new EvmeRen.Services.GameAdding.EpicGameAdder(mainWindow);
                                    await epicGameAdder.AddEpicGamesToLibrary(state.AccessToken, state.AccountId);
                                }
                                else if (platform == EvmeRen.Services.GameAdding.ResumePlatform.GOG)
                                {
                                    EvmeRen.Services.GameAdding.GameAddingResumeService.ClearState(EvmeRen.Services.GameAdding.ResumePlatform.GOG);
                                    mainWindow.ShowNotificationText(
                                        EvmeRen.Helpers.Localization.LocalizationManager.Tr("GOG resume failed — please re-add your GOG library."), false);
                                    mainWindow.ViewModel.IsAddingGames = false;
                                    mainWindow.ViewModel.SearchPlaceholderText = null;
                                    mainWindow.UpdateSearchPlaceholders();
                                }
                                else if (platform == EvmeRen.Services.GameAdding.ResumePlatform.Epic)
                                {
                                    EvmeRen.Services.GameAdding.GameAddingResumeService.ClearState(EvmeRen.Services.GameAdding.ResumePlatform.Epic);
                                    mainWindow.ShowNotificationText(
                                        EvmeRen.Helpers.Localization.LocalizationManager.Tr("Epic Games resume failed — please re-add your Epic library."), false);
                                    mainWindow.ViewModel.IsAddingGames = false;
                                    mainWindow.ViewModel.SearchPlaceholderText = null;
                                    mainWindow.UpdateSearchPlaceholders();
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any failure in the chosen platform's resume ends adding mode and
                                // reports the error text from FriendlyError.
                                mainWindow.Dispatcher.Invoke(() =>
                                {
                                    mainWindow.ViewModel.IsAddingGames = false;
                                    mainWindow.ShowNotificationText(string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Resume failed: {0}"), EvmeRen.Helpers.FriendlyError.For(ex)), false);
                                });
                            }
                        });
                        break;
                    }
                }
            }

            var theme = ThemeSettings.LoadBackgroundSettings();
            var bgColor = theme.LoadingBackground;
            var bgImage = theme.AppBackground;
            var bgHasImage = theme.UseAppBackground;
            var useCustomColor = theme.UseSolidColor;

            // A solid colour setting takes precedence. Otherwise an enabled image is shown only
            // when its path resolves and its premium entitlement is owned. Every other case
            // applies the default background.
            if (useCustomColor)
            {
                mainWindow.ViewModel.SolidColorBackground = ThemeSettings.LoadSelectedBackgroundBrush();
                mainWindow.ViewModel.BackgroundImagePath = null;
                mainWindow.UpdateBackgroundImage();
            }
            else if (bgHasImage && !string.IsNullOrWhiteSpace(bgImage))
            {
                var reapplyResolvedPath = ThemeSettings.ResolveBackgroundImagePath(bgImage);

                var reapplyEntitlements = App.Services.GetService<EvmeRen.Services.Economy.EntitlementsService>();
                string reapplyPremiumFeatureId = ThemeSettings.GetBackgroundFeatureId(bgImage);
                // Ownership passes when the entitlements service is missing, when
                // premium_backgrounds is owned, or when the image's own feature id is owned.
                // Example: a user without the bundle who owns that image's id still sees it, while
                // a path that resolves to null falls back to the default either way.
                bool reapplyPremiumOwned = reapplyEntitlements == null
                    || reapplyEntitlements.IsOwned("premium_backgrounds")
                    || reapplyEntitlements.IsOwned(reapplyPremiumFeatureId);
                if (reapplyPremiumOwned && reapplyResolvedPath != null)
                {
                    mainWindow.ViewModel.SolidColorBackground = null;
                    mainWindow.ViewModel.BackgroundImagePath = reapplyResolvedPath;
                    mainWindow.UpdateBackgroundImage();
                }
                else
                {
                    mainWindow.ViewModel.ApplyDefaultBackground();
                }
            }
            else
            {
                mainWindow.ViewModel.ApplyDefaultBackground();
            }

            var navbarStyle = SettingsService.LoadNavbarButtonStyleFromSettings();
            MainWindow.ApplyNavbarColorsFromSettings();
        }

        /// <summary>
        /// Pages through the owned-products endpoint with a bearer token and collects every product
        /// id. Each page gets up to three attempts, and a page that still fails, or any parse
        /// error, ends paging and keeps what was gathered so far. If the count falls short of the
        /// reported totalProducts, a second pass without retries runs, and its list replaces the
        /// first only when it is longer. The method never throws and returns an empty list when
        /// every request fails.
        /// </summary>
        private static async Task<List<long>> FetchGogOwnedGamesDirectAsync(string accessToken)
        {
            var ownedGameIds = new List<long>();
            // Stays 0 when no page reports totalProducts, which skips the second pass entirely.
            int totalProducts = 0;

            try
            {
                using var httpClient = new System.Net.Http.HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(30);
                httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {accessToken}");

                int page = 1;
                // Starting both at 1 means the first page is always requested, and each response
                // then sets the bound. Example: a first response with totalPages 3 leads to pages
                // 1, 2 and 3 being fetched.
                int totalPages = 1;

                while (page <= totalPages)
                {
                    var url = $"https://embed.gog.com/account/getFilteredProducts?mediaType=1&page={page}";
                    System.Net.Http.HttpResponseMessage response = null;
                    bool pageSuccess = false;
                    // A non-success status and an exception both count as a failed attempt. The
                    // waits are 1000 ms after attempt 1 and 2000 ms after attempt 2, with none
                    // after the third.
                    for (int attempt = 1; attempt <= 3; attempt++)
                    {
                        try
                        {
                            response = await httpClient.GetAsync(url);
                            if (response.IsSuccessStatusCode) { pageSuccess = true; break; }
                        }
                        catch (Exception) { }
                        if (attempt < 3) await Task.Delay(1000 * attempt);
                    }

                    // A page that fails all three attempts stops paging, and ids from earlier
                    // pages are kept.
                    if (!pageSuccess || response == null)
                    {
                        break;
                    }

                    var content = await response.Content.ReadAsStringAsync();
                    using (var doc = System.Text.Json.JsonDocument.Parse(content))
                    {
                        var root = doc.RootElement;

                        if (root.TryGetProperty("totalPages", out var totalPagesEl))
                            totalPages = totalPagesEl.GetInt32();
                        if (root.TryGetProperty("totalProducts", out var totalProductsEl))
                            totalProducts = totalProductsEl.GetInt32();

                        if (root.TryGetProperty("products", out var productsEl))
                        {
                            foreach (var product in productsEl.EnumerateArray())
                            {
                                // Products without an id are skipped. GetInt64 throws on a
                                // non-numeric id, and the outer catch turns that into an early end
                                // with the ids gathered so far.
                                if (product.TryGetProperty("id", out var idEl))
                                    ownedGameIds.Add(idEl.GetInt64());
                            }
                        }
                    }

                    page++;
                }
            }
            catch (Exception) { }

            // Example: totalProducts is 250 but only 200 ids were collected because a page failed,
            // so the second pass runs. If it gathers 250 those replace the 200, and if it gathers
            // 180 the first list stays.
            if (totalProducts > 0 && ownedGameIds.Count < totalProducts)
            {
                var retryIds = new List<long>();
                try
                {
                    using var httpClient = new System.Net.Http.HttpClient();
                    httpClient.Timeout = TimeSpan.FromSeconds(30);
                    httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {accessToken}");

                    int page = 1;
                    int totalPages = 1;

                    while (page <= totalPages)
                    {
                        var url = $"https://embed.gog.com/account/getFilteredProducts?mediaType=1&page={page}";
                        var response = await httpClient.GetAsync(url);
                        // This pass has no retries, so a failed page ends it. An exception here
                        // leaves the first list in place.
                        if (!response.IsSuccessStatusCode) break;

                        var content = await response.Content.ReadAsStringAsync();
                        using (var doc = System.Text.Json.JsonDocument.Parse(content))
                        {
                            var root = doc.RootElement;
                            if (root.TryGetProperty("totalPages", out var totalPagesEl))
                                totalPages = totalPagesEl.GetInt32();
                            if (root.TryGetProperty("products", out var productsEl))
                            {
                                foreach (var product in productsEl.EnumerateArray())
                                {
                                    if (product.TryGetProperty("id", out var idEl))
                                        retryIds.Add(idEl.GetInt64());
                                }
                            }
                        }
                        page++;
                    }

                    if (retryIds.Count > ownedGameIds.Count)
                        ownedGameIds = retryIds;
                }
                catch (Exception) { }
            }

            return ownedGameIds;
        }
    }
}
