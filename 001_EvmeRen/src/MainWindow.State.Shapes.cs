using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EvmeRen.Controls.Onboarding;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform;

namespace EvmeRen
{
    // MainWindow members that the window's other partial files use, each written from its callers.
    public partial class MainWindow
    {
        // ---- Closure shapes from compiled code (MainWindow.LocalFunctions): the locals that a local
        // function shares with its caller, passed by ref ----

        // The beat track and its easing (StartBeat).
        private struct BeatTrack
        {
            public DoubleAnimationUsingKeyFrames beat;
            public IEasingFunction ease;
        }

        // The fade and grow tracks of a pulse and their easing (PulseFade).
        private struct PulseTracks
        {
            public DoubleAnimationUsingKeyFrames fade;
            public DoubleAnimationUsingKeyFrames grow;
            public IEasingFunction ease;
        }

        // The path list PrependIfPresent adds to.
        private struct PrependedPaths
        {
            public List<string> list;
        }

        // The step lists of the page tours (AddStep), one shape for each tour builder.
        private struct nw { public List<CoachMarkStep> list; }
        private struct ny { public List<CoachMarkStep> list; }
        private struct nz { public List<CoachMarkStep> list; }
        private struct od { public List<CoachMarkStep> list; }
        private struct ot { public List<CoachMarkStep> list; }
        private struct ox { public List<CoachMarkStep> list; }
        private struct pc { public List<CoachMarkStep> list; }
        private struct pd { public List<CoachMarkStep> list; }
        private struct pi { public List<CoachMarkStep> list; }
        private struct pj { public List<CoachMarkStep> list; }
        private struct pl { public List<CoachMarkStep> list; }
        private struct po { public List<CoachMarkStep> list; }
        private struct pq { public List<CoachMarkStep> list; }
        private struct pr { public List<CoachMarkStep> list; }
        private struct py { public List<CoachMarkStep> list; }
        private struct qd { public List<CoachMarkStep> list; }

        // The games kept by AppendDistinctGames (SweepKeepCandidates).
        private struct KeptGames
        {
            public HashSet<object> keep;
        }

        // The elements TryAdd collects.
        private struct CollectedElements
        {
            public List<FrameworkElement> list;
        }

        // The save-file candidates AddCandidateIfExists collects.
        private struct SaveFileCandidates
        {
            public List<string> candidates;
        }

        // The platform and the value read from its games (FirstProfileValue).
        private struct ProfileValueQuery
        {
            public string platform;
            public Func<GameData, string> selector;
        }

        // As ProfileValueQuery, limited to the games of one account id (FirstProfileValueForId).
        private struct ProfileValueForIdQuery
        {
            public string platform;
            public Func<GameData, string?> idSel;
            public string myId;
            public Func<GameData, string> selector;
        }

        // The account fields StampContextualAccount writes into blank game fields, and whether it
        // wrote any.
        private struct ContextualAccountStamp
        {
            public string platform;
            public Func<GameData, string?>? backfillIdSelector;
            public string backfillAccountId;
            public string name;
            public string country;
            public string flag;
            public string memberSince;
            public string avatar;
            public bool changed;
        }

        // ---- Static values the static constructor (MainWindow.StaticsAndListHandlers) sets ----
        private static readonly IntPtr HWND_TOPMOST;
        private static readonly IntPtr HWND_NOTOPMOST;
        private static readonly Guid CLSID_TaskbarList;
        private static readonly Random _idRng;
        private static readonly SolidColorBrush _hoverBrush;
        private static readonly SolidColorBrush _defaultBrush;
        public static readonly DependencyProperty IsGsLauncherActiveProperty;
        private static readonly TimeSpan HeroArtHealBudget;
        private static readonly TimeSpan InviteGamesRefresh;
        private static readonly TimeSpan LeaderboardPushMinInterval;
        private static readonly HashSet<string> _deferredThisSession;
        private static readonly object _deferredThisSessionLock;
        private static readonly TimeSpan LogoHealBudget;
        private static readonly TimeSpan TokenRefreshInterval;
        private static readonly TimeSpan XboxTokenRefreshInterval;
        private static readonly TimeSpan PsnLibraryReadInterval;
        private static readonly TimeSpan GogGalaxyTtl;
        private static readonly TimeSpan OwnedGamesPollInterval;
        private static readonly TimeSpan SilentCredPullInterval;
        private static readonly TimeSpan OwnedSyncWaitLimit;
        private static readonly HashSet<string> _celebrationInFlight;
        private static readonly (string Key, string Label, bool Enabled, string Logo)[] _psnConsoleCatalog;
        private static readonly (string Key, string Label, bool Enabled, string Logo)[] _xboxConsoleCatalog;
        private static readonly Lazy<BitmapImage> _cachedSteamSmallLogo;
        private static readonly Lazy<BitmapImage> _cachedGogSmallLogo;
        private static readonly Lazy<BitmapImage> _cachedEpicSmallLogo;
        private static readonly Lazy<BitmapImage> _cachedXboxSmallLogo;
        private static readonly TimeSpan SessionEndPushMinInterval;
        private static bool _debugCheatApplied;
        private static readonly ImageSource EvmeRenBlendedAvatarFallback;

