using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;
using EvmeRen.Controls;
using EvmeRen.Models;
using EvmeRen.Services.Data;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Security;
using EvmeRen.Services.Server;
using EvmeRen.Services.Career;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Diagnostics;
using Microsoft.Win32;
using StringComparison = System.StringComparison;

namespace EvmeRen;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : System.Windows.Application
{
    private static Mutex? _singleInstanceMutex;
    private const string MutexName = "Global\\EvmeRen_SingleInstance_A7F2C9E1";
    internal static volatile bool MainWindowEverShown = false;

    private static EventWaitHandle? _showWindowSignal;
    private const string ShowWindowSignalName = "Global\\EvmeRen_ShowWindow_A7F2C9E1";

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    // ---- Markered second instance for the verify scripts ----
    // A script that needs a second, independently-driven process writes a marker
    // file next to the exe before launching; an instance that sees the marker uses
    // its own mutex name so it gets a collision-free identity of its own.
    internal const string VerifyInstanceMarkerFile = "verify-instance.marker";
    private static bool ComputeIsIsolatedVerifyInstance()
    {
        try
        {
            // Any error reading the folder counts as no marker, so the normal single-instance name
            // is used.
            return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, VerifyInstanceMarkerFile));
        }
        catch
        {
            return false;
        }
    }
    private static string ResolveMutexName() =>
        SingleInstanceName.Resolve(MutexName, IsIsolatedVerifyInstance, AppDomain.CurrentDomain.BaseDirectory);

    private static int _psnTokenReadFailures;
    private const int MaxPsnTokenReadFailureBreadcrumbs = 5;

    /// <summary>Records a failed read of the stored PSN token; only the first few are logged.</summary>
    private static void NotePsnTokenReadFailure(string reason)
    {
        try
        {
            // Interlocked keeps the count exact across threads; only the first five failures are
            // logged so repeated failures do not flood the log.
            int failures = Interlocked.Increment(ref _psnTokenReadFailures);
            if (failures <= MaxPsnTokenReadFailureBreadcrumbs)
                CrashLogger.Breadcrumb($"PSN presence: could not read the stored token ({reason})");
        }
        catch { }
    }

    /// <summary>
    /// The program's service registry, created at the start of InitializeServicesAsync.
    /// </summary>
    public static ServiceLocator Services { get; private set; } = null!;

    /// <summary>Whether this process is a marker-isolated verify instance (read once).</summary>
    internal static bool IsIsolatedVerifyInstance { get; } = ComputeIsIsolatedVerifyInstance();

    /// <summary>
    /// Dismisses the loading window.
    /// </summary>
    public static System.Action? DismissLoadingWindow { get; set; }

    /// <summary>
    /// Access to the ActivationService for checking feature lock status.
    /// </summary>
    public static ActivationService? ActivationService { get; private set; }

    /// <summary>
    /// The remote feature-flag gate. Consumers treat null as "never suppress".
    /// </summary>
    public static RemoteFeatureGate? FeatureGate { get; private set; }
    /// <summary>
    /// Fires each time the application's <see cref="System.Windows.Application.MainWindow"/> is activated.
    /// </summary>
    public static event System.Action? MainWindowActivated;

    internal static void RaiseMainWindowActivated()
    {
        try { MainWindowActivated?.Invoke(); } catch { }
    }

    private static void WriteDebug(string message)
    {
    }

    /// <summary>One-time migration of the PR8KV marker file to the MG1PK marker.</summary>
    private static void RunPR8KVMigration()
    {
        try
        {
            string dataFolder = SettingsService.GetDataFolderPath();
            string oldMarkerPath = Path.Combine(dataFolder, "PR8KV.sysdat");
            string newMarkerPath = Path.Combine(dataFolder, "MG1PK.sysdat");
            try
            {
                string deletedMarkerPath = Path.Combine(dataFolder, "PR8KV.deleted");
                // Removed on every run, even when the migration has already happened.
                if (File.Exists(deletedMarkerPath)) File.Delete(deletedMarkerPath);
            }
            catch { }

            // The new marker's presence means the migration has already run, so later launches
            // stop here without touching either file.
            if (File.Exists(newMarkerPath)) return;
            if (File.Exists(oldMarkerPath)) File.Delete(oldMarkerPath);
            File.WriteAllText(newMarkerPath, EncryptionService.EncryptString(DateTime.UtcNow.ToString("O")));
        }
        catch { }
    }

    private static void WriteCrashLog(string source, Exception ex)
    {
    }

    // The level-up card currently being shown (or null). Mirrored to a file on every
    // queue change so a card that didn't get to show — the app quit mid-card, or a
    // game was running — is re-shown on the next launch instead of lost.
    private static PendingLevelUpCelebration? _showingLevelUp;
    private static int _levelUpOverlayWaits;
    private const int MaxLevelUpOverlayWaits = 15;
    private const int CriticalDictionaryCount = 12;

    private static BackgroundUpdateChecker? _backgroundUpdateChecker;

    /// <summary>
    /// Watches game folders for new executables.
    /// </summary>
    private static GameFolderWatcherService? _gameFolderWatcher;

    private static bool _foldInPlaceholderApplyQueued;
    private static (int, int)? _pendingFoldInPlaceholder;

    /// <summary>Writes the pending-level-ups file from the main queue + the card being shown.</summary>
    private static void PersistPendingLevelUps()
    {
        try
        {
            // Don't clobber the stored backlog with an empty queue before the boot
            // restore has read it.
            if (!_levelUpRestoreComplete) return;

            List<PendingLevelUpCelebration> snapshot;
            lock (_levelUpToastLock)
            {
                // The card on screen goes first so that, after a restart, it is re-shown ahead of
                // the ones still waiting behind it.
                snapshot = new List<PendingLevelUpCelebration>();
                if (_showingLevelUp != null) snapshot.Add(_showingLevelUp);
                snapshot.AddRange(_levelUpToastQueue);
            }
            PendingLevelUpStore.SaveAsync(snapshot);
        }
        catch (Exception ex) { CrashLogger.Breadcrumb($"PersistPendingLevelUps (suppressed): {ex.Message}"); }
    }

    /// <summary>Whether the pending level-ups file has been read (gates persisting).</summary>
    private static volatile bool _levelUpRestoreComplete = false;

    /// <summary>Re-queues level-up cards that were owed but never shown (boot).</summary>
    private static async System.Threading.Tasks.Task RestorePendingLevelUpsAsync()
    {
        try
        {
            var owed = await PendingLevelUpStore.LoadAsync();
            if (owed != null && owed.Count > 0)
            {
                lock (_levelUpToastLock)
                {
                    foreach (var item in owed)
                    {
                        if (item == null || item.NewLevel <= 0) continue;
                        // The level set doubles as the de-duplication key, so a level already
                        // queued or shown this session is dropped rather than shown twice.
                        if (!_shownLevelUpLevels.Add(item.NewLevel)) continue; // already queued/shown
                        _levelUpToastQueue.Enqueue(item);
                    }
                }
            }
        }
        catch (Exception ex) { CrashLogger.Breadcrumb($"RestorePendingLevelUps (suppressed): {ex.Message}"); }
        finally { _levelUpRestoreComplete = true; }
        // Runs after the finally has set the restore flag, so this write is not skipped; it also
        // rewrites the file without null entries, non-positive levels and duplicates.
        PersistPendingLevelUps();     // re-write (drops anything filtered out above)
        ProcessNextLevelUpToast();    // schedules its own retries until the overlay exists
    }

    /// <summary>Whether the user appears to be playing right now — launched games only.</summary>
    private static bool IsPlayingAGame()
    {
        try
        {
            var coordinator = Services?.GetService<EvmeRen.Services.Data.GameSessionCoordinator>();
            return coordinator != null && coordinator.RunningCount > 0;
        }
        catch { return false; }
    }

    private static void ProcessNextLevelUpToast()
    {
        lock (_levelUpToastLock)
        {
            if (_isShowingLevelUpToast || _levelUpToastQueue.Count == 0)
                return;
            // The flag is claimed under the lock before any slow work, so two callers cannot both
            // start showing a card; every early return below must clear it again or the queue
            // stalls for good.
            _isShowingLevelUpToast = true;
        }

        // The card is not dequeued here, so it stays both in memory and in the saved file while
        // the game runs.
        if (IsPlayingAGame())
        {
            // Played + closed: keep the card queued; it shows on the first
            // idle check after the game exits.
            lock (_levelUpToastLock) { _isShowingLevelUpToast = false; }
            WriteDebug("App.xaml.cs: level-up card held back — a game is running; it will show when the game closes");
            return;
        }

        var app = System.Windows.Application.Current;
        if (app == null)
        {
            lock (_levelUpToastLock) { _isShowingLevelUpToast = false; }
            return;
        }

        try
        {
            app.Dispatcher.Invoke(() =>
            {
                try
                {
                    LevelUpOverlay? overlay = LevelUpOverlay.Current ?? (System.Windows.Application.Current?.MainWindow as MainWindow)?.LevelUpOverlay;
                    if (overlay == null)
                    {
                        lock (_levelUpToastLock)
                        {
                            _isShowingLevelUpToast = false;
                        }

                        // Counts consecutive waits for the overlay; the first 15 retry every 2
                        // seconds, after that every 15 seconds, and the count resets once the
                        // overlay is found.
                        _levelUpOverlayWaits++;

                        var timer = new System.Windows.Threading.DispatcherTimer
                        {
                            // Retry normally, but once the wait is exhausted keep a STEADY slow
                            // retry rather than abandoning the card.
                            Interval = TimeSpan.FromSeconds(_levelUpOverlayWaits <= MaxLevelUpOverlayWaits ? 2 : 15)
                        };
                        timer.Tick += (s, e) =>
                        {
                            // One-shot timer: stopped before retrying so each wait schedules
                            // exactly one further attempt.
                            timer.Stop();
                            ProcessNextLevelUpToast();
                        };
                        timer.Start();
                        return;
                    }

                    _levelUpOverlayWaits = 0;

                    // Never stack a card over an open After Action Report — defer until it closes.
                    if (EvmeRen.Services.Career.AfterActionReportService.ReportPending)
                    {
                        lock (_levelUpToastLock) { _isShowingLevelUpToast = false; }
                        var aarWait = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(400) };
                        aarWait.Tick += (s, e) => { aarWait.Stop(); ProcessNextLevelUpToast(); };
                        aarWait.Start();
                        return;
                    }

                    PendingLevelUpCelebration levelArgs;
                    lock (_levelUpToastLock)
                    {
                        // The queue is checked again here because it may have been drained between
                        // the first check and this dispatcher callback.
                        if (_levelUpToastQueue.Count == 0)
                        {
                            _isShowingLevelUpToast = false;
                            return;
                        }

                        levelArgs = _levelUpToastQueue.Dequeue();
                        // Recorded as showing in the same lock as the dequeue, so a save in
                        // between still includes the card and it is not lost if the app quits
                        // mid-card.
                        _showingLevelUp = levelArgs;
                    }
                    PersistPendingLevelUps();
                    WriteDebug($"App.xaml.cs: Showing level-up card for Level {levelArgs.NewLevel}");

                    System.EventHandler? onClosed = null;
                    // Detaches itself on the first close so a later card's show does not also run
                    // this handler.
                    onClosed = (s, e) =>
                    {
                        overlay.Closed -= onClosed!;

                        lock (_levelUpToastLock)
                        {
                            _showingLevelUp = null;
                            _isShowingLevelUpToast = false;
                        }
                        PersistPendingLevelUps();

                        EvmeRen.Services.Core.PopupTrafficController.ReleaseTurn("LevelUp");
                        ProcessNextLevelUpToast();
                    };
                    // A separate local is captured for the deferred show callback, which may run
                    // after this method has returned.
                    var levelArgsLocal = levelArgs;
                    EvmeRen.Services.Core.PopupTrafficController.RequestTurn(
                        "LevelUp",
                        () =>
                        {
                            try
                            {
                                // Subscribed right before showing so the close handler only ever
                                // pairs with a card that was actually shown.
                                overlay.Closed += onClosed!;
                                overlay.Show(levelArgsLocal.NewLevel, levelArgsLocal.CreditsAwarded,
                                             levelArgsLocal.GameScoreAwarded);
                            }
                            catch (Exception ex)
                            {
                                CrashLogger.Breadcrumb($"level-up card show (suppressed): {ex.Message}");
                                try { overlay.Closed -= onClosed!; } catch { }
                                lock (_levelUpToastLock)
                                {
                                    // On a failed show the card goes to the back of the queue
                                    // rather than being dropped, and the turn is released so other
                                    // popups are not blocked.
                                    if (_showingLevelUp != null) _levelUpToastQueue.Enqueue(_showingLevelUp);
                                    _showingLevelUp = null;
                                    _isShowingLevelUpToast = false;
                                }
                                PersistPendingLevelUps();
                                EvmeRen.Services.Core.PopupTrafficController.ReleaseTurn("LevelUp");
                            }
                        },
                        () => EvmeRen.Services.Platform.WindowRegistry.HasAnyOpenPopup(),
                        true);
                }
                catch (Exception ex)
                {
                    CrashLogger.Breadcrumb($"level-up card show (suppressed): {ex.Message}");
                    lock (_levelUpToastLock)
                    {
                        // Same recovery as a failed show: the card is re-queued and saved so it is
                        // retried later or after a restart.
                        if (_showingLevelUp != null) _levelUpToastQueue.Enqueue(_showingLevelUp);
                        _showingLevelUp = null;
                        _isShowingLevelUpToast = false;
                    }
                    PersistPendingLevelUps();
                }
            });
        }
        catch (Exception ex)
        {
            lock (_levelUpToastLock) { _isShowingLevelUpToast = false; }
            CrashLogger.Breadcrumb($"level-up dispatch (suppressed): {ex.Message}");
        }
    }

    private static System.Windows.Threading.DispatcherTimer? _sessionTimer;

    private static void SessionTimer_Tick(object? sender, EventArgs e)
    {
        try
        {
            // Wall-clock hours since the session start; after four hours the achievement fires
            // once and the timer stops, so it is not fired again.
            if ((DateTime.Now - _sessionStartTime).TotalHours >= 4)
            {
                var achievementEngine = Services.GetService<AchievementEngine>();
                if (achievementEngine != null)
                {
                    System.Threading.Tasks.Task.Run(async () => 
                    {
                        await achievementEngine.TriggerAchievementAsync("MARATHON_SESSION");
                    });
                }
                _sessionTimer?.Stop();
            }
        }
        catch (System.Exception ex)
        {
            WriteDebug("SessionTimer_Tick error: " + ex.Message);
        }
    }
    public App()
    {
        // Open the per-session lifecycle log FIRST, before anything else.
        SessionLifecycleLogger.Initialize();

        AppDomain.CurrentDomain.UnhandledException += (s, args) =>
        {
            CrashLogger.LogFatal("AppDomain.UnhandledException", args.ExceptionObject as Exception, args.IsTerminating);
            // Only a terminating crash before the main window ever appeared triggers the relaunch,
            // and never for a verify instance, so test copies are not restarted.
            if (args.IsTerminating && !MainWindowEverShown && !IsIsolatedVerifyInstance)
            {
                try
                {
                    if (StartupRecovery.TryRelaunchOnce())
                        CrashLogger.Breadcrumb("Fatal crash before the main window was ever shown — relaunching once automatically");
                }
                catch { }
            }
        };
    }
}
