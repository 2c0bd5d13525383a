using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Security;
using EvmeRen.Services.Server;
using EvmeRen.Services.Retro;
using EvmeRen.Services.Social;
using EvmeRen.Services.Data.SaveBackup;
using System.Windows;
using EvmeRen.Models;
using EvmeRen.Services.Data;
using EvmeRen.Services.Platform.Executables;
using EvmeRen.ViewModels;
using EvmeRen.Views.Windows;
using Microsoft.Win32;
using Microsoft.Toolkit.Uwp.Notifications;

namespace EvmeRen
{
    public partial class App : System.Windows.Application
    {
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            MainWindowEverShown = true;
            EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb("MainWindow shown (startup complete)");

            // Deferred deep link: a evmeren:// URL that arrived while the
            // app was starting up is parked by the router. Now that the
            // window is loaded, consume + dispatch it.
            try { EvmeRen.Helpers.DeepLink.DeepLinkService.ConsumePending(); } catch { }

            // Hide happens synchronously inside Loaded so the window is never left visible when
            // started to the tray.
            if (startMinimizedToTaskicon)
            {
                // If we started minimized to taskicon (for RunWindowed), immediately hide
                try { mainWindow.Hide(); } catch { }

                // Also ensure the tray icon is visible so the app shows up in the notification area
                try { mainWindow.EnsureTrayIconVisible(); } catch { }
            }

            // Input priority runs this after the Loaded pass completes, so the loading window only
            // closes once layout and rendering are underway.
            mainWindow.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                new Action(() =>
                {
                    // Dismiss the startup loading window once the UI is actually ready.
                    DismissLoadingWindow?.Invoke();
                    if (!startMinimizedToTaskicon)
                    {
                        // First-launch path: show + activate the window and
                        // force it to the foreground.
                        try { mainWindow.ForceShowAndActivate(); } catch { }

                        // Safety net: 1.2s later, re-show the window if it is
                        // hidden, minimized, missing from the taskbar or
                        // implausibly small.
                        try
                        {
                            // One-shot timer: Tick stops it first, so the check runs once even if
                            // re-showing throws.
                            var reshowTimer = new System.Windows.Threading.DispatcherTimer
                            {
                                Interval = TimeSpan.FromMilliseconds(1200)
                            };
                            reshowTimer.Tick += (ts, te) =>
                            {
                                reshowTimer.Stop();
                                try
                                {
                                    // Under 200 pixels in either dimension counts as an unusable
                                    // size, for example 180×600 triggers a reshow.
                                    bool grossnessSuspect = mainWindow.ActualWidth < 200
                                                         || mainWindow.ActualHeight < 200;
                                    // Any one of hidden, absent from taskbar, minimized or too
                                    // small is enough to force the window back.
                                    bool needsReshow =
                                        (!mainWindow.IsVisible || !mainWindow.ShowInTaskbar ||
                                         mainWindow.WindowState == WindowState.Minimized) ||
                                        grossnessSuspect;
                                    if (needsReshow)
                                    {
                                        mainWindow.ForceShowAndActivate();
                                    }
                                }
                                catch { }
                            };
                            reshowTimer.Start();
                        }
                        catch { }
                    }
                }));

            // Runs off the UI thread so backfill never delays the window. Any exception is
            // swallowed, so a failed backfill only logs a start breadcrumb without "done".
            _ = Task.Run(async () =>
            {
                try
                {
                    EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb("backfill: start");
                    var backfill = App.Services.GetService<ExecutableBackfillService>();
                    if (backfill is not null)
                    {
                        // Starts empty so BackfillAsync still gets a valid list when Games is null
                        // on the UI thread.
                        List<GameData> snapshot = new();
                        // LibraryGames is read through the dispatcher because the view model's
                        // collections are bound to the UI thread; the copy lets backfill iterate
                        // without racing UI edits.
                        mainWindow.Dispatcher.Invoke(() =>
                        {
                            if (mainWindow.ViewModel.Games is not null)
                                snapshot = new(mainWindow.ViewModel.LibraryGames);
                        });
                        // The returned count gates the save: zero changes means no disk write.
                        var changed = await backfill.BackfillAsync(snapshot);
                        if (changed > 0)
                        {
                            // SaveGamesAsync is started from the UI thread, where it touches the
                            // view model's collections.
                            await mainWindow.Dispatcher.InvokeAsync(async () =>
                            {
                                try { await mainWindow.SaveGamesAsync(); } catch { }
                            });
                        }
                        EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb("backfill: done");
                    }
                }
                catch { }
            });

