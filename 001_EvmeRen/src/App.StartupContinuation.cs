/*
 * Runs the second half of application startup once the main window exists. It registers
 * per-platform achievement sources, pulls server credentials and seeds the library, then starts
 * the folder watcher and the install-state reconcile, followed by a long series of deferred sync,
 * heal and report jobs. RunAsync is the single entry point and walks these steps in a fixed order,
 * each block inside its own try/catch, so a failure in one block does not stop the blocks after
 * it. Background work receives small instance methods as delegates; each delegate is created once
 * and cached in a field through the `field ?? (field = Method)` pattern. The Read* and Snapshot*
 * helpers are called from other threads and use mainWindow.Dispatcher.Invoke to read AuthViewModel
 * or copy the ViewModel collections on the UI thread, handing back a plain tuple or a new list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Models;
using EvmeRen.Services;

namespace EvmeRen
{
    public partial class App : Application
    {
        private sealed partial class StartupContinuation
        {
            /// <summary>
            /// Awaits only the credential pull, the library seed, the prefs pull, the
            /// scanned-candidate fold-in and the startup install reconcile. Every other step is
            /// started with Task.Run or a RunOnceDeferredAsync call whose task is not awaited, so
            /// RunAsync does not wait for those steps to finish.
            /// </summary>
            internal async Task RunAsync()
            {
                try
                {
                    // The GOG source is registered only when both services resolve. Its credential
                    // getter is passed as a delegate rather than a value, so mainWindow is asked
                    // for client credentials when the source invokes it, not at registration.
                    var gameAchievements = App.Services.GetService<EvmeRen.Services.Achievements.GameAchievementService>();
                    var gogProgressClient = App.Services.GetService<EvmeRen.Services.Platform.GOG.GogAchievementProgressClient>();
                    if (gameAchievements != null && gogProgressClient != null)
                        gameAchievements.Register(new EvmeRen.Services.Achievements.GogGameAchievementSource(gogProgressClient, getFreshGogCredsAsyncDelegate ?? (getFreshGogCredsAsyncDelegate = GetFreshGogCredsAsync)));
                    // The Xbox, Valdemex and EA sources get Read*Creds delegates that read
                    // AuthViewModel on the UI thread when invoked, and the Xbox source's second
                    // argument is null. The Battlenet and Psn sources are built with no arguments.
                    if (gameAchievements != null)
                        gameAchievements.Register(new EvmeRen.Services.Achievements.XboxGameAchievementSource(readXboxCredsDelegate ?? (readXboxCredsDelegate = ReadXboxCreds), null));
                    if (gameAchievements != null)
                        gameAchievements.Register(new EvmeRen.Services.Achievements.ValdemexGameAchievementSource(readValdemexCredsDelegate ?? (readValdemexCredsDelegate = ReadValdemexCreds)));
                    if (gameAchievements != null)
                        gameAchievements.Register(new EvmeRen.Services.Achievements.EaGameAchievementSource(readEaCredsDelegate ?? (readEaCredsDelegate = ReadEaCreds)));
                    if (gameAchievements != null) gameAchievements.Register(new EvmeRen.Services.Achievements.BattlenetGameAchievementSource());
                    if (gameAchievements != null) gameAchievements.Register(new EvmeRen.Services.Achievements.PsnGameAchievementSource());
                }
                catch { }

                try
                {
                    // InvokeAsync with a Func<Task> yields a DispatcherOperation<Task>. The first
                    // await completes once the UI thread has run the delegate and handed back its
                    // Task, and the second await waits for that Task, so the credential pull has
                    // fully finished before the library is seeded.
                    await await mainWindow.Dispatcher.InvokeAsync(pullServerPlatformCredentialsSafeAsyncDelegate ?? (pullServerPlatformCredentialsSafeAsyncDelegate = PullServerPlatformCredentialsSafeAsync));
                    // Each call here has its own try/catch, so a failed page switch or seed still
                    // lets the later steps in this block run.
                    try { mainWindow.ShowGamesPageWhileAccountSyncsIfSignedIn(); } catch { }
                    try { await mainWindow.SeedLibraryFromServerAsync(0); } catch { }
                    // The cleanup, local playtime pull, metadata fill and new-games check run on
                    // the thread pool without being awaited, and each wrapper method catches its
                    // own exceptions.
                    Task.Run(cleanupPlaceholderSeedRowsAsyncDelegate ?? (cleanupPlaceholderSeedRowsAsyncDelegate = CleanupPlaceholderSeedRowsAsync));
                    Task.Run(pullLocalGamePlaytimeSafeAsyncDelegate ?? (pullLocalGamePlaytimeSafeAsyncDelegate = PullLocalGamePlaytimeSafeAsync));
                    // Prefs are pulled and awaited before the push task is started, so the push
                    // begins only after the pull has completed.
                    try { await mainWindow.PullUserGamePrefsAsync(); } catch { }
                    Task.Run(pushUserGamePrefsSafeAsyncDelegate ?? (pushUserGamePrefsSafeAsyncDelegate = PushUserGamePrefsSafeAsync));
                    Task.Run(runSeedMetadataFillDelayedAsyncDelegate ?? (runSeedMetadataFillDelayedAsyncDelegate = RunSeedMetadataFillDelayedAsync));
                    Task.Run(runLaunchNewGamesCheckSafeAsyncDelegate ?? (runLaunchNewGamesCheckSafeAsyncDelegate = RunLaunchNewGamesCheckSafeAsync));
                }
                catch { }

                try
                {
                    // By the time the warmer starts, the achievement sources registered at the top
                    // of RunAsync are already in this service. The warmer reads the library
                    // through a UI-thread snapshot delegate rather than the live collection.
                    var gameAchievements = App.Services.GetService<EvmeRen.Services.Achievements.GameAchievementService>();
                    if (gameAchievements != null)
                        EvmeRen.Services.Achievements.AchievementTileCacheWarmer.Start(
                            gameAchievements,
                            snapshotLibraryForWarmerDelegate ?? (snapshotLibraryForWarmerDelegate = SnapshotLibraryForWarmer));
                }
                catch { }

                // Shrink existing oversize achievement icons.
                try { EvmeRen.Services.Achievements.AchievementIconStore.StartExistingIconShrinkWalk(); } catch { }

                try
                {
                    // EnsureValdemexSessionAsync swallows its own errors, so this catch only
                    // covers the act of starting the task.
                    Task.Run(ensureValdemexSessionAsyncDelegate ?? (ensureValdemexSessionAsyncDelegate = EnsureValdemexSessionAsync));
                }
                catch { }

                try { await App.FoldInScannedCandidatesAsync(mainWindow, false, null, null); } catch { }
                // Start the folder watcher now that library seeding is settled.
                try { App.StartGameFolderWatcher(mainWindow); } catch { }
                try
                {
                    // BeginInvoke queues the poll start at Background priority and returns at
                    // once. The poll therefore starts on the UI thread only after pending
                    // dispatcher work of higher priority.
                    mainWindow.Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        startOwnedGamesPollDelegate ?? (startOwnedGamesPollDelegate = new Action(StartOwnedGamesPoll)));
                }
                catch { }

                // InstallState foundation. The watcher reconciles install state
                // and exposes a stream of install-state transitions:
                //   - On startup, await the full reconcile so the visible library
                //     reflects on-disk truth.
                //   - Subscribe LibraryInstallStateChanged so a flip to installed
                //     re-sorts the Games page immediately.
                //   - Forward App.MainWindowActivated so installs that happen
                //     while the app is backgrounded get picked up when the user
                //     returns to the window.
                try
                {
                    var installStateProbe = App.Services.GetService<EvmeRen.Services.Platform.InstallStateProbe>();
                    var uninstallService = App.Services.GetService<EvmeRen.Services.Platform.UninstallService>();
                    var installStateWatcher = App.Services.GetService<EvmeRen.Services.Platform.InstallStateWatcher>();
                    // All three services must resolve. If any is missing, the whole install-state
                    // setup is skipped, including the installed-counts report.
                    if (installStateWatcher != null && installStateProbe != null && uninstallService != null)
                    {
                        installStateWatcher.Configure(mainWindow, installStateProbe, uninstallService);
                        installStateWatcher.Start();
                        // Both handlers are attached before the startup reconcile is awaited, so
                        // any change event raised during that reconcile already reaches them.
                        installStateWatcher.LibraryInstallStateChanged += mainWindow.ApplyPcGamesSort;
                        MainWindowActivated += installStateWatcher.NotifyAppActivatedReconcile;
                        // Await the startup reconcile before the deferred passes.
                        await installStateWatcher.ReconcileAllAsync();
                        // These three calls run only after the startup reconcile has completed,
                        // and none of their tasks is awaited.
                        installStateWatcher.StartDeepReconcileSchedule();
                        installStateWatcher.RunInitialDeepReconcileDeferredAsync();
                        installStateWatcher.RunInitialSizeHealDeferredAsync();
                        try
                        {
                            // Unlike the other lookups, this one uses App.Services?. so a null
                            // provider gives null instead of throwing. The reporter gets a
                            // snapshot delegate, so the library is copied on the UI thread when
                            // the reporter runs.
                            var installedCountsReporterStartup = App.Services?.GetService<EvmeRen.Services.Server.InstalledCountsReporter>();
                            if (installedCountsReporterStartup != null)
                                installedCountsReporterStartup.TriggerAsync(snapshotLibraryForInstalledCountsDelegate ?? (snapshotLibraryForInstalledCountsDelegate = SnapshotLibraryForInstalledCounts), 5000);
                        }
                        catch { }
                    }
                }
                catch { }

                // Runs synchronously, before any of the backfill, heal and sync jobs below are
                // started.
                try { mainWindow.RunBacklogStatusMigration(); } catch { }

                // HLTB playtime backfill.
                try { mainWindow.StartHltbBackfill(); } catch { }

                // Completed-history backfill.
                try
                {
                    // Gets separate library and historical snapshot delegates, and each one builds
                    // a new List on the UI thread whenever it is called.
                    var completedHistoryBackfill = App.Services.GetService<EvmeRen.Services.Completion.CompletedHistoryBackfillService>();
                    if (completedHistoryBackfill != null)
                        completedHistoryBackfill.RunOnceDeferredAsync(snapshotLibraryListDelegate ?? (snapshotLibraryListDelegate = SnapshotLibraryList), snapshotHistoricalListDelegate ?? (snapshotHistoricalListDelegate = SnapshotHistoricalList));
                }
                catch { }

                try
                {
                    // The watchdog receives ReadBaseDir as a delegate plus the window, and
                    // ReadBaseDir runs FirstSteamLibraryRoot on the UI thread each time it is
                    // invoked.
                    EvmeRen.Services.Platform.Steam.SteamPrivacyWatchdog.Start(readBaseDirDelegate ?? (readBaseDirDelegate = ReadBaseDir), mainWindow);
                }
                catch { }

                try
                {
                    var completedDateHeal = App.Services.GetService<EvmeRen.Services.Completion.CompletedDateHealService>();
                    if (completedDateHeal != null)
                        completedDateHeal.RunOnceDeferredAsync(snapshotLibraryForDateHealDelegate ?? (snapshotLibraryForDateHealDelegate = SnapshotLibraryForDateHeal), snapshotHistoricalForDateHealDelegate ?? (snapshotHistoricalForDateHealDelegate = SnapshotHistoricalForDateHeal));
                }
                catch { }

                try
                {
                    var completedSystemHeal = App.Services.GetService<EvmeRen.Services.Completion.CompletedSystemHealService>();
                    // Null-conditional call: if the service is not registered, nothing runs. The
                    // returned task is not awaited, so a fault inside it is not seen by this
                    // catch.
                    completedSystemHeal?.RunOnceDeferredAsync();
                }
                catch { }

                try
                {
                    // Unlike the other sync services, the Steam achievement sync receives a
                    // Steam64 id value rather than a credential reader delegate.
                    var steamAchievementSync = App.Services.GetService<EvmeRen.Services.Completion.SteamAchievementSyncService>();
                    // mainWindow.Dispatcher.Invoke here runs ReadSteam64Id once, right now, on the UI
                    // thread, and passes its result. The other arguments are passed as delegates,
                    // so the service calls them later itself.
                    if (steamAchievementSync != null) steamAchievementSync.RunOnceDeferredAsync(snapshotLibraryForSteamAchievementsDelegate ?? (snapshotLibraryForSteamAchievementsDelegate = SnapshotLibraryForSteamAchievements), saveAfterSteamAchievementsDelegate ?? (saveAfterSteamAchievementsDelegate = SaveAfterSteamAchievements), mainWindow.Dispatcher.Invoke(readSteam64IdDelegate ?? (readSteam64IdDelegate = ReadSteam64Id)));
                }
                catch { }

                try
                {
                    var gogAchievementSync = App.Services.GetService<EvmeRen.Services.Completion.GogAchievementSyncService>();
                    // Like most sync services below, it receives a library snapshot, a save
                    // callback and a credential reader, all as delegates the service invokes
                    // later.
                    if (gogAchievementSync != null) gogAchievementSync.RunOnceDeferredAsync(snapshotLibraryForGogAchievementsDelegate ?? (snapshotLibraryForGogAchievementsDelegate = SnapshotLibraryForGogAchievements), saveAfterGogAchievementsDelegate ?? (saveAfterGogAchievementsDelegate = SaveAfterGogAchievements), getGogCredsForAchievementsAsyncDelegate ?? (getGogCredsForAchievementsAsyncDelegate = GetGogCredsForAchievementsAsync));
                }
                catch { }

                try
                {
                    var gogPlaytimeSync = App.Services.GetService<EvmeRen.Services.Completion.GogPlaytimeSyncService>();
                    if (gogPlaytimeSync != null) gogPlaytimeSync.RunOnceDeferredAsync(snapshotLibraryForGogPlaytimeDelegate ?? (snapshotLibraryForGogPlaytimeDelegate = SnapshotLibraryForGogPlaytime), saveAfterGogPlaytimeDelegate ?? (saveAfterGogPlaytimeDelegate = SaveAfterGogPlaytime), getGogCredsForPlaytimeAsyncDelegate ?? (getGogCredsForPlaytimeAsyncDelegate = GetGogCredsForPlaytimeAsync));
                }
                catch { }

                try
                {
                    var epicPlaytimeSync = App.Services.GetService<EvmeRen.Services.Completion.EpicPlaytimeSyncService>();
                    if (epicPlaytimeSync != null) epicPlaytimeSync.RunOnceDeferredAsync(snapshotLibraryForEpicPlaytimeDelegate ?? (snapshotLibraryForEpicPlaytimeDelegate = SnapshotLibraryForEpicPlaytime), saveAfterEpicPlaytimeDelegate ?? (saveAfterEpicPlaytimeDelegate = SaveAfterEpicPlaytime), readEpicCredsDelegate ?? (readEpicCredsDelegate = ReadEpicCreds));
                }
                catch { }

                try
                {
                    var steamPlaytimeSync = App.Services.GetService<EvmeRen.Services.Completion.SteamPlaytimeSyncService>();
                    // Steam playtime sync takes only the snapshot and save delegates, with no
                    // credential reader.
                    if (steamPlaytimeSync != null) steamPlaytimeSync.RunOnceDeferredAsync(snapshotLibraryForSteamPlaytimeDelegate ?? (snapshotLibraryForSteamPlaytimeDelegate = SnapshotLibraryForSteamPlaytime), saveAfterSteamPlaytimeDelegate ?? (saveAfterSteamPlaytimeDelegate = SaveAfterSteamPlaytime));
                }
                catch { }

                try
                {
                    var xboxAchievementSync = App.Services.GetService<EvmeRen.Services.Completion.XboxAchievementSyncService>();
                    if (xboxAchievementSync != null) xboxAchievementSync.RunOnceDeferredAsync(snapshotLibraryForXboxAchievementsDelegate ?? (snapshotLibraryForXboxAchievementsDelegate = SnapshotLibraryForXboxAchievements), saveAfterXboxAchievementsDelegate ?? (saveAfterXboxAchievementsDelegate = SaveAfterXboxAchievements), readXboxCredsForAchievementsDelegate ?? (readXboxCredsForAchievementsDelegate = ReadXboxCredsForAchievements));
                }
                catch { }

                try
                {
                    var xboxPlaytimeSync = App.Services.GetService<EvmeRen.Services.Completion.XboxPlaytimeSyncService>();
                    if (xboxPlaytimeSync != null) xboxPlaytimeSync.RunOnceDeferredAsync(snapshotLibraryForXboxPlaytimeDelegate ?? (snapshotLibraryForXboxPlaytimeDelegate = SnapshotLibraryForXboxPlaytime), saveAfterXboxPlaytimeDelegate ?? (saveAfterXboxPlaytimeDelegate = SaveAfterXboxPlaytime), readXboxCredsForPlaytimeDelegate ?? (readXboxCredsForPlaytimeDelegate = ReadXboxCredsForPlaytime));
                }
                catch { }

                try
                {
                    var eaAchievementSync = App.Services.GetService<EvmeRen.Services.Completion.EaAchievementSyncService>();
                    if (eaAchievementSync != null) eaAchievementSync.RunOnceDeferredAsync(snapshotLibraryForEaAchievementsDelegate ?? (snapshotLibraryForEaAchievementsDelegate = SnapshotLibraryForEaAchievements), saveAfterEaAchievementsDelegate ?? (saveAfterEaAchievementsDelegate = SaveAfterEaAchievements), readEaCredsForAchievementsDelegate ?? (readEaCredsForAchievementsDelegate = ReadEaCredsForAchievements));
                }
                catch { }

                try
                {
                    var valdemexAchievementSync = App.Services.GetService<EvmeRen.Services.Completion.ValdemexAchievementSyncService>();
                    if (valdemexAchievementSync != null) valdemexAchievementSync.RunOnceDeferredAsync(snapshotLibraryForValdemexAchievementsDelegate ?? (snapshotLibraryForValdemexAchievementsDelegate = SnapshotLibraryForValdemexAchievements), saveAfterValdemexAchievementsDelegate ?? (saveAfterValdemexAchievementsDelegate = SaveAfterValdemexAchievements), readValdemexCredsForAchievementsDelegate ?? (readValdemexCredsForAchievementsDelegate = ReadValdemexCredsForAchievements));
                }
                catch { }

                try
                {
                    var achievementReporter = App.Services.GetService<EvmeRen.Services.Server.PlatformAchievementReporter>();
                    // Null-conditional: a missing reporter skips the call, and the task
                    // TriggerAsync returns is not awaited.
                    achievementReporter?.TriggerAsync(snapshotLibraryForAchievementReportDelegate ?? (snapshotLibraryForAchievementReportDelegate = SnapshotLibraryForAchievementReport), 120_000);
                }
                catch { }

                // Playtime report.
                try
                {
                    var playtimeReportClient = App.Services.GetService<EvmeRen.Services.Server.PlaytimeReportClient>();
                    playtimeReportClient?.TriggerAsync(snapshotLibraryForPlaytimeReportDelegate ?? (snapshotLibraryForPlaytimeReportDelegate = SnapshotLibraryForPlaytimeReport), 150_000);
                }
                catch { }

                // EA playtime.
                try
                {
                    var eaPlaytimeSync = App.Services.GetService<EvmeRen.Services.Completion.EaPlaytimeSyncService>();
                    // EA playtime gets its own token reader, ReadEaTokenForPlaytime, rather than
                    // the ReadEaCreds tuple reader used by the EA achievement source.
                    if (eaPlaytimeSync != null)
                        eaPlaytimeSync.RunOnceDeferredAsync(
                            snapshotLibraryForEaPlaytimeDelegate ?? (snapshotLibraryForEaPlaytimeDelegate = SnapshotLibraryForEaPlaytime),
                            saveAfterEaPlaytimeDelegate ?? (saveAfterEaPlaytimeDelegate = SaveAfterEaPlaytime),
                            readEaTokenForPlaytimeDelegate ?? (readEaTokenForPlaytimeDelegate = ReadEaTokenForPlaytime));
                }
                catch { }

                // Valdemex playtime.
                try
                {
                    var valdemexPlaytimeSync = App.Services.GetService<EvmeRen.Services.Completion.ValdemexPlaytimeSyncService>();
                    if (valdemexPlaytimeSync != null)
                        valdemexPlaytimeSync.RunOnceDeferredAsync(
                            snapshotLibraryForValdemexPlaytimeDelegate ?? (snapshotLibraryForValdemexPlaytimeDelegate = SnapshotLibraryForValdemexPlaytime),
                            saveAfterValdemexPlaytimeDelegate ?? (saveAfterValdemexPlaytimeDelegate = SaveAfterValdemexPlaytime),
                            readValdemexCredsForPlaytimeDelegate ?? (readValdemexCredsForPlaytimeDelegate = ReadValdemexCredsForPlaytime));
                }
                catch { }

                {
                    try
                    {
                        // CompletedGamesWarmUp and CompletedValueHistoryCapture hold the resolved
                        // services, and the Task.Run bodies (WarmUpAsync, CaptureTodayAsync) read
                        // them from there.
                        var completedGameScope = new App.CompletedGamesWarmUp();
                        completedGameScope.completedGames = App.Services.GetService<EvmeRen.Services.Completion.CompletedGameService>();
                        if (completedGameScope.completedGames != null)
                            _ = Task.Run(new Func<Task>(completedGameScope.WarmUpAsync));
                    }
                    catch { }

                    try
                    {
                        // The capture needs both services. If either is missing, no task is
                        // started, and the discard marks the started task as deliberately not
                        // awaited.
                        var valueHistoryScope = new App.CompletedValueHistoryCapture();
                        valueHistoryScope.valueHistory = App.Services.GetService<EvmeRen.Services.Data.CompletedValueHistoryService>();
                        valueHistoryScope.completedGames = App.Services.GetService<EvmeRen.Services.Completion.CompletedGameService>();
                        if (valueHistoryScope.valueHistory != null && valueHistoryScope.completedGames != null)
                            _ = System.Threading.Tasks.Task.Run(new Func<Task>(valueHistoryScope.CaptureTodayAsync));
                    }
                    catch { }
                }
            }
            /// <summary>
            /// Forwards to the window's GOG Galaxy credential fetch and returns its Task, so the
            /// GOG achievement source can await it.
            /// </summary>
            internal Task<(string clientId, string clientSecret)> GetFreshGogCredsAsync() => mainWindow.GetFreshGogGalaxyCredsAsync();
            /// <summary>
            /// Callable from a thread-pool thread. Dispatcher.Invoke blocks the caller until
            /// BuildXboxCreds has read AuthViewModel on the UI thread, and when called on the UI
            /// thread itself, Invoke runs the delegate directly.
            /// </summary>
            internal (string userId, string authHeader) ReadXboxCreds() => mainWindow.Dispatcher.Invoke(buildXboxCredsDelegate ?? (buildXboxCredsDelegate = BuildXboxCreds));
            /// <summary>
            /// Missing credentials give empty strings. The header is built only when both
            /// XblUserHash and XstsToken are non-empty. For example, a user with a hash but an
            /// empty token gets (UserId, "") and no header.
            /// </summary>
            internal (string userId, string authHeader) BuildXboxCreds() { var xc = mainWindow.AuthViewModel.XboxCredentials; var id = xc?.UserId ?? string.Empty; var hdr = (xc != null && !string.IsNullOrEmpty(xc.XblUserHash) && !string.IsNullOrEmpty(xc.XstsToken)) ? EvmeRen.Helpers.XboxAuthHelper.BuildAuthHeader(xc.XblUserHash, xc.XstsToken) : string.Empty; return (id, hdr); }
            /// <summary>
            /// The same UI-thread read as ReadXboxCreds, here for the Valdemex ticket and session
            /// id.
            /// </summary>
            internal (string ticket, string sessionId) ReadValdemexCreds() => mainWindow.Dispatcher.Invoke(buildValdemexCredsDelegate ?? (buildValdemexCredsDelegate = BuildValdemexCreds));
            /// <summary>
            /// Missing Valdemex or EA credentials give empty strings, never nulls, so callers can
            /// test with IsNullOrEmpty.
            /// </summary>
            internal (string ticket, string sessionId) BuildValdemexCreds() { var uc = mainWindow.AuthViewModel.ValdemexCredentials; return (uc?.Ticket ?? string.Empty, uc?.SessionId ?? string.Empty); }
            /// <summary>
            /// The EA equivalent. BuildEaCreds maps a missing credential object or field to an
            /// empty string, so a null PersonaId gives (AccessToken, "").
            /// </summary>
            internal (string accessToken, string personaId) ReadEaCreds() => mainWindow.Dispatcher.Invoke(buildEaCredsDelegate ?? (buildEaCredsDelegate = BuildEaCreds));
            internal (string accessToken, string personaId) BuildEaCreds() { var ec = mainWindow.AuthViewModel.EaCredentials; return (ec?.AccessToken ?? string.Empty, ec?.PersonaId ?? string.Empty); }
            /// <summary>
            /// Swallows any exception, so the inner task awaited twice in RunAsync always completes
            /// without a fault.
            /// </summary>
            internal async Task PullServerPlatformCredentialsSafeAsync()
            {
                try { await mainWindow.PullServerPlatformCredentialsAsync(false); }
                catch { }
            }
            internal async Task CleanupPlaceholderSeedRowsAsync()
            {
                try
                {
                    // The five-second wait starts when the task is launched, and
                    // ConfigureAwait(false) keeps both continuations off the UI context.
                    // RunOnceAsync receives the live Games and CareerStats collections, together
                    // with the UI dispatcher and SaveGamesAsync as a Func<Task>.
                    await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                    await EvmeRen.Services.Data.PlaceholderSeedRowCleanup.RunOnceAsync(mainWindow.ViewModel.Games, mainWindow.ViewModel.CareerStats, mainWindow.Dispatcher, new Func<Task>(mainWindow.SaveGamesAsync)).ConfigureAwait(false);
                }
                catch { }
            }
            internal async Task PullLocalGamePlaytimeSafeAsync()
            {
                // Thread-pool wrapper: ConfigureAwait(false) keeps the continuation off the UI
                // context, and any exception is dropped.
                try { await mainWindow.PullLocalGamePlaytimeAsync().ConfigureAwait(false); }
                catch { }
            }
            internal async Task PushUserGamePrefsSafeAsync()
            {
                // Started only after PullUserGamePrefsAsync has been awaited in RunAsync, and any
                // exception from the push is dropped.
                try { await mainWindow.PushUserGamePrefsAsync().ConfigureAwait(false); }
                catch { }
            }
            internal async Task RunSeedMetadataFillDelayedAsync()
            {
                try
                {
                    // SeedMetadataFillDelay is awaited here, before the fill starts. An exception
                    // during either the wait or the fill ends the method quietly.
                    await System.Threading.Tasks.Task.Delay(SeedMetadataFillDelay).ConfigureAwait(false);
                    await mainWindow.RunSeedMetadataFillAsync().ConfigureAwait(false);
                }
                catch { }
            }
            internal async Task RunLaunchNewGamesCheckSafeAsync()
            {
                // Unlike the metadata fill, LaunchSweepDelay is passed into the check method
                // instead of being awaited here.
                try { await mainWindow.RunLaunchNewGamesCheckAsync(LaunchSweepDelay).ConfigureAwait(false); }
                catch { }
            }
            /// <summary>
            /// Invoked later by the tile cache warmer. The list is built on the UI thread, so later
            /// changes to LibraryGames do not alter the copy, though the GameData objects
            /// themselves are shared with it.
            /// </summary>
            internal IReadOnlyList<GameData> SnapshotLibraryForWarmer() => mainWindow.Dispatcher.Invoke(copyLibraryForWarmerDelegate ?? (copyLibraryForWarmerDelegate = CopyLibraryForWarmer));
            internal IReadOnlyList<GameData> CopyLibraryForWarmer() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal async Task EnsureValdemexSessionAsync()
            {
                // EnsureAndApplyAsync is given the window itself. This await has no
                // ConfigureAwait(false), so it resumes on the caller's context, which under
                // Task.Run is the thread pool.
                try { await EvmeRen.Services.Platform.Valdemex.ValdemexSessionKeeper.EnsureAndApplyAsync(mainWindow); }
                catch { }
            }
            /// <summary>
            /// Instance wrapper, so the window's method can be held in the cached Action that
            /// RunAsync queues with BeginInvoke.
            /// </summary>
            internal void StartOwnedGamesPoll() => mainWindow.StartOwnedGamesPoll();
            /// <summary>
            /// The same UI-thread copy of LibraryGames as the warmer snapshot, cached in its own
            /// delegate field for the installed-counts reporter.
            /// </summary>
            internal IReadOnlyList<GameData> SnapshotLibraryForInstalledCounts() => mainWindow.Dispatcher.Invoke(copyLibraryForInstalledCountsDelegate ?? (copyLibraryForInstalledCountsDelegate = CopyLibraryForInstalledCounts));
            internal IReadOnlyList<GameData> CopyLibraryForInstalledCounts() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            /// <summary>
            /// List&lt;GameData&gt; forms of the library and historical snapshots for the
            /// completed-history backfill. Each call builds a fresh list on the UI thread.
            /// </summary>
            internal List<GameData> SnapshotLibraryList() => mainWindow.Dispatcher.Invoke(copyLibraryListDelegate ?? (copyLibraryListDelegate = CopyLibraryList));
            internal List<GameData> CopyLibraryList() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal List<GameData> SnapshotHistoricalList() => mainWindow.Dispatcher.Invoke(copyHistoricalListDelegate ?? (copyHistoricalListDelegate = CopyHistoricalList));
            internal List<GameData> CopyHistoricalList() => new List<GameData>(mainWindow.ViewModel.HistoricalGames);
            /// <summary>
            /// Runs FirstSteamLibraryRoot on the UI thread and returns its string to the Steam
            /// privacy watchdog, which calls this delegate itself.
            /// </summary>
            internal string ReadBaseDir() => mainWindow.Dispatcher.Invoke(firstSteamLibraryRootDelegate ?? (firstSteamLibraryRootDelegate = FirstSteamLibraryRoot));
        }
    }
}
