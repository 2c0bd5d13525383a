using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Platform;

namespace EvmeRen
{
    // MainWindow members that the window's other partial files use, and the handlers MainWindow.xaml
    // wires; each written from its callers.
    public partial class MainWindow
    {
        // ---- Layout and motion constants ----
        // Ten stars of 20 px make the 200 px rating strip (see RatingValueFromStripX).
        private const double RatingStarStripCellWidth = 20;
        private const double RatingStarStripTotalWidth = 200;
        private const double GroupByTitleGlyphSize = 14;
        // Two stacked cards: the "group by title" glyph of the games menu.
        private const string GroupByTitleGlyphPath = "M4,1 H15 V12 H13 V3 H4 Z M1,4 H12 V15 H1 Z";
        // The sheen rests left of the tile (it is 170 px wide) until the sweep moves it.
        private const double SheenStart = -200;
        private const double HeroReelDimOpacity = 0.4;
        private const double DetailHeroVideoDimOpacity = 0.4;
        private const double DetailCardExpandedHeight = 320;
        // Above the page content that shares the page host.
        private const int PaywallZIndex = 1000;

        // ---- Pages built ahead of the first visit ----
        private EvmeRen.Views.Pages.CompletedPage? _prebuiltCompletedPage;
        private EvmeRen.Views.Pages.RankingsPage? _prebuiltRankingsPage;
        private EvmeRen.Views.Pages.FriendsPage? _prebuiltFriendsPage;
        private bool _heavyPagesPreloadStarted;
        private bool _userActivityHooked;

        // ---- Paywalls, built on first access ----
        private EvmeRen.Controls.PaywallOverlay? _backlogPaywallOverlay;
        private EvmeRen.Controls.PaywallOverlay? _historyPaywallOverlay;
        private EvmeRen.Controls.PaywallOverlay? _journalPaywallOverlay;
        private EvmeRen.Controls.PaywallOverlay? _retroPaywallOverlay;
        private EvmeRen.Controls.PaywallOverlay? _completedPaywallOverlay;
        private EvmeRen.Controls.PaywallOverlay? _spotlightPaywallOverlay;
        private EvmeRen.Controls.PaywallOverlay? _speedrunPaywallOverlay;
        private EvmeRen.Controls.PaywallOverlay? _crosshairPaywallOverlay;
        private bool _paywallActivationHooked;

        // ---- Onboarding ----
        private bool _onboardingLockChangeHooked;
        private bool _onboardingLockReactionWired;
        private Button? _addLocalGamesOnboardingButton;
        private Button? _onboardingSignOutLink;
        private Popup? _onboardingLanguagePopup;
        private StackPanel? _onboardingLanguageListPanel;
        private bool _onboardingLanguageButtonHooked;
        private bool _onboardingContinueFlowOwnsNavigation;
        private bool _onboardingContinueGamesHooked;
        private bool _onboardingContinueNavDone;
        private bool _continueArmedByUserConnect;
        private bool _clearEpicSession;
        private bool _clearXboxSession;
        private bool _clearItchSession;
        private bool _clearBattlenetSession;

