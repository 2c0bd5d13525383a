using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.Platform;

namespace EvmeRen
{
    // MainWindow members that the first commit's pieces (MainWindow.LifecycleAndAccountLock and MainWindow.10 to .24, .2) use
    // and no piece declares: fields, constants, dependency properties, page slots and the methods
    // below, each written from its callers.
    public partial class MainWindow
    {
        // ---- Layout and timing constants ----
        private const double BaseDesignWidth = 1920;
        private const double BaseDesignHeight = 1080;
        // Compact window size; the same width is the quiet cutoff of IsUserRecentlyActive.
        private const double CompactDefaultWidth = 900;
        private const double CompactDefaultHeight = 720;
        private const int DetailHeroCoalesceMs = 60;
        private const double GroupByTitleIconGutter = 24;
        private const int HeroReelDecodeWidth = 1280;
        private const double NavLongPressMoveTolerance = 12;
        private const double NotificationBelowLabelMarginTop = 34;
        private const string OnboardingLockPageKey = "HOME";
        private const double PcGamesViewComboMinWidth = 140;
        internal const double PcGamesOptionalButtonFallbackWidth = 48;
        internal const double PcGamesMinChipStripScale = 0.6;
        // 0.30 makes the ten refresh stage weights sum to 1.0 (see the static constructor).
        private const double ProviderBuildRingShare = 0.30;
        // With the two later stages of a platform fetch (0.22 and 0.23) the ring sums to 1.0.
        private const double RatingPreviewOpacity = 0.55;
        private const string ReleaseDateHealSettingKey = "ReleaseDateHealV1";
        private const int SettleTicksBeforePreload = 4;
        private const string SteamPublicNudgeFlagKey = "SteamPublicProfileNudgeShown";
        private const int UserActiveWindowMs = 700;

        // ---- Values the static constructor sets ----
        private static readonly double[] RefreshStageWeights;
        private static readonly TimeSpan NavLongPressDuration;
        private static readonly string[] DefaultNavTabOrder;
        private static readonly string[] LegacyNavTabOrder_V0;
        private static readonly string[] GamesListPages;
        private static readonly PcGamesSortMode[] PcGamesSortMenuOrder;
        private static readonly (string Key, string Label, string LogoPack)[] _platformFilterCatalog;
        private static readonly TimeSpan VideoHealBudget;
        private static readonly TimeSpan VideoSweepTurnWait;
        private static readonly Brush BoardLaneHighlightBrush;
        private static readonly (string Label, double Hours)[] DiscoveryTimeOptions;
        private static readonly (string Label, string Tag)[] DiscoveryMoodOptions;

        public static readonly DependencyProperty IsNavEditModeProperty;
        public static readonly DependencyProperty AccountDisplayVmProperty;
        public static readonly DependencyProperty NowPlayingVmProperty;
        public static readonly DependencyProperty DynamicBorderThicknessProperty;
        public static readonly DependencyProperty GameScoreDisplayTextProperty;
        public static readonly DependencyProperty WalletDisplayTextProperty;
        public static readonly DependencyProperty UserLevelDisplayTextProperty;
        public static readonly DependencyProperty EvmeRenAccountNameProperty;
        public static readonly DependencyProperty AvatarOpacityProperty;
        public static readonly DependencyProperty EvmeRenAvatarSourceProperty;

        // ---- Pages, built on first visit (or prebuilt in the background) ----
        internal EvmeRen.Views.Pages.CareerProfilePage? CareerProfilePageContent;
        internal EvmeRen.Views.Pages.CompletedPage? CompletedPageContent;
        internal EvmeRen.Views.Pages.CrosshairPage? CrosshairPageContent;
        internal EvmeRen.Views.Pages.FriendsPage? FriendsPageContent;
        internal EvmeRen.Views.HistoryPageView? HistoryPageViewControl;
        internal EvmeRen.Views.JournalPage? JournalPageContent;
        internal EvmeRen.Views.Pages.PublicProfilePage? PublicProfilePageContent;
        internal EvmeRen.Views.PulsePage? PulsePageContent;
        internal EvmeRen.Views.Pages.RankingsPage? RankingsPageContent;
        internal EvmeRen.Views.Retro.RetroPage? RetroPageContent;
        internal EvmeRen.Views.Pages.SocialPage? SocialPageContent;
        internal EvmeRen.Views.Pages.SpeedrunPage? SpeedrunPageContent;
        internal EvmeRen.Views.SpotlightPage? SpotlightPageContent;
        internal EvmeRen.Views.StorePage? StorePageContent;
        internal EvmeRen.Views.Pages.StreamPage? StreamPageContent;
        private EvmeRen.Views.Pages.StreamPage? _prebuiltStreamPage;

