using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.Linq;
using WpfColor = System.Windows.Media.Color;
using System.Security.Cryptography;
using System.Resources;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfImage = System.Windows.Controls.Image;
using WpfMessageBox = System.Windows.MessageBox;
using WpfCanvas = System.Windows.Controls.Canvas;
using WindowsPoint = System.Windows.Point;
using WpfCursors = System.Windows.Input.Cursors;
using WpfColors = System.Windows.Media.Colors;
using DrawingSize = System.Drawing.Size;
using DrawingImage = System.Drawing.Image;
using SecurityCryptography = System.Security.Cryptography;
using EvmeRen.Models.Platform;
using EvmeRen.Services;
using EvmeRen.ViewModels;
using EvmeRen.Controls;
using EvmeRen.Resources;
using EvmeRen.Helpers.Localization;
using EvmeRen;
using EvmeRen.Resources.Converters;
using Render = System.Windows.Media.RenderOptions;
using TextRenderingMode = System.Windows.Media.TextRenderingMode;
using GameData = EvmeRen.Models.GameData;
using GameImageManager = EvmeRen.Services.Platform.GameImageManager;
using HttpClientService = EvmeRen.Services.Core.HttpClientService;
using NotificationService = EvmeRen.Services.Social.NotificationService;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using SettingsService = EvmeRen.Services.Core.SettingsService;
using SteamManager = EvmeRen.Services.Platform.SteamManager;
using Stopwatch = System.Diagnostics.Stopwatch;
using Timer = System.Timers.Timer;
using UpdateService = EvmeRen.Services.Core.UpdateService;
using Visibility = System.Windows.Visibility;
using WindowState = System.Windows.WindowState;