        // Console marks of the PlayStation catalog, in the pack-image form of the Xbox ones.
        private const string ConsoleMarkVita = "pack://application:,,,/img/console_vita.png";
        private const string ConsoleMarkPs3 = "pack://application:,,,/img/console_ps3.png";
        private const string ConsoleMarkPs4 = "pack://application:,,,/img/console_ps4.png";
        private const string ConsoleMarkPs5 = "pack://application:,,,/img/console_ps5.png";

        // ---- Constants ----
        private const string TourTurnId = "PageTour";
        // Paces the Steam store lookups of the name heal; the Completed page's unlock price reads it too.
        private const int ForeignNameHealDelayMs = 1250;
        private const int HeroReelPreloadStartDelayMs = 1500;
        private const int HeroReelPreloadGapMs = 250;
        private const int HeroVideoDownloadCardZIndex = 99003;
        // Compact mode: on below the enter width, off above the exit width.
        private const double CompactEnterWidth = 880;
        private const double CompactExitWidth = 1000;
        private const double NormalRestoreMinWidth = 1280;
        private const string CompactPreviewNoticeSeenKey = "CompactPreviewNoticeSeen";

        // Z order of the overlays MountOverlay puts on the overlay layer (above the pages).
        private const int ZCoachMark = 99000;
        private const int ZWelcome = 99001;
        private const int ZMessageDetail = 99002;
        private const int ZInviteFriend = 99002;
        private const int ZShareDialog = 99002;
        private const int ZAchievementDetail = 99002;
        private const int ZLibrarySyncResults = 99003;
        private const int ZExportComplete = 99004;
        private const int ZGameCompleted = 99005;
        private const int ZProfileVideo = 99006;
        private const int ZShortcutCheatsheet = 99007;
        private const int ZTapbackBar = 99008;
        private const int ZEmojiPicker = 99009;

        // ---- Win32 (fullscreen and window placement) ----
        private const int GWL_EXSTYLE = -20;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

