/*
 * Keeps each library game's installed or not-installed status in line with what the probes find on
 * disk. Games marked as pending installs are polled every 10 seconds on a dispatcher timer until a
 * probe finds them installed or six hours pass. A two-way reconcile runs on app activation (at
 * most once per 30 seconds). A GOG folder sweep runs on a two-hour timer and once after a startup
 * delay, as does a pass that refreshes stored install sizes. Each pass copies the game list on the
 * window's dispatcher, probes on the thread pool, writes changes back on the dispatcher, then
 * saves and raises LibraryInstallStateChanged. Nothing runs until Configure has supplied the
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Diagnostics;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Profile;
using EvmeRen.ViewModels;

namespace EvmeRen.Services.Platform
{
    public sealed class InstallStateWatcher
    {
        /// <summary>
        /// Minimum gap between reconciles started by NotifyAppActivatedReconcile.
        /// </summary>
        private static readonly TimeSpan FocusReconcileThrottle = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Poll period for the pending-install queue; entries older than PendingExpiry are dropped
        /// whether or not they were ever detected.
        /// </summary>
        private static readonly TimeSpan PendingPollInterval = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan PendingExpiry = TimeSpan.FromHours(6);

        /// <summary>
        /// Longest wait for OwnedGamesReadinessGate to go idle; after that the pass goes ahead
        /// anyway.
        /// </summary>
        private static readonly TimeSpan BarrierWait = TimeSpan.FromSeconds(90);

        private static readonly TimeSpan DeepReconcileInterval = TimeSpan.FromHours(2);

        /// <summary>
        /// Delay used by both deferred startup passes before they do any work.
        /// </summary>
        private static readonly TimeSpan StartupSettleDelay = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Set by Configure; while the window or probe is null the passes return early, and
        /// MarkPendingInstall still queues the game but starts no timer.
        /// </summary>
        private MainWindow? _mainWindow;
        private InstallStateProbe? _probe;
        private UninstallService? _uninstallService;

        /// <summary>
        /// Guards _pending, which MarkPendingInstall can change from any thread while the timer
        /// tick reads and prunes it.
        /// </summary>
        private readonly object _pendingLock = new();
        private readonly List<PendingInstall> _pending = new();
        private DispatcherTimer? _pendingTimer;
        /// <summary>
        /// 0 or 1, set through Interlocked; the async tick can still be awaiting when the next tick
        /// fires, and this flag drops the overlapping tick.
        /// </summary>
        private int _pendingTickBusy;

        /// <summary>
        /// Shared by ReconcileAllAsync and DeepReconcileAsync, so only one of the two runs at a
        /// time; a second caller gets 0 at once instead of waiting.
        /// </summary>
        private int _reconcileBusy;

        private int _sizeHealBusy;

        /// <summary>
        /// MinValue makes the first activation pass the throttle.
        /// </summary>
        private DateTime _lastFocusReconcileUtc = DateTime.MinValue;
        private DispatcherTimer? _deepTimer;

        /// <summary>
        /// Raised after a pass has changed at least one game and saved; RaiseChanged delivers it on
        /// the window's dispatcher.
        /// </summary>
        public event System.Action? LibraryInstallStateChanged;

        public void Configure(MainWindow mainWindow, InstallStateProbe probe, UninstallService uninstallService)
        {
            _mainWindow = mainWindow;
            _probe = probe;
            _uninstallService = uninstallService;
        }

        /// <summary>
        /// Games are matched by reference, so marking the same object twice keeps the first
        /// MarkedUtc and the six-hour expiry counts from the first mark; a null game is ignored.
        /// </summary>
        public void MarkPendingInstall(GameData game)
        {
            if (game == null)
            {
                return;
            }

            lock (_pendingLock)
            {
                if (!_pending.Any(p => ReferenceEquals(p.Game, game)))
                {
                    _pending.Add(new PendingInstall { Game = game, MarkedUtc = DateTime.UtcNow });
                }
            }

            Start();
        }

        public void Start()
        {
            MainWindow? mw = _mainWindow;
            if (mw == null)
            {
                return;
            }

            try
            {
                // StartTimerCore always runs on the window's dispatcher thread, so _pendingTimer
                // is created, read and cleared only on that thread.
                if (mw.Dispatcher.CheckAccess())
                {
                    StartTimerCore();
                }
                else
                {
                    mw.Dispatcher.BeginInvoke((Action)StartTimerCore);
                }
            }
            catch
            {
            }
        }

        private void StartTimerCore()
        {
            try
            {
                // Repeated marks while polling share one timer.
                if (_pendingTimer != null)
                {
                    return;
                }

                _pendingTimer = UiTimer.Create(PendingPollInterval, DispatcherPriority.Normal);
                _pendingTimer.Tick += OnPendingTick;
                _pendingTimer.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unhooks and clears the timer so a later Start creates a fresh one; called from the tick
        /// while _pendingLock is held.
        /// </summary>
        private void StopTimerCore()
        {
            try
            {
                _pendingTimer?.Stop();
            }
            catch
            {
            }

            if (_pendingTimer != null)
            {
                _pendingTimer.Tick -= OnPendingTick;
                _pendingTimer = null;
            }
        }

        /// <summary>
        /// Async void timer handler: the outer catch keeps any exception from escaping onto the
        /// dispatcher.
        /// </summary>
        private async void OnPendingTick(object? sender, EventArgs e)
        {
            if (Interlocked.CompareExchange(ref _pendingTickBusy, 1, 0) != 0)
            {
                return;
            }

            try
            {
                InstallStateProbe? probe = _probe;
                MainWindow? mw = _mainWindow;
                if (probe == null || mw == null)
                {
                    return;
                }

                List<PendingInstall> snapshot;
                lock (_pendingLock)
                {
                    DateTime nowUtc = DateTime.UtcNow;
                    // Prunes expired entries before probing; for example, an entry marked 6 h 1
                    // min ago is dropped, one marked 5 h 59 min ago is probed.
                    _pending.RemoveAll(p => p.Game == null || nowUtc - p.MarkedUtc > PendingExpiry);
                    snapshot = _pending.ToList();
                    if (snapshot.Count == 0)
                    {
                        // Polling stops once nothing is pending; the next MarkPendingInstall
                        // starts it again.
                        StopTimerCore();
                        return;
                    }
                }

                // The tick runs on the dispatcher, so the Steam map is copied here and the pool
                // thread below reads only the copy.
                Dictionary<int, string> map = SnapshotSteamMap(mw);
                // Probing runs on the thread pool; a game whose probe throws or reports not
                // installed stays queued for the next tick.
                List<(PendingInstall, InstallProbeResult)> hits = await System.Threading.Tasks.Task.Run(() =>
                {
                    List<(PendingInstall, InstallProbeResult)> found = new();
                    foreach (PendingInstall p in snapshot)
                    {
                        try
                        {
                            InstallProbeResult r = probe.Probe(p.Game!, map);
                            if (r.IsInstalled)
                            {
                                found.Add((p, r));
                            }
                        }
                        catch
                        {
                        }
                    }

                    return found;
                });

                int flips = 0;
                foreach ((PendingInstall pending, InstallProbeResult result) in hits)
                {
                    try
                    {
                        // The await above resumes on the dispatcher, so flips touch the games on
                        // the UI thread. The entry is removed even when the flip changes nothing
                        // or throws, because the probe already reported the game installed.
                        if (FlipToInstalled(pending.Game!, result))
                        {
                            flips++;
                        }
                    }
                    catch
                    {
                    }

                    lock (_pendingLock)
                    {
                        _pending.RemoveAll(x => ReferenceEquals(x.Game, pending.Game));
                    }
                }

                // MarkPendingInstall may have queued more games during the await, so the timer
                // stops only if the queue is empty now.
                lock (_pendingLock)
                {
                    if (_pending.Count == 0)
                    {
                        StopTimerCore();
                    }
                }

                if (flips > 0)
                {
                    await SaveFlushAndNotifyAsync();
                }
            }
            catch
            {
            }
            finally
            {
                Interlocked.Exchange(ref _pendingTickBusy, 0);
            }
        }

        /// <summary>
        /// Checks every game in both directions and returns how many changed status; skipping, a
        /// concurrent run, an empty library or a failure all return 0.
        /// </summary>
        public async System.Threading.Tasks.Task<int> ReconcileAllAsync()
        {
            MainWindow? mw = _mainWindow;
            InstallStateProbe? probe = _probe;
            if (mw == null || probe == null)
            {
                return 0;
            }

            // Skipped while onboarding or an add flow is running, so a library that is still being
            // built is not probed.
            if (await IsBusyAddingAsync(mw))
            {
                try
                {
                    EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb(
                        "reconcile: skipped (onboarding/add in progress)");
                }
                catch
                {
                }

                return 0;
            }

            if (Interlocked.CompareExchange(ref _reconcileBusy, 1, 0) != 0)
            {
                return 0;
            }

            try
            {
                try
                {
                    EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb(
                        "reconcile: start (both-direction probe)");
                }
                catch
                {
                }

                try
                {
                    // The gate comes from App.Services; if it is registered and busy, wait up to
                    // BarrierWait, then go on whether it went idle, timed out or threw.
                    EvmeRen.Services.GameAdding.OwnedGamesReadinessGate? gate =
                        App.Services.GetService(typeof(EvmeRen.Services.GameAdding.OwnedGamesReadinessGate))
                            as EvmeRen.Services.GameAdding.OwnedGamesReadinessGate;
                    if (gate != null && !gate.IsIdle)
                    {
                        await gate.WaitUntilIdleAsync(BarrierWait).ConfigureAwait(false);
                    }
                }
                catch
                {
                }

                List<GameData> snapshot = new();
                Dictionary<int, string> map = new();
                try
                {
                    // After ConfigureAwait(false) this may be a pool thread, so the game list and
                    // Steam map are copied on the dispatcher.
                    await mw.Dispatcher.InvokeAsync(() =>
                    {
                        if (mw.ViewModel?.Games != null)
                        {
                            snapshot.AddRange(mw.ViewModel.Games);
                        }

                        map = SnapshotSteamMap(mw);
                    });
                }
                catch
                {
                }

                if (snapshot.Count == 0)
                {
                    return 0;
                }

                (List<(GameData, InstallProbeResult)>, List<GameData>) work =
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        List<(GameData, InstallProbeResult)> toInstall = new();
                        List<GameData> toUninstall = new();
                        foreach (GameData g in snapshot)
                        {
                            if (g == null)
                            {
                                continue;
                            }

                            try
                            {
                                // Only the status "INSTALLED" in any letter case counts as
                                // installed; every other status, null included, is probed for a
                                // new install.
                                bool currentlyInstalled =
                                    string.Equals(g.Status, "INSTALLED",
                                        StringComparison.OrdinalIgnoreCase);
                                if (!currentlyInstalled)
                                {
                                    InstallProbeResult r = probe.Probe(g, map);
                                    if (r.IsInstalled)
                                    {
                                        toInstall.Add((g, r));
                                    }
                                }
                                else
                                {
                                    // Only a definite Uninstalled result flips a game; any other
                                    // result leaves it marked installed.
                                    StillInstalledResult still = probe.ProbeStillInstalled(g, map);
                                    if (still == StillInstalledResult.Uninstalled)
                                    {
                                        toUninstall.Add(g);
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }

                        return (toInstall, toUninstall);
                    }).ConfigureAwait(false);

                // Item1 holds games to flip to installed with their probe results; Item2 holds
                // games to flip to uninstalled.
                if (work.Item1.Count == 0 && work.Item2.Count == 0)
                {
                    return 0;
                }

                int flips = 0;
                try
                {
                    // Flips change GameData objects taken from the view model's Games list, so
                    // they run on the dispatcher; flips is only touched inside this delegate.
                    await mw.Dispatcher.InvokeAsync(() =>
                    {
                        foreach ((GameData game, InstallProbeResult r) in work.Item1)
                        {
                            if (FlipToInstalled(game, r))
                            {
                                flips++;
                            }
                        }

                        foreach (GameData g in work.Item2)
                        {
                            if (FlipToUninstalled(g))
                            {
                                flips++;
                            }
                        }
                    });
                }
                catch
                {
                }

                if (flips > 0)
                {
                    await SaveFlushAndNotifyAsync().ConfigureAwait(false);
                }

                return flips;
            }
            catch
            {
                return 0;
            }
            finally
            {
                Interlocked.Exchange(ref _reconcileBusy, 0);
            }
        }

        /// <summary>
        /// For example, with the last start 20 s ago the call returns; at 31 s a reconcile starts.
        /// The timestamp is set before ReconcileAllAsync runs, so a run that then skips because
        /// another pass is busy still uses up the 30-second window.
        /// </summary>
        public void NotifyAppActivatedReconcile()
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                if (now - _lastFocusReconcileUtc < FocusReconcileThrottle)
                {
                    return;
                }

                _lastFocusReconcileUtc = now;
                _ = ReconcileAllAsync();
            }
            catch
            {
            }
        }

        public async System.Threading.Tasks.Task RunInitialSizeHealDeferredAsync()
        {
            try
            {
                await System.Threading.Tasks.Task.Delay(StartupSettleDelay).ConfigureAwait(false);
                await HealInstalledSizesAsync(false).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// With force false, installed games whose SizeBytes is positive and whose SizeInGB already
        /// equals FormatGb(SizeBytes) are skipped; with force true every installed game is measured
        /// again. Returns the number of games updated.
        /// </summary>
        public async System.Threading.Tasks.Task<int> HealInstalledSizesAsync(bool force)
        {
            MainWindow? mw = _mainWindow;
            InstallStateProbe? probe = _probe;
            if (mw == null || probe == null)
            {
                return 0;
            }

            if (await IsBusyAddingAsync(mw))
            {
                return 0;
            }

            if (Interlocked.CompareExchange(ref _sizeHealBusy, 1, 0) != 0)
            {
                return 0;
            }

            try
            {
                try
                {
                    EvmeRen.Services.GameAdding.OwnedGamesReadinessGate? gate =
                        App.Services.GetService(typeof(EvmeRen.Services.GameAdding.OwnedGamesReadinessGate))
                            as EvmeRen.Services.GameAdding.OwnedGamesReadinessGate;
                    if (gate != null && !gate.IsIdle)
                    {
                        await gate.WaitUntilIdleAsync(BarrierWait).ConfigureAwait(false);
                    }
                }
                catch
                {
                }

                List<GameData> snapshot = new();
                Dictionary<int, string> map = new();
                try
                {
                    await mw.Dispatcher.InvokeAsync(() =>
                    {
                        if (mw.ViewModel?.Games != null)
                        {
                            snapshot.AddRange(mw.ViewModel.Games);
                        }

                        map = SnapshotSteamMap(mw);
                    });
                }
                catch
                {
                }

                if (snapshot.Count == 0)
                {
                    return 0;
                }

                List<(GameData game, long bytes, string gbText)> updates =
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        List<(GameData game, long bytes, string gbText)> found = new();
                        foreach (GameData game in snapshot)
                        {
                            if (game == null)
                            {
                                continue;
                            }

                            try
                            {
                                if (!string.Equals(game.Status, "INSTALLED",
                                        StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }

                                if (!force && game.SizeBytes > 0
                                    && string.Equals(
                                        game.SizeInGB,
                                        InstalledGameSizeService.FormatGb(game.SizeBytes),
                                        StringComparison.Ordinal))
                                {
                                    continue;
                                }

                                long bytes = InstalledGameSizeService
                                    .MeasureInstalledBytes(game, probe, map);
                                // A size of zero or less counts as a failed measurement, and the
                                // stored size is kept.
                                if (bytes <= 0)
                                {
                                    continue;
                                }

                                string gbText = InstalledGameSizeService.FormatGb(bytes);
                                // A game whose measured bytes and text already match what is
                                // stored is left out, so an unchanged library causes no save.
                                if (game.SizeBytes == bytes
                                    && string.Equals(game.SizeInGB, gbText, StringComparison.Ordinal))
                                {
                                    continue;
                                }

                                found.Add((game, bytes, gbText));
                            }
                            catch
                            {
                            }
                        }

                        return found;
                    }).ConfigureAwait(false);

                if (updates.Count == 0)
                {
                    return 0;
                }

                try
                {
                    await mw.Dispatcher.InvokeAsync(() =>
                    {
                        foreach ((GameData game, long bytes, string gbText) in updates)
                        {
                            try
                            {
                                // Written on the dispatcher because the game objects come from the
                                // view model's list.
                                game.SizeBytes = bytes;
                                game.SizeInGB = gbText;
                            }
                            catch
                            {
                            }
                        }
                    });
                }
                catch
                {
                }

                // Saves and raises the change event whenever at least one size was written.
                await SaveFlushAndNotifyAsync().ConfigureAwait(false);
                return updates.Count;
            }
            catch
            {
                return 0;
            }
            finally
            {
                Interlocked.Exchange(ref _sizeHealBusy, 0);
            }
        }

        public async System.Threading.Tasks.Task RunInitialDeepReconcileDeferredAsync()
        {
            try
            {
                await System.Threading.Tasks.Task.Delay(StartupSettleDelay).ConfigureAwait(false);
                await DeepReconcileAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same dispatcher pattern as Start; the two-hour timer is created once and nothing in this
        /// class stops it.
        /// </summary>
        public void StartDeepReconcileSchedule()
        {
            MainWindow? mw = _mainWindow;
            if (mw == null)
            {
                return;
            }

            try
            {
                if (mw.Dispatcher.CheckAccess())
                {
                    StartDeepTimerCore();
                }
                else
                {
                    mw.Dispatcher.BeginInvoke((Action)StartDeepTimerCore);
                }
            }
            catch
            {
            }
        }

        private void StartDeepTimerCore()
        {
            try
            {
                if (_deepTimer != null)
                {
                    return;
                }

                _deepTimer = UiTimer.Create(DeepReconcileInterval, DispatcherPriority.Normal);
                _deepTimer.Tick += OnDeepTimerTick;
                _deepTimer.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fire and forget; DeepReconcileAsync catches its own failures and returns 0.
        /// </summary>
        private void OnDeepTimerTick(object? sender, EventArgs e)
        {
            _ = DeepReconcileAsync();
        }

        /// <summary>
        /// Only flips GOG games to installed, never to uninstalled, and does not wait on the
        /// readiness gate. It shares _reconcileBusy with ReconcileAllAsync, so it returns 0 while a
        /// normal reconcile runs.
        /// </summary>
        public async System.Threading.Tasks.Task<int> DeepReconcileAsync()
        {
            MainWindow? mw = _mainWindow;
            if (mw == null)
            {
                return 0;
            }

            if (await IsBusyAddingAsync(mw))
            {
                try
                {
                    EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb(
                        "deepReconcile: skipped (onboarding/add in progress)");
                }
                catch
                {
                }

                return 0;
            }

            if (Interlocked.CompareExchange(ref _reconcileBusy, 1, 0) != 0)
            {
                return 0;
            }

            try
            {
                try
                {
                    EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb(
                        "deepReconcile: start (deferred GOG all-drive sweep)");
                }
                catch
                {
                }

                List<GameData> snapshot = new();
                try
                {
                    await mw.Dispatcher.InvokeAsync(() =>
                    {
                        if (mw.ViewModel?.Games != null)
                        {
                            snapshot.AddRange(mw.ViewModel.Games);
                        }
                    });
                }
                catch
                {
                }

                if (snapshot.Count == 0)
                {
                    return 0;
                }

                // The sweep can only change GOG games that are not installed, so if none exist it
                // stops before building an importer. Platform is trimmed and compared in any
                // letter case.
                bool anyGogNotInstalled = snapshot.Any(g =>
                    g != null
                    && string.Equals((g.Platform ?? "").Trim(), "GOG", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase));
                if (!anyGogNotInstalled)
                {
                    return 0;
                }

                InstalledGamesCandidateImporter? importer = BuildImporter();
                if (importer == null)
                {
                    return 0;
                }

                // This GOGGameAdder is passed to the sweeper as the parser, separate from the one
                // BuildImporter gives the importer.
                GOGGameAdder gogParser = new GOGGameAdder(mw);
                // The sweep runs on the thread pool; its results are applied on the dispatcher
                // below through the same importer.
                List<(GameData game, GamesFolderCandidate candidate)> flipList =
                    await System.Threading.Tasks.Task.Run(() =>
                        GogMarkerSweeper.BuildGogFlipList(snapshot, importer, gogParser))
                    .ConfigureAwait(false);
                if (flipList.Count == 0)
                {
                    return 0;
                }

                int flips = 0;
                try
                {
                    await mw.Dispatcher.InvokeAsync(() =>
                    {
                        foreach ((GameData game, GamesFolderCandidate candidate) in flipList)
                        {
                            if (importer.FlipOwnedToInstalled(game, candidate))
                            {
                                flips++;
                            }
                        }
                    });
                }
                catch
                {
                }

                if (flips > 0)
                {
                    await SaveFlushAndNotifyAsync().ConfigureAwait(false);
                }

                return flips;
            }
            catch
            {
                return 0;
            }
            finally
            {
                Interlocked.Exchange(ref _reconcileBusy, 0);
            }
        }

        /// <summary>
        /// Returns true if the importer changed the game or an Xbox package family name was
        /// updated; null probe paths become empty strings in the candidate.
        /// </summary>
        private bool FlipToInstalled(GameData game, InstallProbeResult r)
        {
            if (game == null)
            {
                return false;
            }

            try
            {
                InstalledGamesCandidateImporter? importer = BuildImporter();
                if (importer == null)
                {
                    return false;
                }

                GamesFolderCandidate candidate = new GamesFolderCandidate
                {
                    FolderPath = r.FolderPath ?? "",
                    BestExePath = r.BestExePath ?? "",
                };
                bool changed = importer.FlipOwnedToInstalled(game, candidate);

                // A game counts as Xbox by flag or by platform text. A probed package family name
                // that differs from the stored one (both trimmed, compared in any letter case)
                // replaces it, trimmed.
                bool isXbox = game.IsXboxGame
                              || string.Equals(game.Platform, "Xbox", StringComparison.OrdinalIgnoreCase);
                if (isXbox && !string.IsNullOrWhiteSpace(r.PackageFamilyName)
                           && !string.Equals((game.PackageFamilyName ?? "").Trim(), r.PackageFamilyName.Trim(),
                               StringComparison.OrdinalIgnoreCase))
                {
                    game.PackageFamilyName = r.PackageFamilyName.Trim();
                    changed = true;
                }

                return changed;
            }
            catch
            {
                return false;
            }
        }

        private bool FlipToUninstalled(GameData game)
        {
            MainWindow? mw = _mainWindow;
            UninstallService? svc = _uninstallService;
            if (mw == null || svc == null || game == null)
            {
                return false;
            }

            try
            {
                // MarkUninstalledAsync is not awaited; true means the call started without
                // throwing, and the service is given SaveGamesAsync to save with.
                svc.MarkUninstalledAsync(game, mw.SaveGamesAsync);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a new importer per call and returns null if the window is unset,
        /// EvmeRenAccountStampProvider is not registered or construction throws. Callers treat null
        /// as "cannot flip". The sign-in predicate reads AuthViewModel each time it is called.
        /// </summary>
        private InstalledGamesCandidateImporter? BuildImporter()
        {
            MainWindow? mw = _mainWindow;
            if (mw == null)
            {
                return null;
            }

            try
            {
                EvmeRenAccountStampProvider? stampProvider =
                    App.Services.GetService(typeof(EvmeRenAccountStampProvider)) as EvmeRenAccountStampProvider;
                if (stampProvider == null)
                {
                    return null;
                }

                return new InstalledGamesCandidateImporter(
                    stampProvider,
                    new GOGGameAdder(mw),
                    p => PlatformSignInState.IsSignedIn(mw.AuthViewModel!, p));
            }
            catch
            {
                return null;
            }
        }

        private async System.Threading.Tasks.Task SaveFlushAndNotifyAsync()
        {
            MainWindow? mw = _mainWindow;
            if (mw == null)
            {
                return;
            }

            try
            {
                // InvokeAsync<Task> returns an operation whose result is the lambda's Task; the
                // first await gets that Task and the second waits for it. As a result,
                // RaiseChanged fires only after all three saves have finished.
                await await mw.Dispatcher.InvokeAsync<System.Threading.Tasks.Task>(async () =>
                {
                    // Each save has its own try, so a failed save does not skip the later ones,
                    // and the change event is still raised.
                    try
                    {
                        await mw.SaveGamesAsync();
                    }
                    catch
                    {
                    }

                    try
                    {
                        await mw.SaveHistoricalGamesAsync();
                    }
                    catch
                    {
                    }

                    try
                    {
                        await mw.FlushPendingSavesAsync();
                    }
                    catch
                    {
                    }
                });
                RaiseChanged();
            }
            catch
            {
            }
        }

        private void RaiseChanged()
        {
            MainWindow? mw = _mainWindow;
            try
            {
                // Raises the event in place on the dispatcher thread, or queues it there from any
                // other thread; with no window it is raised on the caller's thread.
                if (mw != null && !mw.Dispatcher.CheckAccess())
                {
                    mw.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        try
                        {
                            LibraryInstallStateChanged?.Invoke();
                        }
                        catch
                        {
                        }
                    }));
                }
                else
                {
                    LibraryInstallStateChanged?.Invoke();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the view model flags on the dispatcher; if that fails the result is false, so the
        /// pass goes ahead.
        /// </summary>
        private static async System.Threading.Tasks.Task<bool> IsBusyAddingAsync(MainWindow mw)
        {
            bool busy = false;
            try
            {
                await mw.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        MainViewModel? vm = mw.ViewModel;
                        busy = vm != null && (vm.IsContinueButtonVisible || vm.UnifiedAddInProgress || vm.IsAddingGames);
                    }
                    catch
                    {
                    }
                });
            }
            catch
            {
            }

            return busy;
        }

        private static Dictionary<int, string> SnapshotSteamMap(MainWindow mw)
        {
            try
            {
                // The copy gives pool threads a dictionary the window never changes; if copying
                // throws, probes run with an empty map.
                return new Dictionary<int, string>(mw.SteamAppIdToFolderMap);
            }
            catch
            {
                return new Dictionary<int, string>();
            }
        }

        /// <summary>
        /// Queue entry; Game is set when the entry is created, and MarkedUtc is when the game was
        /// first marked, used for the six-hour expiry.
        /// </summary>
        private sealed class PendingInstall
        {
            public GameData? Game;
            public DateTime MarkedUtc;
        }
    }
}
