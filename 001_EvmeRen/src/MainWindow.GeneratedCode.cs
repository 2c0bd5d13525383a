/*
 * Declares the main window's named layout elements as internal fields and, in InitializeComponent,
 * hooks them and the window itself up to event handlers. Every field is built by its own
 * initializer, which C# runs before any constructor body, so none is null when handlers are
 * attached. Replacing a field with a new object later leaves the new object without those
 * subscriptions. InitializeComponent first subscribes window-level events, then stores two
 * RoutedUICommand objects in Resources under string keys and reads them back by those same keys to
 * build the command bindings, so the stores must come before the lookups. It then wires the
 * navbar, top chrome, account bar, home and sign-in buttons, the PC games page, game details, the
 * backlog views and the overlays, and several handlers are shared between elements.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace EvmeRen;

public partial class MainWindow : Window
{
    #region Layout

    internal ScrollViewer AppShellScroll = new();
    /// <summary>
    /// Its PreviewKeyDown feeds Window_PreviewKeyDown. PreviewKeyDown tunnels from the root down,
    /// so that handler sees key presses under this grid before the focused control does, and
    /// setting Handled there stops the key from reaching that control.
    /// </summary>
    internal Grid RootCanvas = new();
    internal ScaleTransform RootScaleTransform = new();
    internal Controls.AppAuroraBackground AppAnimatedBackground = new();
    internal Border CustomBackgroundLayer = new();
    internal Controls.NowPlayingBackdrop NowPlayingArtBackdrop = new();
    internal Border AnimationOverlay = new();
    internal ScaleTransform AnimationScaleTransform = new();
    internal TextBlock AnimationOverlayText = new();
    /// <summary>
    /// NotificationText is a Border, not a TextBlock, so any text shown in it is set on
    /// NotificationTextInner.
    /// </summary>
    internal Border NotificationText = new();
    internal TextBlock NotificationTextInner = new();
    internal TextBlock BetaVersionLabel = new();
    internal Controls.ProFlairBadge LogoProPill = new();
    internal StackPanel NavbarButtonsStackPanel = new();
    /// <summary>
    /// The navbar buttons from here through StoreButton each get one Click handler, and
    /// JournalTopNavButton goes to Journal_Click. Most of the same page handlers are also attached
    /// to buttons created inside InitializeComponent, so a change to any of them affects more than
    /// one entry point.
    /// </summary>
    internal Button OpenDashboardButton = new();
    internal Button InstalledButton = new();
    /// <summary>
    /// Besides Retro_Click, this button gets RetroButton_PreviewMouseDown. With a Button's default
    /// release click mode, the tunnelling press arrives before Click, so that handler runs first.
    /// It also runs for right and middle presses, which never raise Click.
    /// </summary>
    internal Button RetroButton = new();
    internal Button StreamButton = new();
    internal Button CareerButton = new();
    internal Button RankingsButton = new();
    internal Button SpeedrunButton = new();
    internal Button JournalTopNavButton = new();
    internal Button BacklogButton = new();
    internal Button CompletedButton = new();
    internal Button SpotlightButton = new();
    internal Button HistoryButton = new();
    internal Button PulseButton = new();
    internal Button StoreButton = new();
    internal Border NavEditBar = new();
    internal Border CompactOverlay = new();
    /// <summary>
    /// Selection here goes to its own handler, CompactGamesList_SelectionChanged, not to the one
    /// used by GamesListControl on the full games page.
    /// </summary>
    internal ListBox CompactGamesList = new();
    /// <summary>
    /// Shares DetailMarkCompleted_Click with DetailMarkCompleted in the detail action bar, so
    /// marking a game completed from the compact overlay and from the detail view runs the same
    /// handler.
    /// </summary>
    internal Button CompactMarkCompleted = new();
    internal ListBox CompactBacklogListControl = new();
    internal Grid CompactSpeedrunPanel = new();
    internal ListBox CompactSpeedrunList = new();
    internal TextBlock CompactGenericTitle = new();
    internal ListBox CompactGenericList = new();
    internal TextBlock CompactGenericEmpty = new();
    internal Grid CompactPreviewNotice = new();
    /// <summary>
    /// Both this button and CompactPreviewOkButton are wired to CompactPreviewNotice_Dismiss, so
    /// closing the preview notice and confirming it run the same code.
    /// </summary>
    internal Button CompactPreviewCloseButton = new();
    internal Button CompactPreviewOkButton = new();
    internal Grid TopChromeCluster = new();
    internal StackPanel TopChromeLeftGroup = new();
    internal Button OnboardingLanguageButton = new();
    internal StackPanel DonateCluster = new();
    internal TranslateTransform DonatePushTransform = new();
    internal Button DonateHideHint = new();
    /// <summary>
    /// Click runs Donate_Click. MouseEnter and MouseLeave go to the pill's own pair of handlers
    /// rather than to the shared nav reveal pair used by most top-chrome buttons.
    /// </summary>
    internal Button DonatePill = new();
    internal TextBlock CompactToggleIcon = new();
    internal Button MaximizeButton = new();
    internal TextBlock MaximizeButtonText = new();
    /// <summary>
    /// One of ten top-chrome buttons that share NavRevealButton_MouseEnter and
    /// NavRevealButton_MouseLeave: Messages, GsFocus, Crosshair, Friends, BugReport,
    /// RefreshLibrary, BtnFullscreen, Settings, ProTop and GsLauncherNav. A change to that pair
    /// changes hover behaviour on all ten.
    /// </summary>
    internal Button MessagesButton = new();
    internal Path MessagesIcon = new();
    internal DropShadowEffect MessagesIconGlow = new();
    internal Border MessagesBadgeContainer = new();
    internal Popup MessagesPopup = new();
    internal Button GsFocusButton = new();
    internal TranslateTransform GsFocusPushTransform = new();
    internal Path GsFocusIcon = new();
    internal Button CrosshairButton = new();
    internal TranslateTransform CrosshairPushTransform = new();
    internal Path CrosshairIcon = new();
    /// <summary>
    /// InviteFriendButton and HelpTopButton are the top-chrome buttons outside the shared nav
    /// reveal pair. Each has its own MouseEnter and MouseLeave handlers.
    /// </summary>
    internal Button InviteFriendButton = new();
    internal Path InviteIcon = new();
    internal DropShadowEffect InviteIconGlow = new();
    /// <summary>
    /// Click runs Social_Click, not a handler named for friends.
    /// </summary>
    internal Button FriendsButton = new();
    internal Border FriendsBadgeContainer = new();
    /// <summary>
    /// BugReport, RefreshLibrary, BtnFullscreen and Settings also route MouseLeftButtonUp to
    /// Container_MouseLeftButtonUp, the handler shared with the page containers further down.
    /// </summary>
    internal Button BugReportButton = new();
    /// <summary>
    /// RefreshLibrary_Click is also attached to PcGamesRefreshButton, so the top-chrome refresh and
    /// the PC games toolbar refresh run one handler.
    /// </summary>
    internal Button RefreshLibraryButton = new();
    /// <summary>
    /// Click runs Fullscreen_Click, which is separate from ToggleFullscreen_Executed behind
    /// ToggleFullscreenCommand. Fullscreen therefore has two handler paths, and a change to one
    /// does not carry over to the other.
    /// </summary>
    internal Button BtnFullscreen = new();
    internal Path FullscreenIconPath = new();
    internal Button SettingsButton = new();
    /// <summary>
    /// Click runs Help_Click, while OpenHelpCommand runs OpenHelp_Executed, so help also has two
    /// separate handler paths.
    /// </summary>
    internal Button HelpTopButton = new();
    internal Button ProTopButton = new();
    internal Button GsLauncherNavButton = new();
    internal Border GameAddedNotification = new();
    internal TextBlock GameAddedNotificationText = new();
    /// <summary>
    /// A Border has no Click event, so MouseLeftButtonUp into PulseOffersNotification_Click stands
    /// in for one. It fires on release over the border even when the press began elsewhere.
    /// </summary>
    internal Border PulseOffersNotification = new();
    internal TextBlock PulseOffersNotificationText = new();
    /// <summary>
    /// Gets a preview left press, MouseLeave and a left release. With these three a Border can be
    /// driven like a button: the press is seen early through tunnelling, the pointer leaving is
    /// observed, and the release acts.
    /// </summary>
    internal Border AccountDisplayContainer = new();
    internal Border AccountBarHoverEdgeLeft = new();
    internal Border AccountBarHoverEdgeRight = new();
    internal ImageBrush AccountAvatarBrush = new();
    internal TextBlock EvmeRenAccountNameText = new();
    internal Controls.RankIconBadge NameRankIcon = new();
    internal Controls.ProFlairBadge NamePrestigePill = new();
    internal Controls.ProFlairBadge NameAdminPill = new();
    internal Controls.ProFlairBadge NameModeratorPill = new();
    internal Rectangle AccountLevelSeparator = new();
    internal StackPanel AccountLevelPanel = new();
    internal TextBlock AccountLevelText = new();
    internal Controls.LoadingDots AccountLevelLoading = new();
    internal Rectangle AccountGsSeparator = new();
    internal StackPanel AccountGsPanel = new();
    internal Controls.NumberTicker AccountGsTicker = new();
    internal Controls.LoadingDots AccountGsLoading = new();
    internal Rectangle AccountCrSeparator = new();
    internal StackPanel AccountCrPanel = new();
    internal Controls.CrBalanceDisplay AccountCrTicker = new();
    internal Controls.LoadingDots AccountCrLoading = new();
    internal StackPanel NowPlayingAccountHost = new();
    /// <summary>
    /// A release on this strip goes to NowPlayingAccountRegion_MouseLeftButtonUp.
    /// NowPlayingAccountHost gets no handler in InitializeComponent.
    /// </summary>
    internal StackPanel NowPlayingAccountStrip = new();
    internal TextBlock NpStripCoverInitial = new();
    internal Image NpStripCover = new();
    internal TextBlock NpStripName = new();
    internal TextBlock NpStripLiveState = new();
    internal TextBlock NpStripTotal = new();
    internal TextBlock NpStripElapsed = new();
    internal TextBlock NpStripMore = new();
    internal Border NowPlayingAccountConsoleDivider = new();
    internal ContentControl NowPlayingAccountConsoleHost = new();
    internal StackPanel AccountTopRanksStrip = new();
    internal StackPanel AfterActionChipZone = new();
    /// <summary>
    /// The chip and AfterActionChipClose each have their own MouseLeftButtonUp handler.
    /// MouseLeftButtonUp bubbles, so if the close border sits inside the chip, a release on it also
    /// reaches the chip handler unless the close handler marks the event handled.
    /// </summary>
    internal Border AfterActionChip = new();
    internal Border AfterActionChipPulse = new();
    internal Border AfterActionChipHalo = new();
    internal ScaleTransform AfterActionChipHaloScale = new();
    internal Border AfterActionChipClose = new();
    internal ItemsControl AccountTopRanksItems = new();
    internal Button AccountShareButton = new();
    internal TextBlock AccountRanksComingSoon = new();
    internal ToggleButton AccountMenuToggle = new();
    internal Popup AccountMenuPopup = new();
    internal StackPanel BacklogTopToolbar = new();
    /// <summary>
    /// The six toolbar buttons each have one Click handler. The four sort choice menu items created
    /// in the same section all share BacklogSortPick_Click.
    /// </summary>
    internal Button BacklogGoalsBtn = new();
    internal Button BacklogWishlistBtn = new();
    internal Button BacklogBulkToggleBtn = new();
    internal Button BacklogSortBtn = new();
    internal Button BacklogViewToggleBtn = new();
    internal Button BacklogDiscoverBtn = new();
    internal Grid RefreshStatusLayer = new();
    internal Grid LaunchGameOverlay = new();
    internal Image GameLaunchLogoImage = new();
    internal TextBlock GameLaunchNameText = new();
    internal ProgressBar GameLaunchProgressBar = new();
    /// <summary>
    /// GameLaunchStop_Click is the only handler wired into the launch overlay.
    /// </summary>
    internal Button GameLaunchStopButton = new();
    internal Grid HomePageGrid = new();
    internal Image HomeBackgroundImage = new();
    internal Grid HomeLoadingOverlay = new();
    internal TextBlock HomeLoadingSubtitle = new();
    internal Controls.AppAuroraBackground HomeAuroraBackground = new();
    internal ScrollViewer HomeScrollHost = new();
    internal Border HomePageBorder = new();
    internal ScaleTransform HomePageScaleTransform = new();
    internal TranslateTransform HomePageTranslateTransform = new();
    internal StackPanel HomeContentStack = new();
    internal StackPanel HomeWelcomeBackHeader = new();
    internal StackPanel HomeGreetingPanel = new();
    internal StackPanel HomeStatTiles = new();
    internal Grid HomeContinuePlaying = new();
    internal StackPanel HomeJumpBackIn = new();
    internal StackPanel HomeQuickActions = new();
    internal Grid AddGamesSurfaceHost = new();
    /// <summary>
    /// Loaded runs AddGamesLayoutHost_Loaded. WPF raises Loaded again whenever an element is
    /// re-attached to a loaded tree, so that handler can run more than once per window.
    /// </summary>
    internal Grid AddGamesLayoutHost = new();
    internal Grid AddGamesParkedMarkup = new();
    internal Viewbox HomePlatformLogoViewbox = new();
    internal Border HomePlatformLogoBorder = new();
    internal Image HomePlatformLogo = new();
    internal TextBlock HomeLibraryHeading = new();
    internal TextBlock HomeLibraryDescription = new();
    internal Grid HomeHowItWorks = new();
    internal StackPanel HomeButtonsHost = new();
    /// <summary>
    /// All eleven sign-in borders, from this one through ContinueToAppButtonBorder, share
    /// ButtonBorder_MouseEnter and ButtonBorder_MouseLeave. This is the only one with a
    /// MouseLeftButtonDown handler, so presses on the border area are handled only for Steam.
    /// </summary>
    internal Border AddSteamLibrariesButtonBorder = new();
    /// <summary>
    /// Click runs LoginToSteam_Click. Like the nine platform buttons that follow, up to
    /// ConnectPsnButton, it has Click, Loaded and MouseEnter handlers but no MouseLeave. Leaving is
    /// seen only through its paired border's shared handler.
    /// </summary>
    internal Button AddSteamLibrariesButton = new();
    internal Border LoginToGogButtonBorder = new();
    /// <summary>
    /// Click goes to GogLogin_Click, while hover goes to GogLoginButton_MouseEnter. The sign-in
    /// buttons name their click and hover handlers differently, so search for both names when
    /// tracing one platform.
    /// </summary>
    internal Button LoginToGogButton = new();
    internal Border LoginToEpicButtonBorder = new();
    internal Button LoginToEpicButton = new();
    internal Border LoginToXboxButtonBorder = new();
    internal Button LoginToXboxButton = new();
    internal Border LoginToEaButtonBorder = new();
    internal Button LoginToEaButton = new();
    internal Border LoginToItchButtonBorder = new();
    internal Button LoginToItchButton = new();
    internal Border ScanValdemexButtonBorder = new();
    /// <summary>
    /// ScanValdemexButton's hover goes to ValdemexLoginButton_MouseEnter even though its click runs
    /// ScanValdemex_Click.
    /// </summary>
    internal Button ScanValdemexButton = new();
    internal Border LoginToBattlenetButtonBorder = new();
    internal Button LoginToBattlenetButton = new();
    internal Border ConnectRiotButtonBorder = new();
    internal Button ConnectRiotButton = new();
    internal Border ConnectPsnButtonBorder = new();
    internal Button ConnectPsnButton = new();
    /// <summary>
    /// Unlike the platform rows, ContinueToAppButton_Loaded is attached to this border rather than
    /// to ContinueToAppButton. The sender in that handler is therefore the Border, and the button
    /// itself gets only Click.
    /// </summary>
    internal Border ContinueToAppButtonBorder = new();
    internal Button ContinueToAppButton = new();
    internal TextBlock ContinueToAppButtonText = new();
    internal StackPanel AuthenticatingLabel = new();
    internal StackPanel AuthenticatingText = new();
    internal TextBlock AL01 = new();
    internal TranslateTransform AT01 = new();
    internal TextBlock AL02 = new();
    internal TranslateTransform AT02 = new();
    internal TextBlock AL03 = new();
    internal TranslateTransform AT03 = new();
    internal TextBlock AL04 = new();
    internal TranslateTransform AT04 = new();
    internal TextBlock AL05 = new();
    internal TranslateTransform AT05 = new();
    internal TextBlock AL06 = new();
    internal TranslateTransform AT06 = new();
    internal TextBlock AL07 = new();
    internal TranslateTransform AT07 = new();
    internal TextBlock AL08 = new();
    internal TranslateTransform AT08 = new();
    internal TextBlock AL09 = new();
    internal TranslateTransform AT09 = new();
    internal TextBlock AL10 = new();
    internal TranslateTransform AT10 = new();
    internal TextBlock AL11 = new();
    internal TranslateTransform AT11 = new();
    internal TextBlock AL12 = new();
    internal TranslateTransform AT12 = new();
    internal TextBlock AL13 = new();
    internal TranslateTransform AT13 = new();
    internal TextBlock AL14 = new();
    internal TranslateTransform AT14 = new();
    internal Border PCGamesMainContainer = new();
    internal Grid PcGamesContentGrid = new();
    internal Image PCGamesBackgroundImage = new();
    internal Controls.VideoBackground PCGamesVideoBackground = new();
    internal Controls.AppAuroraBackground PCGamesAuroraBackground = new();
    /// <summary>
    /// Container_MouseLeftButtonUp is shared by this border, GamesListContainer,
    /// GameDetailsMiddleColumn, GameDetailContainer, StatsColumn and four top-chrome buttons. The
    /// event bubbles, so when one of these sits inside another, a single release reaches the
    /// handler once for each on the route unless an earlier call marks it handled.
    /// </summary>
    internal Border SearchBoxContainer = new();
    internal Grid PcGamesFilterBar = new();
    internal StackPanel PcGamesFilterLeftBlock = new();
    /// <summary>
    /// SelectionChanged also fires when the selection is set from code, not only when the user
    /// picks an item. Setting it during setup therefore runs
    /// PcGamesViewFilterCombo_SelectionChanged as well.
    /// </summary>
    internal ComboBox PcGamesViewFilterCombo = new();
    /// <summary>
    /// PcGamesSortButton_Click handles this button. The sixteen sort-mode context menu items all go
    /// to a different shared handler, PcGamesSortMode_Click.
    /// </summary>
    internal Button PcGamesSortButton = new();
    internal Button PcGamesClearFiltersButton = new();
    /// <summary>
    /// PcGamesGroupByTitle_Click is also attached to a context menu item, so this toolbar button
    /// and the menu entry share one handler.
    /// </summary>
    internal Button PcGamesGroupByTitleButton = new();
    internal Button PcGamesRandomButton = new();
    internal Button PcGamesRefreshButton = new();
    internal Button PcGamesJumpTopButton = new();
    internal Button PcGamesCopyListButton = new();
    internal Popup PcGamesSortPopup = new();
    internal ItemsControl PcGamesSortOptionList = new();
    internal Button ActiveAccountFilterClearButton = new();
    /// <summary>
    /// The handlers sit on the strip itself: preview left press and release, right release, and
    /// MouseLeave. Items the ItemsControl generates get nothing directly, so their mouse input
    /// reaches these handlers only by routing through the strip, and the preview ones arrive before
    /// any item sees the input.
    /// </summary>
    internal ItemsControl PlatformFilterLogoStrip = new();
    internal Popup PlatformAccountFilterPopup = new();
    /// <summary>
    /// A mouse press anywhere on this border goes to SplitDetailSearchBoxBorder_MouseDown,
    /// separately from the text box's own focus handlers.
    /// </summary>
    internal Border SplitDetailSearchBoxBorder = new();
    /// <summary>
    /// TextChanged fires on every edit, including text set from code. GotFocus and LostFocus are
    /// handled separately, and SplitDetailSearchClearButton has its own Click handler.
    /// </summary>
    internal TextBox SplitDetailSearchBox = new();
    internal Controls.EqualizerIndicator SplitDetailSearchEqualizer = new();
    internal TextBlock SplitDetailSearchPlaceholder = new();
    internal Button SplitDetailSearchClearButton = new();
    internal StackPanel GameAddingControlsPanel = new();
    internal Button PauseAddingButton = new();
    internal Button StopAddingButton = new();
    internal Border GamesListContainer = new();
    /// <summary>
    /// PreviewKeyDown tunnels, so GamesListControl_PreviewKeyDown sees keys before the ListBox's
    /// own arrow and page navigation and can stop them by marking the event handled.
    /// SelectionChanged also fires when items are selected or cleared from code.
    /// </summary>
    internal ListBox GamesListControl = new();
    internal TextBlock NoGamesFoundMessage = new();
    /// <summary>
    /// Has a preview left press handler in addition to the shared container release, so presses in
    /// the middle column reach DetailMiddleColumn_PreviewMouseLeftButtonDown before the element
    /// under the pointer.
    /// </summary>
    internal Border GameDetailsMiddleColumn = new();
    internal Grid NoGameSelectedPlaceholder = new();
    internal Grid ProgressContainersWrapper = new();
    internal Grid DownloadingMetadataContainer = new();
    internal TextBlock DownloadingMetadataTextLabel = new();
    internal TextBlock AdditionalImagesDownloadPercentage = new();
    internal ProgressBar AdditionalImagesProgressBar = new();
    internal TextBlock StatusText = new();
    internal Border GameDetailContainer = new();
    /// <summary>
    /// PreviewMouseWheel tunnels, so if this panel encloses ThirdDetailImagesScrollViewer, the
    /// panel's wheel handler runs before that viewer's own. Setting Handled in the
    /// ContextMenuOpening handler cancels the menu before it opens.
    /// </summary>
    internal Border GameDetailPanel = new();
    /// <summary>
    /// Each of the fourteen DetailHero menu items below has its own Click handler, and the context
    /// menu itself gets no handler here.
    /// </summary>
    internal ContextMenu DetailHeroContextMenu = new();
    internal MenuItem DetailHeroMenuShowLogo = new();
    internal MenuItem DetailHeroMenuNextImage = new();
    internal MenuItem DetailHeroMenuPrevImage = new();
    internal MenuItem DetailHeroMenuSetRowImage = new();
    internal MenuItem DetailHeroMenuSetLogoImage = new();
    internal MenuItem DetailHeroMenuAddImage = new();
    internal MenuItem DetailHeroMenuHideImage = new();
    internal MenuItem DetailHeroMenuAutoArtwork = new();
    internal MenuItem DetailHeroMenuOpenFolder = new();
    internal MenuItem DetailHeroMenuShowDescription = new();
    internal MenuItem DetailHeroMenuShowNews = new();
    internal MenuItem DetailHeroMenuShowArticle = new();
    internal MenuItem DetailHeroMenuShowImages = new();
    internal MenuItem DetailHeroMenuShowAchievements = new();
    internal Border DetailGameArtFallback = new();
    internal StackPanel DetailHeroReelStrip = new();
    internal Grid DetailHeroFrame = new();
    internal Image DetailGameArt = new();
    internal Image DetailHeroArtIncoming = new();
    internal Grid DetailHeroCellNext = new();
    internal Image DetailHeroArtNext = new();
    internal Image DetailHeroArtNextIncoming = new();
    internal Border DetailHeroVideoStage = new();
    internal WrapPanel DetailHeroVideoTypeRow = new();
    internal Border DetailHeroReelCounter = new();
    internal TextBlock DetailHeroReelCounterText = new();
    internal Controls.MetacriticBadge DetailMetacriticBadge = new();
    internal Image DetailTransparentLogo = new();
    internal Grid DetailDescriptionHoverZone = new();
    internal Border DetailDescriptionPanel = new();
    /// <summary>
    /// Wired for PreviewKeyDown, TextChanged and ContextMenuOpening. TextChanged also fires when
    /// Text is assigned from code, so filling in a description programmatically runs
    /// DetailGameDescription_TextChanged just as typing does.
    /// </summary>
    internal TextBox DetailGameDescription = new();
    internal Viewbox DetailDescriptionSpinner = new();
    internal RotateTransform DetailDescriptionSpinnerRotation = new();
    internal StackPanel DetailDescriptionNormalButtons = new();
    internal Button DetailDescriptionTranslateButton = new();
    internal Button DetailDescriptionEditButton = new();
    internal Button DetailDescriptionRefreshButton = new();
    internal Button DetailDescriptionCopyButton = new();
    internal StackPanel DetailDescriptionEditButtons = new();
    internal Button DetailDescriptionCancelButton = new();
    internal Button DetailDescriptionSaveButton = new();
    internal Image DetailDeveloperLogo = new();
    internal Image DetailPublisherLogo = new();
    internal Grid DetailInfoCardsRow = new();
    /// <summary>
    /// The news, article and images cards share DetailCardSurface_Press on the tunnelling left
    /// press and DetailCardSurface_Click on the bubbling release. All three collapse toggles share
    /// DetailCardCollapseToggle_Click. A Button marks its own left release handled, so a release on
    /// a Button inside a card does not reach DetailCardSurface_Click, while the preview press still
    /// reaches the card first.
    /// </summary>
    internal Border DetailNewsCard = new();
    internal Grid DetailNewsHeaderRow = new();
    internal Button DetailNewsCollapseToggle = new();
    internal Grid DetailNewsCardBody = new();
    internal TextBox DetailNewsHeadline = new();
    internal TextBox DetailNewsDescription = new();
    /// <summary>
    /// DetailNewsLink and DetailArticleLink use RequestNavigate with their own handlers. The
    /// metacritic, website and pulse hyperlinks in the stats column use Click instead.
    /// </summary>
    internal Hyperlink DetailNewsLink = new();
    internal Border DetailArticleCard = new();
    internal Grid DetailArticleHeaderRow = new();
    internal Button DetailArticleCollapseToggle = new();
    internal Grid DetailArticleCardBody = new();
    internal TextBox DetailArticleHeadline = new();
    internal TextBox DetailArticleDescription = new();
    internal Hyperlink DetailArticleLink = new();
    internal Border DetailImagesCard = new();
    internal Grid DetailImagesHeaderRow = new();
    /// <summary>
    /// ImagesContainerAddCustom_Click is also attached to a context menu item, so adding a custom
    /// image from this button and from that menu runs one handler.
    /// </summary>
    internal Button DetailImagesAddButton = new();
    internal TextBlock DetailImagesCountText = new();
    internal Button DetailImagesCollapseToggle = new();
    /// <summary>
    /// Has its own PreviewMouseWheel handler; see GameDetailPanel for the order in which both
    /// handle the same wheel turn.
    /// </summary>
    internal ScrollViewer ThirdDetailImagesScrollViewer = new();
    internal WrapPanel ThirdDetailGameThumbnails = new();
    internal Controls.GameAchievementStrip DetailAchievementStrip = new();
    internal Border DetailActionBar = new();
    internal Border CardMetalBg = new();
    internal Border BacklogLiveBg = new();
    internal Border CardMetalBgPsn = new();
    internal Border BacklogLiveBgPsn = new();
    internal Border CardMetalBgXbox = new();
    internal Border BacklogLiveBgXbox = new();
    internal Grid DetailActionInfoRow = new();
    internal Border DetailActionCoverBox = new();
    internal TextBlock DetailActionCoverInitial = new();
    internal Image DetailActionCover = new();
    internal StackPanel DetailActionInfoStack = new();
    internal StackPanel DetailActionTopLines = new();
    internal TextBlock DetailGameName = new();
    internal TextBlock DetailActionTotalPlaytime = new();
    /// <summary>
    /// MouseMove and MouseLeave drive the rating row. This border has no click handler in
    /// InitializeComponent, and the ten star fills below have no handlers of their own.
    /// </summary>
    internal Border DetailRatingRowBorder = new();
    internal StackPanel DetailRatingStarStripPanel = new();
    /// <summary>
    /// The ten fill TextBlocks are declared as separate fields, numbered 1 to 10, rather than as a
    /// collection, so code that updates them must address each one by name.
    /// </summary>
    internal TextBlock DetailRatingStar1Fill = new();
    internal TextBlock DetailRatingStar2Fill = new();
    internal TextBlock DetailRatingStar3Fill = new();
    internal TextBlock DetailRatingStar4Fill = new();
    internal TextBlock DetailRatingStar5Fill = new();
    internal TextBlock DetailRatingStar6Fill = new();
    internal TextBlock DetailRatingStar7Fill = new();
    internal TextBlock DetailRatingStar8Fill = new();
    internal TextBlock DetailRatingStar9Fill = new();
    internal TextBlock DetailRatingStar10Fill = new();
    internal TextBlock DetailRatingLabelText = new();
    /// <summary>
    /// The field shares its name with its type, so the type is written as
    /// Controls.DetailPlatformSwitcher. Inside the class, the bare name refers to this field.
    /// </summary>
    internal Controls.DetailPlatformSwitcher DetailPlatformSwitcher = new();
    internal TextBlock DetailActionGenre = new();
    internal TextBlock DetailActionGameMode = new();
    internal TextBlock DetailActionStatus = new();
    /// <summary>
    /// DetailGameAction_Click, DetailAddToBacklog_Click and DetailSavedGames_Click are also
    /// attached to buttons created in InitializeComponent's compact overlay section, so these
    /// detail actions have a second entry point.
    /// </summary>
    internal Button DetailGameAction = new();
    internal Button DetailPartyUp = new();
    internal Button DetailStreamThis = new();
    internal Button DetailSpeedrunThis = new();
    internal Button DetailAddToBacklog = new();
    internal Button DetailMarkCompleted = new();
    internal Button DetailSavedGames = new();
    internal Button DetailUninstall = new();
    internal Popup AutoSavedPointerPopup = new();
    internal Popup SessionSummaryPointerPopup = new();
    internal TextBlock SessionSummaryGameName = new();
    internal TextBlock SessionSummaryTimeText = new();
    internal TextBlock SessionSummaryCrText = new();
    internal TextBlock SessionSummaryGsText = new();
    internal TextBlock SessionSummaryXpText = new();
    /// <summary>
    /// The flyout's four text boxes have no change handlers here. The only handlers wired in the
    /// flyout are on LoadoutCloseBtn and LoadoutSaveBtn.
    /// </summary>
    internal Border LoadoutFlyoutPanel = new();
    internal Button LoadoutCloseBtn = new();
    internal TextBox LoadoutLaunchArgs = new();
    internal TextBox LoadoutModNotes = new();
    internal TextBox LoadoutGraphicsNotes = new();
    internal TextBox LoadoutControllerNotes = new();
    internal Button LoadoutSaveBtn = new();
    internal Border StatsColumn = new();
    /// <summary>
    /// A release anywhere on this card goes to PlatformAccountCard_Click. The per-platform fields
    /// below add no handlers, apart from the Steam and GOG profile links and avatar borders.
    /// </summary>
    internal Border PlatformAccountContainer = new();
    internal TextBlock PlatformAccountHeaderText = new();
    internal StackPanel SteamAccountPanel = new();
    /// <summary>
    /// Only the Steam and GOG rows have a Hyperlink for the profile name. The other platforms show
    /// the name as a TextBlock or a Run, so no navigation is wired for them.
    /// </summary>
    internal Hyperlink SteamProfileLink = new();
    internal Run SteamProfileNameRun = new();
    internal StackPanel SteamCountryRow = new();
    internal Image SteamCountryFlag = new();
    internal TextBlock SteamCountryCodeText = new();
    internal StackPanel SteamAgeRow = new();
    internal Run SteamMemberSinceRun = new();
    internal StackPanel GogAccountPanel = new();
    internal Hyperlink GogProfileLink = new();
    internal Run GogProfileNameRun = new();
    internal StackPanel GogCountryRow = new();
    internal Image GogCountryFlag = new();
    internal TextBlock GogCountryCodeText = new();
    internal StackPanel GogMemberSincePanel = new();
    internal Run GogMemberSinceRun = new();
    internal StackPanel EpicAccountPanel = new();
    internal Run EpicProfileNameRun = new();
    internal StackPanel EpicCountryRow = new();
    internal Image EpicCountryFlag = new();
    internal TextBlock EpicCountryCodeText = new();
    internal StackPanel EpicMemberSincePanel = new();
    internal TextBlock EpicMemberSinceText = new();
    internal Run EpicMemberSinceRun = new();
    internal StackPanel BattlenetAccountPanel = new();
    internal TextBlock BattlenetProfileNameText = new();
    internal StackPanel BattlenetCountryRow = new();
    internal Image BattlenetCountryFlag = new();
    internal TextBlock BattlenetCountryCodeText = new();
    internal StackPanel BattlenetAgeRow = new();
    internal Run BattlenetMemberSinceRun = new();
    internal StackPanel PsnAccountPanel = new();
    internal TextBlock PsnProfileNameText = new();
    internal StackPanel PsnCountryRow = new();
    internal Image PsnCountryFlag = new();
    internal TextBlock PsnCountryCodeText = new();
    internal StackPanel PsnAgeRow = new();
    internal Run PsnMemberSinceRun = new();
    internal StackPanel XboxAccountPanel = new();
    internal TextBlock XboxProfileNameText = new();
    internal StackPanel XboxCountryRow = new();
    internal Image XboxCountryFlag = new();
    internal TextBlock XboxCountryCodeText = new();
    /// <summary>
    /// Only the Xbox panel has a gamerscore row. Its age row holds a TextBlock, where most other
    /// panels use a Run for the member-since value.
    /// </summary>
    internal StackPanel XboxGamerscoreRow = new();
    internal TextBlock XboxGamerscoreText = new();
    internal StackPanel XboxAgeRow = new();
    internal TextBlock XboxAgeText = new();
    internal StackPanel EvmeRenAccountPanel = new();
    internal TextBlock EvmeRenProfileNameText = new();
    internal StackPanel EvmeRenCountryRow = new();
    internal Image EvmeRenCountryFlag = new();
    internal TextBlock EvmeRenCountryCodeText = new();
    internal StackPanel EvmeRenAgeRow = new();
    internal Run EvmeRenMemberSinceRun = new();
    internal StackPanel EaAccountPanel = new();
    internal TextBlock EaProfileNameText = new();
    internal StackPanel EaCountryRow = new();
    internal Image EaCountryFlag = new();
    internal TextBlock EaCountryCodeText = new();
    internal StackPanel EaAgeRow = new();
    internal Run EaMemberSinceRun = new();
    internal StackPanel ValdemexAccountPanel = new();
    internal TextBlock ValdemexProfileNameText = new();
    internal StackPanel ValdemexCountryRow = new();
    internal Image ValdemexCountryFlag = new();
    internal TextBlock ValdemexCountryCodeText = new();
    internal StackPanel ValdemexAgeRow = new();
    internal Run ValdemexMemberSinceRun = new();
    internal Border XboxAvatarBorder = new();
    internal Image XboxAvatarImage = new();
    internal Border GogAvatarBorder = new();
    internal Image GogAvatarImage = new();
    /// <summary>
    /// The SteamAvatarImage handler is attached to this Border, not to SteamAvatarImage, so the
    /// sender in that handler is the Border. GogAvatarBorder is wired the same way.
    /// </summary>
    internal Border SteamAvatarBorder = new();
    internal Image SteamAvatarImage = new();
    internal Border EpicAvatarBorder = new();
    internal Image EpicAvatarImage = new();
    internal Border BattlenetAvatarBorder = new();
    internal Image BattlenetAvatarImage = new();
    internal Border PsnAvatarBorder = new();
    internal Image PsnAvatarImage = new();
    internal Border EvmeRenLogoBorder = new();
    internal Border RiotAvatarBorder = new();
    internal Image RiotAvatarImage = new();
    internal Border EaAvatarBorder = new();
    internal Image EaAvatarImage = new();
    internal Border ValdemexAvatarBorder = new();
    internal Image ValdemexAvatarImage = new();
    /// <summary>
    /// Each of these rows is a RichTextBox whose label and value Runs are held as fields, so a
    /// row's text can be changed through those Runs without rebuilding the box's document.
    /// </summary>
    internal RichTextBox ThirdDetailGameDeveloper = new();
    internal Run ThirdDetailGameDeveloperLabel = new();
    internal Run ThirdDetailGameDeveloperValue = new();
    internal RichTextBox ThirdDetailGamePublisher = new();
    internal Run ThirdDetailGamePublisherLabel = new();
    internal Run ThirdDetailGamePublisherValue = new();
    internal RichTextBox ThirdDetailGameGenre = new();
    internal Run ThirdDetailGameGenreLabel = new();
    internal Run ThirdDetailGameGenreValue = new();
    internal RichTextBox ThirdDetailGameReleaseDate = new();
    internal Run ThirdDetailGameReleaseDateLabel = new();
    internal Run ThirdDetailGameReleaseDateValue = new();
    /// <summary>
    /// The size and launches rows, and the metacritic score, keep only a value Run, with no label
    /// Run field.
    /// </summary>
    internal RichTextBox ThirdDetailGameSize = new();
    internal Run ThirdDetailGameSizeValue = new();
    internal RichTextBox ThirdDetailMetacritic = new();
    /// <summary>
    /// Uses Click, not RequestNavigate, and goes to DetailMetacriticLink_Click. The website and
    /// pulse hyperlinks follow the same pattern.
    /// </summary>
    internal Hyperlink ThirdDetailMetacriticHyperlink = new();
    internal Run ThirdDetailMetacriticScore = new();
    internal RichTextBox ThirdDetailLaunches = new();
    internal Run ThirdDetailLaunchesValue = new();
    /// <summary>
    /// This Image gets a MouseLeftButtonUp handler, DetailPlatformLogo_Click, since an Image has no
    /// Click event.
    /// </summary>
    internal Image DetailPlatformLogo = new();
    internal RichTextBox ThirdDetailGameMode = new();
    internal Run ThirdDetailGameModeLabel = new();
    internal Run ThirdDetailGameModeValue = new();
    internal RichTextBox ThirdDetailAchievements = new();
    internal Run ThirdDetailAchievementsLabel = new();
    internal Run ThirdDetailAchievementsValue = new();
    internal RichTextBox ThirdDetailControllerSupport = new();
    internal Run ThirdDetailControllerSupportLabel = new();
    internal Run ThirdDetailControllerSupportValue = new();
    internal RichTextBox ThirdDetailValveAntiCheat = new();
    internal Run ThirdDetailValveAntiCheatLabel = new();
    internal Run ThirdDetailValveAntiCheatValue = new();
    internal RichTextBox ThirdDetailGameWebsite = new();
    internal Run ThirdDetailGameWebsiteLabel = new();
    internal Hyperlink ThirdDetailGameWebsiteHyperlink = new();
    internal Run ThirdDetailGameWebsiteValue = new();
    internal RichTextBox ThirdDetailPulseRow = new();
    internal Hyperlink ThirdDetailPulseHyperlink = new();
    internal RichTextBox ThirdDetailGamePriceRow = new();
    internal Run ThirdDetailGamePrice = new();
    internal TextBox ThirdDetailPlaytimePercentage = new();
    internal TextBox ThirdDetailPlaytimeSubtext = new();
    internal RichTextBox ThirdDetailThisWeekHours = new();
    internal Run ThirdDetailThisWeekHoursLabel = new();
    internal Run ThirdDetailThisWeekHoursValue = new();
    internal RichTextBox ThirdDetailThisMonthHours = new();
    internal Run ThirdDetailThisMonthHoursLabel = new();
    internal Run ThirdDetailThisMonthHoursValue = new();
    internal RichTextBox ThirdDetailThisYearHours = new();
    internal Run ThirdDetailThisYearHoursLabel = new();
    internal Run ThirdDetailThisYearHoursValue = new();
    internal TextBox ThirdDetailThisGameHours = new();
    internal TextBox ThirdDetailSteamVsEvmeRen = new();
    internal Canvas ThirdDetailPieCanvas = new();
    internal Path ThirdDetailPieChart = new();
    internal TextBox ThirdDetailPieChartPercentage = new();
    internal Grid StatsInsightsHostGrid = new();
    /// <summary>
    /// Declared as a Button, and InitializeComponent attaches no handler to it.
    /// </summary>
    internal Button AddingGamesStatusTextLabel = new();
    internal Grid FriendsDockHostGrid = new();
    internal Grid BacklogPageGrid = new();
    internal Grid BacklogMainContentGrid = new();
    /// <summary>
    /// This search box, its clear button and the three filter radio buttons get no handlers in
    /// InitializeComponent. BacklogBoardSearchBox is the backlog search with a wired TextChanged
    /// handler.
    /// </summary>
    internal TextBox SinglePlayerBacklogSearchBox = new();
    internal TextBlock SinglePlayerBacklogSearchPlaceholder = new();
    internal Button SinglePlayerBacklogSearchClearButton = new();
    internal RadioButton SinglePlayerBacklogFilterAllButton = new();
    internal RadioButton SinglePlayerBacklogFilterInstalledButton = new();
    internal RadioButton SinglePlayerBacklogFilterNotInstalledButton = new();
    /// <summary>
    /// Shares BacklogBulkList_PreviewKeyDown with MultiPlayerBacklogListControl. Because it is a
    /// preview event, the handler sees keys before the ListBox's own selection keys.
    /// </summary>
    internal ListBox SinglePlayerBacklogListControl = new();
    internal TextBlock SinglePlayerBacklogEmptyState = new();
    internal Border BacklogDetailContainer = new();
    internal Grid BacklogDetailPlaceholder = new();
    internal Grid BacklogDetailContent = new();
    internal Border BacklogDetailBackgroundFallback = new();
    internal Image BacklogDetailBackgroundImage = new();
    internal Image BacklogDetailLogoImage = new();
    internal TextBlock BacklogDetailLogoText = new();
    internal TextBlock BacklogDetailDescription = new();
    internal TextBlock BacklogDetailNotesText = new();
    internal TextBlock BacklogDetailTimelineText = new();
    /// <summary>
    /// A release on this overlay runs BacklogImageCycle_Click. BacklogImageCounterChip and its text
    /// get no handler.
    /// </summary>
    internal Border BacklogImageCycleOverlay = new();
    internal Border BacklogImageCounterChip = new();
    internal TextBlock BacklogImageCounterText = new();
    internal TextBlock BacklogDetailGameName = new();
    internal TextBlock BacklogDetailGenreText = new();
    internal TextBlock BacklogDetailModeText = new();
    internal TextBlock BacklogDetailPlatformText = new();
    internal Ellipse BacklogDetailPriorityDot = new();
    internal TextBlock BacklogDetailPriorityText = new();
    internal TextBlock BacklogDetailStatusText = new();
    internal TextBlock BacklogDetailMainStoryText = new();
    internal TextBlock BacklogDetailCompletionistText = new();
    internal Border BacklogDetailProgressBorder = new();
    internal TextBlock BacklogDetailProgressText = new();
    internal Border BacklogDetailDeadlineBorder = new();
    internal TextBlock BacklogDetailDeadlineText = new();
    /// <summary>
    /// BacklogDetailRemove_Click and BacklogDetailMarkPlayed_Click are separate from the context
    /// menu handlers BacklogRemoveFromBacklog_Click and BacklogMarkAsPlayed_Click. The detail
    /// buttons and the list menus therefore take different paths for similarly named actions.
    /// </summary>
    internal Button BacklogDetailRemoveButton = new();
    internal Button BacklogDetailMarkPlayedButton = new();
    internal TextBox MultiPlayerBacklogSearchBox = new();
    internal TextBlock MultiPlayerBacklogSearchPlaceholder = new();
    internal Button MultiPlayerBacklogSearchClearButton = new();
    internal RadioButton MultiPlayerBacklogFilterAllButton = new();
    internal RadioButton MultiPlayerBacklogFilterInstalledButton = new();
    internal RadioButton MultiPlayerBacklogFilterNotInstalledButton = new();
    /// <summary>
    /// InitializeComponent's multiplayer backlog section mirrors the single-player one:
    /// BacklogCtxMenu_Opened, four BacklogSetPriority_Click items and six BacklogSetStatus_Click
    /// items. The one difference is that the move item runs BacklogMoveToSinglePlayer_Click instead
    /// of BacklogMoveToMultiplayer_Click.
    /// </summary>
    internal ListBox MultiPlayerBacklogListControl = new();
    internal TextBlock MultiPlayerBacklogEmptyState = new();
    internal Border BacklogBottomContainer = new();
    internal TextBlock BacklogStatsTotalText = new();
    internal TextBlock BacklogStatsInstalledText = new();
    internal TextBlock BacklogStatsSinglePlayerText = new();
    internal TextBlock BacklogStatsMultiPlayerText = new();
    internal TextBlock BacklogStatsHighPriorityText = new();
    internal TextBlock BacklogStatsEstimatedHoursText = new();
    internal TextBlock BacklogStatsAvgAgeText = new();
    internal TextBlock BacklogStatsNotInstalledText = new();
    internal ItemsControl BacklogPriorityQueueList = new();
    internal Ellipse BacklogHealthDonut = new();
    internal TextBlock BacklogHealthScoreText = new();
    internal StackPanel BacklogGenreBreakdownPanel = new();
    internal TextBlock BacklogFinishFirstEmpty = new();
    internal ItemsControl BacklogFinishFirstList = new();
    internal TextBlock BacklogClassicBeatenThisMonthText = new();
    internal Canvas BacklogClassicTrendCanvas = new();
    internal Grid BacklogBoardView = new();
    internal StackPanel BacklogBoardTagFilter = new();
    /// <summary>
    /// TextChanged runs BacklogBoardSearch_TextChanged on every edit, including text set from code.
    /// </summary>
    internal TextBox BacklogBoardSearchBox = new();
    internal TextBlock BacklogBoardSearchPlaceholder = new();
    internal Button BacklogBoardSearchClear = new();
    internal ItemsControl BacklogBoardLanesList = new();
    internal ItemsControl BacklogBoardWishlistList = new();
    internal TextBlock BacklogBoardWishlistEmpty = new();
    internal ItemsControl BacklogBoardFinishFirstList = new();
    internal ItemsControl BacklogBoardReturnList = new();
    internal TextBlock BacklogBeatenThisMonthText = new();
    internal Canvas BacklogTrendCanvas = new();
    internal Grid BacklogDiscoveryOverlay = new();
    /// <summary>
    /// Discovery close and spin have Click handlers on fields. The goals and wishlist close buttons
    /// are created inside InitializeComponent instead.
    /// </summary>
    internal Button DiscoveryCloseBtn = new();
    internal StackPanel DiscoveryTimeChips = new();
    internal StackPanel DiscoveryMoodChips = new();
    internal StackPanel DiscoveryCardStack = new();
    internal StackPanel DiscoveryReturnPanel = new();
    internal Button DiscoverySpinBtn = new();
    internal Grid BacklogGoalsOverlay = new();
    internal TextBlock GauntletYearText = new();
    internal TextBlock GauntletProgressText = new();
    internal ProgressBar GauntletProgressBar = new();
    internal Button GauntletClaimButton = new();
    internal TextBlock NoBuyStateText = new();
    internal TextBlock NoBuyTallyText = new();
    internal Button NoBuyToggleButton = new();
    internal TextBlock DeadlinesEmptyText = new();
    internal ItemsControl DeadlinesList = new();
    internal Grid WishlistOverlay = new();
    internal TextBlock WishlistEmptyState = new();
    internal ItemsControl WishlistOverlayList = new();
    /// <summary>
    /// The bulk bar's handlers go on buttons and menu items made in InitializeComponent. Six status
    /// picks share BulkStatusPick_Click and four priority picks share BulkPriorityPick_Click, the
    /// same six and four counts used by the board drawer and the list menus.
    /// </summary>
    internal Border BacklogBulkActionBar = new();
    internal Grid HistoryPageGrid = new();
    internal Grid JournalPageGrid = new();
    internal Grid StorePageContainer = new();
    internal Grid RetroPageContainer = new();
    internal Grid CompletedPageGrid = new();
    internal Grid SpotlightPageGrid = new();
    internal Grid PulsePageGrid = new();
    internal Grid SpeedrunPageGrid = new();
    internal Controls.LoadingDots SpeedrunLoadingIndicator = new();
    internal Grid StreamPageGrid = new();
    internal Grid CrosshairPageContainer = new();
    internal Grid RankingsPageContainer = new();
    internal Grid FriendsPageContainer = new();
    internal Grid SocialPageContainer = new();
    internal Grid CareerProfilePageGrid = new();
    internal Controls.LoadingDots CareerLoadingIndicator = new();
    internal Grid PublicProfilePageContainer = new();
    internal Grid PageLoadingVeil = new();
    internal Controls.LauncherRequiredOverlay LauncherRequiredCard = new();
    internal Controls.UpdateReadyOverlay UpdateReadyModal = new();
    internal Border ViewAsBanner = new();
    internal TextBlock ViewAsBannerText = new();
    /// <summary>
    /// ViewAsBannerExit_Click is the last handler InitializeComponent attaches and the only one on
    /// the view-as banner.
    /// </summary>
    internal Button ViewAsBannerExitButton = new();

    /// <summary>
    /// Hooks the window, its command bindings and every layout element up to their handlers.
    /// </summary>
    private void InitializeComponent()
    {
        static Button ClickButton(RoutedEventHandler handler)
        {
            var button = new Button();
            button.Click += handler;
            return button;
        }

        static MenuItem ClickMenuItem(RoutedEventHandler handler)
        {
            var menuItem = new MenuItem();
            menuItem.Click += handler;
            return menuItem;
        }

        static MenuItem SubmenuItem(RoutedEventHandler handler)
        {
            var menuItem = new MenuItem();
            menuItem.SubmenuOpened += handler;
            return menuItem;
        }

        static ContextMenu OpenedContextMenu(RoutedEventHandler handler)
        {
            var contextMenu = new ContextMenu();
            contextMenu.Opened += handler;
            return contextMenu;
        }

        // Window
        PreviewMouseLeftButtonDown += Window_PreviewMouseLeftButtonDown;
        PreviewMouseLeftButtonUp += Window_PreviewMouseLeftButtonUp;
        Loaded += Window_Loaded;
        Activated += Window_Activated;
        Deactivated += Window_Deactivated;
        Closing += Window_Closing;
        SizeChanged += Window_SizeChanged;
        StateChanged += Window_StateChanged;
        DpiChanged += Window_DpiChanged;
        LocationChanged += MainWindow_LocationChanged;

        Resources["ToggleFullscreenCommand"] = new RoutedUICommand("Toggle fullscreen", "ToggleFullscreenCommand", typeof(MainWindow));
        Resources["OpenHelpCommand"] = new RoutedUICommand("Help", "OpenHelpCommand", typeof(MainWindow));
        var toggleFullscreenBinding = new CommandBinding((ICommand)Resources["ToggleFullscreenCommand"]);
        toggleFullscreenBinding.Executed += ToggleFullscreen_Executed;
        CommandBindings.Add(toggleFullscreenBinding);
        var openHelpBinding = new CommandBinding((ICommand)Resources["OpenHelpCommand"]);
        openHelpBinding.Executed += OpenHelp_Executed;
        CommandBindings.Add(openHelpBinding);

        RootCanvas.PreviewKeyDown += Window_PreviewKeyDown;

        // Navbar
        _ = ClickButton(Home_Click);
        OpenDashboardButton.Click += OpenDashboard_Click;
        InstalledButton.Click += Installed_Click;
        RetroButton.Click += Retro_Click;
        RetroButton.PreviewMouseDown += RetroButton_PreviewMouseDown;
        StreamButton.Click += Stream_Click;
        CareerButton.Click += Career_Click;
        RankingsButton.Click += Rankings_Click;
        SpeedrunButton.Click += Speedrun_Click;
        JournalTopNavButton.Click += Journal_Click;
        BacklogButton.Click += Backlog_Click;
        CompletedButton.Click += Completed_Click;
        SpotlightButton.Click += Spotlight_Click;
        HistoryButton.Click += History_Click;
        PulseButton.Click += Pulse_Click;
        StoreButton.Click += Store_Click;
        _ = ClickButton(NavEditReset_Click);
        _ = ClickButton(NavEditDone_Click);

        // Compact overlay
        var compactTitleBar = new Grid();
        compactTitleBar.MouseLeftButtonDown += CompactTitleBar_MouseDown;
        _ = ClickButton(CompactToggle_Click);
        _ = ClickButton(Minimize_Click);
        _ = ClickButton(Close_Click);
        _ = ClickButton(Home_Click);
        _ = ClickButton(Installed_Click);
        _ = ClickButton(Retro_Click);
        _ = ClickButton(Stream_Click);
        _ = ClickButton(Career_Click);
        _ = ClickButton(Rankings_Click);
        _ = ClickButton(Speedrun_Click);
        _ = ClickButton(Journal_Click);
        _ = ClickButton(Backlog_Click);
        _ = ClickButton(Completed_Click);
        _ = ClickButton(Spotlight_Click);
        _ = ClickButton(History_Click);
        _ = ClickButton(Pulse_Click);
        _ = ClickButton(Store_Click);
        _ = ClickButton(Settings_Click);
        CompactGamesList.SelectionChanged += CompactGamesList_SelectionChanged;
        _ = ClickButton(DetailGameAction_Click);
        _ = ClickButton(DetailAddToBacklog_Click);
        CompactMarkCompleted.Click += DetailMarkCompleted_Click;
        _ = ClickButton(DetailSavedGames_Click);
        _ = ClickButton(CompactToggle_Click);
        CompactPreviewCloseButton.Click += CompactPreviewNotice_Dismiss;
        CompactPreviewOkButton.Click += CompactPreviewNotice_Dismiss;

        // Top chrome
        OnboardingLanguageButton.Click += OnboardingLanguageButton_Click;
        DonatePill.Click += Donate_Click;
        DonatePill.MouseEnter += DonatePill_MouseEnter;
        DonatePill.MouseLeave += DonatePill_MouseLeave;
        _ = ClickButton(CompactToggle_Click);
        _ = ClickButton(Minimize_Click);
        MaximizeButton.Click += Maximize_Click;
        _ = ClickButton(Close_Click);
        MessagesButton.Click += Messages_Click;
        MessagesButton.MouseEnter += NavRevealButton_MouseEnter;
        MessagesButton.MouseLeave += NavRevealButton_MouseLeave;
        GsFocusButton.Click += GsFocus_Click;
        GsFocusButton.MouseEnter += NavRevealButton_MouseEnter;
        GsFocusButton.MouseLeave += NavRevealButton_MouseLeave;
        CrosshairButton.Click += Crosshair_Click;
        CrosshairButton.MouseEnter += NavRevealButton_MouseEnter;
        CrosshairButton.MouseLeave += NavRevealButton_MouseLeave;
        InviteFriendButton.Click += InviteFriend_Click;
        InviteFriendButton.MouseEnter += InviteFriendButton_MouseEnter;
        InviteFriendButton.MouseLeave += InviteFriendButton_MouseLeave;
        FriendsButton.Click += Social_Click;
        FriendsButton.MouseEnter += NavRevealButton_MouseEnter;
        FriendsButton.MouseLeave += NavRevealButton_MouseLeave;
        BugReportButton.Click += BugReportButton_Click;
        BugReportButton.MouseEnter += NavRevealButton_MouseEnter;
        BugReportButton.MouseLeave += NavRevealButton_MouseLeave;
        BugReportButton.MouseLeftButtonUp += Container_MouseLeftButtonUp;
        RefreshLibraryButton.Click += RefreshLibrary_Click;
        RefreshLibraryButton.MouseEnter += NavRevealButton_MouseEnter;
        RefreshLibraryButton.MouseLeave += NavRevealButton_MouseLeave;
        RefreshLibraryButton.MouseLeftButtonUp += Container_MouseLeftButtonUp;
        BtnFullscreen.Click += Fullscreen_Click;
        BtnFullscreen.MouseEnter += NavRevealButton_MouseEnter;
        BtnFullscreen.MouseLeave += NavRevealButton_MouseLeave;
        BtnFullscreen.MouseLeftButtonUp += Container_MouseLeftButtonUp;
        SettingsButton.Click += Settings_Click;
        SettingsButton.MouseEnter += NavRevealButton_MouseEnter;
        SettingsButton.MouseLeave += NavRevealButton_MouseLeave;
        SettingsButton.MouseLeftButtonUp += Container_MouseLeftButtonUp;
        HelpTopButton.Click += Help_Click;
        HelpTopButton.MouseEnter += HelpTopButton_MouseEnter;
        HelpTopButton.MouseLeave += HelpTopButton_MouseLeave;
        ProTopButton.Click += Pro_Click;
        ProTopButton.MouseEnter += NavRevealButton_MouseEnter;
        ProTopButton.MouseLeave += NavRevealButton_MouseLeave;
        GsLauncherNavButton.Click += GsLauncherNav_Click;
        GsLauncherNavButton.MouseEnter += NavRevealButton_MouseEnter;
        GsLauncherNavButton.MouseLeave += NavRevealButton_MouseLeave;
        PulseOffersNotification.MouseLeftButtonUp += PulseOffersNotification_Click;

        // Account bar
        AccountDisplayContainer.PreviewMouseLeftButtonDown += AccountDisplayContainer_PreviewMouseLeftButtonDown;
        AccountDisplayContainer.MouseLeave += AccountDisplayContainer_MouseLeave;
        AccountDisplayContainer.MouseLeftButtonUp += AccountDisplayContainer_MouseLeftButtonUp;
        NowPlayingAccountStrip.MouseLeftButtonUp += NowPlayingAccountRegion_MouseLeftButtonUp;
        AfterActionChip.MouseLeftButtonUp += AfterActionChip_MouseLeftButtonUp;
        AfterActionChipClose.MouseLeftButtonUp += AfterActionChipClose_MouseLeftButtonUp;
        AccountShareButton.Click += AccountShareButton_Click;
        _ = ClickButton(AccountMenuSettings_Click);
        _ = ClickButton(AccountMenuLogoutEverywhere_Click);
        _ = ClickButton(AccountMenuSignOut_Click);

        // Backlog toolbar
        BacklogGoalsBtn.Click += BacklogGoalsOpen_Click;
        BacklogWishlistBtn.Click += BacklogWishlistOpen_Click;
        BacklogBulkToggleBtn.Click += BacklogBulkToggle_Click;
        BacklogSortBtn.Click += BacklogSort_Click;
        for (int i = 0; i < 4; i++)
            _ = ClickMenuItem(BacklogSortPick_Click);
        BacklogViewToggleBtn.Click += BacklogViewToggle_Click;
        BacklogDiscoverBtn.Click += BacklogDiscover_Click;

        // Game launch overlay
        GameLaunchStopButton.Click += GameLaunchStop_Click;

        // Home page
        _ = ClickButton(FeaturedGamePlay_Click);
        _ = ClickButton(FeaturedGameDetails_Click);
        _ = ClickButton(OpenLibraryFromHome_Click);
        _ = ClickButton(OpenAddGamesOverlay_Click);
        _ = ClickButton(OpenLibraryFromHome_Click);
        _ = ClickButton(OpenLibraryFromHome_Click);
        _ = ClickButton(ShowMoreGamesFromHome_Click);
        _ = ClickButton(AddLocalGamesButton_Click);
        _ = ClickButton(AddAGameButton_Click);
        _ = ClickButton(CloseAddGamesOverlay_Click);
        AddGamesLayoutHost.Loaded += AddGamesLayoutHost_Loaded;

        // Platform sign-in buttons
        AddSteamLibrariesButtonBorder.MouseLeftButtonDown += AddSteamLibrariesButtonBorder_MouseLeftButtonDown;
        AddSteamLibrariesButtonBorder.MouseEnter += ButtonBorder_MouseEnter;
        AddSteamLibrariesButtonBorder.MouseLeave += ButtonBorder_MouseLeave;
        AddSteamLibrariesButton.Click += LoginToSteam_Click;
        AddSteamLibrariesButton.Loaded += AddSteamLibrariesButton_Loaded;
        AddSteamLibrariesButton.MouseEnter += AddSteamLibrariesButton_MouseEnter;
        LoginToGogButtonBorder.MouseEnter += ButtonBorder_MouseEnter;
        LoginToGogButtonBorder.MouseLeave += ButtonBorder_MouseLeave;
        LoginToGogButton.Click += GogLogin_Click;
        LoginToGogButton.Loaded += LoginToGogButton_Loaded;
        LoginToGogButton.MouseEnter += GogLoginButton_MouseEnter;
        LoginToEpicButtonBorder.MouseEnter += ButtonBorder_MouseEnter;
        LoginToEpicButtonBorder.MouseLeave += ButtonBorder_MouseLeave;
        LoginToEpicButton.Click += EpicLogin_Click;
        LoginToEpicButton.Loaded += LoginToEpicButton_Loaded;
        LoginToEpicButton.MouseEnter += EpicLoginButton_MouseEnter;
        LoginToXboxButtonBorder.MouseEnter += ButtonBorder_MouseEnter;
        LoginToXboxButtonBorder.MouseLeave += ButtonBorder_MouseLeave;
        LoginToXboxButton.Click += XboxLogin_Click;
        LoginToXboxButton.Loaded += LoginToXboxButton_Loaded;
        LoginToXboxButton.MouseEnter += XboxLoginButton_MouseEnter;
        LoginToEaButtonBorder.MouseEnter += ButtonBorder_MouseEnter;
        LoginToEaButtonBorder.MouseLeave += ButtonBorder_MouseLeave;
        LoginToEaButton.Click += EaLogin_Click;
        LoginToEaButton.Loaded += LoginToEaButton_Loaded;
        LoginToEaButton.MouseEnter += EaLoginButton_MouseEnter;
        LoginToItchButtonBorder.MouseEnter += ButtonBorder_MouseEnter;
        LoginToItchButtonBorder.MouseLeave += ButtonBorder_MouseLeave;
        LoginToItchButton.Click += ItchLogin_Click;
        LoginToItchButton.Loaded += LoginToItchButton_Loaded;
        LoginToItchButton.MouseEnter += ItchLoginButton_MouseEnter;
        ScanValdemexButtonBorder.MouseEnter += ButtonBorder_MouseEnter;
        ScanValdemexButtonBorder.MouseLeave += ButtonBorder_MouseLeave;
        ScanValdemexButton.Click += ScanValdemex_Click;
        ScanValdemexButton.Loaded += ScanValdemexButton_Loaded;
        ScanValdemexButton.MouseEnter += ValdemexLoginButton_MouseEnter;
        LoginToBattlenetButtonBorder.MouseEnter += ButtonBorder_MouseEnter;
        LoginToBattlenetButtonBorder.MouseLeave += ButtonBorder_MouseLeave;
        LoginToBattlenetButton.Click += BattlenetLogin_Click;
        LoginToBattlenetButton.Loaded += LoginToBattlenetButton_Loaded;
        LoginToBattlenetButton.MouseEnter += BattlenetLoginButton_MouseEnter;
        ConnectRiotButtonBorder.MouseEnter += ButtonBorder_MouseEnter;
        ConnectRiotButtonBorder.MouseLeave += ButtonBorder_MouseLeave;
        ConnectRiotButton.Click += ConnectRiot_Click;
        ConnectRiotButton.Loaded += ConnectRiotButton_Loaded;
        ConnectRiotButton.MouseEnter += RiotConnectButton_MouseEnter;
        ConnectPsnButtonBorder.MouseEnter += ButtonBorder_MouseEnter;
        ConnectPsnButtonBorder.MouseLeave += ButtonBorder_MouseLeave;
        ConnectPsnButton.Click += ConnectPsn_Click;
        ConnectPsnButton.Loaded += ConnectPsnButton_Loaded;
        ConnectPsnButton.MouseEnter += PsnConnectButton_MouseEnter;
        ContinueToAppButtonBorder.Loaded += ContinueToAppButton_Loaded;
        ContinueToAppButtonBorder.MouseEnter += ButtonBorder_MouseEnter;
        ContinueToAppButtonBorder.MouseLeave += ButtonBorder_MouseLeave;
        ContinueToAppButton.Click += ContinueToApp_Click;

        // PC games page
        SearchBoxContainer.MouseLeftButtonUp += Container_MouseLeftButtonUp;
        PcGamesFilterBar.Loaded += PcGamesFilterBar_Loaded;
        PcGamesViewFilterCombo.SelectionChanged += PcGamesViewFilterCombo_SelectionChanged;
        PcGamesSortButton.Click += PcGamesSortButton_Click;
        PcGamesClearFiltersButton.Click += PcGamesClearFiltersButton_Click;
        PcGamesGroupByTitleButton.Click += PcGamesGroupByTitle_Click;
        PcGamesRandomButton.Click += PcGamesRandomButton_Click;
        PcGamesRefreshButton.Click += RefreshLibrary_Click;
        PcGamesJumpTopButton.Click += PcGamesJumpTopButton_Click;
        PcGamesCopyListButton.Click += PcGamesCopyListButton_Click;
        ActiveAccountFilterClearButton.Click += ActiveAccountFilterClear_Click;
        PlatformFilterLogoStrip.PreviewMouseLeftButtonDown += PlatformChips_PreviewMouseLeftButtonDown;
        PlatformFilterLogoStrip.PreviewMouseLeftButtonUp += PlatformChips_PreviewMouseLeftButtonUp;
        PlatformFilterLogoStrip.MouseRightButtonUp += PlatformChips_MouseRightButtonUp;
        PlatformFilterLogoStrip.MouseLeave += PlatformChips_MouseLeave;
        _ = ClickButton(PlatformFetchNow_Click);
        _ = ClickButton(PlatformAddAccount_Click);
        SplitDetailSearchBoxBorder.MouseDown += SplitDetailSearchBoxBorder_MouseDown;
        SplitDetailSearchBox.TextChanged += SplitDetailSearchBox_TextChanged;
        SplitDetailSearchBox.GotFocus += SplitDetailSearchBox_GotFocus;
        SplitDetailSearchBox.LostFocus += SplitDetailSearchBox_LostFocus;
        SplitDetailSearchClearButton.Click += SplitDetailSearchClearButton_Click;
        PauseAddingButton.Click += PauseAdding_Click;
        StopAddingButton.Click += StopAdding_Click;
        GamesListContainer.MouseLeftButtonUp += Container_MouseLeftButtonUp;
        GamesListControl.PreviewKeyDown += GamesListControl_PreviewKeyDown;
        GamesListControl.SelectionChanged += GamesListControl_SelectionChanged;

        // PC games context menu
        _ = OpenedContextMenu(PcGamesCtxMenu_Opened);
        _ = ClickMenuItem(PcGamesPlayOrInstall_Click);
        _ = ClickMenuItem(CtxPartyUp_Click);
        _ = ClickMenuItem(CtxPartyUpResume_Click);
        for (int i = 0; i < 5; i++)
            _ = ClickMenuItem(CtxPartyUpPause_Click);
        _ = ClickMenuItem(PcGamesPinToTop_Click);
        for (int i = 0; i < 16; i++)
            _ = ClickMenuItem(PcGamesSortMode_Click);
        _ = ClickMenuItem(PcGamesGroupByTitle_Click);
        _ = ClickMenuItem(OpenGameFolder_Click);
        _ = ClickMenuItem(OpenDownloadedVideos_Click);
        _ = ClickMenuItem(FetchMetadata_Click);
        _ = ClickMenuItem(FetchVideos_Click);
        _ = ClickMenuItem(FixGameTitle_Click);
        _ = ClickMenuItem(FixCoverArt_Click);
        _ = ClickMenuItem(FixLogo_Click);
        _ = ClickMenuItem(ChangeRowImage_Click);
        _ = ClickMenuItem(FixDescription_Click);
        _ = ClickMenuItem(FixGenre_Click);
        _ = ClickMenuItem(FixReleaseDate_Click);
        _ = ClickMenuItem(CtxToggleCoop_Click);
        _ = ClickMenuItem(RunAsAdmin_Click);
        _ = ClickMenuItem(ChangeLaunchExe_Click);
        _ = ClickMenuItem(ConfirmWatchTarget_Click);
        _ = ClickMenuItem(ChangeUninstallExe_Click);
        _ = ClickMenuItem(PcGamesAddToBacklog_Click);
        _ = ClickMenuItem(PcGamesMarkAsComplete_Click);
        _ = ClickMenuItem(PcGamesRateGame_Click);
        _ = ClickMenuItem(PcGamesSpeedrunThis_Click);
        _ = ClickMenuItem(PcGamesStreamThis_Click);
        _ = ClickMenuItem(PcGamesGsFocusRules_Click);
        for (int i = 0; i < 4; i++)
            _ = ClickMenuItem(AddToGsLauncher_Click);
        _ = ClickMenuItem(CopyGameName_Click);
        _ = ClickMenuItem(UninstallGame_Click);
        _ = ClickMenuItem(HideFromLibrary_Click);
        _ = ClickMenuItem(ReportNotAGame_Click);
        _ = SubmenuItem(JournalCtx_SubmenuOpening);
        _ = ClickMenuItem(JournalCtx_NewEntry_Click);
        _ = ClickMenuItem(JournalCtx_NewSticky_Click);
        _ = ClickMenuItem(PulseNews_Click);
        _ = ClickMenuItem(PulsePrices_Click);
        _ = ClickMenuItem(PulseWishlist_Click);
        _ = ClickMenuItem(PulseCheaper_Click);

        // Game details
        GameDetailsMiddleColumn.MouseLeftButtonUp += Container_MouseLeftButtonUp;
        GameDetailsMiddleColumn.PreviewMouseLeftButtonDown += DetailMiddleColumn_PreviewMouseLeftButtonDown;
        GameDetailContainer.MouseLeftButtonUp += Container_MouseLeftButtonUp;
        GameDetailPanel.PreviewMouseWheel += GameDetailPanel_PreviewMouseWheel;
        GameDetailPanel.ContextMenuOpening += GameDetailPanel_ContextMenuOpening;
        DetailHeroMenuShowLogo.Click += DetailHeroMenuShowLogo_Click;
        DetailHeroMenuNextImage.Click += DetailHeroMenuNextImage_Click;
        DetailHeroMenuPrevImage.Click += DetailHeroMenuPrevImage_Click;
        DetailHeroMenuSetRowImage.Click += DetailHeroMenuSetRowImage_Click;
        DetailHeroMenuSetLogoImage.Click += DetailHeroMenuSetLogoImage_Click;
        DetailHeroMenuAddImage.Click += DetailHeroMenuAddImage_Click;
        DetailHeroMenuHideImage.Click += DetailHeroMenuHideImage_Click;
        DetailHeroMenuAutoArtwork.Click += DetailHeroMenuAutoArtwork_Click;
        DetailHeroMenuOpenFolder.Click += DetailHeroMenuOpenFolder_Click;
        DetailHeroMenuShowDescription.Click += DetailHeroMenuShowDescription_Click;
        DetailHeroMenuShowNews.Click += DetailHeroMenuShowNews_Click;
        DetailHeroMenuShowArticle.Click += DetailHeroMenuShowArticle_Click;
        DetailHeroMenuShowImages.Click += DetailHeroMenuShowImages_Click;
        DetailHeroMenuShowAchievements.Click += DetailHeroMenuShowAchievements_Click;
        DetailGameDescription.PreviewKeyDown += DetailGameDescription_PreviewKeyDown;
        DetailGameDescription.TextChanged += DetailGameDescription_TextChanged;
        DetailGameDescription.ContextMenuOpening += DetailGameDescription_ContextMenuOpening;
        DetailDescriptionTranslateButton.Click += DetailDescriptionTranslate_Click;
        DetailDescriptionEditButton.Click += DetailDescriptionEdit_Click;
        DetailDescriptionRefreshButton.Click += DetailDescriptionRefresh_Click;
        DetailDescriptionCopyButton.Click += DetailDescriptionCopy_Click;
        DetailDescriptionCancelButton.Click += DetailDescriptionCancelEdit_Click;
        DetailDescriptionSaveButton.Click += DetailDescriptionSaveEdit_Click;
        DetailNewsCard.MouseLeftButtonUp += DetailCardSurface_Click;
        DetailNewsCard.PreviewMouseLeftButtonDown += DetailCardSurface_Press;
        DetailNewsCollapseToggle.Click += DetailCardCollapseToggle_Click;
        DetailNewsLink.RequestNavigate += DetailNewsLink_RequestNavigate;
        DetailArticleCard.MouseLeftButtonUp += DetailCardSurface_Click;
        DetailArticleCard.PreviewMouseLeftButtonDown += DetailCardSurface_Press;
        DetailArticleCollapseToggle.Click += DetailCardCollapseToggle_Click;
        DetailArticleLink.RequestNavigate += DetailArticleLink_RequestNavigate;
        DetailImagesCard.MouseLeftButtonUp += DetailCardSurface_Click;
        DetailImagesCard.PreviewMouseLeftButtonDown += DetailCardSurface_Press;
        DetailImagesAddButton.Click += ImagesContainerAddCustom_Click;
        DetailImagesCollapseToggle.Click += DetailCardCollapseToggle_Click;
        ThirdDetailImagesScrollViewer.PreviewMouseWheel += ThirdDetailImagesScrollViewer_PreviewMouseWheel;
        _ = ClickMenuItem(ImagesContainerAddCustom_Click);
        DetailRatingRowBorder.MouseMove += DetailRatingRow_MouseMove;
        DetailRatingRowBorder.MouseLeave += DetailRatingRow_MouseLeave;
        DetailGameAction.Click += DetailGameAction_Click;
        DetailPartyUp.Click += DetailPartyUp_Click;
        DetailStreamThis.Click += DetailStreamThis_Click;
        DetailSpeedrunThis.Click += DetailSpeedrunThis_Click;
        DetailAddToBacklog.Click += DetailAddToBacklog_Click;
        DetailMarkCompleted.Click += DetailMarkCompleted_Click;
        DetailSavedGames.Click += DetailSavedGames_Click;
        DetailUninstall.Click += DetailUninstall_Click;
        LoadoutCloseBtn.Click += LoadoutClose_Click;
        LoadoutSaveBtn.Click += LoadoutSave_Click;

        // Stats column and platform accounts
        StatsColumn.MouseLeftButtonUp += Container_MouseLeftButtonUp;
        PlatformAccountContainer.MouseLeftButtonUp += PlatformAccountCard_Click;
        SteamProfileLink.RequestNavigate += SteamProfileLink_RequestNavigate;
        GogProfileLink.RequestNavigate += GogProfileLink_RequestNavigate;
        GogAvatarBorder.MouseLeftButtonUp += GogAvatarImage_MouseLeftButtonUp;
        SteamAvatarBorder.MouseLeftButtonUp += SteamAvatarImage_MouseLeftButtonUp;
        ThirdDetailMetacriticHyperlink.Click += DetailMetacriticLink_Click;
        DetailPlatformLogo.MouseLeftButtonUp += DetailPlatformLogo_Click;
        ThirdDetailGameWebsiteHyperlink.Click += DetailGameWebsiteLink_Click;
        ThirdDetailPulseHyperlink.Click += DetailPulseLink_Click;

        // Single-player backlog
        SinglePlayerBacklogListControl.PreviewKeyDown += BacklogBulkList_PreviewKeyDown;
        _ = OpenedContextMenu(BacklogCtxMenu_Opened);
        _ = ClickMenuItem(BacklogLaunchGame_Click);
        for (int i = 0; i < 4; i++)
            _ = ClickMenuItem(BacklogSetPriority_Click);
        for (int i = 0; i < 6; i++)
            _ = ClickMenuItem(BacklogSetStatus_Click);
        _ = ClickMenuItem(BacklogAddNotes_Click);
        _ = ClickMenuItem(BacklogEditHours_Click);
        _ = ClickMenuItem(BacklogSetProgress_Click);
        _ = ClickMenuItem(BacklogEditTags_Click);
        _ = ClickMenuItem(BacklogSetDeadline_Click);
        _ = ClickMenuItem(BacklogClearDeadline_Click);
        _ = ClickMenuItem(BacklogMoveToMultiplayer_Click);
        _ = ClickMenuItem(BacklogViewInPcGames_Click);
        _ = ClickMenuItem(BacklogSpeedrunThis_Click);
        _ = ClickMenuItem(BacklogCopyName_Click);
        _ = ClickMenuItem(BacklogMarkAsPlayed_Click);
        _ = ClickMenuItem(BacklogRemoveFromBacklog_Click);
        _ = SubmenuItem(JournalCtx_SubmenuOpening);
        _ = ClickMenuItem(JournalCtx_NewEntry_Click);
        _ = ClickMenuItem(JournalCtx_NewSticky_Click);
        _ = ClickMenuItem(PulseNews_Click);
        _ = ClickMenuItem(PulsePrices_Click);
        _ = ClickMenuItem(PulseWishlist_Click);
        _ = ClickMenuItem(PulseCheaper_Click);

        // Backlog detail
        BacklogImageCycleOverlay.MouseLeftButtonUp += BacklogImageCycle_Click;
        BacklogDetailRemoveButton.Click += BacklogDetailRemove_Click;
        BacklogDetailMarkPlayedButton.Click += BacklogDetailMarkPlayed_Click;

        // Multiplayer backlog
        MultiPlayerBacklogListControl.PreviewKeyDown += BacklogBulkList_PreviewKeyDown;
        _ = OpenedContextMenu(BacklogCtxMenu_Opened);
        _ = ClickMenuItem(BacklogLaunchGame_Click);
        for (int i = 0; i < 4; i++)
            _ = ClickMenuItem(BacklogSetPriority_Click);
        for (int i = 0; i < 6; i++)
            _ = ClickMenuItem(BacklogSetStatus_Click);
        _ = ClickMenuItem(BacklogAddNotes_Click);
        _ = ClickMenuItem(BacklogEditHours_Click);
        _ = ClickMenuItem(BacklogSetProgress_Click);
        _ = ClickMenuItem(BacklogEditTags_Click);
        _ = ClickMenuItem(BacklogSetDeadline_Click);
        _ = ClickMenuItem(BacklogClearDeadline_Click);
        _ = ClickMenuItem(BacklogMoveToSinglePlayer_Click);
        _ = ClickMenuItem(BacklogViewInPcGames_Click);
        _ = ClickMenuItem(BacklogSpeedrunThis_Click);
        _ = ClickMenuItem(BacklogCopyName_Click);
        _ = ClickMenuItem(BacklogMarkAsPlayed_Click);
        _ = ClickMenuItem(BacklogRemoveFromBacklog_Click);
        _ = SubmenuItem(JournalCtx_SubmenuOpening);
        _ = ClickMenuItem(JournalCtx_NewEntry_Click);
        _ = ClickMenuItem(JournalCtx_NewSticky_Click);
        _ = ClickMenuItem(PulseNews_Click);
        _ = ClickMenuItem(PulsePrices_Click);
        _ = ClickMenuItem(PulseWishlist_Click);
        _ = ClickMenuItem(PulseCheaper_Click);

        // Backlog bottom panel
        _ = ClickButton(BacklogPlaySomethingNow_Click);
        _ = ClickButton(BacklogPickRandomGame_Click);
        _ = ClickButton(BacklogSetAllPriorities_Click);
        _ = ClickButton(BacklogClearCompleted_Click);
        _ = ClickButton(BacklogExport_Click);

        // Backlog board
        BacklogBoardSearchBox.TextChanged += BacklogBoardSearch_TextChanged;
        BacklogBoardSearchClear.Click += BacklogBoardSearchClear_Click;
        _ = ClickButton(BacklogWishlistAdd_Click);
        var boardProgressSlider = new Slider();
        boardProgressSlider.ValueChanged += BoardProgressSlider_ValueChanged;
        _ = ClickButton(BoardDrawerSetStatus_Click);
        for (int i = 0; i < 6; i++)
            _ = ClickMenuItem(BoardStatusPick_Click);
        _ = ClickButton(BoardDrawerSetPriority_Click);
        for (int i = 0; i < 4; i++)
            _ = ClickMenuItem(BoardPriorityPick_Click);
        _ = ClickButton(BoardDrawerEditHours_Click);
        _ = ClickButton(BoardDrawerSetDeadline_Click);
        _ = ClickButton(BoardDrawerMarkBeaten_Click);
        _ = ClickButton(BoardDrawerReopen_Click);
        _ = ClickButton(BoardDrawerRemove_Click);
        _ = ClickButton(BacklogDiscover_Click);

        // Discovery, goals and wishlist overlays
        DiscoveryCloseBtn.Click += DiscoveryClose_Click;
        DiscoverySpinBtn.Click += DiscoverySpin_Click;
        _ = ClickButton(GoalsClose_Click);
        _ = ClickButton(GauntletSetGoal_Click);
        GauntletClaimButton.Click += GauntletClaim_Click;
        NoBuyToggleButton.Click += NoBuyToggle_Click;
        _ = ClickButton(WishlistClose_Click);
        _ = ClickButton(BacklogWishlistAdd_Click);

        // Backlog bulk actions
        _ = ClickButton(BacklogBulkSetStatus_Click);
        for (int i = 0; i < 6; i++)
            _ = ClickMenuItem(BulkStatusPick_Click);
        _ = ClickButton(BacklogBulkSetPriority_Click);
        for (int i = 0; i < 4; i++)
            _ = ClickMenuItem(BulkPriorityPick_Click);
        _ = ClickButton(BacklogBulkAddTag_Click);
        _ = ClickButton(BacklogBulkRemove_Click);
        _ = ClickButton(BacklogBulkDone_Click);

        // View-as banner
        ViewAsBannerExitButton.Click += ViewAsBannerExit_Click;
    }

    #endregion
}