        // ---- State ----
        private DispatcherTimer _fullscreenSettleTimer;
        private bool _syncingCompactSelection;
        private bool _applyingCompact;
        private GameData _detailActionHookedGame;
        private EvmeRen.Views.PulsePage _prebuiltPulsePage;
        private EvmeRen.Views.StorePage _prebuiltStorePage;
        private EvmeRen.Views.SpotlightPage _prebuiltSpotlightPage;
        private EvmeRen.Views.Pages.SpeedrunPage _prebuiltSpeedrunPage;
        private EvmeRen.Views.Retro.RetroPage _prebuiltRetroPage;
        private EvmeRen.Views.JournalPage _prebuiltJournalPage;
        private EvmeRen.Views.HistoryPageView _prebuiltHistoryPage;
        private EvmeRen.Views.Pages.CrosshairPage _prebuiltCrosshairPage;
        private EvmeRen.Services.EasterEggs.EasterEggService _eggService;
        private int _detailHealBatchDepth;
        private bool _detailHealBatchOwesDetail;
        private bool _detailHealBatchOwesPlatform;
        private bool _detailHealBatchOwesSelectedGame;
        // Work that waits for the outermost heal batch to end (DeferUntilDetailHealBatchEnded).
        private readonly List<Action> _afterDetailHealBatch = new List<Action>();
        private Border _lastSelectedBorder;
        private PulseVideoKind? _detailHeroActiveVideoKind;
        private Dictionary<string, Action> _commandHandlers;
        private Action _addGamesStopHover;
        private EvmeRen.Services.Server.ISystemMessageService _systemMessageService;
        private EvmeRen.ViewModels.Messaging.SystemMessagesBadgeViewModel _messagesBadge;
        private EvmeRen.ViewModels.Messaging.MessagesInboxViewModel _messagesInbox;
        private bool _inboxOpen;
        private bool _overlayOpen;
        private bool _serverOwnsPsnToken;
        private bool _psnServerLinkFailed;
        private string? _psnServerLinkError;
        private int _ownedSyncNarrates;
        private int _ownedSyncBusy;
        private int _providerBuildStep;
        private DispatcherTimer _overlayWarmUpTimer;
        private bool _overlayWarmUpStarted;
        private int _overlayWarmUpIndex;
        private bool _logoHealRunning;
        private bool _foreignNameHealRunning;
        private GameData _lastSelectedGameInBacklogDataGrid;
        private GameData _lastSelectedGameInDataGrid;
        private GameData _pinnedSelectionGame;
        private bool _openingPlatformCopyFromRow;
        private EvmeRen.Views.Windows.GameDetailsWindow _currentDetailsWindow;
        private int _heroReelGeneration;
        private bool _heroReelPreloading;
        private bool _heroReelAnimating;
        private GameData _heroVideoGame;
        private bool _heroVideoCancelRequested;
        private EvmeRen.Controls.Games.VideoDownloadProgressCard _heroVideoDownloadCard;
        private bool _heroVideoDownloadCardWired;
        private DispatcherTimer _inviteGamesTimer;
        private bool _inviteGamesStarted;
        private bool _inviteUiInited;
        private bool _inviteModalOpen;
        private DropShadowEffect _inviteIconGlow;
        private System.Windows.Shapes.Path _inviteIcon;
        private TextBlock _inviteLabel;
        private bool _metacriticBadgeHooked;
        private bool _keybindingsWired;
        private int _gameCloseHooked;
        private bool _featureGatesWired;
        private bool _featureGatesLockSubWired;
        private EvmeRen.Services.Profile.EvmeRenAccountStampProvider _evmeRenStampProvider;
        private bool _epicSilentTried;
        private bool _boardTagFilterLoaded;
        private bool _backlogViewModeLoaded;
        private bool _backlogBoardFilterSubscribed;
        private EvmeRen.Services.Data.BacklogFilterHandler _backlogFilterHandler;
        private EvmeRen.Services.Data.BacklogBeatenService _backlogBeatenService;
        private bool _syncingPcGamesViewFilter;
        private DispatcherTimer _searchRewardTimer;
        private string _runningTourPageKey;
        private bool _isDarkTheme;
        private bool _groupRefilterQueued;
        private int _localOfferBusy;

        // Overlays, mounted on first use (MainWindow.CommandsAndOverlays).
        private EvmeRen.Controls.Social.ShareOverlay _shareDialogOverlay;
        private EvmeRen.Controls.AchievementDetailOverlay _achievementDetailOverlay;
        private EvmeRen.Controls.MessageDetailOverlay _messageDetailOverlay;
        private EvmeRen.Controls.InviteFriendOverlay _inviteFriendOverlay;
        private EvmeRen.Controls.Social.TapbackBar _tapbackBar;
        private EvmeRen.Controls.Social.EmojiPicker _emojiPicker;
        private EvmeRen.Controls.WelcomeOverlay _welcomeOverlay;
        private EvmeRen.Controls.FeatureSpotlightOverlay _featureSpotlightOverlay;
        private EvmeRen.Controls.PlayToAddOverlay _playToAddOverlay;
        private EvmeRen.Controls.NotAGameReportOverlay _notAGameReportOverlay;
        private EvmeRen.Controls.LevelUpOverlay _levelUpOverlay;
        private EvmeRen.Controls.PrestigeUpOverlay _prestigeUpOverlay;
        private EvmeRen.Controls.GameCompletedOverlay _gameCompletedOverlay;
        private EvmeRen.Controls.ExportCompleteOverlay _exportCompleteOverlay;
        private EvmeRen.Controls.LibrarySyncResultsOverlay _librarySyncResultsOverlay;
        private CoachMarkOverlay _coachMarkHost;
        private EvmeRen.Controls.ShortcutCheatsheetOverlay _shortcutCheatsheetHost;
        private EvmeRen.Controls.PublicProfile.ProfileVideoOverlay _profileVideoOverlay;