        // ---- Detail panel: art, hero reel and hero videos ----
        private GameData? _ctxMenuGame;
        private CancellationTokenSource? _detailHeroCts;
        private GameData? _detailImagesBuildingFor;
        private GameData? _detailImagesLoadedFor;
        private bool _detailImagesBuilding;
        private bool _detailImagesCountHooked;
        private GameData? _heroReelGame;
        private CancellationTokenSource? _heroReelCts;
        private string? _heroReelCurrentPath;
        private int _heroReelQueuedDirection;
        private bool _heroReelSuspendedForVideo;
        private DispatcherTimer? _heroReelPersistTimer;
        private DispatcherTimer? _heroReelCounterTimer;
        private int _heroReelCounterFlashId;
        private Dictionary<EvmeRen.Models.Pulse.PulseVideoKind, Button>? _detailHeroVideoButtons;
        private Button? _detailHeroCoverButton;
        private Popup? _heroVideoButtonPopup;
        private StackPanel? _heroVideoPopupHost;
        private Border? _heroVideoPopupPad;
        private DispatcherTimer? _heroVideoButtonsPeekTimer;
        private DispatcherTimer? _heroVideoLongPressTimer;
        private bool _heroVideoLongPressFired;
        private EvmeRen.Controls.Games.HeroVideoAlternativesPopup? _heroVideoPicker;
        private EvmeRen.Models.Pulse.PulseVideoKind _heroVideoPickerKind;
        private CancellationTokenSource? _heroVideoPickerCts;
        private CancellationTokenSource? _heroVideoCts;
        private int _heroVideoTicket;
        private string? _heroVideoGameTitle;
        // The media button whose alternatives were opened by right click.
        private Button? _rightClickMediaButton;
        private bool _heroArtHealRunning;
        private bool _platformSwitcherHooked;

        // ---- Lists, menus and the help button ----
        private Border? _rowPressBorder;
        private DispatcherTimer? _pinReleaseTimer;
        private Border? _helpLabelHost;
        private Border? _helpLeftGap;
        private TextBlock? _helpLabel;
        private List<AddGamesStore>? _addGamesStores;
        private bool _addGamesRefreshQueued;
        private bool _addGamesDeactivateHooked;
        private DispatcherTimer? _gameAddedNotifyTimer;

        // ---- Account, notices and session ----
        private bool _psnIdentityHealRunning;
        private bool _accountHealWired;
        private bool _accountSyncNoticeShownThisSession;
        private EvmeRen.Controls.AccountSyncNoticeOverlay? _liveAccountSyncNotice;
        private bool _achievementLiveRefreshHooked;
        private EvmeRen.Services.Career.AfterActionReportService? _aarChipService;
        private ButtonPulseIndicator? _sessionSummaryIndicator;
        private ButtonPulseIndicator? _autoSavedIndicator;
        private int _sessionEndPushHooked;
        private bool _shareWired;
        private bool _npBackdropWired;
        private bool _npIndicatorShown;
        private bool _npIndicatorHiddenOnce;
        private DispatcherTimer? _ownedGamesPollTimer;

        // ---- Update-ready window ----
        private EvmeRen.Views.Windows.UpdateReadyWindow? _updateReadyWindow;
        private string? _pendingUpdateReadyExePath;
        private string? _pendingUpdateReadyVersion;
        private bool _updateReadyDeferHooked;
        private bool _updateReadyClosedHooked;

        // ---- Pop-up blockers: an overlay blocks while it is built and shown. The peeks never build one. ----
        private static bool IsShown(object? overlay) => overlay is UIElement { Visibility: Visibility.Visible };
        private bool IsLevelUpOverlayBlocking() => IsShown(LevelUpOverlayPeek);
        private bool IsGameCompletedOverlayBlocking() => IsShown(GameCompletedOverlayPeek);
        private bool IsLibrarySyncResultsOverlayBlocking() => IsShown(LibrarySyncResultsOverlayPeek);
        private bool IsExportCompleteOverlayBlocking() => IsShown(ExportCompleteOverlayPeek);
        private bool IsAchievementDetailOverlayBlocking() => IsShown(AchievementDetailOverlayPeek);
        private bool IsMessageDetailOverlayBlocking() => IsShown(MessageDetailOverlayPeek);
        private bool IsInviteFriendOverlayBlocking() => IsShown(InviteFriendOverlayPeek);
        private bool IsWelcomeOverlayBlocking() => IsShown(WelcomeOverlayPeek);
        private bool IsFeatureSpotlightOverlayBlocking() => IsShown(FeatureSpotlightOverlayPeek);
        private bool IsPlayToAddOverlayBlocking() => IsShown(PlayToAddOverlayPeek);
        private bool IsNotAGameReportOverlayBlocking() => IsShown(NotAGameReportOverlayPeek);
        private bool IsCoachMarkHostBlocking() => IsShown(CoachMarkHostPeek);
        private bool IsShortcutCheatsheetHostBlocking() => IsShown(ShortcutCheatsheetHostPeek);
        private bool IsShareDialogOverlayBlocking() => IsShown(ShareDialogOverlayPeek);
        private bool IsRestoreProgressOverlayBlocking() => IsShown(EvmeRen.Controls.RestoreProgressOverlay.Current);
        private bool IsClaimAllDialogBlocking() => EvmeRen.Views.Dialogs.ClaimAllDialog.Current != null;