            // One-time migration: 390×220 vertical + 460×215 horizontal →
            // 920×430 each. Runs in the background so the app comes up
            // before the conversion churn.
            _ = Task.Run(async () =>
            {
                try
                {
                    string dataDir = EvmeRen.Services.Core.SettingsService.GetDataFolderPath();
                    // Presence of this file marks the migration as finished; deleting it makes the
                    // migration run again on the next start.
                    string marker = Path.Combine(dataDir, "MV5JT.sysdat");
                    if (!File.Exists(marker))
                    {
                        // Snapshot Games list on UI thread (ViewModel.Games is
                        // an ObservableCollection -> thread-bound).
                        List<GameData> gamesSnapshot = new();
                        mainWindow.Dispatcher.Invoke(() =>
                        {
                            if (mainWindow.ViewModel?.Games is not null)
                                gamesSnapshot = mainWindow.ViewModel.Games.ToList();
                        });

                        // With an empty library no marker is written, so the migration is
                        // attempted again on every start until games exist.
                        if (gamesSnapshot.Count > 0)
                        {
                            var migResult =
                                await ImageLayoutMigrationService.MigrateAsync(gamesSnapshot);
                            // Originals are archived under the UTC date, for example "2024-03-09",
                            // before any save happens.
                            ImageLayoutMigrationService.ArchiveOriginals(
                                migResult, DateTime.UtcNow.ToString("yyyy-MM-dd"));

                            // Only persist if mutations happened.
                            if (migResult.Migrated > 0)
                                await mainWindow.SaveGamesAsync();

                            // The marker is written last, so a crash or exception in migrate,
                            // archive or save leaves it absent and the whole migration repeats.
                            File.WriteAllText(marker,
                                EncryptionService.EncryptString(
                                    DateTime.UtcNow.ToString("O")));
                        }
                    }
                }
                catch { /* marker write fails, migration retries next start */ }
            });

            // Start process / session coordinator.
            EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb("processWatcher: starting");
            var procWatcher = App.Services.GetService<ProcessWatcherService>();
            if (procWatcher is not null)
            {
                // The provider is a delegate read on each call rather than a snapshot, so watchers
                // always see the current collection; the null fallback keeps them from enumerating
                // null before the library loads.
                procWatcher.SetGamesProvider(() => mainWindow.ViewModel.Games ?? Enumerable.Empty<GameData>());
                procWatcher.Start();
            }
            EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb("sessionCoordinator: starting");
            var sessionCoordinator = App.Services.GetService<EvmeRen.Services.Data.GameSessionCoordinator>();
            if (sessionCoordinator is not null)
            {
                sessionCoordinator.SetGamesProvider(() => mainWindow.ViewModel.Games ?? Enumerable.Empty<GameData>());
                // Everything below depends on the coordinator, so backup, focus and retro
                // reconcile only start when it resolved.
                sessionCoordinator.Start();

                // Retro launch reconciler: hands launches that were still
                // in flight when the previous process ended off for recovery.
                try
                {
                    var retroForReconcile = App.Services.GetService<IRetroLaunchService>();
                    if (retroForReconcile is not null)
                        _ = Task.Run(async () => await retroForReconcile.ReconcileRunningRomsAsync());
                }
                catch { /* best effort */ }

                // Native save backup, driven by game sessions.
                try
                {
                    var backupSettings = new SaveBackupSettingsStore();
                    // The settings store is registered before the backup service is built, so it
                    // can be resolved as soon as the service is live.
                    App.Services.RegisterService(backupSettings);
                    var saveBackup = new SaveBackupService(
                        sessionCoordinator,
                        backupSettings,
                        () => (IReadOnlyList<GameData>?)mainWindow.ViewModel?.Games ?? Array.Empty<GameData>(),
                        App.Services.GetService<EvmeRen.Services.Server.SaveLocationClient>());
                    // Initialize runs before registration, so any code resolving SaveBackupService
                    // only gets an initialized instance; if it throws, nothing is registered.
                    saveBackup.Initialize();
                    App.Services.RegisterService(saveBackup);

                    // Wire the corner-toast presenter for save-backups.
                    EvmeRen.Controls.SaveBackupToast.Attach(saveBackup);
                }
                catch { /* save backup is best-effort — never blocks launch */ }

                try
                {
                    // Focus service — tracks the focused game's session.
                    var focusService = new GsFocusService(sessionCoordinator);
                    // Same order as backup: initialize, then register, then attach the toast
                    // presenter.
                    focusService.Initialize();
                    App.Services.RegisterService(focusService);

                    // Wire the corner-card presenter for FOCUS state changes.
                    var focusToasts = new GsFocusToastPresenter();
                    focusToasts.Attach(focusService);
                    App.Services.RegisterService(focusToasts);
                }
                catch { /* focus playtime is best-effort — never blocks launch */ }
            }