namespace EvmeRen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the work area (the monitor minus the taskbar) of the monitor under a point given
        /// in WPF units, as a Rect in WPF units. Placement code can then clamp a window to the
        /// screen it will actually appear on.
        /// </summary>
        private Rect GetWorkAreaForWpfPoint(double wpfX, double wpfY)
        {
            try
            {
                var source = PresentationSource.FromVisual(this);
                double dpiX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
                double dpiY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;
                // A zero or negative scale would divide by zero or flip signs below, so it is
                // treated as 100%.
                if (dpiX <= 0) dpiX = 1.0;
                if (dpiY <= 0) dpiY = 1.0;

                // WPF works in device-independent units and MonitorFromPoint in physical pixels,
                // so the point is scaled up by the DPI factor first. At 150% scale, a WPF point of
                // (1000, 400) becomes pixel (1500, 600).
                var pt = new NATIVEPOINT { X = (int)(wpfX * dpiX), Y = (int)(wpfY * dpiY) };
                // MONITOR_DEFAULTTONEAREST always returns a monitor, even for a point between or
                // outside all screens, so a saved position that is now off-screen still maps to a
                // real work area.
                var hMon = MonitorFromPoint(pt, MONITOR_DEFAULTTONEAREST);
                var mi = new NATIVEMONITORINFO { cbSize = (uint)Marshal.SizeOf(typeof(NATIVEMONITORINFO)) };
                if (GetMonitorInfo(hMon, ref mi))
                {
                    // The work area is converted back to WPF units. At 150% scale, a 2560x1400
                    // pixel work area comes out as about 1706.7x933.3 units.
                    return new Rect(
                        mi.rcWork.Left / dpiX,
                        mi.rcWork.Top / dpiY,
                        (mi.rcWork.Right - mi.rcWork.Left) / dpiX,
                        (mi.rcWork.Bottom - mi.rcWork.Top) / dpiY);
                }
            }
            catch { }
            // If the window has no presentation source yet or the monitor query fails, this falls
            // back to the primary monitor's work area.
            return SystemParameters.WorkArea;
        }

        // IMPORTANT: Do NOT assign to WindowState here.
        protected override void OnSourceInitialized(EventArgs e)
        {
            // The base call has to run first so the HWND exists before the handle is read and the
            // hook is attached.
            base.OnSourceInitialized(e);

            // This runs before the hook and the placement restore, so it applies even if the hook
            // install below exits early.
            EvmeRen.Helpers.VerifyInstanceWindowCloak.ApplyIfVerifyInstance(this);

            try
            {
                // Only add the Maximize hook once
                if (_maximizeHookInstalled) return;

                // OnSourceInitialized can run again, and a second AddHook would make every
                // WM_GETMINMAXINFO be answered twice. The flag is only set once the hook is
                // actually attached, so a failed attempt can try again later.
                var hwnd = new WindowInteropHelper(this).Handle;
                var src = HwndSource.FromHwnd(hwnd);
                if (src != null)
                {
                    src.AddHook(MaximizeMonitorHook);
                    _maximizeHookInstalled = true;
                }
            }
            catch { }

            // The saved placement is restored only after the hook is in place. A restore to a
            // maximized state therefore already gets the monitor-sized bounds from
            // AnswerGetMinMaxInfo.
            RestoreSavedPlacement();
            HookGameplayRenderGuard();
        }

        /// <summary>
        /// Window procedure hook. It answers WM_GETMINMAXINFO itself and scales the content ahead
        /// of time on WM_WINDOWPOSCHANGED. It always returns zero, and only the min/max message is
        /// marked handled, so position changes still reach WPF's own processing.
        /// </summary>
        private nint MaximizeMonitorHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            // WM_GETMINMAXINFO - explicit monitor bounds for Maximize
            if (msg == 0x0024)
            {
                try
                {
                    // handled is set only after the struct has been written back. If the answer
                    // throws, Windows' default max size is still used.
                    AnswerGetMinMaxInfo(hwnd, lParam);
                    handled = true;
                }
                catch { }
            }
            // WM_WINDOWPOSCHANGED - re-apply scaling for the new window size
            else if (msg == 0x0047)
            {
                // This scales for the new size as soon as the OS reports it, before WPF's layout
                // catches up, so the content does not draw for a frame at the old scale.
                try { PreApplyScalingForIncomingSize(hwnd); }
                catch { }
            }
            return IntPtr.Zero;
        }

        // User-initiated un-minimize does not fire StateChanged, so the
        // RenderTransform set before minimize leaks through and the UI
        // renders small in the DPI-enlarged window. Re-apply on dispatcher
        // so layout measure pass has run by the time we set the scale matrix.
        private void RestoreContentScaleAfterMinimize()
        {
            try
            {
                // This is checked twice, here and inside the callback, because the window can be
                // minimized again between queueing the callback and running it.
                if (WindowState == WindowState.Minimized) return;
                if (RootScaleTransform == null) return;
                // Loaded priority runs after the layout pass, so ApplyScaling sees the restored
                // ActualWidth/ActualHeight and not the minimized size.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (WindowState == WindowState.Minimized) return;
                        if (RootScaleTransform == null) return;
                        Services.Core.ResolutionScalingService.ApplyScaling(this, RootScaleTransform);
                    }
                    catch { }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch { }
        }

        /// <summary>
        /// Works out the content scale from the window's real physical rectangle in a
        /// WM_WINDOWPOSCHANGED notification. Iconic windows, empty rectangles and shrink-to-tiny
        /// transients are ignored.
        /// </summary>
        private void PreApplyScalingForIncomingSize(nint hwnd)
        {
            if (hwnd == IntPtr.Zero) return;
            if (RootScaleTransform == null) return;
            // A minimized window has a tiny rectangle that sits off-screen. Scaling to that
            // rectangle would shrink the UI, and the shrink would leak through on restore.
            if (IsIconic(hwnd)) return;

            if (!GetWindowRect(hwnd, out var r)) return;
            double physW = r.Right - r.Left;
            double physH = r.Bottom - r.Top;
            if (physW <= 0 || physH <= 0) return;

            // Floor guard: skip transient shrink notifications (minimize / DWM
            // snap / layout pass). Real user resizes remain well above the floor.
            double minW = double.IsNaN(MinWidth)  || MinWidth  <= 0 ? 320 : MinWidth;
            double minH = double.IsNaN(MinHeight) || MinHeight <= 0 ? 240 : MinHeight;
            GetDeviceScale(out double dpiX, out double dpiY);
            if (physW / dpiX < minW * 0.5 || physH / dpiY < minH * 0.5) return;

            // The device scale is read a second time, so the conversion uses whatever scale holds
            // right before sizing.
            GetDeviceScale(out double dpiX2, out double dpiY2);
            double incomingWidth  = physW / dpiX2;
            double incomingHeight = physH / dpiY2;
            // The width and height are clamped to MaxWidth/MaxHeight only when those are real
            // positive limits. MaxWidth defaults to Infinity, and Infinity is skipped.
            if (!double.IsNaN(MaxWidth)  && !double.IsInfinity(MaxWidth)  && MaxWidth  > 0 && incomingWidth  > MaxWidth)  incomingWidth  = MaxWidth;
            if (!double.IsNaN(MaxHeight) && !double.IsInfinity(MaxHeight) && MaxHeight > 0 && incomingHeight > MaxHeight) incomingHeight = MaxHeight;
            Services.Core.ResolutionScalingService.ApplyScalingForSize(this, RootScaleTransform, incomingWidth, incomingHeight);
        }

        /// <summary>
        /// Fills the MINMAXINFO that lParam points to, so maximize covers the whole monitor the
        /// window is on. ptMaxPosition is relative to that monitor's origin, which is why it is 0,0
        /// and not the monitor's screen coordinates.
        /// </summary>
        private void AnswerGetMinMaxInfo(nint hwnd, nint lParam)
        {
            var hMon = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            if (hMon == IntPtr.Zero) return;
            var mi = new NATIVEMONITORINFO { cbSize = (uint)Marshal.SizeOf(typeof(NATIVEMONITORINFO)) };
            if (!GetMonitorInfo(hMon, ref mi)) return;
            // rcMonitor is used instead of rcWork, so a maximized window covers the taskbar area
            // too.
            var mon = mi.rcMonitor;
            var mmi = Marshal.PtrToStructure<NATIVEMINMAXINFO>(lParam);
            mmi.ptMaxPosition.X = 0;
            mmi.ptMaxPosition.Y = 0;
            mmi.ptMaxSize.X = mon.Right - mon.Left;
            mmi.ptMaxSize.Y = mon.Bottom - mon.Top;
            // The max track size is capped at the monitor size, so the user cannot drag the window
            // larger than the current monitor.
            mmi.ptMaxTrackSize.X = mon.Right - mon.Left;
            mmi.ptMaxTrackSize.Y = mon.Bottom - mon.Top;
            // The edited struct has to be copied back into the OS-owned buffer, because
            // PtrToStructure returns a copy. fDeleteOld is false because the buffer belongs to
            // Windows.
            Marshal.StructureToPtr(mmi, lParam, false);
        }

        /// <summary>
        /// Scales container positions.
        /// Implementation lives in EvmeRen.Services.Core.WindowManagementService.
        /// </summary>
        public void ScaleContainerPositions()
        {
            EvmeRen.Services.Core.WindowManagementService.ScaleContainerPositions(
                this,
                SearchBoxContainer, GamesListContainer, GameDetailsMiddleColumn,
                GameDetailContainer, StatsColumn, null,
                BaseDesignWidth, BaseDesignHeight, _basePositions);
        }

        public System.Windows.Thickness DynamicBorderThickness
        {
            get => (System.Windows.Thickness)GetValue(DynamicBorderThicknessProperty);
            set => SetValue(DynamicBorderThicknessProperty, value);
        }

        public string GameScoreDisplayText
        {
            get => (string)GetValue(GameScoreDisplayTextProperty);
            set => SetValue(GameScoreDisplayTextProperty, value);
        }

        public string WalletDisplayText
        {
            get => (string)GetValue(WalletDisplayTextProperty);
            set => SetValue(WalletDisplayTextProperty, value);
        }

        public string UserLevelDisplayText
        {
            get => (string)GetValue(UserLevelDisplayTextProperty);
            set => SetValue(UserLevelDisplayTextProperty, value);
        }

        public string EvmeRenAccountName
        {
            get => (string)GetValue(EvmeRenAccountNameProperty);
            set => SetValue(EvmeRenAccountNameProperty, value);
        }

        public double AvatarOpacity
        {
            get => (double)GetValue(AvatarOpacityProperty);
            set => SetValue(AvatarOpacityProperty, value);
        }

        public ImageSource EvmeRenAvatarSource
        {
            get => (ImageSource)GetValue(EvmeRenAvatarSourceProperty);
            set => SetValue(EvmeRenAvatarSourceProperty, value);
        }

        public static event EventHandler<string> GameScoreDisplayTextChanged;
        public static event EventHandler<string> WalletDisplayTextChanged;
        public static event EventHandler<string> UserLevelDisplayTextChanged;

        private static void OnGameScoreDisplayTextChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // A null new value is reported as "0 GS", so subscribers always get a string.
            if (d is MainWindow mw) GameScoreDisplayTextChanged?.Invoke(mw, e.NewValue as string ?? "0 GS");
        }

        private static void OnWalletDisplayTextChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // A null value is reported as "0 CR", the same way as the score text.
            if (d is MainWindow mw) WalletDisplayTextChanged?.Invoke(mw, e.NewValue as string ?? "0 CR");
        }

        private static void OnUserLevelDisplayTextChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (d is not MainWindow mw) return;
            // The level color is updated before listeners are told, so anything reacting to the
            // event sees the bar already recolored.
            mw.ApplyAccountBarLevelMetal(e.NewValue as string);
            UserLevelDisplayTextChanged?.Invoke(mw, e.NewValue as string ?? "1");
        }

        internal void ApplyAccountBarLevelMetal(string? levelText)
        {
            // A property change can arrive before InitializeComponent has created the named
            // element, so a null element is skipped.
            if (AccountLevelText == null) return;
            AccountLevelText.Foreground = EvmeRen.Resources.Converters.LevelMetalBrushConverter.BrushForLevel(
                EvmeRen.Resources.Converters.LevelMetalBrushConverter.LevelFromText(levelText), true);
        }

        /// <summary>
        /// When RootCanvas is missing, a new detached Grid is returned on every call. Changes made
        /// to it affect nothing on screen.
        /// </summary>
        public System.Windows.Controls.Grid MainContentGrid => RootCanvas ?? new System.Windows.Controls.Grid();

        /// <summary>
        /// Fill the account name from the local account cache.
        /// </summary>
        private void LoadEvmeRenAccountFromCache()
        {
            try
            {
                var acct = new EvmeRen.Services.Core.EvmeRenAccountService().Load();
                // A cached account with a blank username leaves the current name as it is and does
                // not clear it.
                if (acct != null && !string.IsNullOrWhiteSpace(acct.Username))
                    EvmeRenAccountName = acct.Username;
            }
            catch { }
        }

        // Rate-limit for the playtime report push.
        private System.DateTime _lastPlaytimeReportRequestUtc = System.DateTime.MinValue;
        private readonly object _playtimeReportGate = new object();

        // Rate-limit for the achievement-state push.
        private System.DateTime _lastAchievementReportRequestUtc = System.DateTime.MinValue;
        private readonly object _achievementReportGate = new object();
        
        // Backlog image loading
        private List<string> _backlogImageCandidates = new List<string>();
        private int _backlogImageIndex = -1;

        // Per-page tours shown this session
        private readonly HashSet<string> _pageToursShownThisSession = new();

        // ── Compact-mode saved geometry (mirrors _saved* but compact-specific) ──
        private double _compactSavedWidth = double.NaN;
        private double _compactSavedHeight = double.NaN;
        private double _compactSavedLeft = double.NaN;
        private double _compactSavedTop = double.NaN;

        // Edit-mode bookkeeping: pending new descriptions keyed by game path.
        private readonly Dictionary<string, PendingDescriptionEdit> _pendingDescriptionEdits
            = new Dictionary<string, PendingDescriptionEdit>(StringComparer.Ordinal);

        // Index into the detail hero's shown screenshot list, so each detail open
        // shows a different set than the last (-1 until the first build lands).
        private int _detailImagesShownCount = -1;

        // ---- DETAIL HERO ROTATING VIDEO REEL ---------------------------
        private readonly List<string> _heroReelPaths = new List<string>();
        private readonly Dictionary<int, System.Windows.Media.Imaging.BitmapImage> _heroReelBitmaps = new Dictionary<int, System.Windows.Media.Imaging.BitmapImage>();
        private int _heroReelIndex = -1;
        // Picker state: the videos seen for the selected game, in display
        // order, with the player's current choice and per-kind preview
        // bitmaps. Rebuilt when the game changes or a fetch finishes.
        private List<EvmeRen.Models.Pulse.HeroVideoOption> _heroVideoPickerOptions = new List<EvmeRen.Models.Pulse.HeroVideoOption>();
        // Every kind we know was offered for the selected game, across all
        // fetches it's accumulated from (not just the latest per-kind URL).
        private readonly Dictionary<EvmeRen.Models.Pulse.PulseVideoKind, EvmeRen.Models.Pulse.PulseGameVideo> _detailHeroKnownVideoKinds = new Dictionary<EvmeRen.Models.Pulse.PulseVideoKind, EvmeRen.Models.Pulse.PulseGameVideo>();

        public ViewModels.MainViewModel ViewModel { get; set; } = new ViewModels.MainViewModel();
        
        // Multi-platform Auth ViewModel for Login page
        public EvmeRen.ViewModels.MultiPlatformAuthViewModel AuthViewModel { get; } = new EvmeRen.ViewModels.MultiPlatformAuthViewModel();

        // Resume state file paths (in AppData\Roaming\EvmeRen)
        internal string GOGResumeStateFilePath = System.IO.Path.Combine(EvmeRen.Services.Core.SettingsService.GetDataFolderPath(), "rsm170.sysdat");
        internal string GOGResumeArrayFilePath = System.IO.Path.Combine(EvmeRen.Services.Core.SettingsService.GetDataFolderPath(), "rsm171.sysdat");
        
        private readonly
        Dictionary<string, (double Left, double Top, double Width, double Height)> _basePositions =
            new()
            {
                { "PCGamesMainContainer", (15, 110, 1920+250, 1099+0) }
            };
        
        // Track child window offsets for maintaining relative position during dragging
        internal Dictionary<Window, Point> _childWindowOffsets = new Dictionary<Window, Point>();
        
        // ============================================
        // THREAD SAFETY & ORCHESTRATION
        // ============================================
        private readonly object _saveLock = new object();
        // Coalesces the fire-and-forget settings flushes: dirty settings are written
        // once a little after a burst goes quiet, instead of on every call.
        private readonly EvmeRen.Services.Data.SaveCoalescerService _saveCoalescer = new EvmeRen.Services.Data.SaveCoalescerService(750);
        
        // Folder size monitoring (instead of count)
        private System.Collections.Generic.Dictionary<string, DateTime> pendingFolders = new System.Collections.Generic.Dictionary<string, DateTime>(); // folder path -> cooldown expiry
        private System.Collections.Generic.Dictionary<string, long> folderSizes = new System.Collections.Generic.Dictionary<string, long>(); // folder path -> last known size in bytes
        private System.Collections.Generic.Dictionary<string, System.Windows.Threading.DispatcherTimer> folderMonitoringTimers = new System.Collections.Generic.Dictionary<string, System.Windows.Threading.DispatcherTimer>(); // folder path -> timer
        
        // Preload optimization fields
        private bool _isPreloaded = false;
        private bool _isDownloadingAdditionalImages = false;
        private int _expectedTotalGames = 0;
        
        // Steam progress tracking
        internal Models.SteamProgressState _steamProgressState = new Models.SteamProgressState();
        internal GameImageManager _gameImageManager = new GameImageManager();
        
        // Backlog ViewModel for two-way data binding
        private ViewModels.BacklogViewModel _backlogViewModel = new ViewModels.BacklogViewModel();
        private Dictionary<FrameworkElement, Visibility> _savedVisibilityStates = new Dictionary<FrameworkElement, Visibility>();

        public Dictionary<int, string> SteamAppIdToFolderMap = new Dictionary<int, string>();
        
        // Flag to navigate to Games page after first game is added (when coming from welcome banner)
        internal bool _shouldNavigateOnFirstGameAdd = false;
        // Guard so PerformResumeCheck only takes effect once per launch.
        internal bool _resumeCheckCompleted = false;
        // Track the page before minimize to restore correct content
        private string _previousPage = "HOME";
        
        // Fullscreen toggle state
        private WindowState _previousWindowState = WindowState.Normal;
        private WindowStyle _previousWindowStyle = WindowStyle.SingleBorderWindow;
        // Saved normal-window geometry for floating windows.
        private double _savedNormalLeft = double.NaN;
        private double _savedNormalTop = double.NaN;
        private double _savedNormalWidth = double.NaN;
        private double _savedNormalHeight = double.NaN;

        // Lets OnStateChanged tell "minimize ended" (Minimized -> Normal) from
        // other state changes.
        private WindowState _lastObservedWindowState = WindowState.Normal;
        internal bool _isFullScreen = false;

        // Launch cancellation flag - set when user clicks Cancel during cooldown
        internal bool _launchCancelled = false;

        // Force exit flag - bypasses confirmation dialog when set to true
        private bool _forceExit = false;
        
        // Track which container currently has focus
        private FrameworkElement _focusedContainer = null;

        // Countdown for detail page game close overlay
        private readonly ConcurrentDictionary<string, int> _gameCloseSecondsRemaining = new(StringComparer.OrdinalIgnoreCase);

        // Prevent saving settings during initialization
        internal bool _isInitializationComplete = false;
        // Preloaded banner images cache for instant display after auth
        private readonly List<BitmapImage> _preloadedBanners = new List<BitmapImage>();

        // Dynamic key bindings for quick navigation
        private readonly List<KeyBinding> _dynamicKeyBindings = new List<KeyBinding>();

        // Idle indicator tracking
        private DateTime _lastUserInputUtc = DateTime.MinValue;

        // Throttle for leaderboard pushes, so a burst of changes lands as one
        // push instead of many.
        private DateTime _lastLeaderboardPushUtc = DateTime.MinValue;
        private readonly object _leaderboardPushGate = new object();

        // Per-platform "tokens are already fresh" timestamps.
        private DateTime _epicTokenRefreshedAt = DateTime.MinValue;
        private DateTime _gogTokenRefreshedAt = DateTime.MinValue;
        private DateTime _xboxTokenRefreshedAt = DateTime.MinValue;
        private DateTime _psnLibraryReadAt = DateTime.MinValue;

        // Per-external-account freshness, keyed by account id.
        private readonly Dictionary<string, DateTime> _epicAcctRefreshedAt =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _gogAcctRefreshedAt =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _xboxAcctRefreshedAt =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);


        // GOG Galaxy credentials.
        private string _gogGalaxyToken = string.Empty;
        private string _gogGalaxyUserId = string.Empty;
        private DateTime _gogGalaxyRefreshedUtc = DateTime.MinValue;
        private readonly SemaphoreSlim _gogGalaxyGate = new SemaphoreSlim(1, 1);

        // Metacritic score readback, owned by MainWindow for the app session.
        private readonly EvmeRen.Services.Platform.MetacriticScoreRefresher _metacriticRefresher
            = new EvmeRen.Services.Platform.MetacriticScoreRefresher();

        private DateTime _lastSilentCredPullUtc = DateTime.MinValue;


        // ======================================================================
        // IMAGE LIFECYCLE CONTROL - SINGLE SOURCE OF TRUTH
        // Crossfades happen on actual page TRANSITIONS.
        // ======================================================================
        private string _imageLifecycleLastPage = "HOME";

        // ============================================================
        // NAV BUTTON REORDERING
        // ============================================================
        private readonly List<Button> _navReorderButtons = new List<Button>();
        private readonly List<string> _defaultTabOrder = new List<string>();

        // ============================================================
        // PAGE ART LOADED ENTRANCE
        // ============================================================
        private readonly Dictionary<FrameworkElement, double> _pageArtNaturalOpacity = new();

        // Per-game NAG paywalls, keyed by GameId.
        private readonly Dictionary<string, EvmeRen.Controls.PaywallOverlay> _activeNagPaywalls = new();

        // Throttle for detail-page rebuilds (ResetDetailPanelToEmpty + PopulateDetailPanel + LoadMissingMetadata).
        // Inner LayoutUpdated listeners call the heavy reset path on every pixel of width change.
        // We coalesce a burst of fires (e.g. a GridSplitter drag) into a single trailing rebuild.
        private DateTime _lastDetailBuildUtc = DateTime.MinValue;

        // PC Games chip strip scale and optional button width.
        private double _pcGamesChipStripScale = 1.0;
        private double _pcGamesOptionalButtonWidth = 31.0;

        // ============================================================
        // LOGIN BUTTON LANGUAGE TRACKING
        // ============================================================
        // Login-screen platform buttons mapped to their canonical English label
        // key, so the labels can be re-localized when the language changes.
        private readonly Dictionary<Button, string> _loginButtonLabelKeys = new Dictionary<Button, string>();

        private string _fetchNowPlatformKey = string.Empty;

        // Per-platform background prefetch of account libraries. The first caller
        // starts the scan; later callers await the same task.
        private readonly Dictionary<string, (EvmeRen.Services.GameAdding.IPlatformGameProvider Provider, Task<bool> Scan)> _platformPrefetch
            = new Dictionary<string, (EvmeRen.Services.GameAdding.IPlatformGameProvider, Task<bool>)>(StringComparer.OrdinalIgnoreCase);
        private readonly object _platformPrefetchLock = new object();

        // Per-launch prompt de-dup, keyed by "{Platform}|{PlatformId}".
        private readonly HashSet<string> _relinkPromptedThisLaunch
            = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Idempotency guard for the account identity backfill, keyed by
        // "{Platform}|{PlatformId}".
        private readonly HashSet<string> _accountBackfillAttempted
            = new HashSet<string>();

        // Last fetched offers target URL.
        private string _pulseOffersTarget = string.Empty;

        // Throttle for the session-end push.
        private DateTime _lastSessionEndPushUtc = DateTime.MinValue;
        private readonly object _sessionEndPushGate = new object();
        

        // -- Live search placeholder tracking -----------------------------------
        // Stores the last applied placeholder string so we don't re-assign on
        // every 1-second page ticker tick when nothing changed.
        private string _lastSearchPlaceholderText = string.Empty;

        // Split-panel search sync guard: when true, source changes to the side the
        // user is NOT typing in must not fire an echo write back over their keystrokes.
        private bool _suppressSplitSearchSync = false;

        // -- Pending search reward state ---------------------------------------
        private string _pendingSearchText = string.Empty;

        private bool _searchRewarded = false;
        private string _pendingRewardSearchText = string.Empty;

        // ============================================== TASK BOARD / EVENT QUEUE ==================================================
        private int _boardProgressLastApplied = -1;

        /// <summary>Drag opt-in picks pending a milestone prompt - "N added" toast
        /// now, one combined confirm later. Cleared when the session ends.</summary>
        private readonly List<GameData> _bulkSubscribed = new List<GameData>();

        /// <summary>Shift+click anchor: index of the last plainly clicked chip, -1 until one is clicked.</summary>
        private int _backlogBulkAnchor = -1;

        // The parts of a discovery query the player did not choose, remembered
        // on the first "surprise me" press so further presses re-roll them while
        // every chosen part stays put. Cleared once the player picks an answer.
        private double _discoveryHours = 2.5;
        private string _discoveryMood = "";
        private readonly Random _discoverySurpriseRng = new Random();

        // Client-side tag filter over the boards. Empty = no filter.
        private string _boardTagFilter = "";

        public MainWindow()
        {
            InitializeComponent();
            Instance = this;
            // The shared scroll service needs the canvas before any other initializer runs, so
            // this comes right after InitializeComponent.
            EvmeRen.Services.Core.AppShellScrollService.Canvas = RootCanvas;

            aiAgent = new EvmeRen.Services.Core.AIAgentService(null);
            updateService = new UpdateService();
            _steamManager = new SteamManager();
            _notificationService = new NotificationService(this);
            // The metadata service marshals to the UI thread through Dispatcher.Invoke, and it
            // saves through this window. The dependencies it uses have to exist before this line.
            _metadataService = new EvmeRen.Services.Platform.MetadataService(
                HttpClientService.Client,
                aiAgent,
                _steamManager,
                action => Dispatcher.Invoke(action),
                async () => await SaveGamesAsync(),
                null, null, null, null);
            // ActivityTracker is required. Construction fails right away, and does not break
            // later, when it isn't registered.
            _activityTracker = App.Services.GetService<EvmeRen.Services.Career.ActivityTracker>()
                ?? throw new InvalidOperationException("ActivityTracker not found");

            InitializeSystemTray();
            InitializeBacklogAndPaywall();
            InitializeScoreAndWalletDisplay();
            LoadEvmeRenAccountFromCache();
            HookDetailRatingRowClick();
            HookDetailRatingStarTooltips();

            EvmeRen.Services.Core.WindowInitializationService.InitializeMainWindow(
                this, ViewModel, aiAgent, updateService, _steamManager, _gameImageManager, _steamProgressState);

            WireLoadedEvent();
            InitializeNavReorder();
            EvmeRen.Helpers.Diagnostics.IdleMemoryTrimmer.Attach(this);
            EvmeRen.Helpers.CoachMarkStore.ReplayRequested += OnCoachMarksReplayRequested;
            HookAchievementLiveRefresh();
            InitViewAsBanner();

            // Re-localize every text that is built in code when the language changes.
            EvmeRen.Helpers.Localization.LocalizationManager.Instance.PropertyChanged += (s, e) =>
            {
                // Only a real language switch starts the relocalize pass. Each step has its own
                // try block, so one failing panel does not stop the others from updating.
                if (e.PropertyName != "CurrentLanguage") return;

                try { UpdateSearchPlaceholders(); } catch { }
                try
                {
                    // If nothing is selected, this falls back to the last game shown, so an open
                    // detail panel keeps its game across the language switch.
                    var game = ViewModel?.SelectedGame ?? _lastDetailPanelGame;
                    if (game != null) PopulateDetailPanel(game);
                    else ResetDetailPanelToEmpty();
                }
                catch { }
                try { RefreshGauntletCard(); } catch { }
                try { RefreshNoBuyCard(); } catch { }
                try { UpdateBacklogViewToggleLabel(); } catch { }
                try { RefreshDetailHeroVideoButtonText(); } catch { }
                try { RefreshViewAsBanner(); } catch { }
                try { RefreshActiveAccountFilterReminderText(); } catch { }
                try { SetBetaVersionLabel(); } catch { }
                try { ApplyRefreshButtonLabel(ViewModel != null && ViewModel.IsLibraryRefreshing); } catch { }
                try { RefreshAddGamesStatusText(); } catch { }
                try { RepaintHomeLibraryHeroText(); } catch { }
                try { RepaintLoginButtonLabels(); } catch { }
                try
                {
                    if (ViewModel != null && ViewModel.IsBacklogDetailContentVisible)
                        PopulateBacklogDetailPanel(_lastSelectedBacklogGame);
                }
                catch { }
                try { OnAppLanguageChanged(); } catch { }
            };

            ViewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != "ActivePage") return;

                // Pending settings writes are flushed on every page change, so a burst of edits is
                // not lost if the app closes on the new page. The flush is started but not
                // awaited.
                try { _ = _saveCoalescer.FlushAllAsync(); } catch { }
                HandlePageImageLifecycle();
                SyncPageTourToActivePage();
            };
        }

        internal void HookXboxConsolePlaytime()
        {
            // The flag is set before subscribing so the handler is attached only once, and it is
            // cleared again if subscribing throws.
            if (_xboxConsolePlaytimeHooked) return;
            _xboxConsolePlaytimeHooked = true;
            try
            {
                EvmeRen.Services.Platform.Xbox.XboxConsolePlaytimeAccumulator.Recorded += OnXboxConsolePlaytimeRecorded;
            }
            catch
            {
                _xboxConsolePlaytimeHooked = false;
            }
        }

        private void OnXboxConsolePlaytimeRecorded()
        {
            try
            {
                // The accumulator event can be raised off the UI thread. The crediting is
                // marshalled to the dispatcher because it touches ViewModel.Games.
                Dispatcher?.BeginInvoke(new Action(async () =>
                {
                    try { await CreditMeasuredConsolePlaytimeAsync().ConfigureAwait(false); }
                    catch { }
                }));
            }
            catch { }
        }

        internal async Task CreditMeasuredConsolePlaytimeAsync()
        {
            if (!EvmeRen.Services.Platform.Xbox.XboxConsolePlaytimeAccumulator.HasPending) return;

            int changed = ApplyMeasuredConsolePlaytime();
            // The save and leaderboard push only happen when at least one game's playtime actually
            // changed.
            if (changed <= 0) return;

            try { await SaveGamesAsync().ConfigureAwait(false); } catch { }
            try { UpdateAllLeaderboardsNow("xbox console session ended", true); } catch { }
        }

        internal int ApplyMeasuredConsolePlaytime()
        {
            try
            {
                return EvmeRen.Services.Platform.Xbox.XboxConsolePlaytimeAccumulator.Apply(ViewModel?.Games);
            }
            catch
            {
                // A failing apply counts as zero changes, so the caller skips saving.
                return 0;
            }
        }

        // Floats the XP gained since the last known value over the level tile
        // (or the account bar level when the tile isn't on screen).
        internal void TryFloatXpDelta()
        {
            try
            {
                var account = AccountDisplayVm;
                if (account == null) return;
                // Until the account values are loaded, the baseline is dropped. The first real
                // value after loading then sets a new baseline and does not float as a large gain.
                if (!account.ValuesReady)
                {
                    _hasKnownXp = false;
                    return;
                }

                long xp = account.Xp;
                int level = account.Level;
                bool hadKnownXp = _hasKnownXp;
                long previousXp = _lastKnownXp;
                _lastKnownXp = xp;
                _hasKnownXp = true;
                // The first known value only records the baseline, so nothing floats at startup.
                if (!hadKnownXp) return;

                long delta = xp - previousXp;
                // Lower or unchanged XP, for example after a reset or a re-sync, shows no floater.
                if (delta <= 0) return;
                if (EvmeRen.Helpers.AccountPreferences.PrivacyActive) return;

                FrameworkElement anchor = EvmeRen.Helpers.VisualTreeFinder.FindVisibleDescendantByName(CareerProfilePageGrid, "HeroLevelTile");
                if (anchor == null)
                {
                    var levelText = AccountLevelText;
                    if (EvmeRen.Helpers.VisualTreeFinder.IsOnScreen(levelText)) anchor = levelText;
                }
                if (anchor == null) return;

                long levelStart = EvmeRen.Helpers.CareerXpHelper.XpForLevel(level);
                long nextLevelStart = EvmeRen.Helpers.CareerXpHelper.XpForLevel(level + 1);
                double span = nextLevelStart - levelStart;
                // A zero or negative level span would divide by zero, so the float is skipped.
                if (span <= 0) return;

                // The bar positions are percentages within the current level and are clamped to
                // 0-100. With the level starting at 1000 XP, the next at 1500, previous 1100 and
                // now 1400, the bar moves from 20% to 80%. A gain that crosses a level starts from
                // 0%.
                double toPercent = Math.Clamp(100.0 * (xp - levelStart) / span, 0.0, 100.0);
                double fromPercent = Math.Clamp(100.0 * (previousXp - levelStart) / span, 0.0, 100.0);
                EvmeRen.Helpers.Animations.XpDeltaFloater.Show(anchor, delta, fromPercent, toPercent, level);
            }
            catch { }
        }

        private void BoardLane_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _boardDragStart = e.GetPosition(null);
            _boardDragGame = FindGameFromEvent(e.OriginalSource as DependencyObject, out _boardDragItem);
            _boardDragging = false;

            if (_boardDragGame != null && sender is ListBox lane)
                SelectBoardCard(lane, _boardDragGame);
        }

        private void SelectBoardCard(ListBox lane, GameData game)
        {
            if (_backlogBoardViewModel == null) return;
            ClearOtherBoardLaneSelections(lane);

            // Setting SelectedItem to the item already selected raises no SelectionChanged. The
            // view model is updated directly, and the progress baseline is set first so the change
            // is not read as a progress edit.
            if (ReferenceEquals(lane.SelectedItem, game))
            {
                // Already selected: the selection won't change, so push it directly.
                _boardProgressLastApplied = game.BacklogProgressPercent.GetValueOrDefault();
                _backlogBoardViewModel.SelectedBoardGame = game;
            }
            else
            {
                lane.SelectedItem = game;
            }
        }

        private void BoardLane_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_boardDragging || _boardDragGame == null || e.LeftButton != MouseButtonState.Pressed) return;

            Point position = e.GetPosition(null);
            // The drag only starts once the pointer passes the system drag threshold, so a plain
            // click still just selects the card.
            if (Math.Abs(position.X - _boardDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(position.Y - _boardDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            var game = _boardDragGame;
            var item = _boardDragItem;
            // _boardDragging is set before DoDragDrop, which blocks while the drag runs. Mouse
            // moves during that time then return early and do not start a nested drag.
            _boardDragging = true;
            try
            {
                try
                {
                    if (item != null) item.Opacity = 0.4;
                    var data = new DataObject(typeof(GameData), game);
                    DragDrop.DoDragDrop((ListBox)sender, data, DragDropEffects.Move);
                }
                catch { }
            }
            finally
            {
                // The card's opacity and the drag state are reset in finally, so a drag that
                // throws or is cancelled never leaves a faded card or a stale drag source.
                if (item != null) item.Opacity = 1.0;
                _boardDragging = false;
                _boardDragGame = null;
                _boardDragItem = null;
            }
        }

        private void BoardLane_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(GameData)))
            {
                e.Effects = DragDropEffects.Move;
                if (sender is ListBox lane) lane.Background = BoardLaneHighlightBrush;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            // The event is always marked handled, so the ListBox's own drag handling never
            // overrides these effects.
            e.Handled = true;
        }
    }
}