        // ---- Page tours: one add helper for each tour builder (MainWindow.TourStepsAndCompactMode) ----
        private string LocalizeCoachText(string key) => Tr(key);

        private void AddHomeStep(FrameworkElement? target, string titleKey, string bodyKey, List<CoachMarkStep> steps) => AddCoachStep(steps, target, titleKey, bodyKey);
        private void AddPcGamesStep(FrameworkElement? target, string titleKey, string bodyKey, List<CoachMarkStep> steps) => AddCoachStep(steps, target, titleKey, bodyKey);
        // The top-bar buttons sit against the window's right edge.
        private void AddPcGamesTopBarStep(FrameworkElement? target, string titleKey, string bodyKey, List<CoachMarkStep> steps) => AddCoachStep(steps, target, titleKey, bodyKey);
        private void AddCareerStep(FrameworkElement? target, string titleKey, string bodyKey, List<CoachMarkStep> steps) => AddCoachStep(steps, target, titleKey, bodyKey);
        private void AddCompletedStep(FrameworkElement? target, string titleKey, string bodyKey, List<CoachMarkStep> steps) => AddCoachStep(steps, target, titleKey, bodyKey);
        private void AddJournalStep(FrameworkElement? target, string titleKey, string bodyKey, List<CoachMarkStep> steps) => AddCoachStep(steps, target, titleKey, bodyKey);
        private void AddHistoryStep(FrameworkElement? target, string titleKey, string bodyKey, List<CoachMarkStep> steps) => AddCoachStep(steps, target, titleKey, bodyKey);
        private void AddSpotlightStep(FrameworkElement? target, string titleKey, string bodyKey, List<CoachMarkStep> steps) => AddCoachStep(steps, target, titleKey, bodyKey);
        private void AddPulseStep(FrameworkElement? target, string titleKey, string bodyKey, List<CoachMarkStep> steps) => AddCoachStep(steps, target, titleKey, bodyKey);
        private void AddSpeedrunStep(FrameworkElement? target, string titleKey, string bodyKey, List<CoachMarkStep> steps) => AddCoachStep(steps, target, titleKey, bodyKey);
        private void AddStreamStep(FrameworkElement? target, string titleKey, string bodyKey, List<CoachMarkStep> steps) => AddCoachStep(steps, target, titleKey, bodyKey);

        private void AddCompletedGroupStep(FrameworkElement? target, string titleKey, string bodyKey, FrameworkElement?[] extras, List<CoachMarkStep> steps) => AddCoachStep(steps, target, titleKey, bodyKey, extras);
        private void AddSpotlightGroupStep(FrameworkElement? target, string titleKey, string bodyKey, FrameworkElement?[] extras, List<CoachMarkStep> steps) => AddCoachStep(steps, target, titleKey, bodyKey, extras);
        private void AddPulseGroupStep(FrameworkElement? target, string titleKey, string bodyKey, FrameworkElement?[] extras, List<CoachMarkStep> steps) => AddCoachStep(steps, target, titleKey, bodyKey, extras);
        private void AddStreamGroupStep(FrameworkElement? target, string titleKey, string bodyKey, FrameworkElement?[] extras, List<CoachMarkStep> steps) => AddCoachStep(steps, target, titleKey, bodyKey, extras);

        /// <summary>
        /// A step that also highlights the extra elements; a missing target adds no step and
        /// missing extras are dropped.
        /// </summary>
        private static void AddCoachStep(List<CoachMarkStep> steps, FrameworkElement? target, string titleKey, string bodyKey, FrameworkElement?[] extras)
        {
            if (target == null) return;
            steps.Add(new CoachMarkStep
            {
                Target = target,
                Title = Tr(titleKey),
                Body = Tr(bodyKey),
                AlsoInclude = (extras ?? Array.Empty<FrameworkElement?>()).Where(e => e != null).Select(e => e!).ToList()
            });
        }