        // ---- Services the constructor creates ----
        internal EvmeRen.Services.Core.AIAgentService aiAgent;
        internal EvmeRen.Services.Core.UpdateService updateService;
        internal EvmeRen.Services.Platform.SteamManager _steamManager;
        private EvmeRen.Services.Social.NotificationService _notificationService;
        private EvmeRen.Services.Platform.MetadataService _metadataService;
        private EvmeRen.Services.Career.ActivityTracker _activityTracker;
        private EvmeRen.Services.Economy.ViewAsService? _viewAsService;
        private EvmeRen.Services.Server.L6DB2Cache? _paywallAutoClearCache;
        private EvmeRen.Helpers.GlobalHotkeyService? _globalHotkeyService;
        internal CancellationTokenSource _shutdownCancellationTokenSource = new();
        private CancellationTokenSource? _activationCts;

        // ---- Start-up, welcome and account lock ----
        internal volatile bool _isInitialLoadingComplete;
        internal bool _bulkGamesLoad;
        private bool _welcomeShownThisSession;
        private bool _featureSpotlightShownThisSession;
        private bool _accountLockSubscribed;
        private bool _accountLockPending;
        private EvmeRen.Views.Windows.GeneralInformationDarkModal? _accountLockModal;
        private CancellationTokenSource? _accountLockRecoveryCts;
        private int _pendingSaveOperations;

        // ---- Library refresh, adding and announcing ----
        private CancellationTokenSource? _libraryRefreshCts;
        private int _libraryRefreshPlateOwned;
        private EvmeRen.Helpers.RefreshProgressPlan? _refreshStagePlan;
        internal EvmeRen.Services.Data.LibraryDuplicateSweeper? _libraryDuplicateSweeper;
        private List<GameData>? _deferredAnnounceAdds;
        private List<NewPlatformCopy>? _deferredNewCopyAdds;
        private bool shouldStopAdding;
        internal TimeZoneInfo selectedTimezone = TimeZoneInfo.Local;
        internal CancellationTokenSource? _gameAddingCts;
        internal bool _gameAddingPaused;
        private DispatcherTimer? _pausedFlashTimer;
        private bool _pausedFlashShowingPaused;
        private int _fetchNowRunning;
        private bool _releaseDateHealStarted;
        private bool _videoHealRunning;
        private bool _riotNameWarmInFlight;
        private bool _clearSteamSession;
        private bool _clearGogSession;
        private bool _clearEaSession;
        private bool _clearPsnSession;
        private string? _lastHoveredHomeLibraryPlatform;

        // ---- Selection and detail panel ----
        internal GameData? _lastSelectedGameInListView;
        private GameData? _lastDetailPanelGame;
        private GameData? _pendingDetailGame;
        private DispatcherTimer? _detailBuildTimer;
        private GameData? _lastSelectedBacklogGame;
        private GameData? _backlogImageGame;
        private int _pageLoadToken;

        // ---- Backlog board drag ----
        private EvmeRen.ViewModels.BacklogBoardViewModel? _backlogBoardViewModel;
        private GameData? _boardDragGame;
        private ListBoxItem? _boardDragItem;
        private Point _boardDragStart;
        private bool _boardDragging;