            // Wire the overlay's games provider + toggle handler now that
            // the library is loaded.
            var overlayController = App.Services.GetService<OverlayWindowController>();
            if (overlayController is not null)
            {
                overlayController.SetGamesProvider(() =>
                    mainWindow.ViewModel.Games ?? Enumerable.Empty<GameData>());
                overlayController.ToggleHandler = () => OverlayHotkey.ToggleInstance();
            }
            // Wire the GS Launcher's games provider + toggle handler.
            var gsLauncher = App.Services.GetService<GSLauncherWindowController>();
            if (gsLauncher is not null)
            {
                gsLauncher.SetGamesProvider(() =>
                    mainWindow.ViewModel.Games ?? Enumerable.Empty<GameData>());
                gsLauncher.ToggleHandler = () => GSLauncherHotkey.ToggleInstance();
                // When the launcher window shows, the overlay's z-order is rebound so the two
                // windows keep a consistent stacking.
                EvmeRen.Views.Windows.GSLauncherWindow.ShowingReporter = shownByUs
                    => OverlayWindowController.RebindZOrder();
            }

            // Crosshair overlay — start the overlay with the reticle library
            // and guard, and re-evaluate the guard on every session start.
            try
            {
                var crosshair          = App.Services.GetService<EvmeRen.Services.Overlay.CrosshairOverlayController>();
                var library            = App.Services.GetService<EvmeRen.Services.Crosshair.CrosshairLibraryService>();
                var crosshairGuard     = App.Services.GetService<EvmeRen.Services.Crosshair.CrosshairGuardService>();
                // All three services are required to start the crosshair; the guard alone still
                // gets its notifier below.
                if (crosshair is not null && library is not null && crosshairGuard is not null)
                    crosshair.Start(library, crosshairGuard);
                // Resolves the coordinator again instead of reusing the earlier variable; null
                // here just skips the session hook.
                var sessionForXhair = App.Services.GetService<EvmeRen.Services.Data.GameSessionCoordinator>();
                if (sessionForXhair is not null && crosshairGuard is not null)
                    sessionForXhair.SessionStarted += _ =>
                    {
                        // Recompute takes a delegate so LibraryGames is read at session start
                        // time, not captured now; errors are swallowed to keep the event handler
                        // from throwing into the coordinator.
                        try { crosshairGuard.Recompute(() => mainWindow.ViewModel?.LibraryGames); } catch { }
                    };
                if (crosshairGuard is not null)
                {
                    var guardNotifier = new EvmeRen.Services.Crosshair.CrosshairGuardNotifier(crosshairGuard);
                    App.Services.RegisterService(guardNotifier);
                    guardNotifier.Start();
                }
                EvmeRen.Services.Crosshair.ReticleCatalogSelfTest.RunIfRequested();
            }
            catch { /* overlay is best-effort — never blocks app boot */ }

            // Launch overlay detector + fullscreen watcher.
            App.Services.GetService<OverlayLaunchNotifier>()?.Start();
            App.Services.GetService<OverlayFullscreenWatcher>()?.Start();

            // PC achievement live observer.
            var pcAch = new EvmeRen.Services.Achievements.PcAchievementLiveMonitor();
            // Unlocks are only written to debug output here.
            pcAch.AchievementUnlocked += (_, evt) =>
            {
                System.Diagnostics.Debug.WriteLine(
                    $"[pc-ach] '{evt.AppId}' kind={evt.Source?.SourceKind} "
                    + $"newly-unlocked=\"{evt.AchievementName}\"");
            };
            pcAch.Start();

            // Discord Rich Presence.
            var dcp = App.Services.GetService<EvmeRen.Services.Social.DiscordRichPresenceService>();
            if (dcp is not null)
            {
                dcp.SetGamesProvider(() => mainWindow.ViewModel?.Games ?? Enumerable.Empty<GameData>());
                dcp.Start();
            }

            // One-shot update check. The singleton lives at App scope
            // (not MainWindow).
            if (_backgroundUpdateChecker is null)
            {
                _backgroundUpdateChecker = new EvmeRen.Services.Core.BackgroundUpdateChecker(
                    new EvmeRen.Services.Core.UpdateService(),
                    onUpdateDownloaded: (latest, releaseBody) =>
                    {
                        try
                        {
                            // Marshal close+raise to the UI thread in a
                            // single BeginInvoke tick.
                            mainWindow.Dispatcher.BeginInvoke(
                                System.Windows.Threading.DispatcherPriority.Background,
                                () =>
                                {
                                    // ToList copies the window list before closing, since closing
                                    // a window changes Application.Windows during enumeration.
                                    try { System.Windows.Application.Current?.Windows.OfType<UpgradeNotifyWindow>() .ToList().ForEach(w => w.Close()); } catch { }
                                    try
                                    {
                                        // The update check is routed through the same
                                        // server-message path as a pushed "check-updates" message,
                                        // serialized with the app's JSON options.
                                        var msg = System.Text.Json.JsonSerializer.Serialize(
                                            new EvmeRen.Services.Server.ServerMessage { Content = "check-updates" },
                                            EncryptionService.JsonOptions);
                                        mainWindow.ViewModel.ProcessServerMessage(msg);
                                    }
                                    catch { }
                                });
                        }
                        catch { /* unexpected dispatcher failure - ignore */ }
                    });
                _backgroundUpdateChecker.Start();
            }

            EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb("Loaded handler complete (all background tasks kicked)");
        }
    }
}