        /// <summary>
        /// Reacts to the onboarding lock: the sign-out link and local-games button follow it, and a
        /// lock sends the window back to the lock page.
        /// </summary>
        private void WireOnboardingLockReaction()
        {
            HookOnboardingLockChanges();
            if (_onboardingLockReactionWired) return;
            var lockService = OnboardingLock();
            if (lockService == null) return;
            _onboardingLockReactionWired = true;
            lockService.LockStateChanged += (_, __) => EnforceActivePageVisibility();
        }

        // The onboarding's "add local games" link opens the same flow as the Add Games button.
        private void OnboardingAddLocalGamesLink_Click(object sender, RoutedEventArgs e) => AddLocalGamesButton_Click(sender, e);

        // ---- Hero video buttons: right click, Apps key and Shift+F10 open the alternatives picker ----
        private void OpenAlternativesContextMenu(Button button, EvmeRen.Models.Pulse.PulseVideoKind kind)
        {
            SetRightClickMediaButtonHighlight(false);
            _rightClickMediaButton = button;
            SetRightClickMediaButtonHighlight(true);
            OpenHeroVideoPicker(button, kind);
        }

        private void OpenHeroVideoPickerByContextMenu(Button button, EvmeRen.Models.Pulse.PulseVideoKind kind) => OpenHeroVideoPicker(button, kind);

        // The right-clicked button wears the "on" pill while its alternatives are open; turning the
        // highlight off restores every button's own style.
        private void SetRightClickMediaButtonHighlight(bool on)
        {
            var button = _rightClickMediaButton;
            if (button == null) return;
            if (on)
            {
                button.Style = (Style)FindResource("PulseFilterPillOnStyle");
                return;
            }
            _rightClickMediaButton = null;
            RefreshDetailHeroVideoButtonStyles();
        }

        // ---- Now Playing ----
        /// <summary>
        /// Shows the Now Playing backdrop and indicator while a game runs, unless the performance
        /// settings turn animations off, and takes them down when it stops.
        /// </summary>
        private void UpdateNowPlayingPresentation()
        {
            try
            {
                WireNowPlayingBackdrop();
                var game = NowPlayingVm?.CurrentGame;
                bool show = game != null && !PerformanceSettings.DisableAnimations;
                if (show)
                {
                    if (ViewModel != null) ViewModel.IsNowPlayingBackdropShowing = true;
                    NowPlayingArtBackdrop?.ShowFor(game!);
                    if (!_npIndicatorShown)
                    {
                        _npIndicatorShown = true;
                        BuildInNowPlayingIndicator();
                    }
                }
                else if (_npIndicatorShown || NowPlayingArtBackdrop?.IsShowing == true)
                {
                    _npIndicatorShown = false;
                    BuildOutNowPlayingIndicator();
                    BeginNowPlayingBackdropHide();
                }
            }
            catch { }
        }

        // ---- Library load ----
        /// <summary>
        /// The heavier passes after a library load, run off the UI thread: the title array that
        /// search suggests from is saved.
        /// </summary>
        private void RunLibraryLoadFollowUp(List<GameData> loadedGames)
        {
            if (loadedGames == null) return;
            try { SaveTitleArray(); } catch { }
        }