        // ---- Navigation bar: long press, edit mode and drag reorder ----
        private DispatcherTimer? _navLongPressTimer;
        private Button? _navLongPressButton;
        private Point _navPressOrigin;
        private bool _navEnteredEditThisGesture;
        private bool _navReorderInitialized;
        private Button? _dragButton;
        private Point _dragDownPoint;
        private double _dragGrabOffsetX;
        private int _dragOrigZIndex;
        private TranslateTransform? _dragTranslate;
        private bool _navDragging;
        internal bool _waveNavigationActive;
        private bool _lockRedirectInFlight;
        private bool _activePageWatchHooked;
        private bool _pageVisibilityEnforcementWired;
        private bool _paywallClearFromViewAs;
        private string? _pendingStoreItemDeepLink;
        private string? _pendingStoreCategoryDeepLink;

        // ---- PC games list, filters and accounts ----
        private PcGamesSortMode? _pcGamesSortMode;
        private ContextMenu? _pcGamesRowMenu;
        private bool _pcGamesRowMenuClosedHooked;
        private bool _pcGamesFilterBarHooked;
        private bool _inPcGamesFilterBarLayout;
        private bool _gamesFilterDeferredWhileRowMenuOpen;
        private bool _gamesFilterDeferredWhileOffList;
        private PlatformAccountFilterOption? _activeAccountOption;
        private PsnConsoleFilterOption? _activeConsoleOption;
        private bool _suppressAccountClearOnToggle;
        private string? _openDropdownPlatform;
        private bool _accountBarPressed;
        private bool _discoveryChipsBuilt;

        // ---- Window chrome, placement and rendering ----
        private bool _pendingRestoreMaximized;
        private bool _lastNonMinimizedWasMaximized;
        private bool _placementSaveArmed;
        private DispatcherTimer? _placementSaveTimer;
        private bool _maximizeHookInstalled;
        private bool _leavingFullscreen;
        private long _lastFullscreenToggleTick;
        private bool _swallowMouseUpAfterChromeToggle;
        private bool _softwareRenderActive;
        private bool _renderGuardHooked;
        private bool _appActivationHooked;
        private bool _windowStateHooked;
        private DispatcherTimer? _searchDebounceTimer;
        private System.Windows.Forms.NotifyIcon? _notifyIcon;

        // ---- Now playing, account bar, stats and career ----
        private EvmeRen.Controls.NowPlaying.NowPlayingStrip? _nowPlayingStrip;
        private EvmeRen.Controls.NowPlaying.NowPlayingHudPill? _nowPlayingHudPill;
        private EvmeRen.Controls.NowPlaying.NowPlayingRailCard? _nowPlayingRailCard;
        private EvmeRen.Controls.NowPlaying.NowPlayingConsoleChip? _accountBarConsoleChip;
        private EvmeRen.ViewModels.StatsInsights.StatsInsightsViewModel? _statsInsights;
        private EvmeRen.Controls.StatsInsights.StatsInsightsPanel? _statsInsightsPanel;
        private bool _careerStatsPersistenceHooked;
        private bool _xboxConsolePlaytimeHooked;
        private bool _hasKnownXp;
        private long _lastKnownXp;

        // Background scan of the watched folders begun alongside a store import, so the offer
        // that follows the import does not wait for the disk walk.
        private Task<IReadOnlyList<LocalScanCandidate>>? _localPreparationScan;

        // ---- Win32 ----
        private const uint MONITOR_DEFAULTTONEAREST = 2;

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(NATIVEPOINT pt, uint dwFlags);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref NATIVEMONITORINFO lpmi);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetWindowRect(IntPtr hWnd, out NATIVERECT lpRect);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsIconic(IntPtr hWnd);

        // ---- Tray menu ----
        private static string MTranslate(string english) => LocalizationManager.Tr(english);

        /// <summary>Adds a tray menu row that brings the window back, then opens the page.</summary>
        private void TrayNav(ContextMenu menu, string header, Action open)
        {
            var item = new MenuItem { Header = header };
            item.Click += (s, e) =>
            {
                try { RestoreFromSystemTray(); } catch { }
                try { open(); } catch (Exception ex) { LogNavCrash("TrayNav", ex); }
            };
            menu.Items.Add(item);
        }

