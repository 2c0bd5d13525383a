using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Core;

namespace EvmeRen;

/// <summary>
/// The state App's pieces share: the main window and its start options, the level-up card
/// queue, the single-instance slot and the small payload readers.
/// </summary>
public partial class App
{
    // Built by ShowLauncherAfterStartup; read by the Loaded handler and the start-up continuation.
    private MainWindow mainWindow = null!;
    // Read from the window-start preferences when the main window is built.
    private bool startMinimizedToTaskicon;
    // The launcher opens at start only when asked for; no start path asks for it yet.
    private bool _showLauncherWindowOnStartup;

    // Level-up cards owed, in order; the lock guards the queue, the shown set and the showing flag.
    private static readonly object _levelUpToastLock = new();
    private static readonly Queue<PendingLevelUpCelebration> _levelUpToastQueue = new();
    private static readonly HashSet<int> _shownLevelUpLevels = new();
    private static bool _isShowingLevelUpToast;

    // Wall-clock start of this session, for the four-hour achievement.
    private static readonly DateTime _sessionStartTime = DateTime.Now;

    // 1 while a scan fold-in runs; swapped atomically so two fold-ins never overlap.
    private static int _foldInBusy;

    /// <summary>Marks a child window whose content has already been scaled once.</summary>
    public static readonly DependencyProperty ScaledProperty = DependencyProperty.RegisterAttached(
        "Scaled", typeof(bool), typeof(App), new PropertyMetadata(false));

    // Toasts of the companion's active state are held back until this time (UTC).
    private static DateTime _companionActiveToastsSuppressedUntilUtc = DateTime.MinValue;

    /// <summary>Holds back the companion's active-state toasts for the given span.</summary>
    internal static void SuppressCompanionActiveToastsFor(TimeSpan span)
    {
        var until = DateTime.UtcNow + span;
        if (until > _companionActiveToastsSuppressedUntilUtc) _companionActiveToastsSuppressedUntilUtc = until;
    }