        // ---- Joins to the compiled shapes ----

        // History art sweep: every game of the list goes into the keep set.
        private static void SweepKeepCandidates(IEnumerable<GameData>? list, HashSet<object> keep)
        {
            var a = new KeptGames { keep = keep };
            AppendDistinctGames(list, ref a);
        }

        private void ApplyGameCloseProgress(GameCloseProgress progress)
            => new GameCloseProgressScope { progress = progress, owner = this }.Apply();

        private void ApplyGameCloseCompleted(string gameId, GameCloseOutcome outcome, string displayName)
            => new GameCloseOutcomeScope { owner = this, gameId = gameId, outcome = outcome, displayName = displayName }.Report();

        private Task RunSearchRewardProbeAsync(string searchText)
            => new SearchTrackingScope { st = searchText, owner = this }.TrackAsync();

        // ---- Detail panel ----

        /// <summary>
        /// Runs the action now, or when EndDetailPanelHealBatch closes the outermost open batch.
        /// </summary>
        private void DeferUntilDetailHealBatchEnded(Action action)
        {
            if (action == null) return;
            if (_detailHealBatchDepth > 0 && Dispatcher.CheckAccess())
            {
                _afterDetailHealBatch.Add(action);
                return;
            }
            action();
        }

        // Runs the work that waited for the heal batch, in the order it was deferred.
        private void RunAfterDetailHealBatch()
        {
            var pending = _afterDetailHealBatch.ToArray();
            _afterDetailHealBatch.Clear();
            foreach (var a in pending)
            {
                try { a(); } catch { }
            }
        }

        /// <summary>Shows the description, or the unsaved edit of it for the shown game.</summary>
        private void ApplyDescriptionForCurrentGame(string description)
        {
            if (DetailGameDescription == null) return;
            string key = ViewModel?.SelectedGame?.ID ?? string.Empty;
            DetailGameDescription.Text = _pendingDescriptionEdits.TryGetValue(key, out var edit)
                ? edit.Current
                : description ?? string.Empty;
        }

        private static string BuildDescriptionRefreshToolTip(string gameName)
            => string.IsNullOrWhiteSpace(gameName)
                ? LocalizationManager.Tr("Fetch the description again")
                : LocalizationManager.Tr("Fetch the description again") + ": " + gameName;