        private void TrayNav(ContextMenu menu, string header, RoutedEventHandler open)
            => TrayNav(menu, header, () => open(this, new RoutedEventArgs()));

        /// <summary>One 6x6 square of the five-square GS Launcher glyph on a 24-unit canvas.</summary>
        private static void AddGsLauncherGlyphRect(Canvas canvas, double left, double top)
        {
            var square = new System.Windows.Shapes.Rectangle
            {
                Width = 6,
                Height = 6,
                RadiusX = 1,
                RadiusY = 1,
                Fill = Brushes.White
            };
            Canvas.SetLeft(square, left);
            Canvas.SetTop(square, top);
            canvas.Children.Add(square);
        }

        // ---- Navigation to the pages the navbar, tray and shortcuts open ----
        internal async void Spotlight_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Sfx.Navigation();
                if (FeatureBlocked("feature.spotlight", "Spotlight")) return;
                _previousPage = ViewModel.ActivePage;
                if (ViewModel.ActivePage == "History") DisposeHistoryThumbnails();

                // Only a loaded snapshot can lock the page; a missing service, an unloaded
                // snapshot or a failed check leave it open.
                var ents = App.Services.GetService<EvmeRen.Services.Economy.EntitlementsService>();
                bool unlocked = true;
                if (ents != null && ents.IsSnapshotLoaded)
                {
                    try { unlocked = await ents.IsOwnedAsync("spotlight_page_unlocked"); } catch { unlocked = true; }
                }