        // The local rows a server seed is matched against, by platform and app id and by name.
        private (Dictionary<string, GameData> byKey, HashSet<string> nameKeys) SnapshotLocalGamesForSeed() => BuildLibraryGameIndex();

        private void ShowSignedInToast()
            => ShowNotificationText(LocalizationManager.Tr("Signed in. Your games are still on their way from your account."));

        private void TweenMainScrollToTop()
        {
            try { AppShellScroll?.ScrollToTop(); } catch { }
        }

        // ---- Handlers MainWindow.xaml wires ----

        // Store sign-in buttons: a signed-in store shows its account popup; otherwise the store is
        // linked, its button turns green and its library is imported (or prefetched for Continue).
        private async Task ConnectStoreFromButtonAsync(string platform, Button button, Border border,
            EvmeRen.Services.GameAdding.PlatformCredentials? signedIn, Action signOut, Func<Task<bool>> link, string connectedKey)
        {
            try
            {
                ViewModel.CareerStats.TotalMouseClicks++;
                Sfx.Navigation();
                if (signedIn != null)
                {
                    HandlePlatformAccountPopup(platform, signedIn, button, border, () =>
                    {
                        signOut();
                        AuthViewModel.ClearGamesAdded(platform);
                        SetClearSessionFlag(platform);
                        EvmeRen.Services.Platform.PlatformCredentialStore.Remove(platform);
                    });
                    return;
                }
                if (!await link()) return;
                EvmeRen.Services.Platform.PlatformCredentialStore.Save(AuthViewModel);
                MarkLoginButtonAsAuthenticated(button, border, LocalizationManager.Tr(connectedKey), connectedKey);
                bool importedNow = await ShowContinueButton(platform.ToLowerInvariant());
                if (!importedNow) BeginPlatformPrefetch(platform);
                try { RebuildPlatformFilterToggles(); } catch { }
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb(platform + " sign-in button (suppressed): " + ex.Message);
            }
        }

        private async void XboxLogin_Click(object sender, RoutedEventArgs e)
            => await ConnectStoreFromButtonAsync("Xbox", LoginToXboxButton, LoginToXboxButtonBorder,
                AuthViewModel.IsXboxAuthenticated ? AuthViewModel.XboxCredentials : null,
                () => { AuthViewModel.IsXboxAuthenticated = false; AuthViewModel.XboxCredentials = null; },
                () => LinkXboxFromCareerAsync(), "XBOX CONNECTED");

        private async void EpicLogin_Click(object sender, RoutedEventArgs e)
            => await ConnectStoreFromButtonAsync("Epic", LoginToEpicButton, LoginToEpicButtonBorder,
                AuthViewModel.IsEpicAuthenticated ? AuthViewModel.EpicCredentials : null,
                () => { AuthViewModel.IsEpicAuthenticated = false; AuthViewModel.EpicCredentials = null; },
                () => LinkEpicFromCareerAsync(), "EPIC CONNECTED");

        private async void EaLogin_Click(object sender, RoutedEventArgs e)
            => await ConnectStoreFromButtonAsync("EA", LoginToEaButton, LoginToEaButtonBorder,
                AuthViewModel.IsEaAuthenticated ? AuthViewModel.EaCredentials : null,
                () => { AuthViewModel.IsEaAuthenticated = false; AuthViewModel.EaCredentials = null; },
                () => LinkEaFromCareerAsync(), "EA CONNECTED");

        private async void ItchLogin_Click(object sender, RoutedEventArgs e)
            => await ConnectStoreFromButtonAsync("Itch", LoginToItchButton, LoginToItchButtonBorder,
                AuthViewModel.IsItchAuthenticated ? AuthViewModel.ItchCredentials : null,
                () => { AuthViewModel.IsItchAuthenticated = false; AuthViewModel.ItchCredentials = null; },
                () => LinkItchFromCareerAsync(), "ITCH.IO CONNECTED");