        // Translation is offered only for a description there is.
        private void UpdateTranslateButtonVisibility(string description)
        {
            if (DetailDescriptionTranslateButton == null) return;
            DetailDescriptionTranslateButton.Visibility = string.IsNullOrWhiteSpace(description)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        // The spinner turns and the buttons rest while the description is fetched or translated.
        private void BeginDescriptionRefreshVisual()
        {
            if (DetailDescriptionSpinner != null) DetailDescriptionSpinner.Visibility = Visibility.Visible;
            DetailDescriptionSpinnerRotation?.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
            if (DetailDescriptionNormalButtons != null) DetailDescriptionNormalButtons.IsEnabled = false;
        }

        private void EndDescriptionRefreshVisual()
        {
            DetailDescriptionSpinnerRotation?.BeginAnimation(RotateTransform.AngleProperty, null);
            if (DetailDescriptionSpinner != null) DetailDescriptionSpinner.Visibility = Visibility.Collapsed;
            if (DetailDescriptionNormalButtons != null) DetailDescriptionNormalButtons.IsEnabled = true;
        }

        /// <summary>
        /// Makes the shown description editable in place; the edit buttons replace the normal ones
        /// and the text at the start is kept to compare with or go back to.
        /// </summary>
        private void BeginDescriptionInlineEdit()
        {
            if (DetailGameDescription == null) return;
            string key = ViewModel?.SelectedGame?.ID ?? string.Empty;
            if (!_pendingDescriptionEdits.ContainsKey(key))
                _pendingDescriptionEdits[key] = new PendingDescriptionEdit
                {
                    Original = DetailGameDescription.Text ?? string.Empty,
                    Current = DetailGameDescription.Text ?? string.Empty
                };
            DetailGameDescription.IsReadOnly = false;
            if (DetailDescriptionNormalButtons != null) DetailDescriptionNormalButtons.Visibility = Visibility.Collapsed;
            if (DetailDescriptionEditButtons != null) DetailDescriptionEditButtons.Visibility = Visibility.Visible;
            DetailGameDescription.Focus();
            DetailGameDescription.CaretIndex = DetailGameDescription.Text?.Length ?? 0;
        }

        // ---- Lists ----

        private void ScrollSelectedRowIntoView(GameData game)
        {
            if (game == null || GamesListControl == null) return;
            try { GamesListControl.ScrollIntoView(game); } catch { }
        }

        private static Brush ParseViewBrush(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        // Install-state filter of the backlog board: "Installed", "NotInstalled" or anything else
        // for all.
        private static bool PassesInstallFilter(GameData game, string filter)
        {
            bool installed = string.Equals(game.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase);
            return filter switch
            {
                "Installed" => installed,
                "NotInstalled" => !installed,
                _ => true
            };
        }

        /// <summary>
        /// One chip for every custom tag of the backlog, and "All"; a chip click filters the board
        /// by its tag and remembers it.
        /// </summary>
        private void BuildBoardTagFilterChips()
        {
            if (BacklogBoardTagFilter == null) return;
            BacklogBoardTagFilter.Children.Clear();
            var tags = _backlogViewModel.AllBacklogGames()
                .Where(g => g != null)
                .SelectMany(g => g.CustomTagsArray ?? Array.Empty<string>())
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (tags.Count == 0) return;
            foreach (var tag in new[] { string.Empty }.Concat(tags))
            {
                bool active = string.Equals(tag, _boardTagFilter, StringComparison.OrdinalIgnoreCase);
                var chip = new BoardTagChip(tag.Length == 0 ? LocalizationManager.Tr("All") : tag, active);
                string chosen = tag;
                chip.Click += (_, _) =>
                {
                    _boardTagFilter = chosen;
                    EvmeRen.Services.Core.ThemeSettings.SetBacklogConfigValue("BacklogBoardTagFilter", chosen);
                    RefreshBacklogBoard();
                };
                BacklogBoardTagFilter.Children.Add(chip);
            }
        }

        // A tag chip of the board: a plain button that shows whether its tag is the filter.
        private sealed class BoardTagChip : Button
        {
            public BoardTagChip(string label, bool active)
            {
                Content = label;
                Margin = new Thickness(0, 0, 6, 0);
                Padding = new Thickness(8, 2, 8, 2);
                FontWeight = active ? FontWeights.Bold : FontWeights.Normal;
                Opacity = active ? 1.0 : 0.7;
            }
        }

        // The board's wishlist column lists the wishlist service's games and follows its changes.
        private bool _wishlistBound;

        private void EnsureWishlistBound()
        {
            if (BacklogBoardWishlistList == null) return;
            var svc = App.Services?.GetService<EvmeRen.Services.Data.WishlistService>();
            if (svc == null) return;
            BacklogBoardWishlistList.ItemsSource = svc.Snapshot();
            if (_wishlistBound) return;
            _wishlistBound = true;
            svc.Changed += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (BacklogBoardWishlistList != null) BacklogBoardWishlistList.ItemsSource = svc.Snapshot();
                // An entry added from the open overlay shows in its list too.
                if (WishlistOverlay?.Visibility == Visibility.Visible) _ = _wishlistViewModel?.LoadAsync();
            }));
        }

        // ---- Compact mode ----