                EnsureSpotlightPageLoaded();
                ViewModel.IsSpotlightPaywallActive = !unlocked;
                if (SpotlightPageContent != null)
                    SpotlightPageContent.Effect = unlocked ? null : new System.Windows.Media.Effects.BlurEffect { Radius = 25 };
                ViewModel.ActivePage = "Spotlight";
                if (!unlocked) return;
                AnimatePageIn(SpotlightPageGrid, EvmeRen.Helpers.Animations.PageMotion.Direction.FadeUp);
                ShowPageTourIfNeeded("SPOTLIGHT", BuildSpotlightSteps);
            }
            catch (Exception ex) { LogNavCrash("Spotlight_Click", ex); }
        }

        internal void Pulse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Sfx.Navigation();
                if (FeatureBlocked("feature.pulse", "Pulse")) return;
                _previousPage = ViewModel.ActivePage;
                if (ViewModel.ActivePage == "History") DisposeHistoryThumbnails();
                EnsurePulsePageLoaded();
                ViewModel.ActivePage = "Pulse";
                AnimatePageIn(PulsePageGrid, EvmeRen.Helpers.Animations.PageMotion.Direction.FadeUp);
                ShowPageTourIfNeeded("PULSE", BuildPulseSteps);
            }
            catch (Exception ex) { LogNavCrash("Pulse_Click", ex); }
        }

        internal async void Speedrun_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Sfx.Navigation();
                if (FeatureBlocked("feature.speedrun", "Speedrun")) return;
                _previousPage = ViewModel.ActivePage;
                if (ViewModel.ActivePage == "History") DisposeHistoryThumbnails();

                var ents = App.Services.GetService<EvmeRen.Services.Economy.EntitlementsService>();
                bool unlocked = true;
                if (ents != null && ents.IsSnapshotLoaded)
                {
                    try { unlocked = await ents.IsOwnedAsync("speedrun_page_unlocked"); } catch { unlocked = true; }
                }

                EnsureSpeedrunPageLoaded();
                ViewModel.IsSpeedrunPaywallActive = !unlocked;
                if (SpeedrunPageContent != null)
                    SpeedrunPageContent.Effect = unlocked ? null : new System.Windows.Media.Effects.BlurEffect { Radius = 25 };
                ViewModel.ActivePage = "Speedrun";
                if (!unlocked) return;
                AnimatePageIn(SpeedrunPageGrid, EvmeRen.Helpers.Animations.PageMotion.Direction.FadeUp);
                ShowPageTourIfNeeded("SPEEDRUN", BuildSpeedrunSteps);
            }
            catch (Exception ex) { LogNavCrash("Speedrun_Click", ex); }
        }

        // ---- Welcome modal and navbar ----
        private void ShowWelcomeModal()
        {
            try
            {
                var version = new EvmeRen.Services.Core.UpdateService().GetCurrentVersion();
                WelcomeOverlay.Show(version);
            }
            catch { }
        }

        // ROM library changes can come from a worker thread; the navbar is refreshed on the UI thread.
        private void OnRomLibraryChangedForNavbar(object? sender, EventArgs e)
        {
            try { Dispatcher.BeginInvoke(new Action(UpdateNavbarButtonsVisibility)); } catch { }
        }

        // ---- Detail panel ----
        /// <summary>Fills the detail panel with one game: art, metadata, playtime, account and buttons.</summary>
        internal void PopulateDetailPanel(GameData game)
        {
            if (game == null) { ResetDetailPanelToEmpty(); return; }

            NoGameSelectedPlaceholder.Visibility = Visibility.Collapsed;
            GameDetailPanel.Visibility = Visibility.Visible;
            // Set first, so the playtime refresh and the late image loads see the game shown.
            _lastDetailPanelGame = game;

            ResetDetailHeroVideo(game);
            PopulateDetailImages(game);
            PopulateDetailMetadata(game);
            PopulateDetailPlaytime(game);
            PopulateDetailAccount(game);
            UpdateMarkCompleteButtonState(game);
            HookDetailActionButtonLiveRefresh(game);
            DetailAchievementStrip?.ShowGame(game);
            EnsureDetailPlatformSwitcherHooked();
            DetailPlatformSwitcher?.ShowGroup(game, game.GroupMembers);
        }

        private void ResetDetailPanelToEmpty()
        {
            // A queued build would otherwise paint the last selection back over the empty panel.
            CancelPendingDetailPanelBuild();
            ResetDetailPanelToEmptyCore();
        }

        // ---- Backlog board and buttons ----
        private void ClearOtherBoardLaneSelections(ListBox keep)
        {
            if (BacklogBoardView == null) return;
            foreach (var lane in FindVisualChildren<ListBox>(BacklogBoardView))
                if (!ReferenceEquals(lane, keep) && lane.SelectedItem != null) lane.SelectedItem = null;
        }

        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match) yield return match;
                foreach (var nested in FindVisualChildren<T>(child)) yield return nested;
            }
        }

        /// <summary>Opens a button's own context menu under it, as a left-click dropdown.</summary>
        private static void OpenButtonContextMenu(object sender)
        {
            if (sender is not FrameworkElement element || element.ContextMenu == null) return;
            element.ContextMenu.PlacementTarget = element;
            element.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            element.ContextMenu.IsOpen = true;
        }

        private static void AddIfFile(List<string> list, string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            if (list.Contains(path, StringComparer.OrdinalIgnoreCase)) return;
            try { if (File.Exists(path)) list.Add(path); } catch { }
        }

        // ---- Server credentials ----
        /// <summary>
        /// Restores the account's platform connections from the server. A forced or silent pull
        /// runs again even when the start-up pull already ran.
        /// </summary>
        internal Task PullServerPlatformCredentialsAsync(bool force = false, bool silentReRefresh = false)
            => PullServerCredentialsOnStartAsync(force || silentReRefresh);

        // ---- Platform accounts ----
        private static bool IdMatches(string? candidate, string id)
            => !string.IsNullOrWhiteSpace(candidate) && !string.IsNullOrWhiteSpace(id)
               && string.Equals(candidate.Trim(), id.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>The avatar of an account group: the first avatar its games carry, else the cached Steam one.</summary>
        private static string? ResolveGroupAvatar(string platformKey, string groupKey, List<GameData> groupGames)
        {
            var fromGames = groupGames?.Select(g => g?.PlatformAvatar).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a));
            if (!string.IsNullOrWhiteSpace(fromGames)) return fromGames;
            if (IsSteam(platformKey) && groupKey.StartsWith("id:", StringComparison.Ordinal))
                return Helpers.Platform.SteamAccountNameCache.TryGetAvatar(groupKey.Substring(3));
            return null;
        }

        /// <summary>Games added as EvmeRen's own belong to the EvmeRen account, whose picture stands for them.</summary>
        private ImageSource? ResolveEvmeRenAccountImage(string platformKey, string groupKey, string display)
            => string.Equals(platformKey, "EvmeRen", StringComparison.OrdinalIgnoreCase) ? EvmeRenAvatarSource : null;

        /// <summary>Ends the account or console narrowing; applyChange re-filters the list at once.</summary>
        internal void ClearAccountFilter(bool applyChange)
        {
            if (_activeAccountOption != null) _activeAccountOption.IsActive = false;
            if (_activeConsoleOption != null) _activeConsoleOption.IsActive = false;
            _activeAccountOption = null;
            _activeConsoleOption = null;
            try { RefreshActiveAccountFilterReminderText(); } catch { }
            if (applyChange)
            {
                try { ApplyGamesFilter(); } catch { }
            }
        }

        /// <summary>The "showing only ..." reminder above the list, in the current language.</summary>
        private void RefreshActiveAccountFilterReminderText()
        {
            if (ViewModel == null) return;
            string label = ActiveNarrowingDisplayLabel;
            ViewModel.HasActiveAccountFilter = label.Length > 0;
            ViewModel.NarrowingDisplayLabel = label;
            ViewModel.ActiveAccountFilterText = label.Length > 0
                ? string.Format(LocalizationManager.Tr("Showing only {0}"), label)
                : string.Empty;
        }

        /// <summary>Fills the account menu of one platform: its account rows and, for PSN and Xbox, the consoles.</summary>
        private void PopulateDropdownOptions(string platformKey)
        {
            if (ViewModel == null) return;
            _openDropdownPlatform = platformKey;
            string display = PlatformDisplayName(platformKey);

            ViewModel.PlatformAccountFilterOptions.Clear();
            foreach (var option in BuildAccountOptions(platformKey))
            {
                option.IsActive = _activeAccountOption != null
                    && string.Equals(option.PlatformKey, _activeAccountOption.PlatformKey, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(option.GroupKey, _activeAccountOption.GroupKey, StringComparison.Ordinal);
                ViewModel.PlatformAccountFilterOptions.Add(option);
            }
            ViewModel.PlatformAccountMenuTitle = string.Format(LocalizationManager.Tr("{0} accounts"), display);

            ViewModel.PsnConsoleFilterOptions.Clear();
            bool xbox = string.Equals(platformKey, "Xbox", StringComparison.OrdinalIgnoreCase);
            bool psn = string.Equals(platformKey, "PSN", StringComparison.OrdinalIgnoreCase);
            if (xbox || psn)
            {
                var games = ViewModel.Games?.Where(g => g != null && string.Equals(g.Platform, platformKey, StringComparison.OrdinalIgnoreCase)).ToList()
                            ?? new List<GameData>();
                foreach (var (key, label, enabled, logo) in xbox ? _xboxConsoleCatalog : _psnConsoleCatalog)
                {
                    string want = PsnConsoleFilterOption.Normalize(key);
                    int count = games.Count(g => string.Equals(PsnConsoleFilterOption.Normalize(g.EffectivePlatformEdition), want, StringComparison.Ordinal));
                    var option = new PsnConsoleFilterOption(want, label, count, enabled && count > 0, logo, platformKey);
                    option.IsActive = _activeConsoleOption != null && string.Equals(_activeConsoleOption.ConsoleKey, want, StringComparison.Ordinal)
                        && string.Equals(_activeConsoleOption.PlatformKey, option.PlatformKey, StringComparison.OrdinalIgnoreCase);
                    ViewModel.PsnConsoleFilterOptions.Add(option);
                }
                ViewModel.PsnConsoleMenuTitle = LocalizationManager.Tr("Consoles");
            }
            ViewModel.HasPsnConsoleFilter = ViewModel.PsnConsoleFilterOptions.Count > 0;
            PreparePlatformFetchNow(platformKey);
        }

        /// <summary>
        /// Stamps the account's fresh name and avatar onto the Steam games already imported
        /// for it, so the account menu and the rows show the re-linked identity.
        /// </summary>
        private void HealSteamGamesForAccount(string steamId, string? name, string? avatar)
        {
            if (string.IsNullOrWhiteSpace(steamId) || ViewModel?.Games == null) return;
            try
            {
                Helpers.Platform.SteamAccountNameCache.SeedFetched(steamId, name, avatar);
                bool changed = false;
                foreach (var g in ViewModel.Games)
                {
                    if (g == null || !string.Equals(g.SteamAccountId?.Trim(), steamId.Trim(), StringComparison.Ordinal)) continue;
                    if (!string.IsNullOrWhiteSpace(name) && g.PlatformUsername != name) { g.PlatformUsername = name; changed = true; }
                    if (!string.IsNullOrWhiteSpace(avatar) && g.PlatformAvatar != avatar) { g.PlatformAvatar = avatar; changed = true; }
                }
                if (changed) _ = SaveGamesAsync();
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"HealSteamGamesForAccount suppressed: {ex.Message}"); }
        }

        /// <summary>
        /// Starts fetching a just-linked platform's library in the background. The first caller
        /// starts the scan; later readers of _platformPrefetch await the same task.
        /// </summary>
        private void BeginPlatformPrefetch(string platform)
        {
            try
            {
                lock (_platformPrefetchLock)
                {
                    if (_platformPrefetch.ContainsKey(platform)) return;
                    EvmeRen.Services.GameAdding.IPlatformGameProvider? provider = platform.Trim().ToLowerInvariant() switch
                    {
                        "steam" when AuthViewModel.SteamCredentials != null => new EvmeRen.Services.GameAdding.SteamGameProvider(this, AuthViewModel.SteamCredentials),
                        "gog" when AuthViewModel.GogCredentials != null => new EvmeRen.Services.GameAdding.GogGameProvider(this, AuthViewModel.GogCredentials),
                        "riot" when AuthViewModel.RiotCredentials != null => new EvmeRen.Services.GameAdding.RiotGameProvider(this, AuthViewModel.RiotCredentials),
                        "psn" when AuthViewModel.PsnCredentials != null => new EvmeRen.Services.GameAdding.PsnGameProvider(this, AuthViewModel.PsnCredentials),
                        _ => null
                    };
                    if (provider == null) return;
                    var scan = Task.Run(async () =>
                    {
                        try { return await provider.FetchGameListAsync(null).ConfigureAwait(false) != null; }
                        catch { return false; }
                    });
                    _platformPrefetch[platform] = (provider, scan);
                }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"BeginPlatformPrefetch({platform}) suppressed: {ex.Message}"); }
        }

        /// <summary>Valdemex has no per-game endpoint: a refresh runs the account's playtime and achievement sync.</summary>
        private async Task TryQueueValdemexSyncAsync(bool force)
        {
            try
            {
                if (!AuthViewModel.IsValdemexAuthenticated && !force) return;
                await EvmeRen.Services.Platform.Valdemex.ValdemexSessionKeeper.EnsureAndApplyAsync(this);
                var playtime = App.Services.GetService<EvmeRen.Services.Completion.ValdemexPlaytimeSyncService>();
                var achievements = App.Services.GetService<EvmeRen.Services.Completion.ValdemexAchievementSyncService>();
                if (playtime != null) await playtime.TriggerAsync(SnapshotGamesOnDispatcher, SaveGamesAsync, GetValdemexCredentials, 0);
                if (achievements != null) await achievements.TriggerAsync(SnapshotGamesOnDispatcher, SaveGamesAsync, GetValdemexCredentials, 0);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"TryQueueValdemexSyncAsync suppressed: {ex.Message}"); }
        }

        // ---- Local games found on disk ----
        /// <summary>Scans the watched folders for games the library does not hold yet.</summary>
        private Task<IReadOnlyList<LocalScanCandidate>> ScanLocalCandidatesAsync(List<GameData> library)
            => Task.Run(async () =>
            {
                try { return await new LocalGameImportService().ScanDetectedDirectoriesAsync(library).ConfigureAwait(false); }
                catch { return (IReadOnlyList<LocalScanCandidate>)Array.Empty<LocalScanCandidate>(); }
            });

        /// <summary>
        /// Shows the combined "new games" card: local games the scan found (when auto-detect is
        /// on), store games added in the background and new copies of owned games. One card at
        /// a time; a second offer while one is open is dropped.
        /// </summary>
        private async Task OfferNewLocalGamesIfEnabledAsync(
            bool showFeedback,
            Task<IReadOnlyList<LocalScanCandidate>>? preloadedLocalCandidates,
            IReadOnlyList<GameData> crossAccountAdds,
            IReadOnlyList<NewPlatformCopy> newPlatformCopies)
        {
            if (Interlocked.CompareExchange(ref _localOfferBusy, 1, 0) != 0) return;
            bool handedOff = false;
            try
            {
                IReadOnlyList<LocalScanCandidate> found = Array.Empty<LocalScanCandidate>();
                if (EvmeRen.Services.Core.SettingsService.GetLocalGamesAutoAddEnabled())
                {
                    var scan = preloadedLocalCandidates
                        ?? ScanLocalCandidatesAsync(await Dispatcher.InvokeAsync(() => new List<GameData>(ViewModel.Games)));
                    try { found = await scan ?? Array.Empty<LocalScanCandidate>(); } catch { }
                }
                var library = await Dispatcher.InvokeAsync(() => new List<GameData>(ViewModel.Games));
                var fresh = FilterAlreadyOwned(found, library);

                // PresentLocalGamesOfferAsync releases the busy slot itself, on every path.
                handedOff = true;
                await PresentLocalGamesOfferAsync(fresh, crossAccountAdds, newPlatformCopies, (added, choice) =>
                {
                    if (showFeedback && added > 0) ShowLocalGamesAddedToast(added);
                });
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"OfferNewLocalGamesIfEnabledAsync suppressed: {ex.Message}"); }
            finally
            {
                if (!handedOff) Interlocked.Exchange(ref _localOfferBusy, 0);
            }
        }

        /// <summary>Starts the watched-folder scan as a store import begins, when auto-detect is on.</summary>
        private void BeginLocalGamePreparation()
        {
            try
            {
                if (!EvmeRen.Services.Core.SettingsService.GetLocalGamesAutoAddEnabled()) { _localPreparationScan = null; return; }
                _localPreparationScan = ScanLocalCandidatesAsync(new List<GameData>(ViewModel.Games));
            }
            catch { _localPreparationScan = null; }
        }

        /// <summary>After a store import, offers the local games the prepared scan found, with the import's announcements.</summary>
        private async Task OfferLocalGamesAfterStoreLinkAsync(string[] platforms)
        {
            var scan = Interlocked.Exchange(ref _localPreparationScan, null);
            try
            {
                await OfferNewLocalGamesIfEnabledAsync(true, scan, TakeDeferredAnnounceAdds(), TakeDeferredNewCopyAdds());
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"OfferLocalGamesAfterStoreLinkAsync({string.Join(",", platforms ?? Array.Empty<string>())}) suppressed: {ex.Message}"); }
        }

        /// <summary>Fetches cover art for the collected games that have none on disk, so the library shows it offline.</summary>
        private async Task BuildOfflineArtworkForCollectedGamesAsync()
        {
            var games = await Dispatcher.InvokeAsync(() => new List<GameData>(ViewModel.Games));
            var missing = games
                .Where(g => g != null && !string.IsNullOrWhiteSpace(g.Name) && GameImageFetcher.GetExistingPortraitPath(g.Name) == null)
                .GroupBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
                .Select(grp => grp.First())
                .ToList();
            if (missing.Count == 0) return;
            var names = missing.Select(g => g.Name).ToArray();
            var appIds = missing.Select(g => int.TryParse(g.AppId, out var id) ? id : (int?)null).ToArray();
            await GameImageFetcher.FetchAsync(names, appIds).ConfigureAwait(false);
        }
    }
}