        private async void BattlenetLogin_Click(object sender, RoutedEventArgs e)
            => await ConnectStoreFromButtonAsync("Battlenet", LoginToBattlenetButton, LoginToBattlenetButtonBorder,
                AuthViewModel.IsBattlenetAuthenticated ? AuthViewModel.BattlenetCredentials : null,
                () => { AuthViewModel.IsBattlenetAuthenticated = false; AuthViewModel.BattlenetCredentials = null; },
                () => LinkBattlenetFromCareerAsync(), "BATTLE.NET CONNECTED");

        // Valdemex has no web sign-in: its client's library cache on this PC is read.
        private async void ScanValdemex_Click(object sender, RoutedEventArgs e)
            => await ConnectStoreFromButtonAsync("Valdemex", ScanValdemexButton, ScanValdemexButtonBorder,
                AuthViewModel.IsValdemexAuthenticated ? AuthViewModel.ValdemexCredentials : null,
                () => { AuthViewModel.IsValdemexAuthenticated = false; AuthViewModel.ValdemexCredentials = null; },
                LinkValdemexFromCareerAsync, "VALDEMEX CONNECTED");

        private void LoginToEaButton_Loaded(object sender, RoutedEventArgs e) => LoginToEaButtonBorder.BorderBrush = ChromeEdgeBrush();
        private void LoginToItchButton_Loaded(object sender, RoutedEventArgs e) => LoginToItchButtonBorder.BorderBrush = ChromeEdgeBrush();
        private void LoginToBattlenetButton_Loaded(object sender, RoutedEventArgs e) => LoginToBattlenetButtonBorder.BorderBrush = ChromeEdgeBrush();
        private void ScanValdemexButton_Loaded(object sender, RoutedEventArgs e) => ScanValdemexButtonBorder.BorderBrush = ChromeEdgeBrush();

        // Pointing at a store shows its logo and what EvmeRen imports from it on the home hero.
        private void HoverHomeLibraryPlatform(string platform, string logoPack)
        {
            try { EvmeRen.Helpers.Imaging.HomeHeroLogo.Apply(HomePlatformLogoViewbox, HomePlatformLogo, logoPack); } catch { }
            _lastHoveredHomeLibraryPlatform = platform;
            RepaintHomeLibraryHeroText();
        }

        private void EaLoginButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
            => HoverHomeLibraryPlatform("EA", "pack://application:,,,/img/EAgold.png");
        private void ItchLoginButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
            => HoverHomeLibraryPlatform("Itch", "pack://application:,,,/img/itchbutton.png");
        private void BattlenetLoginButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
            => HoverHomeLibraryPlatform("Battlenet", "pack://application:,,,/img/BNET.png");
        private void ValdemexLoginButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
            => HoverHomeLibraryPlatform("Valdemex", "pack://application:,,,/img/oldVallaraButton.png");

