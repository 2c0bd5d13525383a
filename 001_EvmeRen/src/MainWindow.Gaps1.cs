using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using EvmeRen.Models;
using EvmeRen.Models.Platform;

namespace EvmeRen
{
    // MainWindow members that the first commit's pieces (App.8 and MainWindow.10 to .24, .2) use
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
        private static readonly (string Label, string Mood)[] DiscoveryMoodOptions;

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
        private EvmeRen.Services.Core.AIAgentService aiAgent;
        private EvmeRen.Services.Core.UpdateService updateService;
        private EvmeRen.Services.Platform.SteamManager _steamManager;
        private EvmeRen.Services.Social.NotificationService _notificationService;
        private EvmeRen.Services.Platform.MetadataService _metadataService;
        private EvmeRen.Services.Career.ActivityTracker _activityTracker;
        private EvmeRen.Services.Economy.ViewAsService? _viewAsService;
        private EvmeRen.Services.Server.L6DB2Cache? _paywallAutoClearCache;
        private EvmeRen.Services.Core.GlobalHotkeyService? _globalHotkeyService;
        private readonly CancellationTokenSource _shutdownCancellationTokenSource = new();
        private CancellationTokenSource? _activationCts;

        // ---- Start-up, welcome and account lock ----
        private volatile bool _isInitialLoadingComplete;
        private bool _bulkGamesLoad;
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
        private List<GameData>? _deferredAnnounceAdds;
        private List<NewPlatformCopy>? _deferredNewCopyAdds;
        private bool shouldStopAdding;
        private string selectedTimezone = TimeZoneInfo.Local.Id;
        private CancellationTokenSource? _gameAddingCts;
        private bool _gameAddingPaused;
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
        private GameData? _lastSelectedGameInListView;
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
        private bool _waveNavigationActive;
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
        private PlatformAccountFilterOption? _activeConsoleOption;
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
    }
}