        /// <summary>
        /// Shows the compact list that matches the active page: the library, the backlog, the
        /// speedrun targets, or the page's name over the history list.
        /// </summary>
        private void RefreshCompactContent()
        {
            string page = ViewModel?.ActivePage ?? string.Empty;
            bool backlog = string.Equals(page, "Backlog", StringComparison.OrdinalIgnoreCase);
            bool speedrun = string.Equals(page, "Speedrun", StringComparison.OrdinalIgnoreCase);
            bool history = string.Equals(page, "History", StringComparison.OrdinalIgnoreCase);
            bool games = !backlog && !speedrun && !history;
            if (CompactGamesList != null) CompactGamesList.Visibility = games ? Visibility.Visible : Visibility.Collapsed;
            if (CompactBacklogListControl != null) CompactBacklogListControl.Visibility = backlog ? Visibility.Visible : Visibility.Collapsed;
            if (CompactSpeedrunPanel != null) CompactSpeedrunPanel.Visibility = speedrun ? Visibility.Visible : Visibility.Collapsed;
            if (speedrun && CompactSpeedrunList != null)
                CompactSpeedrunList.ItemsSource = (SpeedrunPageContent?.DataContext as EvmeRen.ViewModels.Speedrun.SpeedrunPageViewModel)?.Targets;
            if (CompactGenericTitle != null)
            {
                CompactGenericTitle.Visibility = history ? Visibility.Visible : Visibility.Collapsed;
                CompactGenericTitle.Text = LocalizationManager.Tr("History");
            }
            if (CompactGenericList != null)
            {
                CompactGenericList.Visibility = history ? Visibility.Visible : Visibility.Collapsed;
                if (history) CompactGenericList.ItemsSource = ViewModel?.HistoricalGames;
            }
            if (CompactGenericEmpty != null)
            {
                bool empty = history && !(ViewModel?.HistoricalGames?.Any() ?? false);
                CompactGenericEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
                CompactGenericEmpty.Text = LocalizationManager.Tr("Nothing here yet");
            }
        }

        // ---- Navigation ----

