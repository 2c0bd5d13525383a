/*
 * Starts the desktop app in stages on the UI thread: single-instance and restart handling, a
 * splash window on its own STA thread, a startup update check that may end the process, a sign-in
 * gate, service setup, and the main window. OnStartup blocks at each stage, waiting on
 * ManualResetEventSlim gates and on Task.Run(...).GetAwaiter().GetResult(), while the splash keeps
 * pumping on its own dispatcher. InitializeServicesAsync fills a new ServiceLocator in Services in
 * dependency order, hooks events between services and starts background loads, several of which
 * wait for SettingsService.AccountResolvedTask. The last step, ShowLauncherAfterStartup, is
 * reached through the DismissLoadingWindow field after the splash closes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services;
using EvmeRen.Services.Analytics;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;
using EvmeRen.Services.Economy;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Retro;
using EvmeRen.Services.Server;
using EvmeRen.Views.Pages;
using EvmeRen.Views.Windows;
using Microsoft.Toolkit.Uwp.Notifications;

namespace EvmeRen
{
    public partial class App : Application
    {
        /// <summary>
        /// Runs the whole startup on the UI thread and returns only once the main window is up or
        /// the process is on its way out. Each early return (second instance, installed update,
        /// aborted sign-in, deferred non-Velopack update) first calls Shutdown or closes the
        /// splash, and no later phase runs for that process.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // One instance at a time: a second start wakes the running one and ends here.
            if (!AcquireSingleInstance()) { Shutdown(); return; }

            // On a restart we are the fresh instance — switch back to Application when LauncherWindow closes.
            if (TabShutdownCoordinator.RestartInProgress)
            {
                // With OnLastWindowClose the process ends when its last window closes instead of
                // waiting for an explicit Shutdown; the flag is cleared right after so code
                // further down does not see it as still set.
                ShutdownMode = ShutdownMode.OnLastWindowClose;
                TabShutdownCoordinator.RestartInProgress = false;
            }

            // If a previous launcher instance wrote a restart request and exited, relaunch now.
            if (TabShutdownCoordinator.ConsumeRestart())
            {
                // A failed relaunch is ignored and this instance keeps starting normally.
                try { TabShutdownCoordinator.TryRelaunchProcess(); } catch { }
            }

            // base.OnStartup raises the Startup event; a second instance that shut down above
            // never reaches it.
            base.OnStartup(e);
            // Fallback for legacy / non-Velopack installs: if dependencies marker absent
            // and VC++ runtime is missing, extract the bundled redist in-process.
            RedistributableInstaller.EnsureInstalled();
            EvmeRen.Helpers.LogConfig.Initialize();
            // With a saved session, reopen the account folder from the pointer the last launch
            // wrote, so the language saved in that account loads below.
            var signIn = new SignInService();
            bool hasSavedSession = signIn.HasSavedSession();
            // The pointer is read here only with a saved session; without one it is read after the
            // sign-in gate instead. The lifted comparison savedUserId > 0 is false for null, so a
            // missing pointer, or a value of 0 or below, skips SetCurrentAccount.
            var savedUserId = hasSavedSession ? new AccountPointerStore().Read() : null;
            if (savedUserId > 0) SettingsService.SetCurrentAccount(savedUserId);
            // The saved language (else the system's) before any window shows text.
            LocalizationManager.Instance.Initialize();
            Log.Information("EvmeRen launches");
            OwnerProcessWatchdog.WatchParentProcess();
            // WireInvisibleProcessWatchdog catches its own failures, so a watchdog problem never
            // stops startup.
            WireInvisibleProcessWatchdog();
            // Warm the WinRT GraphicsCaptureSession cache on a background thread so
            // the first real capture start is already paid for by app startup.
            GraphicsCapturePrewarm.Warm();

            // A 5 s suppress window guards against the toast activation race after an update.
            ToastNotificationManagerCompat.OnActivated += _ =>
            {
                // Every activation calls SuppressCompanionActiveToastsFor with a 5 second span.
                App.SuppressCompanionActiveToastsFor(TimeSpan.FromSeconds(5));
            };

            // Request higher Windows timer resolution for smooth 60 FPS animations
            NativeMethods.timeBeginPeriod(1);

            // Flag VC_LTL.dll (Visual C++ Libraries Template Library) for extraction from app resources
            EvmeRen.Helpers.Patches.EmbeddedDllResolver.ExtractVcLtl = true;

            // Wire global game-closed event to the toast overlay
            GlobalGameMonitorService.OnGameClosed += (gameName, playTime) =>
            {
                // The game name and play time from GlobalGameMonitorService are passed unchanged
                // to the overlay toast.
                OverlayToastWindow.ShowGameClosed(gameName, playTime);
            };

            Log.Error($"[STARTUP-4] PID={Environment.ProcessId}");

            // These three locals are shared with the splash thread: it writes loadingWindow and
            // loadingDispatcher and then sets loadingReady, and the main thread waits on
            // loadingReady before using them. Every later use goes through ?., so a splash that
            // never published turns those calls into no-ops.
            var loadingReady = new ManualResetEventSlim();
            LoadingWindow? loadingWindow = null;
            System.Windows.Threading.Dispatcher? loadingDispatcher = null;

            // App art shown as the splash background.
            var loadingImagePath = ResourceHelper.GetOverridePath("Assets\\img\\AshWoodHeads main.png");

            // ── PHASE 1: Show LoadingWindow immediately (before any heavy work) ──────
            var loadingThread = new Thread(() =>
            {
                // Setting Handled keeps an exception in a splash handler from ending this thread's
                // dispatcher loop; it is logged as non-terminating instead.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.UnhandledException += (s, args) =>
                {
                    try
                    {
                        CrashLogger.LogFatal(
                            "DispatcherUnhandledException (loading-window thread, recovered)",
                            args.Exception,
                            isTerminating: false);
                        WriteCrashLog("DispatcherUnhandledException (loading window, recovered)", args.Exception);
                    }
                    catch
                    {
                        // Logging must never cascade into a host-killing secondary fault on this thread.
                    }
                    args.Handled = true;
                };
                // The splash is created on this thread, so this thread's dispatcher owns it and
                // every access from the main thread must go through loadingDispatcher.
                var lw = new LoadingWindow();

                // Failed lookup is non-fatal: the window simply renders with its in-XAML defaults.
                if (File.Exists(loadingImagePath))
                {
                    // Any failure while assigning the image path is swallowed.
                    try { lw.BackgroundImagePath = loadingImagePath; }
                    catch { }
                }

                // The window is shown before it is published, so it is already on screen when the
                // main thread is released.
                lw.Show();

                // Publish the window reference and its Dispatcher BEFORE Run() so the
                // main thread can dispatch to it.
                loadingWindow = lw;
                loadingDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                // Set runs after both fields are assigned, so a waiter released by loadingReady
                // reads the published window and dispatcher.
                loadingReady.Set();

                // Dispatcher.Run pumps messages until InvokeShutdown is called on this dispatcher,
                // which each splash-closing block below does right after closing the window.
                System.Windows.Threading.Dispatcher.Run();
            });
            // WPF windows need an STA thread; IsBackground lets the process exit while this loop
            // still runs, as on the update paths that call Current.Shutdown without closing the
            // splash.
            loadingThread.SetApartmentState(ApartmentState.STA);
            loadingThread.IsBackground = true;
            loadingThread.Start();

            // Bring the main window forward and close the splash before update prompts.
            Action closeLoadingForUpdate = () =>
            {
                // OnStartup calls this on the application dispatcher's own thread, so Invoke runs
                // inline. The property pattern skips a null or hidden MainWindow, which is the
                // case while no main window has been created.
                Current?.Dispatcher.Invoke((Action)(() =>
                {
                    try { if (Current?.MainWindow is { IsVisible: true } mw) { if (mw.WindowState == WindowState.Minimized) mw.WindowState = WindowState.Normal; mw.Activate(); mw.Focus(); } } catch { }
                }));
                // Closing is queued on the splash thread; InvokeShutdown afterwards ends its
                // Dispatcher.Run so the thread finishes.
                loadingDispatcher?.BeginInvoke((Action)(() =>
                {
                    loadingWindow?.Close();
                    loadingDispatcher?.InvokeShutdown();
                }));
                // Any dismissal stored in DismissLoadingWindow at that moment is dropped once the
                // splash has been closed this way.
                DismissLoadingWindow = null;
            };

            // ── PHASE 2: Check for updates while loading screen is visible ────────────
            // Skip the update check on restart (we ARE the new version).
            if (TabShutdownCoordinator.RestartInProgress)
            {
                // Only the splash is awaited; the result of Wait is ignored, so after 5 s startup
                // goes on whether or not the splash published.
                loadingReady.Wait(TimeSpan.FromSeconds(5));
            }
            else
            {
                var updateService = new UpdateService();

                // Wait for loading window to be ready before starting update check
                loadingReady.Wait(TimeSpan.FromSeconds(5));

                // Fetch remote version with a 5-second timeout; fall back to local on
                // any network failure so the app always starts.
                {
                    Debug.WriteLine("Checking for updates...");
                    try
                    {
                        // Task.Run keeps the fetch's continuations off the UI thread that
                        // GetResult blocks, and GetAwaiter().GetResult() rethrows the fetch's own
                        // exception rather than an AggregateException, which lets the
                        // TimeoutException catch below match.
                        string remoteVersion = Task.Run(() => updateService.FetchRemoteVersionAsync(TimeSpan.FromSeconds(5))).GetAwaiter().GetResult();

                        // When IsNewerVersion is false the whole install branch is skipped and
                        // only the defer check below runs.
                        if (updateService.IsNewerVersion(remoteVersion))
                        {
                            // Validate the install FIRST — without permission to write to the install
                            // folder, running the updater gives a silent failure.
                            string selfPath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? "";
                            // The path falls back to the main module file name and then to an
                            // empty string; the directory taken from it is what
                            // UpdateInstallValidator tests for write access.
                            string selfDir  = System.IO.Path.GetDirectoryName(selfPath) ?? "";
                            if (!UpdateInstallValidator.IsInstalledPathWritable(selfDir, out string readOnlyReason))
                            {
                                // After the user dismisses the warning, control drops past the
                                // else branch to the defer check and startup continues on the
                                // current version.
                                closeLoadingForUpdate();
                                Log.Warning($"[UPDATE] Read-only install — cannot auto-update. {readOnlyReason}");
                                System.Windows.MessageBox.Show(
                                    $"{LocalizationManager.Tr("Installation folder is read-only - EvmeRen can't update itself.")}\n\n{readOnlyReason}\n\n{LocalizationManager.Tr("Please download the latest installer from evmeren.example and run it manually.")}",
                                    "EvmeRen Update",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                                // Fall through and start the app on the current version.
                            }
                            else
                            {
                                // Invoke, not BeginInvoke, waits until the splash shows its
                                // updating state, so it is visible before CheckSuccess starts
                                // blocking this thread.
                                loadingDispatcher?.Invoke(() => loadingWindow?.SetUpdatingState());

                                // Progress callbacks use BeginInvoke, so reporting a percentage
                                // never waits on the splash thread; a true result is taken as an
                                // installed update and ends this process.
                                bool updateInstalled = updateService.CheckSuccess(pct =>
                                    loadingDispatcher?.BeginInvoke((Action)(() => loadingWindow?.SetProgress(pct))));

                                if (updateInstalled)
                                {
                                    Current.Shutdown();
                                    return;
                                }

                                // The failure state is shown synchronously, then the splash is
                                // closed and the main window raised before any of the prompts
                                // below.
                                loadingDispatcher?.Invoke(() => loadingWindow?.SetUpdateFailed());
                                closeLoadingForUpdate();

                                // Velopack found a newer version but nothing was applied yet.
                                // Try to elevate Setup.exe in-place.
                                if (updateService.GetInstallationMethod() == "Velopack")
                                {
                                    // vpResult starts as LaunchFailed, so if
                                    // LaunchVelopackSetupElevated throws, launched stays false and
                                    // the case falls to the Yes/No prompt below, the same as a
                                    // LaunchFailed return.
                                    string localVersion = updateService.GetLocalVersion();
                                    bool                 launched     = false;
                                    VelopackUpdateResult vpResult     = VelopackUpdateResult.LaunchFailed;
                                    System.Windows.MessageBoxResult elevChoice = System.Windows.MessageBoxResult.No;
                                    try   { vpResult = updateService.LaunchVelopackSetupElevated(localVersion); launched = vpResult == VelopackUpdateResult.LaunchOk; }
                                    catch { }

                                    // The declined, deferred and failed results are each handled
                                    // without Shutdown, so startup continues to the sign-in gate
                                    // on the current version.
                                    if (!launched && vpResult == VelopackUpdateResult.UserCancelledElevation)
                                    {
                                        Log.Warning("[VELOPACK] Setup.exe elevation declined - user kept current version.");
                                        // No Shutdown - fall through to launcher startup.
                                    }
                                    else if (!launched && vpResult == VelopackUpdateResult.Deferred)
                                    {
                                        Log.Warning("[VELOPACK] Setup deferred - downloads dir does not carry EvmeRen ownership mark.");
                                        // No Shutdown - fall through and let the user keep running.
                                    }
                                    else if (!launched && vpResult == VelopackUpdateResult.ElevationFailed)
                                    {
                                        Log.Warning("[VELOPACK] Setup.exe launch failed (non-elevation error).");
                                        System.Windows.MessageBox.Show(
                                            $"EvmeRen could not start the updater.\n\nPlease open Startup and try the update again, or reinstall EvmeRen from your most recent installer.",
                                            "EvmeRen Update",
                                            MessageBoxButton.OK, MessageBoxImage.Warning);
                                        // No Shutdown - fall through to launcher startup.
                                    }
                                    else if (!launched)
                                    {
                                        // This branch takes every remaining non-launched result,
                                        // including LaunchFailed and a thrown exception; Yes
                                        // starts CheckForUpdatesManually without awaiting it, so
                                        // startup continues either way.
                                        elevChoice = System.Windows.MessageBox.Show(
                                            $"A EvmeRen update is available for this computer.\n\nClick Yes to open Startup so Velopack can install it, or No to keep using the current version.",
                                            "EvmeRen Update",
                                            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

                                        if (elevChoice == System.Windows.MessageBoxResult.Yes)
                                            _ = updateService.CheckForUpdatesManually();
                                    }
                                    else
                                    {
                                        // Setup.exe is running in-place - only keep the app closed if
                                        // it actually applied the update.
                                        VelopackPostRelaunchResult applied = updateService.ClassifyVelopackRelaunchResult();
                                        // Only Applied ends this process; any other classification
                                        // is logged with its value and startup goes on.
                                        if (applied != VelopackPostRelaunchResult.Applied)
                                        {
                                            Log.Information($"[VELOPACK] Elevation was declined or Setup did not apply - continuing with current version ({applied})");
                                            // No Shutdown; fall through to launcher startup.
                                        }
                                        else
                                        {
                                            // Setup.exe ran and applied the update; the new version is relaunched.
                                            updateService.ClearPendingSetupClaim();
                                            Current.Shutdown();
                                            return;
                                        }
                                    }
                                }
                                else
                                {
                                    // Non-Velopack dev / portable install: prompt and let the startup update page handle it.
                                    var choice = System.Windows.MessageBox.Show(
                                        $"{LocalizationManager.Tr("A new version of EvmeRen is available for this computer.")}\n\n{LocalizationManager.Tr("Click Yes to open updates, or No to keep using the current version.")}",
                                        LocalizationManager.Tr("EvmeRen Update"),
                                        System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

                                    // Yes starts the manual check without awaiting it; either
                                    // answer continues startup.
                                    if (choice == System.Windows.MessageBoxResult.Yes)
                                        _ = updateService.CheckForUpdatesManually();
                                }
                            }
                        }

                        // This check runs whether or not a newer version was found, as long as
                        // nothing above threw.
                        if (updateService.IsUpdateDeferRequested())
                        {
                            // Attempt the deferred update once and exit; if it failed, bring the
                            // app window up instead of leaving a zero-window background process behind.
                            string? resumeMode = TabShutdownCoordinator.ConsumeResumeMode();
                            // A resume mode left by a previous run wins; only when none is stored
                            // does the current installation method decide. Example: no stored mode
                            // on a Velopack install gives "Velopack", so CheckSuccess is tried
                            // once.
                            if (string.IsNullOrEmpty(resumeMode))
                                resumeMode = updateService.GetInstallationMethod();
                            if (resumeMode == "Velopack")
                            {
                                // When CheckSuccess returns false, control falls through to normal
                                // startup, because the early return below applies only to
                                // non-Velopack modes.
                                if (updateService.CheckSuccess())
                                {
                                    Current.Shutdown();
                                    return;
                                }
                            }
                            else
                            {
                                // Any non-Velopack mode, including an empty installation method,
                                // queues a LauncherWindow for after the main window closes.
                                TabShutdownCoordinator.QueueAfterMainWindowClose(new LauncherWindow());
                            }
                            // Reached after queuing the launcher, in which case neither sign-in
                            // nor service init runs afterward. When the Velopack deferred update
                            // did not succeed, startup continues so the app window comes up.
                            if (resumeMode != "Velopack")
                            {
                                // The splash is closed before that return, since nothing later in
                                // OnStartup would close it.
                                closeLoadingForUpdate();
                                return;
                            }
                        }
                        else
                        {
                            // No update - make sure the update-available marker is gone.
                            updateService.ClearVelopackUpdateAvailableMarker();
                        }
                    }
                    catch (TimeoutException)
                    {
                        // Network was up but too slow (roaming, sleeping NIC, bad Wi-Fi).
                        Log.Information("Startup update check timed out - continuing");
                    }
                    catch (Exception ex)
                    {
                        // Every other failure, including errors from IsNewerVersion or the install
                        // steps, lands here and startup continues; HasNetworkAvailability only
                        // picks the log level.
                        Debug.WriteLine($"Update check failed: {ex.Message}");
                        if (TraceFilterService.HasNetworkAvailability())
                            Log.Information($"Startup update check failed with cached network result: {ex.Message}");
                        else
                            Log.Debug($"Startup update check skipped through no-network cache: {ex.Message}");
                    }
                }
            }

            // ── Sign-in gate: an account is required before the library loads ──
            var gateState = new SignInGateState();
            // Written by the sign-in handler and read after done.Wait() returns; done is the only
            // thing that releases the main thread from the gate.
            bool signInCompleted = false;
            // The gate runs only when the splash published in time and no session is saved; with a
            // saved session, or after a timed-out splash wait, the else branch runs and no sign-in
            // is asked for.
            if (loadingWindow != null && !hasSavedSession)
            {
                // The stored login values are passed straight to ShowSignInState below; the return
                // value of TryGetSavedLogin is ignored.
                signIn.TryGetSavedLogin(out string ph, out string pp, out bool dsl);
                var done = new ManualResetEventSlim();
                // closeGate marks the gate aborted before releasing done, so the main thread, once
                // released, sees Aborted and shuts down.
                Action closeGate = () =>
                {
                    gateState.Aborted = true;
                    done.Set();
                };

                // The handlers are assigned with a synchronous Invoke on the splash thread, so
                // they are all in place before done.Wait() starts.
                loadingDispatcher?.Invoke(() =>
                {
                    // Clearing these two leaves only the handlers assigned below active on the
                    // splash.
                    loadingWindow.ActivationCodeSubmitted = null;
                    loadingWindow.RetryRequested = null;
                    loadingWindow.GateCloseRequested = closeGate;
                    loadingWindow.DiscordClicked = () =>
                    {
                        // Errors opening the link are swallowed.
                        try { EvmeRen.Helpers.AppLinkRouter.Open("https://discord.gg/example"); }
                        catch { }
                    };
                    // Aborted is checked after each await, so if the gate was closed while a
                    // request was in flight the result is dropped and nothing more is shown or
                    // saved.
                    loadingWindow.SignInSubmitted = async (emailOrUsername, password, saveLogin) =>
                    {
                        try
                        {
                            loadingWindow.ShowSigningIn();
                            var r = await signIn.SignInAsync(emailOrUsername, password);
                            if (gateState.Aborted) return;

                            // Every failure path returns without setting done, so the main thread
                            // stays at the gate while the user sees the result and can try again.
                            if (!r.Ok)
                            {
                                if (r.Reason == "banned" || r.Reason == "suspended")
                                {
                                    // A suspension passes SuspendedUntilUtc and BanReason to the
                                    // modal, a ban only BanReason; the splash is then hidden and
                                    // the lock modal shown in its place.
                                    var lockOpts = r.Reason == "suspended"
                                        ? AccountLockModalFactory.Suspend(r.SuspendedUntilUtc, r.BanReason)
                                        : AccountLockModalFactory.Ban(r.BanReason);
                                    try { loadingWindow.Hide(); } catch { }
                                    var lockModal = new GeneralInformationDarkModal(lockOpts);
                                    lockModal.Show();
                                    lockModal.Activate();
                                    return;
                                }
                                if (r.Error == "machine_not_recognized")
                                {
                                    loadingWindow.ShowMachineNotRecognized();
                                    return;
                                }
                                if (r.Error == "device_limit_reached")
                                {
                                    loadingWindow.ShowDeviceLimitReached();
                                    return;
                                }
                                // Known error codes map to fixed messages, an unknown code is
                                // shown as it is, and a null Error gives the generic retry text.
                                // Example: Error "network" shows the connection message.
                                string msg = r.Error switch
                                {
                                    "no_invite_code" => "This account hasn't claimed an invite code yet. Sign up at evmeren.example first.",
                                    "network" => "Could not reach evmeren.example. Check your internet connection.",
                                    "Please verify your email before logging in." => "Please verify your email before signing in. Check your inbox for the verification link.",
                                    _ => r.Error ?? "Sign in failed. Please try again."
                                };
                                loadingWindow.ResetSignInFailed(msg);
                                return;
                            }

                            // The password is stored only when saveLogin is true, else null goes
                            // in with both tokens; Task.Run moves the save off the thread running
                            // this handler.
                            await Task.Run(() => signIn.Save(emailOrUsername, saveLogin ? password : null, r.AccessToken, r.RefreshToken));

                            try
                            {
                                // Handing the tokens to ServerAuthBridge and starting
                                // ServerSyncStartupService are best effort: StartAsync is not
                                // awaited and any exception is swallowed, so sign-in still
                                // completes.
                                var bridge = App.Services.GetService<ServerAuthBridge>();
                                bridge?.SetTokens(r.AccessToken, r.RefreshToken);
                                var sync = App.Services.GetService<ServerSyncStartupService>();
                                sync?.StartAsync();
                            }
                            catch { }

                            // The account folder is resolved with the new access token before the
                            // main thread is released; failures are swallowed.
                            try { await new AccountFolderResolver().EnsureAccountResolvedAsync(r.AccessToken); }
                            catch { }

                            try
                            {
                                // The account profile is fetched only when nothing is cached yet,
                                // and that fetch is not awaited.
                                var acctSvc = new EvmeRenAccountService();
                                if (acctSvc.Load() == null)
                                    acctSvc.FetchAndCacheAsync(r.AccessToken ?? string.Empty, emailOrUsername);
                            }
                            catch { }

                            // The success state stays on screen for one second; the second Aborted
                            // check covers a gate closed during that delay.
                            loadingWindow.ShowSignInSuccess();
                            await Task.Delay(TimeSpan.FromSeconds(1));
                            if (gateState.Aborted) return;
                            loadingWindow.ShowStarting();
                            // The flag is set before done.Set(), so the main thread reads true
                            // once released.
                            signInCompleted = true;
                            done.Set();
                        }
                        catch (Exception ex)
                        {
                            // An unexpected exception resets the form with its message and, like
                            // the other failures, keeps the main thread waiting at the gate.
                            try { loadingWindow.ResetSignInFailed("Unexpected error: " + ex.Message); }
                            catch { }
                        }
                    };
                    // Called last, after every handler above is assigned.
                    loadingWindow.ShowSignInState(ph, pp, dsl);
                });
                // The main thread blocks here with no timeout until the sign-in handler or
                // closeGate sets done.
                done.Wait();

                // Reached after closeGate, or after done was released without a completed sign-in;
                // the splash closes on its own thread and the app shuts down.
                if (gateState.Aborted || !signInCompleted)
                {
                    loadingDispatcher?.BeginInvoke((Action)(() =>
                    {
                        loadingWindow?.Close();
                        loadingDispatcher?.InvokeShutdown();
                    }));
                    Current.Shutdown();
                    return;
                }
            }
            else
            {
                // The splash goes straight to its starting state when no gate ran.
                loadingDispatcher?.Invoke(() => loadingWindow?.ShowStarting());
                // No gate ran: reopen the account folder from the pointer the last launch wrote
                // (with a saved session that was done before the language loaded), else resolve
                // it with the saved token (the resolver releases the latch either way).
                if (!hasSavedSession)
                {
                    // With a saved session the pointer was already read before localization, so it
                    // is read here only for the no-session case.
                    savedUserId = new AccountPointerStore().Read();
                    if (savedUserId > 0) SettingsService.SetCurrentAccount(savedUserId);
                }
                // For null or a non-positive id the folder is resolved from the stored access
                // token, blocking this thread through Task.Run until it finishes; failures are
                // swallowed.
                if (!(savedUserId > 0))
                    try { Task.Run(() => new AccountFolderResolver().EnsureAccountResolvedAsync(new ServerAuthBridge().AccessToken)).GetAwaiter().GetResult(); }
                    catch { }
            }

            WireStartupParts();

            // === PHASE 3: Initialize services while the loading screen is visible ===
            // Install handlers for UI-thread exceptions, plus a write-through header so even
            // a hard kill leaves a trace in the on-disk crash log.
            CrashLogger.InstallHandlers(this);
            // The header records version, process id and both the OS and process architecture.
            WriteCrashLog(
                $"PROCESS START v{UpdateService.GetAppVersion()} PID:{Environment.ProcessId} OSArch:{System.Runtime.InteropServices.RuntimeInformation.OSArchitecture} ProcArch:{System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}",
                null);
            Helpers.Network.ConnectionHandler.EnsureInstalledOnStartup();

            // Stage labels go through LocalizationManager.Tr and the splash dispatcher; failures
            // are ignored.
            loadingDispatcher?.Invoke(() =>
            {
                try { loadingWindow?.ShowStage(LocalizationManager.Tr("LOADING YOUR LIBRARY")); }
                catch { }
            });

            // InitializeServicesAsync runs on the thread pool while the UI thread waits, so its
            // awaits never need the blocked UI thread. Any exception it throws is caught inside
            // and only recorded as a breadcrumb, and startup continues with whatever was
            // registered up to that point.
            Task.Run(async () =>
            {
                try
                {
                    EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb("Service init started");
                    await InitializeServicesAsync();
                    EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb("Service init complete");
                    Debug.WriteLine("Services initialized successfully");
                }
                catch (Exception ex)
                {
                    EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb("Service init FAILED: " + ex.Message);
                    Debug.WriteLine("Service initialization failed: " + ex.Message);
                }
            }).GetAwaiter().GetResult();

            loadingDispatcher?.Invoke(() =>
            {
                try { loadingWindow?.ShowStage(LocalizationManager.Tr("ALMOST READY")); }
                catch { }
            });

            // The outer try covers the memory monitor and TriggerService; if either throws, the
            // local server and Rich Presence starts are skipped too. Those two each have their own
            // try, so one failing does not stop the other.
            try
            {
                Debug.WriteLine("[PHASE3] step: memory monitor");
                PerformanceMonitorService.StartMemoryMonitor();
                Debug.WriteLine("[PHASE3] step: trigger service");
                TriggerService.Start();

                // Start Winform API background listener
                try
                {
                    EvmeRen.Services.Core.WinformLocalServer.Start();
                }
                catch (Exception ex)
                {
                    Log.Error($"[LocalServer] Failed to start WinformLocalServer: {ex.Message}");
                }

                // Start Discord Rich Presence
                try
                {
                    // A missing locator or Rich Presence service makes this a no-op.
                    Services?.GetService<EvmeRen.Services.Social.DiscordRichPresenceService>()?.Start();
                }
                catch (Exception ex)
                {
                    Log.Error($"[DiscordRPC] Failed to start Rich Presence: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Service initialization failed: {ex.GetType().Name}: {ex.Message}");
                CrashLogger.LogFatal("ServiceInit / Phase3 BeginInvoke", ex, isTerminating: false);
            }

            // Live PC achievement toasts: over the running game when the overlay is active,
            // otherwise inside the main window.
            var pcAchievementWatcher = Services?.GetService<EvmeRen.Services.Achievements.PcAchievementWatcher>();
            // Without a registered watcher no PC achievement toasts are wired.
            if (pcAchievementWatcher != null)
            {
                pcAchievementWatcher.AchievementUnlocked += (sender, unlocked) =>
                {
                    // The handler posts to the application dispatcher, which owns MainWindow and
                    // the toast windows, and returns at once.
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        try
                        {
                            var game = unlocked.Game;
                            if (game == null) return;
                            // A toast needs a game on the event and the account preference on;
                            // otherwise nothing is shown.
                            if (!AccountPreferences.AchievementToastsEnabled) return;

                            var overlayController = Services?.GetService<OverlayWindowController>();
                            // Over-game placement needs all three: the overlay enabled globally, a
                            // registered controller, and a running game in the foreground.
                            bool overGame = OverlayWindowController.IsOverlayGloballyEnabled()
                                && overlayController != null
                                && overlayController.IsForegroundRunningGame();
                            if (overGame)
                            {
                                OverGameAchievementToastWindow.ShowForPcGame(game.Name, game.Platform, unlocked.EarnedCount, unlocked.TotalCount, game.CoverImagePath);
                            }
                            else
                            {
                                var mw = this.MainWindow as EvmeRen.MainWindow;
                                // In-window toasts need the main window to be EvmeRen.MainWindow
                                // with a content grid; otherwise the unlock is not shown anywhere.
                                if (mw?.MainContentGrid != null)
                                {
                                    // Uses Math.Round's default to-even rounding, and a zero total
                                    // gives 0. Example: 7 of 9 is 77.8 and shows 78; 1 of 8 is
                                    // 12.5 and shows 12.
                                    int percent = unlocked.TotalCount > 0
                                        ? (int)Math.Round((double)unlocked.EarnedCount / unlocked.TotalCount * 100d)
                                        : 0;
                                    // InvariantCulture keeps the numbers formatted the same in
                                    // every locale; 7 of 9 gives the platform, then "7 / 9", then
                                    // "78%".
                                    string line = string.Format(CultureInfo.InvariantCulture,
                                        "{0}   {1} / {2}   {3}%",
                                        game.Platform, unlocked.EarnedCount, unlocked.TotalCount, percent);
                                    EvmeRen.Controls.AchievementToast.ShowAchievementToast(
                                        mw.MainContentGrid, "🏆", game.Name, line, "#00C853", 0, 0,
                                        LocalizationManager.Tr("Achievement Unlocked"), 0, "", "",
                                        EvmeRen.Helpers.Achievements.AchievementIconMapper.FirstUsableCover(new[] { game.CoverImagePath }));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Toast failures go to the crash log and are suppressed, so one bad
                            // unlock does not escape into the dispatcher.
                            WriteCrashLog("PC live achievement toast (suppressed)", ex);
                        }
                    }));
                };
            }

            Debug.WriteLine("[PHASE3] === PHASE 3 COMPLETE ===");
            // The field holds the main-window step from here until the splash has been closed
            // below.
            DismissLoadingWindow = ShowLauncherAfterStartup;

            // === PHASE 4: Wait for sync, then close loading screen ===
            Debug.WriteLine("Waiting for sync to complete...");
            // The wait is capped at 10 s, so startup reaches the main window even when the first
            // sync has not signalled, for example when StartServicesBasedOnFilters did not start
            // sync.
            SyncService.FirstSyncComplete.Wait(TimeSpan.FromSeconds(10));
            Debug.WriteLine("Sync complete - closing loading window");

            // Close loading window on its own thread
            loadingDispatcher?.BeginInvoke((Action)(() =>
            {
                loadingWindow?.Close();
                loadingDispatcher?.InvokeShutdown();
            }));

            // The delegate is read into a local and the field cleared before invoking, so this
            // path runs it at most once and the field is empty while it runs.
            var dismiss = DismissLoadingWindow;
            DismissLoadingWindow = null;
            dismiss?.Invoke();
        }

        /// <summary>
        /// Runs on the UI thread at the end of OnStartup and creates the main window; the launcher
        /// window is shown only when _showLauncherWindowOnStartup is set.
        /// </summary>
        private void ShowLauncherAfterStartup()
        {
            // Allow the app process to exit when the last top-level window closes, so closing
            // the window via taskbar, title bar or Alt+F4 leaves no orphan process.
            try { ShutdownMode = ShutdownMode.OnLastWindowClose; } catch { }

            try
            {
                // A failure here is only written to debug output and the window is still created.
                SettingsService.InvalidateCache();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Settings reload failed: {ex.Message}");
            }

            // Launch GSLauncher if it was running before restart
            if (UpdateService.ConsumeRelaunchFlag("relaunch_gslauncher.flag"))
            {
                try
                {
                    // The executable is started only if it exists at the override path, through
                    // the shell with arguments from BuildMainModeArguments.
                    var gsLauncherPath = EvmeRen.Helpers.ResourceHelper.GetOverridePath("Assets\\Exclusive (PC-ONLY)\\GSLauncher.exe");
                    if (System.IO.File.Exists(gsLauncherPath))
                    {
                        var psi = new ProcessStartInfo(gsLauncherPath, GSLauncherBrowserService.BuildMainModeArguments()) { UseShellExecute = true };
                        Process.Start(psi);
                        Debug.WriteLine("[STARTUP] GSLauncher relaunched after update");
                    }

                    // The restore flag is checked even when GSLauncher.exe was missing, since only
                    // Process.Start sits under the Exists check; any exception in this block is
                    // written to debug output and startup continues.
                    if (UpdateService.ConsumeRelaunchFlag("relaunch_gslauncher_restore_flag"))
                    {
                        GSLauncherBrowserService.RestoreSession();
                        Debug.WriteLine("[STARTUP] Brought minimized GSLauncher to top after restart");
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[STARTUP] GSLauncher relaunch failed: {ex.Message}");
                }
            }

            // Show main window immediately
            if (EvmeRen.Helpers.Input.UiRenderDiagnostics.IsActive())
                EvmeRen.Helpers.Input.UiRenderDiagnostics.Capture(EvmeRen.Helpers.Input.UiRenderDiagnostics.State.ShellWindow());
            mainWindow = new MainWindow();
            // The saved library (R4GM5.sysdat) fills the games list before the window first shows.
            mainWindow.LoadGamesSynchronously();
            // The start-minimized preference is copied into a field before the Loaded handlers are
            // attached and the window shown.
            startMinimizedToTaskicon = WindowStartupPreferences.StartMinimizedToTaskicon;
            // Both Loaded handlers are attached before Show so they run on the first load,
            // MainWindow_Loaded first and the continuation after it.
            mainWindow.Loaded += MainWindow_Loaded;
            mainWindow.Activated += (_, _) => RaiseMainWindowActivated();
            // The start-up continuation (library seed, watchers, deferred syncs) runs once the window is up.
            var continuation = new StartupContinuation { mainWindow = mainWindow };
            // The continuation runs on the thread pool and its task is discarded, so Loaded
            // returns without waiting for it.
            mainWindow.Loaded += (_, _) => _ = Task.Run(continuation.RunAsync);
            mainWindow.OnExplicitShutdown();
            mainWindow.Show();

            // A secure store that failed its integrity check while the services loaded is reported
            // here; the flag stays set (only ResetTamperDetection clears it), so later checks still see it.
            var secureFiles = Services?.GetService<SecureFileService>();
            // Only a true TamperDetected opens the window; a missing SecureFileService or a false
            // flag shows nothing, and the window is owned by mainWindow.
            if (secureFiles?.TamperDetected == true)
                new EvmeRen.Views.TamperDetectionWindow("A data file failed its integrity check and was not loaded: " + Path.GetFileName(secureFiles.TamperedFilePath)) { Owner = mainWindow }.Show();

            // Only show launcher if user explicitly requested it
            if (_showLauncherWindowOnStartup)
            {
                var launcher = new LauncherWindow();
                if (EvmeRen.Helpers.Input.UiRenderDiagnostics.IsActive())
                    EvmeRen.Helpers.Input.UiRenderDiagnostics.Capture(EvmeRen.Helpers.Input.UiRenderDiagnostics.State.Window(launcher));
                // Launch source is captured by the old process before a relaunch;
                // consume it here so it is logged once in the relaunched process.
                try
                {
                    // With no stored relaunch source the logger is reset for this process instead
                    // of logging.
                    var relaunchSrc = UpdateService.ConsumeUiRelaunchSource();
                    if (!string.IsNullOrWhiteSpace(relaunchSrc))
                    {
                        launcher.Loaded += (_, _) => Helpers.Analytics.LaunchSourceLogger.Log(relaunchSrc);
                    }
                    else
                    {
                        Helpers.Analytics.LaunchSourceLogger.ResetForNewProcess();
                    }
                }
                catch
                {
                    // Analytics layers must never break the user-visible window chain.
                }
                // The launcher is registered with MainWindow before it is shown.
                EvmeRen.MainWindow.RegisterPendingStartupLauncher(launcher);
                launcher.Show();
            }
        }

        /// <summary>
        /// Builds a new ServiceLocator and fills it, then wires events and starts background work.
        /// Constructor arguments read services registered on earlier lines, so a registration must
        /// stay above every line that reads it. An exception outside the inner try blocks ends the
        /// method; OnStartup only records a breadcrumb for it, so every step after that point is
        /// skipped.
        /// </summary>
        private async Task InitializeServicesAsync()
        {
            if (EvmeRen.Helpers.Input.UiRenderDiagnostics.IsActive())
                EvmeRen.Helpers.Input.UiRenderDiagnostics.Capture(EvmeRen.Helpers.Input.UiRenderDiagnostics.State.Process($"StartupBegin v{UpdateService.GetAppVersion()}"));
            Services = new ServiceLocator();
            // Several services read below are never created in this method (IRomLibraryService,
            // IScreenScraperAuthService, IRetroAchievementsService, RetroMetadataEnricher,
            // ServerMeFetcher, GameEarningsService, EvmeRenTimeClient, L6DB2Cache and others), so
            // they must be in the locator once InitializeLayeredServicesAsync returns.
            await InitializeLayeredServicesAsync();

            // Global exception logger — single source of truth so timestamps align
            Services!.RegisterService<DebugLoggerService>(new DebugLoggerService());

            // Core services
            Services!.RegisterService<ShortcutScanner>(new ShortcutScanner());
            Services!.RegisterService<DatabaseService>(new DatabaseService());
            // SyncService and WatcherService receive the locator itself rather than single
            // services.
            Services!.RegisterService<SyncService>(new SyncService(Services!));
            Services!.RegisterService<WatcherService>(new WatcherService(Services!));
            Services!.RegisterService<ScanService>(new ScanService());
            Services!.RegisterService<FilterSettings>(new FilterSettings());
            Services!.RegisterService<GameProcessManager>(new GameProcessManager());
            Services!.RegisterService<StartupManager>(new StartupManager());
            Services!.RegisterService<PerformanceMonitorService>(new PerformanceMonitorService());
            Services!.RegisterService<WindowManager>(new WindowManager());
            var handler = new DirectStoreHandler();
            Services!.RegisterService<DirectStoreHandler>(handler);
            // The concrete-type key is filled from the interface registration, so both keys return
            // the same instance; the cast throws InvalidCastException if the interface is bound to
            // another class.
            Services!.RegisterService<RomLibraryService>((RomLibraryService)Services!.GetService<IRomLibraryService>()!);
            Services!.RegisterService<GeminiRomMetadataService>(new GeminiRomMetadataService());
            // An existing RetroImportActivity is reused when the locator has one, so the banner
            // service below shares that single instance.
            var retroImportActivity = Services!.GetService<RetroImportActivity>() ?? new RetroImportActivity();
            Services!.RegisterService<RetroImportActivity>(retroImportActivity);
            // Same interface-to-concrete pattern as RomLibraryService, here for ScreenScraper auth
            // and RetroAchievements.
            Services!.RegisterService<ScreenScraperAuthService>((ScreenScraperAuthService)Services!.GetService<IScreenScraperAuthService>()!);
            Services!.RegisterService<RetroAchievementsService>(
                (RetroAchievementsService)Services!.GetService<IRetroAchievementsService>()!);
            Services!.RegisterService<RetroArchDownloadService>(new RetroArchDownloadService());
            Services!.RegisterService<RetroArchInstallDetectionService>(new RetroArchInstallDetectionService());
            Services!.RegisterService<RetroArchPatchDownloadService>(new RetroArchPatchDownloadService());
            Services!.RegisterService<RetroArchCoreDownloadService>(new RetroArchCoreDownloadService());
            Services!.RegisterService<PlayStation2CoreDownloadService>(new PlayStation2CoreDownloadService());
            Services!.RegisterService<WiiUCoreDownloadService>(new WiiUCoreDownloadService());
            Services!.RegisterService<WiiUPanel>(new WiiUPanel());
            // Re-registers the instance already in the locator under its own key; ServerMeFetcher,
            // GameEarningsService and EvmeRenTimeClient get the same treatment below.
            Services!.RegisterService<RetroMetadataEnricher>(Services!.GetService<RetroMetadataEnricher>()!);
            var romLibSvcForEnricher = Services!.GetService<RomLibraryService>()!;
            var enricher = Services!.GetService<RetroMetadataEnricher>()!;
            // Each imported image starts an enrichment whose task is discarded, so ImageImported
            // handlers never wait on it.
            romLibSvcForEnricher.ImageImported += (_, e) => { _ = enricher.EnrichImageAsync(e.RomPath); };
            // The tagger enriches one ROM with persist: false and passes the caller's cancellation
            // token through.
            romLibSvcForEnricher.SetMetadataTagger(async (rom, ct) =>
                await enricher.EnrichOneAsync(rom, ct: ct, persist: false));

            // Retro mastery: once every achievement is earned, add the game as completed
            // and show the 100% summary window.
            Services!.GetService<RetroAchievementsService>()!.SessionMastered += async (_, e) =>
            {
                // The handler is async and finishes after the event returns; all its errors go to
                // the crash log instead of out of the event.
                try
                {
                    var romLib = Services!.GetService<IRomLibraryService>();
                    var ra = Services!.GetService<IRetroAchievementsService>();
                    if (romLib == null || ra == null) return;
                    var game = romLib.Games.FirstOrDefault(g => g.Id == e.GameId);
                    if (game == null) return;
                    // Progress is refreshed first so the counts checked next are current; a failed
                    // refresh is ignored and the stored counts are used.
                    try { await ra.GetProgressAsync(game, CancellationToken.None); } catch { }
                    // Example: a total of 0 returns, 24 of 25 returns, 25 of 25 goes on to the
                    // auto-add.
                    if (game.AchievementsTotal <= 0 || game.AchievementsEarned < game.AchievementsTotal) return;

                    var cg = await AutoCompletionHelper.TryAutoAddRetroHundredPercentAsync(game);
                    // A null result means no completion was added, and no summary is shown.
                    if (cg == null) return;
                    // Awaiting the dispatcher operation keeps the handler running until the
                    // summary call has run on the UI thread.
                    await Dispatcher.BeginInvoke(() =>
                    {
                        try { EvmeRen.Controls.GameCompletedOverlay.ShowSummary(cg); }
                        catch (Exception showEx) { WriteCrashLog("Retro mastery summary window (suppressed)", showEx); }
                    });
                }
                catch (Exception rcEx)
                {
                    WriteCrashLog("Retro SessionMastered handler (suppressed)", rcEx);
                }
            };
            Services!.RegisterService<GameBannerDownloadService>(new GameBannerDownloadService());
            // GameBannerService gets the same RetroImportActivity instance registered above.
            Services!.RegisterService<GameBannerService>(new GameBannerService(
                Services!.GetService<RomLibraryService>()!,
                Services!.GetService<GameBannerDownloadService>()!,
                retroImportActivity));
            Services!.RegisterService<RetroRumbleService>(new RetroRumbleService());
            Services!.RegisterService<GamepadHookService>(new GamepadHookService());
            Services!.RegisterService<PerGamePerfMonitorService>(new PerGamePerfMonitorService());
            Services!.RegisterService<GsAiCacheService>(new GsAiCacheService());
            Services!.RegisterService<GSBridgeWindowController>(new GSBridgeWindowController());
            Services!.RegisterService<EvmeRen.Services.PlaySound.PlaySoundService>(new EvmeRen.Services.PlaySound.PlaySoundService());
            Services!.RegisterService<InstalledGamesDriveScanner>(new InstalledGamesDriveScanner());
            Services!.RegisterService<ServerMeFetcher>(Services!.GetService<ServerMeFetcher>()!);
            Services!.RegisterService<GameEarningsService>(Services!.GetService<GameEarningsService>()!);
            Services!.RegisterService<PsnPlaytimeScoreSource>(new PsnPlaytimeScoreSource());
            Services!.RegisterService<PlatformIdleScoreCollector>(new PlatformIdleScoreCollector());
            Services!.RegisterService<PlaytimeAutoHarvestService>(new PlaytimeAutoHarvestService());
            Services!.RegisterService<GameStatusCache>(new GameStatusCache());

            // Game status check service
            Services!.RegisterService<GameStatusCheckService>(new GameStatusCheckService());
            Services!.RegisterService<EvmeRenTimeClient>(Services!.GetService<EvmeRenTimeClient>()!);
            Services!.RegisterService<NonGameBlocklistClient>(new NonGameBlocklistClient());

            Services!.RegisterService<EvmeRen.Services.Monetization.MoneyDisclaimerService>(new EvmeRen.Services.Monetization.MoneyDisclaimerService());
            Services!.RegisterService<EvmeRen.Services.Monetization.LocalSuspensionStateService>(new EvmeRen.Services.Monetization.LocalSuspensionStateService());
            Services!.RegisterService<EvmeRen.Services.Banners.BannerStoreCache>(new EvmeRen.Services.Banners.BannerStoreCache());
            Services!.RegisterService<EvmeRen.Services.Banners.AccountBlockedModalService>(new EvmeRen.Services.Banners.AccountBlockedModalService());
            Services!.RegisterService<EvmeRen.Services.Banners.PulseAdStoreCache>(new EvmeRen.Services.Banners.PulseAdStoreCache());
            Services!.RegisterService<EvmeRen.Services.Banners.S3ImageService>(new EvmeRen.Services.Banners.S3ImageService());
            Services!.RegisterService<EvmeRen.Services.Economy.MilestoneService>(new EvmeRen.Services.Economy.MilestoneService());
            // PulseImageService depends on PulseAdStoreCache, S3ImageService and MilestoneService,
            // all registered on the lines just above.
            Services!.RegisterService<EvmeRen.Services.Banners.PulseImageService>(new EvmeRen.Services.Banners.PulseImageService(
                Services.GetService<EvmeRen.Services.Banners.PulseAdStoreCache>()!,
                Services.GetService<EvmeRen.Services.Banners.S3ImageService>()!,
                Services.GetService<EvmeRen.Services.Economy.MilestoneService>()));
            Services!.RegisterService<EvmeRen.Services.Store.EvmeRenEarningsRefreshService>(new EvmeRen.Services.Store.EvmeRenEarningsRefreshService(
                Services.GetService<EvmeRen.Services.Economy.GameEarningsService>()!));
            Services!.RegisterService<EvmeRen.Services.Personalization.PersonalizationStoreService>(new EvmeRen.Services.Personalization.PersonalizationStoreService(
                Services.GetService<EvmeRen.Services.Economy.GameEarningsService>()!,
                Services.GetService<EvmeRen.Services.Banners.PulseImageService>()!));
            Services!.RegisterService<EvmeRen.Services.Store.ExgStoreService>(new EvmeRen.Services.Store.ExgStoreService(
                Services.GetService<EvmeRen.Services.Economy.GameEarningsService>()!));
            Services!.RegisterService<EvmeRen.Services.Core.StatusService>(new EvmeRen.Services.Core.StatusService());
            // PulseBannerService takes six services, including PersonalizationStoreService and
            // PulseImageService, so it must stay below their registrations.
            Services!.RegisterService<EvmeRen.Services.Banners.PulseBannerService>(new EvmeRen.Services.Banners.PulseBannerService(
                Services.GetService<EvmeRen.Services.Banners.BannerStoreCache>()!,
                Services.GetService<EvmeRen.Services.Banners.S3ImageService>()!,
                Services.GetService<EvmeRen.Services.Personalization.PersonalizationStoreService>(),
                Services.GetService<EvmeRen.Services.Banners.PulseImageService>()!,
                Services.GetService<EvmeRen.Services.Banners.AccountBlockedModalService>(),
                Services.GetService<EvmeRen.Services.Monetization.LocalSuspensionStateService>()));
            Services!.RegisterService<EvmeRen.Services.PatchNotesCoverSyncService>(new EvmeRen.Services.PatchNotesCoverSyncService());
            Services!.RegisterService<EvmeRen.Services.Personalization.KeyActionService>(new EvmeRen.Services.Personalization.KeyActionService());
            Services!.RegisterService<CompendiumService>(new CompendiumService());
            Services!.RegisterService<EvmeRen.Services.Announcements.GsAiAnnouncementCache>(new EvmeRen.Services.Announcements.GsAiAnnouncementCache());
            // A missing KeyActionService throws InvalidOperationException here; it is outside any
            // try, so service init stops at this line.
            Services!.RegisterService<EvmeRen.Services.Announcements.GsAiAnnouncementPopupService>(new EvmeRen.Services.Announcements.GsAiAnnouncementPopupService(
                Services.GetService<EvmeRen.Services.Personalization.KeyActionService>() ?? throw new InvalidOperationException("KeyActionService not registered"),
                Services.GetService<EvmeRen.Services.Announcements.GsAiAnnouncementCache>()!));

            // Telemetry collectors; each is independently opt-in and off by default.
            Services!.RegisterService<EvmeRen.Services.Telemetry.IBannerTelemetryCollector>(new EvmeRen.Services.Telemetry.BannerTelemetryCollector());
            Services!.RegisterService<EvmeRen.Services.Telemetry.LauncherClassTelemetryCollector>(new EvmeRen.Services.Telemetry.LauncherClassTelemetryCollector());
            Services!.RegisterService<EvmeRen.Services.Telemetry.DadconTelemetryCollector>(new EvmeRen.Services.Telemetry.DadconTelemetryCollector());
            Services!.RegisterService<EvmeRen.Services.CloudLb.TrophyLabSeenAchievementsService>(new EvmeRen.Services.CloudLb.TrophyLabSeenAchievementsService());

            // Per-session playtime tracker
            Services!.RegisterService<EvmeRen.Services.Playtime.GameSessionTracker>(new EvmeRen.Services.Playtime.GameSessionTracker(
                Services.GetService<EvmeRenTimeClient>()!));

            // STR-1: hand the per-session tracker a store-lock predicate + refresh hook
            // so playtime recording can be suspended for locked entitlements.
            try
            {
                // The whole STR-1 block shares one try: if a step throws, later steps in it, such
                // as the L6DB2Cache subscription or the STR-3 badge reset, are skipped and only an
                // error is logged.
                var sessionTracker = Services.GetService<EvmeRen.Services.Playtime.GameSessionTracker>()!;
                // The tracker asks IsStoreLaunchBlocked per feature when it checks, so lock
                // changes apply without rewiring.
                sessionTracker.IsLaunchBlocked = (feature) =>
                    IsStoreLaunchBlocked(this, feature);

                // Each refresh step has its own try so one failing does not stop the others;
                // RefreshActiveKeyStay is posted to the UI dispatcher instead of running on the
                // raising thread.
                AccountService.OtherAccountConnectedPlatformsChanged += () =>
                {
                    try { sessionTracker.RefreshStoreLockedFeatureSet(); } catch { }
                    try { this.Dispatcher?.BeginInvoke(new Action(() => RefreshActiveKeyStay())); } catch { }
                    try { EvmeRen.MainWindow.MergedRolodexState.RefreshStoreLock(); } catch { }
                };
                // One refresh now so the locked set is current before any change event arrives.
                sessionTracker.RefreshStoreLockedFeatureSet();

                // STR-6 consumable gate: same predicate for the polling coordinator.
                EvmeRen.Services.Polling.RcapHashGSActionService.IsConsumableLaunchBlocked = (raw) =>
                    IsStoreLaunchBlocked(this, raw);

                // Same refresh steps as for an account change, plus notices to
                // RcapHashGSActionService and RuntimeIdleGate; the gate notice joins the
                // snapshot's entitlement keys with commas, so keys a and b give
                // "SNAPSHOT_CHANGED|groups=a,b".
                Services.GetService<L6DB2Cache>()!.SnapshotChanged += (snapshot) =>
                {
                    try { sessionTracker.RefreshStoreLockedFeatureSet(); } catch { }
                    try { this.Dispatcher?.BeginInvoke(new Action(() => RefreshActiveKeyStay())); } catch { }
                    try { EvmeRen.MainWindow.MergedRolodexState.RefreshStoreLock(); } catch { }
                    try { EvmeRen.Services.Polling.RcapHashGSActionService.NotifyDeferralComplete("snapshot_changed"); } catch { }
                    try { EvmeRen.Services.Gating.RuntimeIdleGate.NotifyChange($"SNAPSHOT_CHANGED|groups={string.Join(",", snapshot.EntitlementKeys)}"); } catch { }
                };

                // STR-3 accelerated-harvest badge state: everything off until a purchase activates one.
                EvmeRen.Services.HarvestGateViewModel.SetStr3BadgeState(
                    gemParFive: false, gemFull: false, gemPatience: false);
            }
            catch (Exception strEx)
            {
                Log.Error($"[BOOT] Failed to wire STR-1 predicate (Description='Detected to auto action and play game boost supported mode') onto GameSessionTracker: {strEx.GetType().Name}: {strEx.Message}");
            }

            // STR-3: the accelerated-harvest panel is accessible when any gem unlock is present.
            try
            {
                // The closure calls HasAnyGemUnlocked on every check instead of caching a value.
                EvmeRen.Services.Api.AcceleratedHarvestClient.IsAcceleratedHarvestPanelAccessible =
                    () => EvmeRen.Services.Api.AcceleratedHarvestClient.L2Predicates.HasAnyGemUnlocked();
            }
            catch (Exception str3WireEx)
            {
                Log.Error($"[BOOT] Failed to wire accelerated-harvest OTA predicate Description='Gem Drill Pack' Title='Cooldown Stat Boosts' to L6DB2 Snapshot IsAcceleratedHarvestPanelAccessible closure: {str3WireEx.GetType().Name}: {str3WireEx.Message}");
            }

            // Failures in this block are written to debug output and rethrown, ending
            // InitializeServicesAsync before the background loads below start.
            try
            {
                // Store service (version-driven update toasts)
                Services!.RegisterService<StoreService>(new StoreService());

                // Mod support service
                var modDir = EvmeRen.Helpers.ResourceHelper.GetOverridePath("Assets\\Mod\\");
                var modSvc = new ModSupportService(modDir);
                Services!.RegisterService<ModSupportService>(modSvc);

                Services!.RegisterService<EvmeRen.Services.Goldberg.CRosettaBridgeService>(new EvmeRen.Services.Goldberg.CRosettaBridgeService());
                // ProfileSwitcherService needs GameProcessManager and ShortcutScanner, and
                // AchievementCacheService and WindowAutoAlignService need ProfileSwitcherService,
                // so these lines must keep their order.
                Services!.RegisterService<ProfileSwitcherService>(new ProfileSwitcherService(Services!.GetService<GameProcessManager>()!, Services!.GetService<ShortcutScanner>()!));
                Services!.RegisterService<AchievementCacheService>(new AchievementCacheService(Services!.GetService<ProfileSwitcherService>()!));
                Services!.RegisterService<WindowAutoAlignService>(new WindowAutoAlignService(Services!.GetService<WindowManager>()!, Services!.GetService<ProfileSwitcherService>()!));
                Services!.RegisterService<CoverflowRotationService>(new CoverflowRotationService(Services!.GetService<GameBannerDownloadService>()!));
                Services!.RegisterService<FormationResourceManager>(new FormationResourceManager());
                Services!.RegisterService<GeminiDnaEngine>(new GeminiDnaEngine());
                Services!.RegisterService<DownloadService>(new DownloadService());
                // PompaKappaService takes DownloadService and the PlayStation 2 core download
                // service registered earlier.
                Services!.RegisterService<PompaKappaService>(new PompaKappaService(
                    Services!.GetService<DownloadService>()!,
                    Services!.GetService<PlayStation2CoreDownloadService>()!));

                // Downloads list: every download the app initiates is tracked here so it shows
                // up even when the launcher window is closed.
                Services!.RegisterService<EvmeRen.Services.Downloads.DownloadListService>(new EvmeRen.Services.Downloads.DownloadListService());
                Services!.RegisterService<EvmeRen.Services.BackgroundTasks.DownloadManager>(new EvmeRen.Services.BackgroundTasks.DownloadManager());
                // The coordinator passes a locator to PauseAll and CancelAll; each handler looks
                // up DownloadManager in it and does nothing if it is missing.
                EvmeRen.Services.Downloads.DownloadCoordinator.Instance.PauseAll += (services) =>
                {
                    var manager = services.GetService<EvmeRen.Services.BackgroundTasks.DownloadManager>();
                    manager?.PauseAllDownloadsNow();
                };
                EvmeRen.Services.Downloads.DownloadCoordinator.Instance.CancelAll += (services) =>
                {
                    var manager = services.GetService<EvmeRen.Services.BackgroundTasks.DownloadManager>();
                    manager?.CancelAllDownloadsNow();
                };

                // StartServicesBasedOnFilters catches its own errors, so it never triggers the
                // rethrow below.
                StartServicesBasedOnFilters();

            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Failed to initialize services: {ex.GetType().Name}: {ex.Message}");
                Debug.WriteLine($"Inner exception: {ex.InnerException?.GetType().Name}: {ex.InnerException?.Message}");
                throw;
            }

            // Refresh the installed-games drive scan in the background.
            var installedGamesDriveScanner = Services!.GetService<InstalledGamesDriveScanner>();
            // The drive scan runs on the thread pool and its task is discarded.
            if (installedGamesDriveScanner != null)
                _ = Task.Run(() => installedGamesDriveScanner.EnsureScannedAsync());

            // Startup account fetch; one-shot and must never block startup.
            var serverMeFetcher = Services!.GetService<ServerMeFetcher>()!;
            // FetchAsync is started without being awaited, so startup never waits on this fetch.
            _ = Task.Run(() =>
            {
                try
                {
                    serverMeFetcher.FetchAsync();
                }
                catch { }
            });

            // Load the earnings ledger only after the account folder is resolved, so it
            // reads the correct per-account settings file.
            var gameEarningsService = Services!.GetService<EvmeRen.Services.Economy.GameEarningsService>();
            if (gameEarningsService != null)
            {
                // The load waits on SettingsService.AccountResolvedTask first, so it starts only
                // after the account folder has been resolved.
                _ = Task.Run(async () =>
                {
                    await EvmeRen.Services.Core.SettingsService.AccountResolvedTask;
                    await gameEarningsService.LoadAsync();
                });
            }

            // Cross-machine sync: post the totals of each finished game session.
            try
            {
                var sessionTracker = Services!.GetService<EvmeRen.Services.Playtime.GameSessionTracker>();
                var evmeRenTimeClient = Services!.GetService<EvmeRenTimeClient>();
                if (sessionTracker != null && evmeRenTimeClient != null)
                {
                    // Each ended session is handed to SyncSessionAsync; the wiring is skipped when
                    // either service is missing.
                    sessionTracker.SessionEnded += endedSession =>
                        evmeRenTimeClient.SyncSessionAsync(endedSession);
                }
            }
            catch { }

            // Fetch the shared non-game blocklist in the background.
            var nonGameBlocklistClient = Services!.GetService<NonGameBlocklistClient>()!;
            _ = Task.Run(async () =>
            {
                // Errors from the refresh are ignored.
                try { await nonGameBlocklistClient.RefreshAsync().ConfigureAwait(false); }
                catch { }
            });

            // Pulse feed cross-machine sync.
            try
            {
                var pulseFeedClient = Services!.GetService<EvmeRen.Services.Server.PulseFeedClient>();
                if (pulseFeedClient != null)
                {
                    // On every L6DB2Cache snapshot change the feed refreshes only when IsStale is
                    // true, while the wishlist below syncs on every change.
                    Services!.GetService<EvmeRen.Services.Server.L6DB2Cache>()!.SnapshotChanged += snapshot =>
                    { if (pulseFeedClient.IsStale) pulseFeedClient.RefreshAsync(); };
                }
            }
            catch { }

            // Pulse wishlist cross-machine sync.
            try
            {
                var pulseWishlistClient = Services!.GetService<EvmeRen.Services.Server.PulseWishlistClient>();
                if (pulseWishlistClient != null)
                {
                    Services!.GetService<EvmeRen.Services.Server.L6DB2Cache>()!.SnapshotChanged += snapshot =>
                    { pulseWishlistClient.SyncAsync(); };
                }
            }
            catch { }

            // Xbox credentials are read from the live view model on the UI dispatcher.
            Func<System.Windows.Threading.Dispatcher?> xboxDispatcher = () => Helpers.TaskbarMonitor.TaskbarMonitor.UiDispatcher;

            // The provider returns empty strings when there is no UI dispatcher, no main-window
            // view model or no credentials, and on any exception.
            EvmeRen.Services.Gating.XboxCredentialDisciplineGate.BootstrapCredentialProvider = () =>
            {
                try
                {
                    var disp = xboxDispatcher();
                    if (disp == null) return (string.Empty, string.Empty);

                    Func<(string, string)> readCreds = () =>
                    {
                        var mw = System.Windows.Application.Current?.MainWindow as MainWindow;
                        var creds = mw?.AuthViewModel?.XboxCredentials;
                        if (creds == null) return (string.Empty, string.Empty);
                        var userId = creds.UserId ?? string.Empty;
                        // The header is built only when both XblUserHash and XstsToken are
                        // non-empty; otherwise the user id comes back with an empty header.
                        var authHeader = (!string.IsNullOrEmpty(creds.XblUserHash)
                                      && !string.IsNullOrEmpty(creds.XstsToken))
                            ? Helpers.XboxAuthHelper.BuildAuthHeader(
                                creds.XblUserHash, creds.XstsToken)
                            : string.Empty;
                        return (userId, authHeader);
                    };

                    // CheckAccess reads directly when already on the UI thread and marshals with
                    // Invoke otherwise, since the view model belongs to that dispatcher.
                    return disp.CheckAccess()
                        ? readCreds()
                        : disp.Invoke(readCreds);
                }
                catch
                {
                    return (string.Empty, string.Empty);
                }
            };

            var screenScraperAuth = Services!.GetService<ScreenScraperAuthService>()!;
            // The retro provider reads screenScraperAuth.Current each time it is called.
            TokenRenewalService.QueueBootstrapRetroCredentialProvider(() => screenScraperAuth.Current);

            // Live refresh: read the current Xbox credentials off the UI thread, run a silent
            // refresh, then write the fresh credentials back and persist them.
            TokenRenewalService.QueueBootstrapLiveRefreshProvider(async (ct) =>
            {
                try
                {
                    var disp = xboxDispatcher();
                    // Deferred is returned when there is no UI dispatcher, and again below when
                    // there are no current credentials.
                    if (disp == null) return TokenRenewalOutcome.Deferred;

                    Func<EvmeRen.Services.GameAdding.PlatformCredentials?> readCreds = () =>
                    {
                        var mw = System.Windows.Application.Current?.MainWindow as MainWindow;
                        return mw?.AuthViewModel?.XboxCredentials;
                    };

                    EvmeRen.Services.GameAdding.PlatformCredentials? current = disp.CheckAccess()
                        ? readCreds.Invoke()
                        : disp.Invoke(readCreds);

                    if (current == null) return TokenRenewalOutcome.Deferred;

                    // After ConfigureAwait(false) the code continues on a pool thread, which is
                    // why apply is marshalled back with Invoke.
                    var (fresh, outcome) = await PlatformTokenRefresher
                        .TryRefreshXboxAsync(current)
                        .ConfigureAwait(false);

                    // With no fresh credentials the refresher's own outcome is passed through
                    // unchanged.
                    if (fresh == null) return outcome;

                    // Marshal back so AuthViewModel and the persisted credential store both
                    // reflect the freshly-minted token.
                    Action apply = () =>
                    {
                        try
                        {
                            var mw = System.Windows.Application.Current?.MainWindow as MainWindow;
                            var vm = mw?.AuthViewModel;
                            if (vm == null) return;
                            // The view model gets the fresh credentials and the authenticated flag
                            // before PlatformCredentialStore.Save persists them from it.
                            vm.XboxCredentials = fresh;
                            vm.IsXboxAuthenticated = true;
                            EvmeRen.Services.Platform.PlatformCredentialStore.Save(vm);
                        }
                        catch { /* non-critical: next boot will still try */ }
                    };

                    if (disp.CheckAccess()) apply();
                    else disp.Invoke(apply);

                    return TokenRenewalOutcome.Renewed;
                }
                catch
                {
                    // Any exception while reading, refreshing or applying is reported as
                    // TemporaryFailure.
                    return TokenRenewalOutcome.TemporaryFailure;
                }
            });
            var tokenRenewal = Services!.GetService<PlatformTokenRefreshService>();
            // The service starts only after both bootstrap providers are queued; a missing
            // PlatformTokenRefreshService skips the start.
            tokenRenewal?.Start();

            // Start retro library, reconciler, server report and metadata backfill
            try
            {
                // These lookups run synchronously; a failure here is logged as a retro IPC error
                // and none of the background work below starts.
                var romLibraryService = Services!.GetService<RomLibraryService>()!;
                var romWatchReconciler = (RomWatchReconciliationService)Services!.GetService<IRomWatchReconciliationService>()!;
                // The reconciler is attached to the library before either one is loaded or
                // started.
                romWatchReconciler.AttachLibrary(romLibraryService);
                var serverAuthBridge = Services!.GetService<ServerAuthBridge>();
                var retroImportActivityForReport = Services!.GetService<RetroImportActivity>();
                var retroMetadataEnricher = Services!.GetService<RetroMetadataEnricher>()!;

                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The account folder is awaited, then the ROM library loaded, then the
                        // reconciler started; a failure in any of these skips the report and
                        // backfill and leaves only a breadcrumb.
                        await EvmeRen.Services.Core.SettingsService.AccountResolvedTask;
                        await romLibraryService.LoadAsync();
                        romWatchReconciler.Start();

                        // Report the local retro library to the server so every machine sees the same set.
                        try
                        {
                            var retroLibReporter = new RetroLibraryReportClient(serverAuthBridge, romLibraryService, retroImportActivityForReport);
                            // The reporter is registered in App.Services before Start; a failure
                            // here is swallowed and the backfill still runs.
                            App.Services.RegisterService(retroLibReporter);
                            retroLibReporter.Start();
                        }
                        catch { /* server sync is optional */ }

                        // Idle backfill: enrich local libraries that still lack metadata / cover art.
                        await retroMetadataEnricher.BackfillLibraryAsync();
                    }
                    catch (Exception rwrEx)
                    {
                        CrashLogger.Breadcrumb($"RomWatchReconciler start failed (suppressed): {rwrEx.Message}");
                    }
                });
            }
            catch (Exception retroIpcEx)
            {
                Log.Error($"[RetroIpc] Failed to start retro IPC bridge: {retroIpcEx.GetType().Name}: {retroIpcEx.Message}");
            }

            // Both are read once for the two blocks below; either may be missing, and each block
            // checks for null.
            var storeInventoryService = Services!.GetService<StoreInventoryService>();
            var achievementEngine = Services!.GetService<AchievementEngine>();

            // Store inventory service (stat boosts + consumables)
            try
            {
                if (storeInventoryService != null)
                {
                    _ = Task.Run(async () =>
                    {
                        // The catalog is fetched only to warm it; the result and any error are
                        // discarded.
                        try { await storeInventoryService.GetCatalogAsync(); }
                        catch { }
                    });
                }
            }
            catch (Exception siEx)
            {
                Log.Error($"[StoreInventory] Failed to init store inventory: {siEx.GetType().Name}: {siEx.Message}");
            }

            // Rank Story: configure the engine's points resolver against the compendium.
            try
            {
                var compendium = Services!.GetService<CompendiumService>();
                // The resolver and both handlers are wired only when both services exist.
                if (achievementEngine != null && compendium != null)
                {
                    achievementEngine.ConfigurePointsResolver();

                    // A throwing suppression check counts as not suppressed.
                    Func<string, bool> isClaimToastSuppressed = key =>
                    {
                        try { return achievementEngine.ShouldSuppressClaimToast(key); }
                        catch { return false; }
                    };

                    achievementEngine.ClaimReadinessChanged += () =>
                    {
                        try
                        {
                            // The refresh is posted at ApplicationIdle priority, so it runs after
                            // higher-priority dispatcher work already queued.
                            System.Windows.Application.Current?.Dispatcher?.BeginInvoke(
                                DispatcherPriority.ApplicationIdle,
                                new Action(() =>
                                {
                                    try
                                    {
                                        EvmeRen.Helpers.RefreshBridge.Request(EvmeRen.Helpers.RefreshOperation.RefreshAuthViewModels);
                                    }
                                    catch { }
                                }));
                        }
                        catch { }
                    };

                    achievementEngine.OnClaimsUnlocked += newClaims =>
                    {
                        try
                        {
                            // Only claims with a non-empty key are tested. Example: three claims,
                            // one with an empty key and one suppressed, give "1/3 suppressed". The
                            // count feeds the notice only; the full list goes on to the dynamic
                            // island.
                            int suppressed = 0;
                            foreach (var sc in newClaims)
                            {
                                if (!string.IsNullOrEmpty(sc.Key) && isClaimToastSuppressed(sc.Key))
                                    suppressed++;
                            }
                            EvmeRen.Helpers.DebugHelper.Notice(
                                $"[GCM] claim-toast filter: {suppressed}/{newClaims.Count} suppressed by per-user store-lock",
                                $"New: {newClaims.Count}, suppressed: {suppressed}"
                            );

                            // The dynamic island is shown only when
                            // DynamicIslandToastHelper.IsEnabled and the current application is
                            // this App type.
                            if (DynamicIslandToastHelper.IsEnabled && System.Windows.Application.Current is App appInst)
                                appInst.ShowDynamicIslandForNewClaims(newClaims);
                        }
                        catch { }
                    };
                }
            }
            catch (Exception rsEx)
            {
                Log.Error($"[RankStory] Failed to wire rank story resolver: {rsEx.GetType().Name}: {rsEx.Message}");
            }
        }

        /// <summary>
        /// Loads any valid emergency shutdown reason from UpdateService into the watchdog before
        /// Starting, so the watchdog starts with it in place; a failure is logged and startup
        /// continues.
        /// </summary>
        private void WireInvisibleProcessWatchdog()
        {
            try
            {
                InvisibleProcessWatchdog.LoadEmergencyShutdownReason(
                    UpdateService.ConsumeEmergencyShutdownReasonIfValid());

                InvisibleProcessWatchdog.Starting();
            }
            catch (Exception ex)
            {
                WriteCrashLog("InvisibleProcessWatchdog.Starting failed (suppressed)", ex);
                Log.Debug($"Init | {EvmeRen.Helpers.Diagnostics.CrashDiagnosticsHelper.Describe(ex)}");
            }
        }

        private static bool IsStoreLaunchBlocked(object? instance, string feature)
        {
            // The feature string is mapped through RcapHashCategories.ResolveStaticLockFeature and
            // the result passed to RcapHashLock.IsLocked.
            return Helpers.Rcap.RcapHashLock.IsLocked(Helpers.Rcap.RcapHashCategories.ResolveStaticLockFeature(feature));
        }

        private void StartServicesBasedOnFilters()
        {
            try
            {
                // A missing FilterSettings throws here and is caught below like any other error,
                // so neither sync nor the push filter is set.
                var filterSettings = Services!.GetService<FilterSettings>()!;

                // Respect saved auto-sync setting — don't start sync if user disabled it
                bool autoSync = filterSettings.LoadSetting("PC manifest file automatic manual switch", defaultValue: true);
                // The setting defaults to true, so sync starts unless it was saved as false.
                if (autoSync)
                {
                    var syncService = Services!.GetService<SyncService>()!;
                    syncService.StartSync();
                }

                var watcherService = Services!.GetService<WatcherService>()!;
                // RandomizeProfile alone decides whether the watcher's push filter is enabled or
                // disabled; one of the two calls always runs.
                if (filterSettings.RandomizeProfile)
                {
                    watcherService.EnablePushFilter();
                }
                else
                {
                    watcherService.DisablePushFilter();
                }
            }
            catch (Exception ex)
            {
                // Errors are written to debug output and the crash log but not rethrown, so
                // InitializeServicesAsync carries on.
                Debug.WriteLine($"Failed to initialize filter-based services: {ex.GetType().Name}: {ex.Message}");
                WriteCrashLog($"Filter-based services failed: {ex.GetType().Name}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Holds the abort flag shared by closeGate, the sign-in handler and the main thread after
        /// done.Wait().
        /// </summary>
        private sealed class SignInGateState
        {
            /// <summary>
            /// volatile makes a write from one thread visible to reads on the others without a
            /// lock.
            /// </summary>
            public volatile bool Aborted;
        }
    }
}