    /// <summary>A string field of a pushed payload; empty when absent or not a string.</summary>
    private static string Jstr(JsonElement payload, string name)
    {
        try
        {
            if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var v))
            {
                if (v.ValueKind == JsonValueKind.String) return v.GetString() ?? string.Empty;
                if (v.ValueKind == JsonValueKind.Number) return v.GetRawText();
            }
        }
        catch { }
        return string.Empty;
    }

    /// <summary>An integer field of a pushed payload (a number or a numeric string); 0 when absent.</summary>
    private static int Jint(JsonElement payload, string name)
    {
        try
        {
            if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var v))
            {
                if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n)) return n;
                if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out int s)) return s;
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Claims the single-instance slot. A second start wakes the running instance, which brings
    /// its window forward, and returns false so this process ends.
    /// </summary>
    private bool AcquireSingleInstance()
    {
        string mutexName = ResolveMutexName();
        // A verify instance gets a show signal of its own, like its mutex.
        string signalName = ShowWindowSignalName + mutexName.Substring(Math.Min(MutexName.Length, mutexName.Length));
        try
        {
            _singleInstanceMutex = new Mutex(true, mutexName, out bool createdNew);
            if (!createdNew)
            {
                try
                {
                    using var running = EventWaitHandle.OpenExisting(signalName);
                    running.Set();
                }
                catch { }
                return false;
            }

            _showWindowSignal = new EventWaitHandle(false, EventResetMode.AutoReset, signalName);
            var listener = new Thread(() =>
            {
                while (true)
                {
                    try { _showWindowSignal.WaitOne(); }
                    catch { return; }
                    try { Current?.Dispatcher.BeginInvoke(new Action(BringMainWindowForward)); } catch { }
                }
            }) { IsBackground = true, Name = "SingleInstanceShowSignal" };
            listener.Start();
        }
        catch (Exception ex)
        {
            // Without named handles the start goes on as the only instance.
            CrashLogger.Breadcrumb($"single-instance slot unavailable (suppressed): {ex.Message}");
        }
        return true;
    }

    /// <summary>Shows, restores and raises the main window when a second start asks for it.</summary>
    private void BringMainWindowForward()
    {
        try
        {
            var window = MainWindow ?? mainWindow;
            if (window == null) return;
            if (!window.IsVisible) window.Show();
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            // 9 = SW_RESTORE.
            if (hwnd != IntPtr.Zero && IsIconic(hwnd)) ShowWindow(hwnd, 9);
            if (hwnd != IntPtr.Zero) SetForegroundWindow(hwnd);
            window.Activate();
        }
        catch { }
    }

    /// <summary>
    /// Adds the game folder a root holds: a Steam library's steamapps\common, a GOG Galaxy
    /// install's Games folder, or else the root itself. Each folder is added once.
    /// </summary>
    private static void AddDetectedGameDirectories(string root, List<string> detected)
    {
        if (string.IsNullOrWhiteSpace(root) || !System.IO.Directory.Exists(root)) return;
        string folder = root;
        string steamCommon = System.IO.Path.Combine(root, "steamapps", "common");
        string galaxyGames = System.IO.Path.Combine(root, "Games");
        if (System.IO.Directory.Exists(steamCommon)) folder = steamCommon;
        else if (System.IO.Directory.Exists(galaxyGames)) folder = galaxyGames;
        foreach (var known in detected)
            if (string.Equals(known, folder, StringComparison.OrdinalIgnoreCase)) return;
        detected.Add(folder);
    }

    /// <summary>
    /// Maps each Steam app id to its install folder, from the app manifests of every Steam
    /// library among the directories (a steamapps\common folder, or a library root).
    /// </summary>
    private static Dictionary<int, string> ParseSteamManifests(List<string> directories)
    {
        var map = new Dictionary<int, string>();
        foreach (var dir in directories)
        {
            try
            {
                string steamapps = string.Equals(System.IO.Path.GetFileName(dir.TrimEnd('\\', '/')), "common", StringComparison.OrdinalIgnoreCase)
                    ? System.IO.Path.GetDirectoryName(dir.TrimEnd('\\', '/')) ?? dir
                    : System.IO.Path.Combine(dir, "steamapps");
                if (!System.IO.Directory.Exists(steamapps)) continue;
                string common = System.IO.Path.Combine(steamapps, "common");
                foreach (var pair in EvmeRen.Services.Platform.SteamLibraryLocator.GetInstallDirToAppIdMap(steamapps))
                {
                    if (int.TryParse(pair.Value, out int appId) && !map.ContainsKey(appId))
                        map[appId] = System.IO.Path.Combine(common, pair.Key);
                }
            }
            catch { }
        }
        return map;
    }

    /// <summary>
    /// Start-up parts nothing else starts: child-window scaling, the reduced-effects optimizer,
    /// the one-time marker migration, the start-up hang watchdog and the session timer.
    /// </summary>
    private static void WireStartupParts()
    {
        try
        {
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnChildWindowLoaded));
        }
        catch (Exception ex) { CrashLogger.Breadcrumb($"child-window scaling hook (suppressed): {ex.Message}"); }
        try { PerformanceVisualOptimizer.Initialize(); }
        catch (Exception ex) { CrashLogger.Breadcrumb($"visual optimizer (suppressed): {ex.Message}"); }
        RunPR8KVMigration();
        StartupWatchdog.Arm();
        _sessionTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _sessionTimer.Tick += SessionTimer_Tick;
        _sessionTimer.Start();
    }

    /// <summary>Shows the changelog section of the given release in a message dialog.</summary>
    internal static async void TryShowReleaseNotesDialog(string version)
    {
        try
        {
            string? notes = await new UpdateService().FetchChangelogAsync(version, TimeSpan.FromSeconds(8));
            if (string.IsNullOrWhiteSpace(notes))
                notes = Helpers.Localization.LocalizationManager.Tr("Release notes are not available right now.");
            Views.MessageDialog.Show(notes,
                string.Format(Helpers.Localization.LocalizationManager.Tr("What's new in {0}"), version));
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb($"release notes dialog (suppressed): {ex.Message}");
        }
    }
}