        internal async void Crosshair_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Sfx.Navigation();
                if (FeatureBlocked("feature.crosshair", "Crosshair")) return;
                _previousPage = ViewModel.ActivePage;
                if (ViewModel.ActivePage == "History") DisposeHistoryThumbnails();
                // The page's own unlock or Pro lifts the paywall; no entitlements means locked.
                var ents = App.Services.GetService<EvmeRen.Services.Economy.EntitlementsService>();
                bool unlocked = false;
                if (ents != null)
                {
                    try { unlocked = await ents.IsOwnedAsync("crosshair") || ents.IsPro; } catch { unlocked = false; }
                }
                EnsureCrosshairPageLoaded();
                ViewModel.IsCrosshairPaywallActive = !unlocked;
                if (CrosshairPageContent != null)
                    CrosshairPageContent.Effect = unlocked ? null : new BlurEffect { Radius = 25 };
                ViewModel.ActivePage = "Crosshair";
                if (!unlocked) return;
                AnimatePageIn(CrosshairPageContainer, EvmeRen.Helpers.Animations.PageMotion.Direction.FadeUp);
                ShowPageTourIfNeeded("CROSSHAIR", BuildCrosshairSteps);
            }
            catch (Exception ex) { LogNavCrash("Crosshair_Click", ex); }
        }

        /// <summary>Opens the speedrun page with the target selected and armed.</summary>
        internal async void SpeedrunThisTarget(string targetId)
        {
            try
            {
                if (string.IsNullOrEmpty(targetId)) return;
                Speedrun_Click(null, null);
                EnsureSpeedrunPageLoaded();
                if (SpeedrunPageContent?.DataContext is EvmeRen.ViewModels.Speedrun.SpeedrunPageViewModel vm)
                    await vm.SelectTargetByIdAsync(targetId, arm: true);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("SpeedrunThisTarget (suppressed): " + ex.Message); }
        }

        // ---- Accounts ----

        /// <summary>
        /// The server lists a Steam account that this PC has none of: the local sign-in is taken
        /// from it, so the library refresh can use it.
        /// </summary>
        private Task TrySelfHealSteamLinkAsync(IReadOnlyList<EvmeRen.Services.Server.PlatformCredentialsClient.ProviderCredential>? creds)
        {
            if (creds == null || AuthViewModel.IsSteamAuthenticated) return Task.CompletedTask;
            var steam = creds.FirstOrDefault(c => string.Equals(c.Provider, "steam", StringComparison.OrdinalIgnoreCase) && !c.NeedsRelink);
            string steamId = steam?.Field("steamId") ?? string.Empty;
            if (string.IsNullOrEmpty(steamId)) steamId = steam?.ProviderUserId ?? string.Empty;
            if (string.IsNullOrEmpty(steamId)) return Task.CompletedTask;
            AuthViewModel.SteamCredentials = new PlatformCredentials
            {
                Platform = "Steam",
                UserId = steamId,
                ProfileName = steam!.Field("profileName")
            };
            AuthViewModel.IsSteamAuthenticated = true;
            PlatformCredentialStore.Save(AuthViewModel);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The server holds the account but its token no longer works: the user is asked to sign
        /// in to the store again, and a yes opens its sign-in.
        /// </summary>
        private Task PromptPlatformRelinkAsync(string provider)
        {
            if (string.IsNullOrWhiteSpace(provider)) return Task.CompletedTask;
            string name = provider switch
            {
                "steam" => "Steam", "epic" => "Epic Games", "gog" => "GOG", "xbox" => "Xbox",
                "ea" => "EA", "psn" => "PlayStation", "battlenet" => "Battle.net", "itch" => "itch.io",
                _ => provider
            };
            var answer = MessageBox.Show(this,
                string.Format(LocalizationManager.Tr("Your {0} account needs to be connected again. Connect it now?"), name),
                LocalizationManager.Tr("Reconnect account"), MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (answer != MessageBoxResult.Yes) return Task.CompletedTask;
            return ReconnectPlatformAsync(provider);
        }

        // ---- Logging ----

        private static void LocalDetectLog(string message)
        {
            try { CrashLogger.Breadcrumb("LocalDetect: " + message); } catch { }
        }

        // ---- The Valdemex sync closure and its state machine (MainWindow.Closures): the session is
        // renewed, then the achievement and playtime syncs run with the account's credentials ----
        private sealed partial class ValdemexSyncScope
        {
            public MainWindow owner;
            public Func<IReadOnlyList<GameData>> gamesSnapshot;
            public Func<(string, string)> readValdemexCredsDelegate;
            public Func<Task> saveAfterAchievementsDelegate;
            public Func<Task> saveAfterPlaytimeDelegate;

            // The Valdemex ticket and session, read on the UI thread.
            internal (string, string) ReadValdemexCreds() => owner.Dispatcher.Invoke(() =>
            {
                var u = owner.AuthViewModel.ValdemexCredentials;
                return (u?.Ticket ?? string.Empty, u?.SessionId ?? string.Empty);
            });

            // Both syncs save the library when they changed it.
            internal Task SaveAfterAchievements() => owner.SaveGamesAsync();
            internal Task SaveAfterPlaytime() => owner.SaveGamesAsync();

            internal sealed partial class SyncStateMachine
            {
                public int resumePoint;
                public AsyncTaskMethodBuilder builder;
                public ValdemexSyncScope scope;
                public Func<(string, string)> readCredentials;
                public EvmeRen.Services.Completion.ValdemexAchievementSyncService achievementSyncService;
                public EvmeRen.Services.Completion.ValdemexPlaytimeSyncService playtimeSyncService;
                public TaskAwaiter pendingAwaiter;
            }
        }

        // ---- The async state machine of LogoSweepScope.SweepAsync (MainWindow.Closures): runs the
        // transparent-logo sweep over the closure's games and hands it the closure's callback ----
        private struct LogoSweepStateMachine : IAsyncStateMachine
        {
            // State: -1 running or not started, 0 waiting on the sweep, -2 done.
            public int resumePoint;
            public AsyncTaskMethodBuilder builder;
            public LogoSweepScope scope;
            private TaskAwaiter pendingAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int state = resumePoint;
                try
                {
                    TaskAwaiter awaiter;
                    if (state != 0)
                    {
                        awaiter = scope.owner.SweepTransparentLogosAsync(scope.logoSweepGames, scope.onLogosChanged).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            resumePoint = 0;
                            pendingAwaiter = awaiter;
                            builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = pendingAwaiter;
                        pendingAwaiter = default;
                        resumePoint = -1;
                    }
                    awaiter.GetResult();
                }
                catch (Exception ex)
                {
                    resumePoint = -2;
                    builder.SetException(ex);
                    return;
                }
                resumePoint = -2;
                builder.SetResult();
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) => builder.SetStateMachine(stateMachine);
        }
    }
}