        // Continue, once a store is connected during onboarding: the linked libraries are imported
        // and the window moves to the games page as soon as the first row lands.
        private async void ContinueToApp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (AuthViewModel == null || !AuthViewModel.CanContinue || !_continueArmedByUserConnect) return;
                ViewModel.CareerStats.TotalMouseClicks++;
                Sfx.Navigation();
                _continueArmedByUserConnect = false;
                SetContinueButtonEnabled(false);
                ViewModel.IsContinueButtonVisible = false;
                ArmGamesPageNavigationOnFirstRow();
                await SyncOwnedGamesFromLinkedPlatformsAsync(showRelinkToast: false, interactive: true, narrateStatus: true);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("ContinueToApp_Click (suppressed): " + ex.Message);
            }
        }

        private void OpenAddGamesOverlay_Click(object sender, RoutedEventArgs e) => ViewModel?.SetAddGamesOverlay(true);
        private void CloseAddGamesOverlay_Click(object sender, RoutedEventArgs e) => ViewModel?.SetAddGamesOverlay(false);

        // Games already on this PC that no store reports: picked in the local-games dialog and
        // added and saved through the same path as the local import.
        private void AddLocalGamesButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var persistence = new EvmeRen.Services.GameAdding.GamePersistenceService(this);
                var vm = new EvmeRen.ViewModels.Dialogs.AddLocalGamesDialogViewModel(
                    ViewModel.Games.ToList(), game => persistence.AddGameAsync(game, navigateToInstalled: false));
                new EvmeRen.Views.Dialogs.AddLocalGamesDialog(vm) { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("AddLocalGamesButton_Click (suppressed): " + ex.Message);
            }
        }

        private void OpenLibraryFromHome_Click(object sender, RoutedEventArgs e) => NavigateToPCGamesSplitView();
        private void ShowMoreGamesFromHome_Click(object sender, RoutedEventArgs e) => NavigateToPCGamesSplitView();

        private void FeaturedGamePlay_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel?.FeaturedGameTile?.Game is GameData game) LaunchGameNow(game);
        }

        private void FeaturedGameDetails_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel?.FeaturedGameTile?.Game is GameData game) ShowGameInLibrary(game.ID);
        }

        private void ActiveAccountFilterClear_Click(object sender, RoutedEventArgs e) => ClearAccountFilter(true);

        // The account card of the detail panel opens the account menu of the game's store.
        private void PlatformAccountCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var platform = CurrentDetailGame?.Platform;
            if (string.IsNullOrWhiteSpace(platform) || PlatformAccountFilterPopup == null) return;
            PopulateDropdownOptions(platform);
            PlatformAccountFilterPopup.IsOpen = true;
        }

        // ---- Platform chips: a right click or a long press opens the chip's account menu ----
        private DispatcherTimer? _chipLongPressTimer;
        private bool _chipLongPressFired;

        private static PlatformFilterToggle? ChipUnder(object? source)
            => (source as FrameworkElement)?.DataContext as PlatformFilterToggle;

        private void OpenChipAccountMenu(PlatformFilterToggle? chip)
        {
            if (chip == null || PlatformAccountFilterPopup == null) return;
            PopulateDropdownOptions(chip.PlatformKey);
            PlatformAccountFilterPopup.IsOpen = true;
        }

        private void CancelChipLongPress()
        {
            _chipLongPressTimer?.Stop();
            _chipLongPressTimer = null;
        }

        private void PlatformChips_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            CancelChipLongPress();
            _chipLongPressFired = false;
            var chip = ChipUnder(e.OriginalSource);
            if (chip == null) return;
            _chipLongPressTimer = new DispatcherTimer { Interval = NavLongPressDuration };
            _chipLongPressTimer.Tick += (_, _) =>
            {
                CancelChipLongPress();
                _chipLongPressFired = true;
                OpenChipAccountMenu(chip);
            };
            _chipLongPressTimer.Start();
        }

        private void PlatformChips_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            CancelChipLongPress();
            // A release that ended a long press must not also toggle the chip.
            if (_chipLongPressFired) e.Handled = true;
            _chipLongPressFired = false;
        }

        private void PlatformChips_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var chip = ChipUnder(e.OriginalSource);
            if (chip == null) return;
            e.Handled = true;
            OpenChipAccountMenu(chip);
        }

        private void PlatformChips_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) => CancelChipLongPress();

        // ---- Wishlist ----
        // The overlay lists the wishlist through its view model, loaded each time the overlay opens.
        private EvmeRen.ViewModels.WishlistViewModel? _wishlistViewModel;

        private async void BacklogWishlistOpen_Click(object sender, RoutedEventArgs e)
        {
            EnsureWishlistBound();
            WishlistOverlay.Visibility = Visibility.Visible;
            var svc = App.Services?.GetService<EvmeRen.Services.Data.WishlistService>();
            if (svc == null) return;
            WishlistOverlay.DataContext = _wishlistViewModel ??= new EvmeRen.ViewModels.WishlistViewModel(svc);
            try { await _wishlistViewModel.LoadAsync(); }
            catch (Exception ex) { CrashLogger.Breadcrumb("BacklogWishlistOpen_Click (suppressed): " + ex.Message); }
        }

        private async void WishlistRemove_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not string id || _wishlistViewModel == null) return;
            try { await _wishlistViewModel.RemoveAsync(id); }
            catch (Exception ex) { CrashLogger.Breadcrumb("WishlistRemove_Click (suppressed): " + ex.Message); }
        }

        /// <summary>The pulse page's wishlist card opens the same overlay as the backlog's wishlist button.</summary>
        internal void OpenWishlistOverlayFromPulse() => BacklogWishlistOpen_Click(this, new RoutedEventArgs());

        private void WishlistClose_Click(object sender, RoutedEventArgs e) => WishlistOverlay.Visibility = Visibility.Collapsed;

        private void BacklogWishlistAdd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var svc = App.Services?.GetService<EvmeRen.Services.Data.WishlistService>();
                if (svc == null) return;
                var dlg = new EvmeRen.Views.Dialogs.TextInputDialog(LocalizationManager.Tr("ADD TO WISHLIST"),
                    LocalizationManager.Tr("Name of the game:"), "", false) { Owner = this };
                if (dlg.ShowDialog() != true) return;
                var title = (dlg.InputValue ?? string.Empty).Trim();
                if (title.Length == 0) return;
                _ = svc.AddIfNewAsync(new WishlistGame
                {
                    Title = title,
                    NormalizedTitle = EvmeRen.Helpers.Pulse.PulseTitleKey.Normalize(title),
                });
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("BacklogWishlistAdd_Click (suppressed): " + ex.Message);
            }
        }

        // ---- Backlog board drawer: acts on the card selected on the board ----
        private GameData? BoardDrawerGame => _backlogBoardViewModel?.SelectedBoardGame;

        private void AfterBoardDrawerChange(GameData game)
        {
            _backlogViewModel.NotifyStatsChanged();
            if (_lastSelectedBacklogGame == game) PopulateBacklogDetailPanel(game);
            SaveGamesAsync();
            RefreshBacklogBoard();
        }

        private void BoardDrawerSetStatus_Click(object sender, RoutedEventArgs e) => OpenButtonContextMenu(sender);
        private void BoardDrawerSetPriority_Click(object sender, RoutedEventArgs e) => OpenButtonContextMenu(sender);

        private void BoardStatusPick_Click(object sender, RoutedEventArgs e)
        {
            var game = BoardDrawerGame;
            if (game == null || sender is not MenuItem { Tag: string tag } || string.IsNullOrWhiteSpace(tag)) return;
            // BEATEN runs the completion review, as everywhere else in the backlog.
            if (string.Equals(tag, "BEATEN", StringComparison.OrdinalIgnoreCase))
            {
                MarkBacklogGameAsPlayed(game);
                return;
            }
            game.BacklogStatus = tag;
            AfterBoardDrawerChange(game);
        }

        private void BoardPriorityPick_Click(object sender, RoutedEventArgs e)
        {
            var game = BoardDrawerGame;
            if (game == null || sender is not MenuItem { Tag: string tag } || !int.TryParse(tag, out var priority)) return;
            // A Tag of 0 clears the priority.
            game.BacklogPriority = priority == 0 ? (int?)null : priority;
            AfterBoardDrawerChange(game);
        }

        private void BoardDrawerEditHours_Click(object sender, RoutedEventArgs e)
        {
            var game = BoardDrawerGame;
            if (game == null) return;
            var dialog = new EvmeRen.Views.Dialogs.EditHoursDialog(
                string.IsNullOrWhiteSpace(game.Name) ? LocalizationManager.Tr("this game") : game.Name,
                game.MainStoryHours, game.CompletionistHours) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            game.MainStoryHours = dialog.MainStoryHours;
            game.CompletionistHours = dialog.CompletionistHours;
            // A user-entered value must never be overwritten by a later backfill pass.
            game.HltbUserOverride = true;
            game.HltbFetchedUtc = DateTime.UtcNow;
            AfterBoardDrawerChange(game);
        }

        private void BoardDrawerMarkBeaten_Click(object sender, RoutedEventArgs e)
        {
            var game = BoardDrawerGame;
            if (game != null) MarkBacklogGameAsPlayed(game);
        }

        private void BoardDrawerRemove_Click(object sender, RoutedEventArgs e)
        {
            var game = BoardDrawerGame;
            if (game == null) return;
            RemoveGameFromBacklog(game);
            RefreshBacklogBoard();
        }

        // ---- Detail description: translate, edit, refresh ----
        // The translate button offers the translation languages; the chosen item's Tag is the code.
        private void DetailDescriptionTranslate_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };
            foreach (var language in EvmeRen.Helpers.Localization.TranslationLanguages.GetCachedOrFallback())
            {
                var item = new MenuItem { Header = language.NativeName, Tag = language.Code };
                item.Click += async (s, _) => await TranslateDescriptionAsync((MenuItem)s);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        private void DetailDescriptionEdit_Click(object sender, RoutedEventArgs e) => BeginDescriptionInlineEdit();

        private async void DetailDescriptionRefresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (CurrentDetailGame is GameData game) await FetchMetadataForSelectedGameAsync(game);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("DetailDescriptionRefresh_Click (suppressed): " + ex.Message); }
        }

        private static string DescriptionEditKey(GameData? game) => game?.Path ?? string.Empty;

        /// <summary>Leaves the inline edit: save keeps the edited text on the game, cancel restores the original.</summary>
        private void EndDescriptionInlineEdit(bool save)
        {
            var game = CurrentDetailGame;
            string key = DescriptionEditKey(game);
            _pendingDescriptionEdits.TryGetValue(key, out var pending);
            _pendingDescriptionEdits.Remove(key);
            string text = DetailGameDescription?.Text ?? string.Empty;
            if (save && game != null)
            {
                game.Description = text.Trim();
                SaveGamesAsync();
            }
            else if (DetailGameDescription != null && pending != null)
            {
                DetailGameDescription.Text = pending.Original;
            }
            if (DetailGameDescription != null) DetailGameDescription.IsReadOnly = true;
            DetailDescriptionEditButtons.Visibility = Visibility.Collapsed;
            DetailDescriptionNormalButtons.Visibility = Visibility.Visible;
        }

        private void DetailDescriptionSaveEdit_Click(object sender, RoutedEventArgs e) => EndDescriptionInlineEdit(true);
        private void DetailDescriptionCancelEdit_Click(object sender, RoutedEventArgs e) => EndDescriptionInlineEdit(false);

        // While editing, the text in the box is the pending edit of the shown game.
        private void DetailGameDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (DetailGameDescription == null || DetailGameDescription.IsReadOnly) return;
            if (_pendingDescriptionEdits.TryGetValue(DescriptionEditKey(CurrentDetailGame), out var pending))
                pending.Current = DetailGameDescription.Text;
        }

        // Escape cancels the edit; Ctrl+Enter saves it.
        private void DetailGameDescription_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (DetailGameDescription == null || DetailGameDescription.IsReadOnly) return;
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                EndDescriptionInlineEdit(false);
            }
            else if (e.Key == System.Windows.Input.Key.Enter && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0)
            {
                e.Handled = true;
                EndDescriptionInlineEdit(true);
            }
        }

        // The read-only description shows no text-box menu; the buttons above it carry its actions.
        private void DetailGameDescription_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (DetailGameDescription?.IsReadOnly == true) e.Handled = true;
        }
    }
}
