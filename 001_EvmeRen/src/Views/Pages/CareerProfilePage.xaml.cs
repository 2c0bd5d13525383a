/*
 * Code-behind for the career profile page. It creates the page's view model from the cached server
 * data, switches between tab panels, builds most tabs' inner views lazily on first open, and
 * animates three slide-in overlays that the view model opens and closes through events. Tab
 * switching centres on the tab buttons' checked handler. That handler saves the outgoing tab's
 * scroll offset, redirects feature-gated tabs to Overview, collapses every panel, and reveals the
 * new one either at once or after a deferred build. Feature-gate changes hide tab buttons and move
 * the user off any panel that just became unavailable, while a separate path swaps four hero text
 * brushes in and out of a local resource scope as the view model's hero brightness changes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Dev;
using EvmeRen.Helpers.Help;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Server;
using EvmeRen.ViewModels.Pages;
using EvmeRen.Views.Dialogs;
using EvmeRen.Views.Pages.CareerTabs;
using EvmeRen.Views.Windows;

namespace EvmeRen.Views.Pages;

public partial class CareerProfilePage : UserControl
{
    /// <summary>
    /// Scroll position per tab tag, because every tab shares one scroll viewer. Keys compare
    /// ordinally, and a tag that was never saved restores to offset 0.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, double> _tabScrollOffsets =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Tag of the tab currently shown. It stays null until the first tab switch, so that switch has
    /// no outgoing offset to save. Deferred builds compare against it to detect that the user has
    /// moved on.
    /// </summary>
    private string? _activeTabTag;

    // Contrast pairs = the neighboring tab theme's colors inverted. Body/muted are
    // lifted AA and dim stays muted-shaped, so they read as a set the way the themes
    // pair their own colors.
    private static readonly string[] HeroTextKeys =
        { "CareerProfileFg", "CareerProfileMuted", "CareerProfileFgDim", "CareerProfileMutedDim" };

    /// <summary>
    /// Index-aligned with HeroTextKeys: brush i is stored under key i, so both arrays must keep the
    /// same order and the same length of four. This set is the one applied when the hero background
    /// is not light.
    /// </summary>
    private static readonly Brush[] HeroLightBrushes = Freeze(
        HeroContrast.LightBody, HeroContrast.LightMuted,
        Color.FromRgb(0xE6, 0xE6, 0xE6),
        Color.FromRgb(0xBD, 0xBD, 0xBD));
    /// <summary>
    /// Used when the view model reports a light hero background, in the same index order as
    /// HeroTextKeys.
    /// </summary>
    private static readonly Brush[] HeroDarkBrushes = Freeze(
        HeroContrast.DarkBody, HeroContrast.DarkMuted,
        Color.FromRgb(0x1E, 0x1E, 0x22),
        Color.FromRgb(0x55, 0x55, 0x5C));

    /// <summary>
    /// Wraps each colour in a frozen SolidColorBrush. Frozen brushes are immutable, so every page
    /// instance can share them through these static arrays.
    /// </summary>
    private static Brush[] Freeze(params Color[] colors)
    {
        var res = new Brush[colors.Length];
        for (int i = 0; i < colors.Length; i++)
        {
            var b = new SolidColorBrush(colors[i]);
            b.Freeze();
            res[i] = b;
        }
        return res;
    }

    // The contrast scope wraps only KeystoneContentLayer, so it reaches the actions
    // row too (it's nested inside the layer) while the fixed banner stays out of it.
    private INotifyPropertyChanged? _heroContrastSource;

    /// <summary>
    /// Called once from the constructor. The direct AttachHeroContrast call is needed because the
    /// constructor assigns DataContext before this runs, so that first DataContextChanged passes
    /// with no handler attached.
    /// </summary>
    private void HookHeroContrast()
    {
        DataContextChanged += (_, _) => AttachHeroContrast();
        // Re-applies on every Loaded, so the layer's brushes match the view model each time the
        // page is shown again.
        Loaded += (_, _) => ApplyHeroContrast();
        AttachHeroContrast();
    }

    /// <summary>
    /// Moves the PropertyChanged subscription to the current DataContext. Unsubscribing the old
    /// source first means a replaced view model no longer drives this page, and repeated calls
    /// never subscribe twice.
    /// </summary>
    private void AttachHeroContrast()
    {
        if (_heroContrastSource != null)
            _heroContrastSource.PropertyChanged -= OnHeroContrastPropertyChanged;
        _heroContrastSource = DataContext as INotifyPropertyChanged;
        if (_heroContrastSource != null)
            _heroContrastSource.PropertyChanged += OnHeroContrastPropertyChanged;
        ApplyHeroContrast();
    }

    /// <summary>
    /// A null or empty property name means every property changed, so that case refreshes the
    /// brushes as well.
    /// </summary>
    private void OnHeroContrastPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Brightness can land after the VM exists; refresh on either property.
        if (string.IsNullOrEmpty(e.PropertyName)
            || e.PropertyName is nameof(CareerProfilePageViewModel.HeroBackgroundIsLight)
                or nameof(CareerProfilePageViewModel.HeroAdaptiveTextActive))
            ApplyHeroContrast();
    }

    /// <summary>
    /// When adaptive text is on, writes the four brushes into KeystoneContentLayer's own resources:
    /// the dark set for a light background, the light set otherwise. Example:
    /// HeroAdaptiveTextActive and HeroBackgroundIsLight both true put HeroDarkBrushes[0] under
    /// "CareerProfileFg". With no view model, active is false and all four keys are removed.
    /// </summary>
    private void ApplyHeroContrast()
    {
        var layer = KeystoneContentLayer;
        // Returns if the named layer is not there yet; the Loaded hook applies the brushes again
        // later.
        if (layer is null) return;
        var vm = DataContext as CareerProfilePageViewModel;
        bool active = vm?.HeroAdaptiveTextActive == true;
        var brushes = vm?.HeroBackgroundIsLight == true ? HeroDarkBrushes : HeroLightBrushes;
        for (int i = 0; i < HeroTextKeys.Length; i++)
        {
            // Off: remove the local key so the panel falls through to the app's DynamicResource.
            if (active)
                layer.Resources[HeroTextKeys[i]] = brushes[i];
            else
                layer.Resources.Remove(HeroTextKeys[i]);
        }
    }

    /// <summary>
    /// Hands the click to the main window's public profile handler. It does nothing if the
    /// application's main window is not a MainWindow.
    /// </summary>
    private void PublicProfileButton_Click(object sender, RoutedEventArgs e)
    {
        var main = System.Windows.Application.Current?.MainWindow as MainWindow;
        main?.PublicProfile_Click(sender, e);
    }

    /// <summary>
    /// Without the L6DB2Cache service, no view model is created and DataContext stays unset. Every
    /// handler below that casts DataContext then does nothing. The view model's six open/close
    /// events are what start and end the three overlay animations on this page.
    /// </summary>
    public CareerProfilePage()
    {
        InitializeComponent();
        var cache = App.Services?.GetService<EvmeRen.Services.Server.L6DB2Cache>();
        if (cache != null)
        {
            var vm = new CareerProfilePageViewModel(cache);
            DataContext = vm;
            vm.AchievementDetailRequested += ShowAchievementDetail;
            vm.AchievementDetailClosed += HideAchievementDetail;
            vm.EmblemPickerRequested += ShowEmblemPicker;
            vm.EmblemPickerClosed += HideEmblemPicker;
            vm.ThemePickerRequested += ShowThemePicker;
            vm.ThemePickerClosed += HideThemePicker;
        }

        // Gates are applied before the default tab is chosen, so gated tab buttons are already
        // hidden when SelectTab checks one.
        HookHeroContrast();
        WireFeatureGates();
        SelectDefaultTab();
    }

    /// <summary>Applies the saved default career tab. Called from the constructor and
    /// again after an account-bound settings reload (profile switch or sign-in).</summary>
    public void SelectDefaultTab()
    {
        // The saved preference goes through SelectTab, so a gated-off or unknown tag lands on
        // Overview.
        SelectTab(AccountPreferences.DefaultCareerTab);
        // Demo hook: open on the Prestige shelf for screenshots.
        if (VerifyDemoHooks.WantsPrestigeShelf()) SetShelfTab(showLevels: false);
    }

    /// <summary>Click the hero's level mark: registers the "JACKPOT!" easter egg
    /// (EGG_LOGO_JACKPOT).</summary>
    private void HeroXp_EggClick(object sender, MouseButtonEventArgs e)
    {
        // A missing service provider or EasterEggService makes the click a no-op.
        App.Services?.GetService<EvmeRen.Services.EasterEggs.EasterEggService>()
            ?.RegisterClick("EGG_LOGO_JACKPOT");
    }

    /// <summary>
    /// Refreshes the view model's data first, then re-runs object award evaluation. Both calls are
    /// skipped when there is no view model.
    /// </summary>
    public void RefreshData()
    {
        var vm = DataContext as CareerProfilePageViewModel;
        vm?.RefreshOnShow();
        vm?.EvaluateObjectAwards();   // catch-up for DB changes while elsewhere
    }

    /// <summary>Called once after login — evaluates new object awards without live notifications.</summary>
    public void EvaluateObjectAwards()
    {
        (DataContext as CareerProfilePageViewModel)?.EvaluateObjectAwards();
    }

    /// <summary>
    /// Maps a tag to its tab button and sends gated-off tabs and unknown tags to Overview.
    /// "Rankings" and "Leaderboards" both reach the leaderboards button, and a missing gate state
    /// counts every feature as enabled. Only IsChecked is set here; the panel switch is left to the
    /// button's checked handler.
    /// </summary>
    public void SelectTab(string tag)
    {
        var gate = App.FeatureGate?.State;
        ToggleButton? target = tag switch
        {
            "Platforms" => TabPlatforms,
            "Achievements" => (gate?.IsAchievementsEnabled ?? true) ? TabAchievements : TabOverview,
            "Challenges" => TabChallenges,
            "TrophyCase" => TabTrophyCase,
            "Stats" => TabStats,
            "BacklogStats" => (gate?.IsGameplayStatsBacklogIntelEnabled ?? true) ? TabBacklogStats : TabOverview,
            "Milestones" => (gate?.IsGameplayStatsMilestonesEnabled ?? true) ? TabMilestones : TabOverview,
            "Rankings" or "Leaderboards" => (gate?.IsLeaderboardsEnabled ?? true) ? TabLeaderboards : TabOverview,
            "Activity" => TabActivity,
            "Settings" => TabSettings,
            _ => TabOverview
        };
        // Overview also gets its panel made visible directly. If its button is already checked,
        // setting IsChecked to true again raises no Checked event, so the panel would otherwise
        // stay as it was.
        if (target == null || target == TabOverview)
        {
            if (TabOverview != null) TabOverview.IsChecked = true;
            if (PanelOverview != null) PanelOverview.Visibility = Visibility.Visible;
        }
        else
            target.IsChecked = true;
    }

    /// <summary>Jump to Trophy Case and reveal an object — used by Help anchors. Retries shortly so
    /// the tab's art grid has time to mount.</summary>
    public void RevealTrophyObject(string artKey, int attempt = 0)
    {
        if (string.IsNullOrWhiteSpace(artKey)) return;
        try
        {
            SelectTab("TrophyCase");
            // On a first open, the Trophy Case view is created in a later Background-priority
            // dispatcher callback, so Content can still be null right after SelectTab.
            if (PanelTrophyCase?.Content is CareerTabs.CareerTrophyCaseTab tab)
            {
                tab.RevealObject(artKey);
            }
            else if (attempt < 6)
            {
                // Retries run at ApplicationIdle, below Background, so the pending build runs
                // first. Attempts 0 through 6 give at most seven tries; after attempt 6 nothing
                // more is queued and the reveal is dropped.
                Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                    new Action(() => RevealTrophyObject(artKey, attempt + 1)));
            }
        }
        catch { }
    }

    /// <summary>Instantiates a tab's inner view the first time its tab is opened (lazy).</summary>
    private void EnsureTabBuilt(string tag)
    {
        // Each case matches only while its panel exists and still has no content, so every inner
        // view is created at most once per panel and later calls fall through. Tags without a
        // case, such as Overview, build nothing. Leaderboards use the "Rankings" tag here.
        switch (tag)
        {
            case "Prestige" when PanelPrestige is { Content: null }:
                PanelPrestige!.Content = new CareerPrestigeTab();
                break;
            case "Platforms" when PanelPlatforms is { Content: null }:
                PanelPlatforms!.Content = new CareerPlatformsTab();
                break;
            case "Achievements" when PanelAchievements is { Content: null }:
                PanelAchievements!.Content = new CareerAchievementsTab();
                break;
            case "TrophyCase" when PanelTrophyCase is { Content: null }:
                PanelTrophyCase!.Content = new CareerTrophyCaseTab();
                break;
            case "Challenges" when PanelChallenges is { Content: null }:
                PanelChallenges!.Content = new CareerChallengesTab();
                break;
            case "Stats" when PanelStats is { Content: null }:
                PanelStats!.Content = new CareerStatsTab();
                break;
            case "BacklogStats" when PanelBacklogStats is { Content: null }:
                PanelBacklogStats!.Content = new CareerBacklogStatsTab();
                break;
            case "Rankings" when PanelLeaderboards is { Content: null }:
                PanelLeaderboards!.Content = new CareerLeaderboardsTab();
                break;
            case "MyRig" when PanelMyRig is { Content: null }:
                PanelMyRig!.Content = new CareerMyRigTab();
                break;
            case "Activity" when PanelActivity is { Content: null }:
                PanelActivity!.Content = new CareerActivityTab();
                break;
            case "Settings" when PanelSettings is { Content: null }:
                PanelSettings!.Content = new CareerSettingsTab();
                break;
            case "Milestones" when PanelMilestones is { Content: null }:
                PanelMilestones!.Content = new MilestonesPage();
                break;
        }
    }

    /// <summary>
    /// With no feature gate service, the page never subscribes and keeps the tab visibility set in
    /// markup.
    /// </summary>
    private void WireFeatureGates()
    {
        var gate = App.FeatureGate;
        if (gate == null) return;

        gate.FeaturesChanged += OnCareerFeaturesChanged;
        ApplyCareerFeatureGates();
    }

    /// <summary>
    /// FeaturesChanged may be raised off the UI thread. In that case the update is posted to the
    /// dispatcher, since tab buttons can only be touched on their own thread.
    /// </summary>
    private void OnCareerFeaturesChanged()
    {
        try
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(ApplyCareerFeatureGates));
                return;
            }
            ApplyCareerFeatureGates();
        }
        catch
        {
        }
    }

    private void ApplyCareerFeatureGates()
    {
        var gate = App.FeatureGate;
        if (gate == null) return;

        var state = gate.State;

        if (TabAchievements != null)
            TabAchievements.Visibility = state.IsAchievementsEnabled ? Visibility.Visible : Visibility.Collapsed;

        // The leaderboards button stays visible whatever the gate says. A disabled leaderboards
        // gate is handled by the redirects in SelectTab and OnTabChecked and by the check below.
        if (TabLeaderboards != null)
            TabLeaderboards.Visibility = Visibility.Visible;

        if (TabBacklogStats != null)
            TabBacklogStats.Visibility = state.IsGameplayStatsBacklogIntelEnabled
                ? Visibility.Visible
                : Visibility.Collapsed;
        if (TabMilestones != null)
            TabMilestones.Visibility = state.IsGameplayStatsMilestonesEnabled
                ? Visibility.Visible
                : Visibility.Collapsed;

        // && binds tighter than ||, so each line tests one feature. If a feature is now off while
        // its panel is showing, Overview is checked to move the user off it. Example: achievements
        // switched off while the Achievements panel is visible checks Overview.
        if (!state.IsAchievementsEnabled && PanelAchievements?.Visibility == Visibility.Visible ||
            !state.IsLeaderboardsEnabled && PanelLeaderboards?.Visibility == Visibility.Visible ||
            !state.IsGameplayStatsBacklogIntelEnabled && PanelBacklogStats?.Visibility == Visibility.Visible ||
            !state.IsGameplayStatsMilestonesEnabled && PanelMilestones?.Visibility == Visibility.Visible)
        {
            if (TabOverview != null)
                TabOverview.IsChecked = true;
        }
    }

    private void AvatarBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        => OpenAvatarDialog();

    private void ShelfTabLevels_Click(object sender, RoutedEventArgs e) => SetShelfTab(showLevels: true);
    private void ShelfTabPrestige_Click(object sender, RoutedEventArgs e) => SetShelfTab(showLevels: false);

    /// <summary>
    /// Keeps the two shelf toggles mutually exclusive and ShelfShowsLevels in step with them. The
    /// buttons are updated even when there is no view model.
    /// </summary>
    private void SetShelfTab(bool showLevels)
    {
        if (DataContext is CareerProfilePageViewModel vm)
            vm.ShelfShowsLevels = showLevels;
        if (ShelfTabLevels != null) ShelfTabLevels.IsChecked = showLevels;
        if (ShelfTabPrestige != null) ShelfTabPrestige.IsChecked = !showLevels;
    }

    /// <summary>
    /// Two checks come before the upload dialog: the "feature.avatars" flag, then the cached
    /// account's AvatarDisabled flag. Either one shows a message and returns. A missing gate
    /// service or cache does not block the dialog.
    /// </summary>
    public void OpenAvatarDialog()
    {
        try
        {
            if (App.FeatureGate != null && !App.FeatureGate.IsEnabled("feature.avatars"))
            {
                DarkMessageBox.Show(
                    LocalizationManager.Tr("Avatar uploads are currently unavailable."),
                    "Unavailable",
                    MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            var cache = App.Services?.GetService<EvmeRen.Services.Server.L6DB2Cache>();
            if (cache?.Current?.AvatarDisabled == true)
            {
                DarkMessageBox.Show(
                    LocalizationManager.Instance["Avatar_Disabled_Body"],
                    LocalizationManager.Instance["Avatar_Disabled_Title"],
                    MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            var uploadDialog = new AvatarUploadDialog
            {
                Owner = Window.GetWindow(this)
            };
            // Dialog closed OK → the server now serves the custom avatar. Flip
            // the badge to show it on this tab.
            // Cancel = silent dismiss; retry visuals come from the dialog itself.
            if (uploadDialog.ShowDialog() == true)
            {
                (DataContext as CareerProfilePageViewModel)?.LoadAvatarAsync();
                // Also refresh the app-wide account block (Me page + rail) so the
                // non-default avatar switches sources now, not on next login.
                if (Window.GetWindow(this) is MainWindow main && main.AccountDisplayVm != null)
                {
                    // Update is handed the snapshot the cache already holds. This runs only when
                    // the page sits in a MainWindow whose AccountDisplayVm is set.
                    var refreshCache = App.Services?.GetService<EvmeRen.Services.Server.L6DB2Cache>();
                    if (refreshCache?.Current is { } snap)
                        refreshCache.Update(snap);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// The dialog's ShowDialog result is not used; only its Saved flag triggers a reload of the
    /// hero background on the view model.
    /// </summary>
    public void OpenHeroBackgroundDialog()
    {
        try
        {
            var vm = DataContext as CareerProfilePageViewModel;
            var dlg = new HeroBackgroundDialog
            {
                Owner = Window.GetWindow(this),
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            };
            // Live preview needs the card's identity; masked when streamer mode is live.
            if (vm != null)
            {
                // Example: Username "abc" gives "@abc", and a blank username gives an empty
                // handle. Streamer mode replaces either with the view model's MaskText.
                string maskedHandle = vm.StreamerModeActive ? vm.MaskText
                    : string.IsNullOrWhiteSpace(vm.Username) ? string.Empty : "@" + vm.Username;
                dlg.SetPreviewIdentity(vm.DisplayName, maskedHandle);
            }
            dlg.ShowDialog();
            if (dlg.Saved)
                vm?.ReloadHeroBackground();
        }
        catch { }
    }

    /// <summary>
    /// The sender's Tag string is the tab tag. A sender that is not a ToggleButton, or lacks a
    /// non-empty string Tag, is ignored.
    /// </summary>
    private void OnTabChecked(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton btn) return;
        if (btn.Tag is not string tag || string.IsNullOrEmpty(tag)) return;

        // Save this tab's scroll, restored when switching back.
        if (_activeTabTag != null && TabScroller != null)
            _tabScrollOffsets[_activeTabTag] = TabScroller.VerticalOffset;

        // Help context is set before the gate check, so it records the requested tag even when the
        // switch is then redirected.
        try { HelpContextProvider.SetTab("career", tag); } catch { }

        // Redirect to Overview if the target tab is gated off
        var gate = App.FeatureGate;
        // A redirected tab unchecks itself and checks Overview, which re-enters this handler with
        // the Overview tag. The comparison with btn avoids re-checking the same button.
        if (gate != null &&
            ((tag == "Achievements" && !gate.State.IsAchievementsEnabled) ||
             (tag == "Rankings" && !gate.State.IsLeaderboardsEnabled) ||
             (tag == "BacklogStats" && !gate.State.IsGameplayStatsBacklogIntelEnabled) ||
             (tag == "Milestones" && !gate.State.IsGameplayStatsMilestonesEnabled)))
        {
            btn.IsChecked = false;
            if (TabOverview != null && TabOverview != btn)
                TabOverview.IsChecked = true;
            return;
        }

        // One-true-page: deselect all other tab buttons
        if (TabBar?.Children != null)
        {
            // Only direct ToggleButton children of TabBar are unchecked. This makes the tab
            // buttons act as one exclusive group.
            foreach (var child in TabBar.Children)
                if (child is ToggleButton tb && tb != btn)
                    tb.IsChecked = false;
        }

        // All panels collapse before the new one is shown or built, so nothing from the previous
        // tab stays visible behind the loading overlay.
        CollapseAllTabPanels();
        // Set before the deferred build is queued, because the callbacks below compare their
        // captured tag against it.
        _activeTabTag = tag;

        // Already-built tabs switch instantly (no spinner, no flicker).
        if (IsTabBuilt(tag))
        {
            RevealTab(tag);
            return;
        }

        // First open: build the tab lazily and NEVER block the UI. Show a "Setting up…"
        // overlay at once, then build at background priority so the click/spinner
        // animate immediately. Stale builds (user moved on mid-build) are skipped.
        if (TabLoadingOverlay != null) TabLoadingOverlay.Visibility = Visibility.Visible;
        // pending is captured by both callbacks. The build callback runs at Background priority
        // and returns early if _activeTabTag has changed since the click.
        var pending = tag;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!string.Equals(_activeTabTag, pending, StringComparison.Ordinal)) return;
            try { RevealTab(pending); } catch { }
            // Hide the overlay once the tab has loaded, so the overlay paints at
            // least one full frame (not flicker in/out).
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Checked again here: if another tab was chosen in between, the overlay belongs to
                // that newer switch and is left as it is.
                if (TabLoadingOverlay != null && string.Equals(_activeTabTag, pending, StringComparison.Ordinal))
                    TabLoadingOverlay.Visibility = Visibility.Collapsed;
            }), DispatcherPriority.Loaded);
        }), DispatcherPriority.Background);
    }

    /// <summary>
    /// Tells whether a lazily built tab already has its inner view. Those tags report false until
    /// EnsureTabBuilt fills their panel.
    /// </summary>
    private bool IsTabBuilt(string tag) => tag switch
    {
        "Platforms" => PanelPlatforms?.Content != null,
        "Achievements" => PanelAchievements?.Content != null,
        "TrophyCase" => PanelTrophyCase?.Content != null,
        "Challenges" => PanelChallenges?.Content != null,
        "Stats" => PanelStats?.Content != null,
        "BacklogStats" => PanelBacklogStats?.Content != null,
        "Rankings" => PanelLeaderboards?.Content != null,
        "Activity" => PanelActivity?.Content != null,
        "Settings" => PanelSettings?.Content != null,
        "Milestones" => PanelMilestones?.Content != null,
        _ => true, // Overview/Prestige/MyRig are revealed synchronously
    };

    /// <summary>
    /// Lookup from tag to panel; unknown tags fall back to the Overview panel, matching SelectTab.
    /// </summary>
    private FrameworkElement? PanelFor(string tag) => tag switch
    {
        "Overview" => PanelOverview,
        "Prestige" => PanelPrestige,
        "Platforms" => PanelPlatforms,
        "Achievements" => PanelAchievements,
        "TrophyCase" => PanelTrophyCase,
        "Challenges" => PanelChallenges,
        "Stats" => PanelStats,
        "BacklogStats" => PanelBacklogStats,
        "Milestones" => PanelMilestones,
        "Rankings" => PanelLeaderboards,
        "MyRig" => PanelMyRig,
        "Activity" => PanelActivity,
        "Settings" => PanelSettings,
        _ => PanelOverview,
    };

    /// <summary>
    /// Collapses every tab panel; RevealTab then makes the one for the new tag visible.
    /// </summary>
    private void CollapseAllTabPanels()
    {
        if (PanelOverview != null) PanelOverview.Visibility = Visibility.Collapsed;
        if (PanelPrestige != null) PanelPrestige.Visibility = Visibility.Collapsed;
        if (PanelPlatforms != null) PanelPlatforms.Visibility = Visibility.Collapsed;
        if (PanelAchievements != null) PanelAchievements.Visibility = Visibility.Collapsed;
        if (PanelTrophyCase != null) PanelTrophyCase.Visibility = Visibility.Collapsed;
        if (PanelChallenges != null) PanelChallenges.Visibility = Visibility.Collapsed;
        if (PanelStats != null) PanelStats.Visibility = Visibility.Collapsed;
        if (PanelBacklogStats != null) PanelBacklogStats.Visibility = Visibility.Collapsed;
        if (PanelMilestones != null) PanelMilestones.Visibility = Visibility.Collapsed;
        if (PanelLeaderboards != null) PanelLeaderboards.Visibility = Visibility.Collapsed;
        if (PanelMyRig != null) PanelMyRig.Visibility = Visibility.Collapsed;
        if (PanelActivity != null) PanelActivity.Visibility = Visibility.Collapsed;
        if (PanelSettings != null) PanelSettings.Visibility = Visibility.Collapsed;
        if (PanelMilestones != null) PanelMilestones.Visibility = Visibility.Collapsed;
    }

    /// <summary>Shows an (already-built) tab's panel, animates it in, restores the shared
    /// scroll and fires each tab's load hook. O(1) — safe on the input dispatcher.</summary>
    private void RevealTab(string tag)
    {
        // Prestige and MyRig count as built in IsTabBuilt, so for them this call is where their
        // content is created on first reveal.
        EnsureTabBuilt(tag);
        var panel = PanelFor(tag);
        if (panel != null)
        {
            panel.Visibility = Visibility.Visible;
            AnimateTabIn(panel);
        }

        // Restore this tab's scroll offset, again deferred so it lands after the
        // panel is laid out.
        if (TabScroller != null)
        {
            // Offset saved for this tag, or 0 if it was never left before. It is applied now and
            // again at Loaded priority, so the second call lands once the newly visible panel has
            // been laid out. For example, a saved 600 is re-applied after layout.
            double restore = _tabScrollOffsets.TryGetValue(tag, out var off) ? off : 0;
            TabScroller.ScrollToVerticalOffset(restore);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try { TabScroller?.ScrollToVerticalOffset(restore); } catch { }
            }), DispatcherPriority.Loaded);
        }

        // Load hooks run on every reveal of their tab; each async call is started and not awaited.
        if (tag == "Rankings" && DataContext is CareerProfilePageViewModel vm) vm.EnsureLeaderboardsLoadedAsync();
        if (tag == "BacklogStats" && DataContext is CareerProfilePageViewModel vmBacklogTab) vmBacklogTab.LoadBacklogStatsAsync(); // first time only — see the guard inside
        if (tag == "Activity" && DataContext is CareerProfilePageViewModel vmActivity) vmActivity.RefreshNonGameRemovals();
        if (tag == "Milestones" && PanelMilestones?.Content is MilestonesPage mp
            && mp.DataContext is MilestonesPageViewModel mpVm) mpVm.LoadAsync();
    }

    /// <summary>
    /// Slides a panel in from 20 px to the right over 150 ms while fading it in.
    /// </summary>
    private static void AnimateTabIn(FrameworkElement target)
    {
        // A render transform that is not a TranslateTransform is replaced, so panels cannot keep
        // another render transform of their own.
        if (target.RenderTransform is not TranslateTransform)
            target.RenderTransform = new TranslateTransform();
        if (target.RenderTransform is TranslateTransform t)
        {
            // Ensure a stale opacity hold from any prior fade is cleared
            target.BeginAnimation(OpacityProperty, null);
            target.Opacity = 1.0;

            t.X = 20;   // Slide in from the right
            // The opacity animation uses FillBehavior.Stop, so when it ends the property goes back
            // to the local value 1.0 set above instead of being held by the animation. The X
            // animation keeps the default hold, which leaves X at 0.
            var tx = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            };
            var sx = new DoubleAnimation(20, 0, TimeSpan.FromMilliseconds(150))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            target.BeginAnimation(UIElement.OpacityProperty, tx);
            t.BeginAnimation(TranslateTransform.XProperty, sx);
        }
    }

    // ─── Achievement Detail Panel — GPU translate ───────────────────────────────
    // Slides in horizontally (X 420 → 0) and back out on close, while the
    // overlay fades in and out.
    private void ShowAchievementDetail()
    {
        // The overlay becomes visible before its fade starts. Both animations start from fixed
        // values, so opening again during an unfinished close restarts from fully transparent and
        // 420 px out.
        if (AchievementDetailOverlay == null || AchievementDetailPanelTranslate == null) return;
        AchievementDetailOverlay.Visibility = Visibility.Visible;
        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        AchievementDetailOverlay.BeginAnimation(UIElement.OpacityProperty, fade);

        var slide = new DoubleAnimation(420, 0, TimeSpan.FromMilliseconds(280))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        AchievementDetailPanelTranslate.BeginAnimation(TranslateTransform.XProperty, slide);
    }

    private void HideAchievementDetail()
    {
        if (AchievementDetailOverlay == null || AchievementDetailPanelTranslate == null) return;
        // Closing takes 220 ms against 280 ms for opening. The overlay is collapsed only when the
        // fade completes, so the slide-out and fade stay visible.
        var slide = new DoubleAnimation(0, 420, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        AchievementDetailPanelTranslate.BeginAnimation(TranslateTransform.XProperty, slide);

        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220));
        fade.Completed += (_, _) =>
        {
            // Collapsing, not just fading to 0, stops the invisible backdrop from taking clicks,
            // since WPF still hit-tests elements with zero opacity.
            if (AchievementDetailOverlay != null)
                AchievementDetailOverlay.Visibility = Visibility.Collapsed;
        };
        AchievementDetailOverlay.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>
    /// Closes through the view model's command rather than animating here; the hide animation runs
    /// only when the view model raises AchievementDetailClosed.
    /// </summary>
    private void AchievementDetailOverlay_Close(object sender, MouseButtonEventArgs e)
    {
        (DataContext as CareerProfilePageViewModel)?.CloseAchievementDetailCommand.Execute(null);
    }

    /// <summary>
    /// Marks the click handled so it stops bubbling; a click inside the panel then doesn't reach a
    /// close handler on an element that contains it.
    /// </summary>
    private void AchievementDetailPanel_Click(object sender, MouseButtonEventArgs e)
        => e.Handled = true;

    private void AchievementDetailClose_Click(object sender, RoutedEventArgs e)
    {
        (DataContext as CareerProfilePageViewModel)?.CloseAchievementDetailCommand.Execute(null);
    }

    // ─── Emblem Picker (v3.7.1) ─────────────────────────────────────────────────
    // Same animation pattern as the achievement detail panel above.

    private void EmblemBadge_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Handled first so the badge click doesn't also reach handlers on the elements the badge
        // sits in.
        e.Handled = true;
        (DataContext as CareerProfilePageViewModel)?.OpenEmblemPickerCommand.Execute(null);
    }

    private void ShowEmblemPicker()
    {
        if (EmblemPickerOverlay == null || EmblemPickerPanelTranslate == null) return;
        EmblemPickerOverlay.Visibility = Visibility.Visible;
        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        EmblemPickerOverlay.BeginAnimation(UIElement.OpacityProperty, fade);

        // 380 px matches the distance HideEmblemPicker slides the panel back out to.
        var slide = new DoubleAnimation(380, 0, TimeSpan.FromMilliseconds(280))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        EmblemPickerPanelTranslate.BeginAnimation(TranslateTransform.XProperty, slide);
    }

    private void HideEmblemPicker()
    {
        if (EmblemPickerOverlay == null || EmblemPickerPanelTranslate == null) return;
        var slide = new DoubleAnimation(0, 380, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        EmblemPickerPanelTranslate.BeginAnimation(TranslateTransform.XProperty, slide);

        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220));
        // Collapses only once the fade ends, for the same reasons as the achievement overlay: the
        // fade-out stays visible and the faded backdrop stops taking clicks.
        fade.Completed += (_, _) =>
        {
            if (EmblemPickerOverlay != null)
                EmblemPickerOverlay.Visibility = Visibility.Collapsed;
        };
        EmblemPickerOverlay.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>
    /// The picker's hide animation follows the view model's EmblemPickerClosed event; this handler
    /// only runs the command.
    /// </summary>
    private void EmblemPickerOverlay_Close(object sender, MouseButtonEventArgs e)
    {
        (DataContext as CareerProfilePageViewModel)?.CloseEmblemPickerCommand.Execute(null);
    }

    private void EmblemPickerPanel_Click(object sender, MouseButtonEventArgs e)
        => e.Handled = true;

    private void EmblemPickerClose_Click(object sender, RoutedEventArgs e)
    {
        (DataContext as CareerProfilePageViewModel)?.CloseEmblemPickerCommand.Execute(null);
    }

    // ─── Theme swatches → Theme (v3.7.2) ───────────────────────────────────────
    // The toolbar swatches are the scheme picker: a single click opens the
    // Theme Picker overlay. This wires the click on the swatch StackPanel the
    // same way the emblem badge does.

    private void ThemeSwatches_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Handled so the swatch click doesn't also reach handlers on the toolbar elements the
        // swatches sit in.
        e.Handled = true;
        (DataContext as CareerProfilePageViewModel)?.OpenThemePickerCommand.Execute(null);
    }

    // ─── Theme Picker (v3.7.1) ──────────────────────────────────────────────────
    // Same slide pattern as Emblem / Achievement:
    //  - panel: 380px horizontal slide
    //  - backdrop: opacity fade (0 → 1, 220ms)

    private void ShowThemePicker()
    {
        // Both overlay elements must exist; if either is missing, the picker opens in the view
        // model without any visual change here.
        if (ThemePickerOverlay == null || ThemePickerPanelTranslate == null) return;
        ThemePickerOverlay.Visibility = Visibility.Visible;
        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        ThemePickerOverlay.BeginAnimation(UIElement.OpacityProperty, fade);

        var slide = new DoubleAnimation(380, 0, TimeSpan.FromMilliseconds(280))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        ThemePickerPanelTranslate.BeginAnimation(TranslateTransform.XProperty, slide);
    }

    private void HideThemePicker()
    {
        if (ThemePickerOverlay == null || ThemePickerPanelTranslate == null) return;
        var slide = new DoubleAnimation(0, 380, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        ThemePickerPanelTranslate.BeginAnimation(TranslateTransform.XProperty, slide);

        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220));
        // The backdrop is collapsed only after its 220 ms fade, so it stops taking clicks once it
        // has faded out.
        fade.Completed += (_, _) =>
        {
            if (ThemePickerOverlay != null)
                ThemePickerOverlay.Visibility = Visibility.Collapsed;
        };
        ThemePickerOverlay.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>
    /// Backdrop click closes through the view model's command; the hide animation follows its
    /// ThemePickerClosed event.
    /// </summary>
    private void ThemePickerOverlay_Close(object sender, MouseButtonEventArgs e)
    {
        (DataContext as CareerProfilePageViewModel)?.CloseThemePickerCommand.Execute(null);
    }

    /// <summary>
    /// Keeps clicks inside the picker panel from bubbling to a close handler on an element that
    /// contains it.
    /// </summary>
    private void ThemePickerPanel_Click(object sender, MouseButtonEventArgs e)
        => e.Handled = true;

    private void ThemePickerClose_Click(object sender, RoutedEventArgs e)
    {
        (DataContext as CareerProfilePageViewModel)?.CloseThemePickerCommand.Execute(null);
    }

}
