/*
 * Holds MainWindow's shared static state and a group of UI event handlers for the games lists, the
 * detail pane and the home screen. The static constructor fills the timing intervals, dependency
 * property registrations, nav tab orders, the sort menu order and the console and platform lookup
 * tables, and it freezes the two row brushes that the hover handlers swap between. The list
 * handlers keep a selected row's background through hover changes, leave selection alone on clicks
 * over images or framed parts of a row, and send Enter and P through a power-user gate before
 * launching or installing. The cover and logo fix handlers share PickAndSaveImage, which opens a
 * file dialog, applies a setter supplied by the caller, saves the games and then notifies the
 * user.
 */
using EvmeRen.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace EvmeRen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static, so its single slot is shared by every MainWindow instance; with an initial and
        /// maximum count of 1 it admits one holder at a time.
        /// </summary>
        private static readonly SemaphoreSlim _accountSyncGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Starting at MinValue makes any elapsed time measured from it far larger than the
        /// ten-minute AccountSyncInterval.
        /// </summary>
        private static DateTime _lastAccountSyncUtc = DateTime.MinValue;
        private static readonly TimeSpan AccountSyncInterval = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Playtime and achievement reports use the same 90-second window, declared separately so
        /// each can be changed on its own.
        /// </summary>
        private static readonly TimeSpan PlaytimeReportDebounce = TimeSpan.FromSeconds(90);
        private static readonly TimeSpan AchievementReportDebounce = TimeSpan.FromSeconds(90);
        /// <summary>
        /// The ordinal comparer matches these property names only with exact case.
        /// </summary>
        private static readonly HashSet<string> _careerStatsNoSaveProps = new HashSet<string>(StringComparer.Ordinal)
        {
            "TimeSpentInAppSeconds", "HoursAppOpened", "TotalAppOpenTime", "AppStartTime"
        };
        /// <summary>
        /// Static and case-insensitive, so "Key" and "key" count as the same pending entry across
        /// all windows.
        /// </summary>
        private static readonly HashSet<string> _tourTurnPending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The expanded and collapsed paddings differ only vertically, 12 against 6, so a collapsed
        /// card keeps its horizontal inset.
        /// </summary>
        private static readonly Thickness DetailCardExpandedPadding = new Thickness(14, 12, 14, 12);
        private static readonly Thickness DetailCardCollapsedPadding = new Thickness(14, 6, 14, 6);
        private static readonly Thickness DetailCardHeaderExpandedMargin = new Thickness(0, 0, 0, 10);
        private static readonly TimeSpan HeroVideoPhaseBDelay = TimeSpan.FromMilliseconds(1500);
        private static readonly TimeSpan HeroVideoLongPressDelay = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Array order sets the preference among video kinds, with Gameplay first and Speedrun
        /// last.
        /// </summary>
        private static readonly EvmeRen.Models.Pulse.PulseVideoKind[] DetailHeroVideoTypeOrder = new EvmeRen.Models.Pulse.PulseVideoKind[]
        {
            EvmeRen.Models.Pulse.PulseVideoKind.Gameplay,
            EvmeRen.Models.Pulse.PulseVideoKind.Trailer,
            EvmeRen.Models.Pulse.PulseVideoKind.Review,
            EvmeRen.Models.Pulse.PulseVideoKind.Walkthrough,
            EvmeRen.Models.Pulse.PulseVideoKind.Speedrun
        };
        /// <summary>
        /// Built from RGB components: a green for links and a mid gray for values that are not
        /// available.
        /// </summary>
        private static readonly Brush LinkGreenBrush = MakeFrozenBrush(76, 175, 80);
        private static readonly Brush NaGrayBrush = MakeFrozenBrush(119, 119, 119);

        /// <summary>
        /// Both flags are static and start false, so a value set anywhere applies to every window.
        /// </summary>
        public static bool AutoConfirmMode { get; set; } = false;

        public static bool GameAddingInitiated { get; set; } = false;

        /// <summary>
        /// A static constructor runs once, before the first use of MainWindow. That matters for the
        /// DependencyProperty.Register calls, because registering the same name twice on the same
        /// owner type throws.
        /// </summary>
        static MainWindow() {
            HWND_TOPMOST = new IntPtr(-1);
            HWND_NOTOPMOST = new IntPtr(-2);
            CLSID_TaskbarList = new Guid("56FDF344-FD6D-11D0-958A-006097C9A090");
            _idRng = new Random();
            _hoverBrush = new SolidColorBrush(Colors.Black);
            _defaultBrush = new SolidColorBrush(Color.FromRgb(13, 13, 13));
            // Registered with a default of false and no change callback.
            IsGsLauncherActiveProperty = DependencyProperty.Register("IsGsLauncherActive", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));
            HeroArtHealBudget = TimeSpan.FromMinutes(3);
            InviteGamesRefresh = TimeSpan.FromMinutes(15);
            LeaderboardPushMinInterval = TimeSpan.FromMinutes(4);
            _deferredThisSession = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _deferredThisSessionLock = new object();
            LogoHealBudget = TimeSpan.FromMinutes(3);
            TokenRefreshInterval = TimeSpan.FromMinutes(100);
            // XboxTokenRefreshInterval is set in hours from SettleTicksBeforePreload.
            XboxTokenRefreshInterval = TimeSpan.FromHours(SettleTicksBeforePreload);
            PsnLibraryReadInterval = TimeSpan.FromMinutes(14);
            GogGalaxyTtl = TimeSpan.FromMinutes(45);
            OwnedGamesPollInterval = TimeSpan.FromMinutes(5);
            SilentCredPullInterval = TimeSpan.FromMinutes(14);
            // Ten weights, one per refresh stage in index order; the nine literal weights add up
            // to 0.70, and the second slot takes ProviderBuildRingShare.
            RefreshStageWeights = new double[] { 0.05, ProviderBuildRingShare, 0.05, 0.04, 0.07, 0.07, 0.09, 0.09, 0.12, 0.12 };
            OwnedSyncWaitLimit = TimeSpan.FromMinutes(5);
            // OnIsNavEditModeChanged runs each time IsNavEditMode changes to a different value.
            IsNavEditModeProperty = DependencyProperty.Register("IsNavEditMode", typeof(bool), typeof(MainWindow), new PropertyMetadata(false, OnIsNavEditModeChanged));
            NavLongPressDuration = TimeSpan.FromMilliseconds(450);
            // The default and legacy orders hold the same 13 tab keys, only arranged differently,
            // so either one can be mapped onto the other by key.
            DefaultNavTabOrder = new string[] { "PCGAMES", "Retro", "Pulse", "Career", "Rankings", "Spotlight", "Backlog", "Completed", "Journal", "Stream", "Speedrun", "History", "Store" };
            LegacyNavTabOrder_V0 = new string[] { "PCGAMES", "Retro", "Stream", "Career", "Rankings", "Speedrun", "Journal", "Backlog", "Completed", "Spotlight", "History", "Pulse", "Store" };
            _celebrationInFlight = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The four pages that show a games list.
            GamesListPages = new string[] { "PCGAMES", "Backlog", "History", "Completed" };
            // Each pair lists descending before ascending, except for name, where A to Z comes
            // first.
            PcGamesSortMenuOrder = new PcGamesSortMode[]
            {
                PcGamesSortMode.NameAsc, PcGamesSortMode.NameDesc,
                PcGamesSortMode.SizeDesc, PcGamesSortMode.SizeAsc,
                PcGamesSortMode.ReleaseDesc, PcGamesSortMode.ReleaseAsc,
                PcGamesSortMode.AddedDesc, PcGamesSortMode.AddedAsc,
                PcGamesSortMode.PriceDesc, PcGamesSortMode.PriceAsc,
                PcGamesSortMode.MetacriticDesc, PcGamesSortMode.MetacriticAsc,
                PcGamesSortMode.LaunchesDesc, PcGamesSortMode.LaunchesAsc,
                PcGamesSortMode.AchievementsDesc, PcGamesSortMode.AchievementsAsc
            };
            // Each tuple holds a display name, an uppercase label, a flag and a console mark; PS6
            // is the only entry with the flag false and a null mark.
            _psnConsoleCatalog = new (string, string, bool, string)[]
            {
                ("PS Vita", "PS VITA", true, ConsoleMarkVita),
                ("PS3", "PS3", true, ConsoleMarkPs3),
                ("PS4", "PS4", true, ConsoleMarkPs4),
                ("PS5", "PS5", true, ConsoleMarkPs5),
                ("PS6", "PS6", false, null)
            };
            // Same tuple shape as the PSN catalog, but with pack image URIs in place of console
            // marks.
            _xboxConsoleCatalog = new (string, string, bool, string)[]
            {
                ("Xbox 360", "XBOX 360", true, "pack://application:,,,/img/console_xbox360.png"),
                ("Xbox", "XBOX", true, "pack://application:,,,/img/console_xbox.png")
            };
            // Eleven entries, each a filter key, a display name and an icon pack URI; the key is
            // what a filter matches, while the name is only shown.
            _platformFilterCatalog = new (string, string, string)[]
            {
                ("Steam", "Steam", "pack://application:,,,/img/steam-smallbutton.png"),
                ("Epic", "Epic Games", "pack://application:,,,/img/epicgameslogo2.png"),
                ("Battlenet", "Battle.net", "pack://application:,,,/img/BNET.png"),
                ("GOG", "GOG", "pack://application:,,,/img/goglogo.png"),
                ("Xbox", "Xbox", "pack://application:,,,/img/xboxlogo.png"),
                ("EA", "EA App", "pack://application:,,,/img/EAgold.png"),
                ("Valdemex", "Valdemex Connect", "pack://application:,,,/img/oldVallaraButton.png"),
                ("itch", "itch.io", "pack://application:,,,/img/itchbutton.png"),
                ("Riot", "Riot Games", "pack://application:,,,/img/riotbutton.png"),
                ("PSN", "PlayStation", "pack://application:,,,/img/psbuttoncolored.png"),
                ("EvmeRen", "EvmeRen", "pack://application:,,,/img/ssbuttonlogo_blended.png")
            };
            // Lazy defers each image load until its first Value access, and its default
            // thread-safe mode runs each factory at most once.
            _cachedSteamSmallLogo = new Lazy<BitmapImage>(() => LoadFrozenPackImage("pack://application:,,,/img/steam-smallbutton.png"));
            _cachedGogSmallLogo = new Lazy<BitmapImage>(() => LoadFrozenPackImage("pack://application:,,,/img/goglogo.png"));
            _cachedEpicSmallLogo = new Lazy<BitmapImage>(() => LoadFrozenPackImage("pack://application:,,,/img/epicgameslogo2.png"));
            _cachedXboxSmallLogo = new Lazy<BitmapImage>(() => LoadFrozenPackImage("pack://application:,,,/img/xbox-smallbutton.png"));
            // Both view model properties start null and call their change callbacks when a new
            // instance is assigned.
            AccountDisplayVmProperty = DependencyProperty.Register("AccountDisplayVm", typeof(EvmeRen.ViewModels.AccountDisplayViewModel), typeof(MainWindow), new PropertyMetadata(null, OnAccountDisplayVmChanged));
            NowPlayingVmProperty = DependencyProperty.Register("NowPlayingVm", typeof(EvmeRen.ViewModels.NowPlaying.NowPlayingViewModel), typeof(MainWindow), new PropertyMetadata(null, OnNowPlayingVmChanged));
            SessionEndPushMinInterval = TimeSpan.FromSeconds(60);
            _debugCheatApplied = false;
            VideoHealBudget = TimeSpan.FromMinutes(3);
            VideoSweepTurnWait = TimeSpan.FromSeconds(20);
            DynamicBorderThicknessProperty = DependencyProperty.Register("DynamicBorderThickness", typeof(Thickness), typeof(MainWindow), new PropertyMetadata(new Thickness(0)));
            // The score and wallet texts default to "0 GS" and the level text defaults to "1",
            // each with its own change callback.
            GameScoreDisplayTextProperty = DependencyProperty.Register("GameScoreDisplayText", typeof(string), typeof(MainWindow), new PropertyMetadata("0 GS", OnGameScoreDisplayTextChanged));
            WalletDisplayTextProperty = DependencyProperty.Register("WalletDisplayText", typeof(string), typeof(MainWindow), new PropertyMetadata("0 GS", OnWalletDisplayTextChanged));
            UserLevelDisplayTextProperty = DependencyProperty.Register("UserLevelDisplayText", typeof(string), typeof(MainWindow), new PropertyMetadata("1", OnUserLevelDisplayTextChanged));
            EvmeRenAccountNameProperty = DependencyProperty.Register("EvmeRenAccountName", typeof(string), typeof(MainWindow), new PropertyMetadata("Guest"));
            AvatarOpacityProperty = DependencyProperty.Register("AvatarOpacity", typeof(double), typeof(MainWindow), new PropertyMetadata(1d));
            // Must come before the avatar property registration below, which uses this bitmap as
            // the default value shared by every instance.
            EvmeRenBlendedAvatarFallback = new BitmapImage(new Uri("pack://application:,,,/img/ssbuttonlogo_blended.png", UriKind.Absolute));
            EvmeRenAvatarSourceProperty = DependencyProperty.Register("EvmeRenAvatarSource", typeof(ImageSource), typeof(MainWindow), new PropertyMetadata(EvmeRenBlendedAvatarFallback));
            BoardLaneHighlightBrush = CreateLaneHighlight();
            // Each option pairs a label with a number of hours; the "2-3 HRS" label maps to 2.5,
            // the midpoint of its range.
            DiscoveryTimeOptions = new (string, double)[]
            {
                ("~1 HR", 1d),
                ("2-3 HRS", 2.5),
                ("ALL EVENING", 6d)
            };
            // Pairs an uppercase display label with the lowercase key used as the value.
            DiscoveryMoodOptions = new (string, string)[]
            {
                ("CHILL", "chill"),
                ("STORY", "story"),
                ("MULTIPLAYER", "multiplayer")
            };
            // Freezing makes these static brushes immutable, so every row can share them and they
            // can be used from any thread; any later attempt to modify them throws.
            _hoverBrush.Freeze();
            _defaultBrush.Freeze();
        }

        /// <summary>
        /// Fades the grid in using the shared Reveal motion timing.
        /// </summary>
        private void FadeInDataGrid(DataGrid dataGrid) =>
            EvmeRen.Helpers.Animations.Entrance.FadeInElement(dataGrid, EvmeRen.Helpers.Animations.MotionTokens.Reveal);

        /// <summary>
        /// Focus goes back to the search box so the user can type again right away.
        /// </summary>
        private void SplitDetailSearchClearButton_Click(object sender, RoutedEventArgs e) {
            SplitDetailSearchBox.Text = string.Empty;
            SplitDetailSearchBox.Focus();
        }

        /// <summary>
        /// The row of the last selected game is compared by reference and skipped, so hovering does
        /// not overwrite its selection background.
        /// </summary>
        private void GameListItem_MouseEnter(object sender, MouseEventArgs e) {
            if (sender is Border border && border.DataContext is GameData game
                && !ReferenceEquals(game, _lastSelectedGameInListView))
                border.Background = _hoverBrush;
        }

        /// <summary>
        /// Restores the default background, except on the last selected row, which keeps its own.
        /// </summary>
        private void GameListItem_MouseLeave(object sender, MouseEventArgs e) {
            if (sender is Border border && border.DataContext is GameData game
                && !ReferenceEquals(game, _lastSelectedGameInListView))
                border.Background = _defaultBrush;
        }

        /// <summary>
        /// History rows track selection through game.IsSelected rather than through a last-selected
        /// field.
        /// </summary>
        private void HistoryListItem_MouseEnter(object sender, MouseEventArgs e) {
            if (sender is Border border && border.DataContext is GameData game && !game.IsSelected)
                border.Background = _hoverBrush;
        }

        /// <summary>
        /// A selected row keeps the hover brush on leave, so selection and hover look the same
        /// there.
        /// </summary>
        private void HistoryListItem_MouseLeave(object sender, MouseEventArgs e) {
            if (sender is Border border && border.DataContext is GameData game)
                border.Background = game.IsSelected ? _hoverBrush : _defaultBrush;
        }

        /// <summary>
        /// Delta is positive when the wheel turns away from the user, so subtracting it scrolls up;
        /// a standard notch of 120 moves the offset by 120. Marking the event handled stops the
        /// default scroll from also running.
        /// </summary>
        private void ThirdDetailImagesScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e) {
            if (sender is ScrollViewer viewer && e.Delta != 0) {
                viewer.ScrollToVerticalOffset(viewer.VerticalOffset - e.Delta);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Delete is always swallowed. Up and Down are handled only when a takeover is needed and
        /// the move succeeds, and Left and Right only when a platform version step succeeds;
        /// otherwise these keys fall through to the list's normal navigation.
        /// </summary>
        private void GamesListControl_PreviewKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Delete) {
                e.Handled = true;
            } else if ((e.Key == Key.Up || e.Key == Key.Down) && ArrowNeedsTakeover() && TryArrowFromSelectedRow(e.Key)) {
                e.Handled = true;
            } else if (e.Key == Key.Left || e.Key == Key.Right) {
                if (TryStepPlatformVersion(e.Key == Key.Right ? 1 : -1)) e.Handled = true;
            } else {
                // Every key other than Enter and P passes through unhandled.
                if (e.Key != Key.Enter && e.Key != Key.P) return;
                if (!(GamesListControl.SelectedItem is GameData game)) return;
                // If the service provider or the gate is missing, or the gate is locked, the key
                // is swallowed and the unlock hint is shown through the gate, when there is one.
                EvmeRen.Services.Economy.PowerUserGate gate = App.Services?.GetService<EvmeRen.Services.Economy.PowerUserGate>();
                if (gate == null || !gate.IsUnlocked) {
                    gate?.ShowUnlockHintOnce();
                    e.Handled = true;
                    return;
                }
                // Unlocked but inactive: the key passes through so the list's default Enter
                // behavior still applies.
                if (!gate.IsActive) return;
                bool ctrlHeld = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                // P or Ctrl+Enter only launches, and does nothing for a game that is not
                // installed; plain Enter counts a launch click and then either launches or
                // installs.
                if (e.Key == Key.P || (e.Key == Key.Enter && ctrlHeld)) {
                    if (game.Status == "INSTALLED") {
                        LaunchGameNow(game);
                    }
                    e.Handled = true;
                } else {
                    ViewModel.CareerStats.LaunchButtonClicked++;
                    if (game.Status == "INSTALLED") {
                        LaunchGameNow(game);
                    } else {
                        // InstallAsync is not awaited, so the key handler returns right away while
                        // the install continues.
                        EvmeRen.Services.Data.GameLaunchOrchestrator.InstallAsync(game, this);
                    }
                    e.Handled = true;
                }
            }
        }

        private void DetailGameArt_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            // Prefers the game bound to the art element and falls back to the list selection; if
            // neither holds a GameData, nothing opens.
            GameData game = DetailGameArt.DataContext as GameData ?? GamesListControl.SelectedItem as GameData;
            if (game != null)
                EvmeRen.Services.Platform.ImageStorageService.OpenHeaderImageFileDialog(game, this, ProcessSelectedHeaderImage);
        }

        private void DetailDescriptionCopy_Click(object sender, RoutedEventArgs e) {
            // Whitespace-only or missing text copies nothing and shows no notice.
            string description = DetailGameDescription?.Text;
            if (string.IsNullOrWhiteSpace(description)) return;
            // Clipboard.SetText can throw when another process holds the clipboard; any exception
            // is swallowed, which also skips the selection and the notification.
            try {
                Clipboard.SetText(description);
                DetailGameDescription?.SelectAll();
                ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Copied the description to the clipboard."));
            } catch {
            }
        }

        private void Container_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            // Records the last clicked element so later code can tell which container had focus.
            if (sender is FrameworkElement element) _focusedContainer = element;
        }

        private void DataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (!(sender is DataGrid grid) || e == null) return;
            DependencyObject source = e.OriginalSource as DependencyObject;
            // A click on any Image or Border between the hit element and its row, other than the
            // row's and cells' own template borders, leaves selection alone, so thumbnails and
            // framed parts of a row keep their own click handling.
            for (DependencyObject node = source; node != null && !(node is DataGridRow); node = VisualTreeHelper.GetParent(node)) {
                if (node is Image || (node is Border border && !(border.TemplatedParent is DataGridCell) && !(border.TemplatedParent is DataGridRow))) return;
            }
            // The first row found ends the walk. Only BacklogDataGrid has a last-selected game, so
            // in any other grid lastSelected is null and never equals the non-null row item, which
            // leaves the click to normal selection.
            for (DependencyObject node = source; node != null; node = VisualTreeHelper.GetParent(node)) {
                if (node is DataGridRow row && row.Item is GameData game) {
                    GameData lastSelected = grid.Name == "BacklogDataGrid" ? _lastSelectedGameInBacklogDataGrid : null;
                    // Clicking the row that is already selected clears the selection, and marking
                    // the event handled keeps the DataGrid from selecting it again.
                    if (ReferenceEquals(lastSelected, game) && ReferenceEquals(grid.SelectedItem, game)) {
                        grid.SelectedItem = null;
                        e.Handled = true;
                    }
                    return;
                }
            }
        }

        private void GameListItemBorder_Loaded(object sender, RoutedEventArgs e) {
            // Thumbnails are requested on load and on every DataContext change, so a row container
            // that is reused for another game also gets that game's image.
            if (sender is Border border && border.DataContext is GameData game)
                EvmeRen.Helpers.Imaging.RowThumbnailLoader.Request(game);
        }

        private void GameListItemBorder_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (e.NewValue is GameData game)
                EvmeRen.Helpers.Imaging.RowThumbnailLoader.Request(game);
        }

        private void AddCustomPCgamesButton_MouseEnter(object sender, MouseEventArgs e) {
            // Hovering the custom button swaps the hero logo and the heading text, and records
            // "Custom" as the last hovered platform.
            EvmeRen.Helpers.Imaging.HomeHeroLogo.Apply(HomePlatformLogoViewbox, HomePlatformLogo, "pack://application:,,,/img/custompclogo.png");
            _lastHoveredHomeLibraryPlatform = "Custom";
            ViewModel.HomeLibraryHeading = EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADD CUSTOM LIBRARY");
            ViewModel.HomeLibraryDescription = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Automatically add games from custom directories");
        }

        private void AddCustomPCgamesButton_MouseLeave(object sender, MouseEventArgs e) {
            // Leaving restores the default library logo and text, and records "CustomLeave" as the
            // last hovered platform.
            EvmeRen.Helpers.Imaging.HomeHeroLogo.Apply(HomePlatformLogoViewbox, HomePlatformLogo, "pack://application:,,,/img/steam-logoh.png");
            _lastHoveredHomeLibraryPlatform = "CustomLeave";
            ViewModel.HomeLibraryHeading = EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADD YOUR STEAM LIBRARY");
            ViewModel.HomeLibraryDescription = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Automatically detect and add all games from your Steam libraries, or manually add game directories");
        }

        private void ApplyGamesFilterType(string filterType) {
            // An empty filter, or the one already active, returns early, so choosing the same
            // entry again does not refilter or save.
            if (string.IsNullOrEmpty(filterType) || ViewModel.CurrentGamesFilter == filterType) return;
            ViewModel.CurrentGamesFilter = filterType;
            ApplyGamesFilter();
            // The filter applies on the UI thread first; the settings save runs on the thread
            // pool, and a failed save is ignored while the filter stays applied in memory.
            Task.Run(() =>
            {
                try {
                    EvmeRen.Services.Core.SettingsService.SaveGamesFilterToSettings(filterType);
                } catch {
                }
            });
        }

        private void PcGamesViewFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Selection events raised while the XAML loads are ignored, as are any raised while
            // _syncingPcGamesViewFilter is set, so changes made under that flag do not apply a
            // filter again.
            if (!IsInitialized) return;
            if (_syncingPcGamesViewFilter) return;
            // The filter key comes from the selected item's Tag, and items without a non-empty
            // string Tag are ignored.
            if (PcGamesViewFilterCombo?.SelectedItem is ComboBoxItem item && item.Tag is string filterType
                && !string.IsNullOrEmpty(filterType)) {
                ApplyGamesFilterType(filterType);
            }
        }

        private void SearchProgressGrid_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateProgressBarWidth();

        /// <summary>
        /// The try/catch matters in an async void handler, where an escaping exception would reach
        /// the dispatcher; here it is recorded as a breadcrumb instead.
        /// </summary>
        private async void FixCoverArt_Click(object sender, RoutedEventArgs e) {
            try {
                if (GamesListControl.SelectedItem is GameData game)
                    await PickAndSaveImage(game,
                        (g, path) => g.CoverImagePath = EvmeRen.Services.Platform.ImageStorageService.SaveImageToTypeFolder(LoadFrozenBitmap(path), g.Name, "cover", "jpg", "USER"),
                        "cover art");
            } catch (Exception ex) {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("FixCoverArt_Click (suppressed): " + ex.Message);
            }
        }

        private async void FixLogo_Click(object sender, RoutedEventArgs e) {
            try {
                if (GamesListControl.SelectedItem is GameData game)
                    await PickAndSaveImage(game,
                        (g, path) => g.LogoImagePath = EvmeRen.Services.Platform.ImageStorageService.SaveLogoToImgFolder(LoadFrozenBitmap(path), g.Name, null),
                        "logo");
            } catch (Exception ex) {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("FixLogo_Click (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// ShowDialog returns bool?, so only an explicit true continues. The order is apply, then
        /// save, then notify; if applying the image throws, the save and the notification are both
        /// skipped and the error is ignored.
        /// </summary>
        private async Task PickAndSaveImage(GameData game, Action<GameData, string> applyImage, string label) {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Image files (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp"
            };
            if (dlg.ShowDialog(this) == true) {
                try {
                    applyImage(game, dlg.FileName);
                    await SaveGamesAsync();
                    // The label is translated before being put into the translated format string,
                    // so "cover art" and "logo" appear in the user's language.
                    ShowNotificationText(string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Updated {0} for {1}"),
                        EvmeRen.Helpers.Localization.LocalizationManager.Tr(label), game.Name));
                } catch {
                }
            }
        }

        private static BitmapImage LoadFrozenBitmap(string path) {
            // FromUri is called with 0 for both sizes; when it returns null, an empty BitmapImage
            // is passed to the save call instead of null.
            return EvmeRen.Helpers.Imaging.GatedBitmap.FromUri(path, 0, 0) ?? new BitmapImage();
        }

        private void InstallGame_Click(object sender, RoutedEventArgs e) {
            // The link's parent TextBlock carries the app id in its Tag, and the first game whose
            // AppId matches is installed without being awaited.
            if (sender is Hyperlink link && link.Parent is TextBlock block && block.Tag is string appId) {
                GameData game = ViewModel.Games.FirstOrDefault(g => g.AppId == appId);
                if (game != null) {
                    EvmeRen.Services.Data.GameLaunchOrchestrator.InstallAsync(game, this);
                }
            }
        }

        private void OpenGameFolder_Click(object sender, RoutedEventArgs e) {
            // Does nothing when no GameData row is selected.
            if (GamesListControl.SelectedItem is GameData game)
                EvmeRen.Helpers.GameFolderOpener.Reveal(game);
        }

        private void CopyGameName_Click(object sender, RoutedEventArgs e) {
            if (GamesListControl.SelectedItem is GameData game) {
                // A clipboard failure is recorded as a breadcrumb and no notification is shown.
                try {
                    Clipboard.SetText(game.Name);
                    ShowNotificationText(string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Copied \"{0}\" to clipboard"), game.Name));
                } catch (Exception ex) {
                    EvmeRen.Helpers.CrashLogger.Breadcrumb("CopyGameName_Click (suppressed): " + ex.Message);
                }
            }
        }

        private async void UninstallGame_Click(object sender, RoutedEventArgs e) {
            try {
                if (!(GamesListControl.SelectedItem is GameData game)) return;
                // If no uninstall service is registered, the user is told and the flow stops.
                EvmeRen.Services.Platform.UninstallService svc = App.Services.GetService<EvmeRen.Services.Platform.UninstallService>();
                if (svc == null) {
                    ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Uninstall is unavailable right now."));
                    return;
                }
                // The helper receives the notification and save callbacks, so it decides when to
                // report progress and when to persist the games list.
                await EvmeRen.Helpers.UninstallFlowHelper.RunUninstallAsync(game, this, svc, ShowNotificationText, () => SaveGamesAsync());
            } catch (Exception ex) {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("UninstallGame_Click (suppressed): " + ex.Message);
            }
        }
    }
}
