/*
 * Keeps part of the Retro page's UI in step with feature settings, the page's view model and
 * background services. On load it shows the advanced filter bar only when the feature gate allows
 * it, restores the saved filter chain, and pushes those filters into the view model. The first-run
 * welcome overlay blurs and locks the header, filter, sidebar and details regions while it is
 * shown, and WelcomeDismiss_Click reverses that and raises RetroWelcomeDismissed.
 * ViewModel_PropertyChanged sends view-model changes on to the view panels, the quick-info panel
 * and the stats chip. Shared state includes _viewModel, _viewBeforeGrouping,
 * _metadataRefreshWired, _importAggregator and _etaEstimator, and many handlers swallow
 * exceptions, some logging them as breadcrumbs.
 */
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;
using EvmeRen.ViewModels.Retro;
using EvmeRen.Views.Dialogs;
using System;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Retro
{
    public partial class RetroPage : UserControl
    {
        // Advanced filters are an Online Features feature
        private void ApplyAdvancedFiltersGate()
        {
            var gate = App.FeatureGate;
            // When either the gate or the filter bar is absent, the bar's visibility is left as it
            // is.
            if (gate is null || FilterBar is null) return;
            // Collapsed rather than Hidden, so a disabled bar takes no layout space.
            FilterBar.Visibility = gate.State.IsAdvancedFiltersEnabled
                ? Visibility.Visible : Visibility.Collapsed;
        }

        // Adopt this platform's saved filter chain. Called on every Loaded.
        private void RestoreRetroFilterBar()
        {
            // A failure while restoring is swallowed so the page still loads; the bar then keeps
            // whatever state it already had.
            try { FilterBar?.RestoreSavedState(); } catch { }
        }

        // Push the restored filter chip selection into the ViewModel so the
        // games list actually reflects it. Runs after the VM has loaded games.
        private void ApplyRestoredRetroFilters()
        {
            try
            {
                if (_viewModel is null || FilterBar is null) return;
                var gate = App.FeatureGate;
                // A null gate does not block here, whereas ApplyAdvancedFiltersGate returns early
                // on a null gate; only an explicit disabled state skips applying the restored
                // filters.
                if (gate is not null && !gate.State.IsAdvancedFiltersEnabled) return;

                var filters = FilterBar.GetActiveFilters();
                var group = FilterBar.GetGroupBy();
                // With zero filters and no group key there is nothing to apply, so the view model
                // keeps its current state and no refresh is triggered.
                if (filters.Count == 0 && string.IsNullOrEmpty(group)) return;

                _viewModel.ActiveFilters = filters;
                _viewModel.GroupBy = group;
                // Grouping counts as on only for a non-empty key other than "none", compared
                // ignoring case, so "None" restores with grouping off.
                var grouping = !string.IsNullOrEmpty(group)
                    && !string.Equals(group, "none", StringComparison.OrdinalIgnoreCase);
                var cur = _viewModel.ViewMode;
                // Grouped results are shown only in List or Banners; for example, a restored group
                // key while in Grid records Grid in _viewBeforeGrouping and switches to List
                // without saving that switch as the preferred view.
                if (grouping
                    && cur != RetroViewMode.List
                    && cur != RetroViewMode.Banners)
                {
                    _viewBeforeGrouping = cur;
                    _viewModel.SetViewModeWithoutPersisting(RetroViewMode.List);
                }
                // Runs after filters, group and view mode are all set, so the list is rebuilt once
                // with the full restored state.
                _viewModel.RefreshGames(true);
            }
            catch { }
        }

        // Retro-only first-run welcome. Public so MainWindow can query whether
        // it is currently blocking the UI.
        public event Action RetroWelcomeDismissed;

        /// <summary>
        /// True while the overlay is visible, and also whenever the gate store says the welcome has
        /// not been dismissed, even before it is shown; if reading the store throws, reports not
        /// blocking.
        /// </summary>
        public bool IsRetroWelcomeBlocking
        {
            get
            {
                try
                {
                    if (RetroWelcomeOverlay is not null &&
                        RetroWelcomeOverlay.Visibility == Visibility.Visible)
                        return true;
                    return !EvmeRen.Helpers.RetroWelcomeGateStore.IsDismissed();
                }
                catch { return false; }
            }
        }

        private void ShowRetroWelcomeIfNeeded()
        {
            try
            {
                // Never show the welcome overlay if RetroAchievements is already connected
                try
                {
                    // A signed-in RetroAchievements account records the welcome as dismissed in
                    // the gate store and skips it entirely; failures resolving the service fall
                    // through to the normal store check.
                    var ra = EvmeRen.App.Services?.GetService<IRetroAchievementsService>();
                    if (ra?.IsSignedIn == true)
                    {
                        EvmeRen.Helpers.RetroWelcomeGateStore.SetDismissed();
                        return;
                    }
                }
                catch { }

                if (EvmeRen.Helpers.RetroWelcomeGateStore.IsDismissed()) return;

                // Posted at Loaded priority, so the overlay is shown after pending layout and load
                // work on the dispatcher rather than from inside the current call.
                Dispatcher.BeginInvoke(new Action(ShowRetroWelcomeOverlay),
                    System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch { }
        }

        private void ShowRetroWelcomeOverlay()
        {
            try
            {
                if (RetroWelcomeOverlay is null) return;
                // The gate hint and wording are refreshed on each call, even when the overlay is
                // already fully shown, before the early return below stops a second call from
                // restarting the fade.
                UpdateWelcomeGate();
                ApplyArcadeWelcomeWording();
                if (RetroWelcomeOverlay.Visibility == Visibility.Visible &&
                    RetroWelcomeOverlay.Opacity >= 1) return;
                // Blur is reset to zero and the chrome locked first, so the blur animation starts
                // from 0 and the regions behind the overlay cannot be clicked.
                SetChromeBlur(0);
                LockChrome(true);
                // The start values are set before the animations begin so the overlay does not
                // flash at full opacity or full size.
                RetroWelcomeOverlay.Opacity = 0;
                RetroWelcomeOverlay.Visibility = Visibility.Visible;
                RetroWelcomeCardScale.ScaleX = 0.98;
                RetroWelcomeCardScale.ScaleY = 0.98;
                var ease = new System.Windows.Media.Animation.CubicEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                };
                // Blur goes from 0 to 14 over 260 ms alongside the 0 to 1 opacity fade, while the
                // card grows from 0.98 to 1 over 300 ms.
                AnimateChromeBlur(14, TimeSpan.FromMilliseconds(260),
                    System.Windows.Media.Animation.EasingMode.EaseOut);
                RetroWelcomeOverlay.BeginAnimation(
                    UIElement.OpacityProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0, 1,
                        TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
                RetroWelcomeCardScale.BeginAnimation(
                    System.Windows.Media.ScaleTransform.ScaleXProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0.98, 1,
                        TimeSpan.FromMilliseconds(300)) { EasingFunction = ease });
                RetroWelcomeCardScale.BeginAnimation(
                    System.Windows.Media.ScaleTransform.ScaleYProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0.98, 1,
                        TimeSpan.FromMilliseconds(300)) { EasingFunction = ease });
            }
            catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("ShowRetroWelcomeOverlay (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// Builds a new array on each call; callers skip null entries.
        /// </summary>
        private System.Windows.Media.Effects.BlurEffect[] ChromeBlurs() =>
            new[] { HeaderBlur, FilterBlur, SidebarBlur, DetailsBlur };

        private Border[] ChromeRegions() =>
            new[] { HeaderRegion, FilterRegion, SidebarRegion, DetailsRegion };

        private void SetChromeBlur(double radius)
        {
            foreach (var b in ChromeBlurs())
            {
                if (b is null) continue;
                // The running animation must be cleared with a null timeline first, or the
                // animated value would keep overriding the local Radius assignment.
                b.BeginAnimation(System.Windows.Media.Effects.BlurEffect.RadiusProperty, null);
                b.Radius = radius;
            }
        }

        private void AnimateChromeBlur(double to, TimeSpan dur, System.Windows.Media.Animation.EasingMode mode)
        {
            var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = mode };
            foreach (var b in ChromeBlurs())
            {
                if (b is null) continue;
                // Each blur animates from its current Radius, so a dismiss that starts mid-show
                // continues from the present blur instead of jumping.
                b.BeginAnimation(
                    System.Windows.Media.Effects.BlurEffect.RadiusProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(b.Radius, to, dur)
                    { EasingFunction = ease });
            }
        }

        private void LockChrome(bool locked)
        {
            // Locking sets IsHitTestVisible to false so mouse input passes through; unlocking
            // always sets it back to true, whatever it was before.
            foreach (var c in ChromeRegions())
                if (c is not null) c.IsHitTestVisible = !locked;
        }

        private void UpdateWelcomeGate()
        {
            try
            {
                if (WelcomeLetsGoButton is null) return;
                // Gate only blocks on RetroAchievements. ScreenScraper is
                // shown in the hint as a soft recommendation.
                var ra = EvmeRen.App.Services?.GetService<IRetroAchievementsService>();
                bool raOk = ra?.IsSignedIn == true;
                // The button is always enabled; the two sign-in states only choose the hint text
                // and colour.
                WelcomeLetsGoButton.IsEnabled = true;
                if (WelcomeGateHint is not null)
                {
                    // ScreenScraper counts as disconnected when there is no view model.
                    bool ss = _viewModel?.IsScreenScraperConnected ?? false;
                    string hint;
                    // Four cases: both connected, RetroAchievements only, ScreenScraper only, or
                    // neither.
                    if (raOk && ss) hint = LocalizationManager.Tr("RetroAchievements and ScreenScraper connected — you're all set!");
                    else if (raOk) hint = LocalizationManager.Tr("RetroAchievements connected. Adding ScreenScraper is optional but strongly recommended — it is a big step up in artwork and game details, and 3D box views need it.");
                    else if (ss) hint = LocalizationManager.Tr("ScreenScraper connected. Adding RetroAchievements is optional but strongly recommended — it is how you view and earn achievements.");
                    else hint = LocalizationManager.Tr("Both accounts are optional but strongly recommended: RetroAchievements for achievements, ScreenScraper for far better artwork and details. You can connect either one any time from this page.");
                    WelcomeGateHint.Text = hint;
                    // One colour is used for the both-connected case and another for the other
                    // three.
                    WelcomeGateHint.Foreground = new System.Windows.Media.SolidColorBrush(
                        (raOk && ss) ? System.Windows.Media.Color.FromRgb(0x00, 0xC8, 0x53)
                                      : System.Windows.Media.Color.FromRgb(0xC9, 0xA2, 0x27));
                }
            }
            catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("UpdateWelcomeGate (suppressed): " + ex.Message); }
        }

        private void WelcomeDismiss_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Dismissal is saved before any animation, so the welcome stays dismissed even if
                // the fade never completes.
                EvmeRen.Helpers.RetroWelcomeGateStore.SetDismissed();
                var ease = new System.Windows.Media.Animation.CubicEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn
                };
                var dur = TimeSpan.FromMilliseconds(360);
                // The blur eases to zero over the same 360 ms as the overlay fade and the card's
                // shrink back to 0.98, which use EaseIn.
                AnimateChromeBlur(0, dur, System.Windows.Media.Animation.EasingMode.EaseOut);
                var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(1, 0, dur)
                { EasingFunction = ease };
                // Cleanup waits for the fade: the opacity animation is removed before Opacity is
                // reset to 1, so the next show starts from a real value rather than the held end
                // value of 0; then the chrome is unlocked and the views refreshed.
                fadeOut.Completed += (s, _) =>
                {
                    SetChromeBlur(0);
                    LockChrome(false);
                    RetroWelcomeOverlay!.BeginAnimation(UIElement.OpacityProperty, null);
                    RetroWelcomeOverlay.Visibility = Visibility.Collapsed;
                    RetroWelcomeOverlay.Opacity = 1;
                    UpdateEmptyState();
                    UpdateViewVisibility();
                    // Subscriber exceptions are swallowed so the overlay still ends up closed.
                    try { RetroWelcomeDismissed?.Invoke(); } catch { }
                };
                RetroWelcomeCardScale.BeginAnimation(
                    System.Windows.Media.ScaleTransform.ScaleXProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(
                        RetroWelcomeCardScale.ScaleX, 0.98, dur)
                    { EasingFunction = ease });
                RetroWelcomeCardScale.BeginAnimation(
                    System.Windows.Media.ScaleTransform.ScaleYProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(
                        RetroWelcomeCardScale.ScaleY, 0.98, dur)
                    { EasingFunction = ease });
                // The fade starts last, after its Completed handler is attached.
                RetroWelcomeOverlay!.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("WelcomeDismiss_Click (suppressed): " + ex.Message);
                // If setting up the animation throws, the overlay is hidden at once and the chrome
                // unblurred and unlocked, so the page is not left blocked.
                try
                {
                    SetChromeBlur(0);
                    LockChrome(false);
                    RetroWelcomeOverlay!.Visibility = Visibility.Collapsed;
                }
                catch { }
            }
        }

        // Launch arcade-themed sign-in dialogs for each service. These are
        // opened on top of the welcome overlay (which is readable through the
        // dialog's translucent scrim).
        private void WelcomeConnectRa_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var raSvc = EvmeRen.App.Services?.GetService<IRetroAchievementsService>();
                var romLibrary = EvmeRen.App.Services?.GetService<IRomLibraryService>();
                var catalog = EvmeRen.App.Services?.GetService<RetroPlatformCatalog>();
                // If any of the three services cannot be resolved, the click does nothing.
                if (raSvc is null || romLibrary is null || catalog is null) return;
                var vm = new RetroAchievementsViewModel(raSvc, romLibrary, catalog);
                var dlg = new RetroAchievementsSignInDialog(vm)
                {
                    Owner = Window.GetWindow(this),
                };
                // ShowDialog blocks until the dialog closes, so the status dots and gate hint
                // below reflect the sign-in result; Owner keeps the dialog above the page's
                // window.
                dlg.ShowDialog();
                UpdateRaStatusDot();
                UpdateScreenScraperStatusDot();
                UpdateWelcomeGate();
            }
            catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("WelcomeConnectRa_Click (suppressed): " + ex.Message); }
        }

        // Swap in-game-console vocabulary throughout the welcome overlay.
        // Runs on every show so a live language switch is reflected.
        private void ApplyArcadeWelcomeWording()
        {
            try
            {
                // Each element is null-checked on its own, so a missing one does not stop the
                // others from being relabelled.
                if (WelcomeTitleText is not null)
                    WelcomeTitleText.Text = LocalizationManager.Instance["RETRO ARCADE"];
                if (WelcomeHeroText is not null)
                    WelcomeHeroText.Text = LocalizationManager.Instance["RETRO MODE UNLOCKED!"];
                if (WelcomeUnlockedHeader is not null)
                    WelcomeUnlockedHeader.Text = LocalizationManager.Instance["YOUR POWER-UPS"];
                if (WelcomeStep1Header is not null)
                    WelcomeStep1Header.Text = LocalizationManager.Instance["PRESS START > CONNECT RETROACHIEVEMENTS"];
                if (WelcomeBadgeHeader is not null)
                    WelcomeBadgeHeader.Text = LocalizationManager.Instance["KNOW YOUR BADGES"];
                if (WelcomeRomsHeader is not null)
                    WelcomeRomsHeader.Text = LocalizationManager.Instance["BONUS STAGE: GETTING ROMS"];
            }
            catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("ApplyArcadeWelcomeWording (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// async void, as an event handler; a failed flush is only logged as a breadcrumb.
        /// </summary>
        private async void RetroPage_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Flush pending state on navigate-away.
                if (_viewModel != null)
                    await _viewModel.FlushAsync();
            }
            catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("RetroPage_Unloaded (suppressed): " + ex.Message); }
        }

        private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // _viewReady chooses between the deferred switch behind the loading overlay and an
                // immediate panel swap, used for changes before the page is ready.
                case nameof(RetroPageViewModel.ViewMode):
                    UpdateViewModeButtons();
                    if (_viewReady) BeginViewModeSwitch();
                    else UpdateViewVisibility();
                    break;
                // All three empty-state flags lead to the same UpdateEmptyState call.
                case nameof(RetroPageViewModel.IsEmpty):
                case nameof(RetroPageViewModel.IsLibraryEmpty):
                case nameof(RetroPageViewModel.IsPlatformEmpty):
                    UpdateEmptyState();
                    break;
                case nameof(RetroPageViewModel.SelectedGame):
                    UpdateQuickInfo();
                    // Null is passed when there is no view model or no selection.
                    AchievementShowcasePanel.ShowGame(_viewModel?.SelectedGame);
                    break;
                case nameof(RetroPageViewModel.StatsText):
                    StatsChip.Text = _viewModel?.StatsText ?? "";
                    break;
                case nameof(RetroPageViewModel.IsScreenScraperConnected):
                    // Re-evaluate the 3D lock panel when ScreenScraper connection state flips.
                    UpdateViewVisibility();
                    break;
            }
        }

        private void UpdateViewVisibility()
        {
            if (_viewModel == null) return;

            // All containers and the lock panel are collapsed first, so at most one is visible
            // afterwards; a ViewMode not listed in the switch leaves all of them collapsed.
            ListViewScroller.Visibility = Visibility.Collapsed;
            GridViewScroller.Visibility = Visibility.Collapsed;
            BoxesViewScroller.Visibility = Visibility.Collapsed;
            BannersViewScroller.Visibility = Visibility.Collapsed;
            CoverflowCanvas.Visibility = Visibility.Collapsed;
            Retro3DLockPanel.Visibility = Visibility.Collapsed;

            // 3D modes require ScreenScraper — show lock panel instead of the view.
            if (IsThreeDViewMode(_viewModel.ViewMode) && !_viewModel.IsScreenScraperConnected)
            {
                Retro3DLockPanel.Visibility = Visibility.Visible;
                return;
            }

            switch (_viewModel.ViewMode)
            {
                case RetroViewMode.List:
                    ListViewScroller.Visibility = Visibility.Visible;
                    break;
                case RetroViewMode.Grid:
                    GridViewScroller.Visibility = Visibility.Visible;
                    break;
                case RetroViewMode.Boxes3D:
                    BoxesViewScroller.Visibility = Visibility.Visible;
                    break;
                case RetroViewMode.Banners:
                    BannersViewScroller.Visibility = Visibility.Visible;
                    break;
                case RetroViewMode.Coverflow:
                case RetroViewMode.Coverflow2D:
                    CoverflowCanvas.Visibility = Visibility.Visible;
                    // The coverflow is redrawn each time it is made visible.
                    RenderCoverflow();
                    break;
            }
        }

        private static bool IsThreeDViewMode(RetroViewMode mode) =>
            mode == RetroViewMode.Boxes3D || mode == RetroViewMode.Coverflow;

        private bool IsScreenScraperConnected() =>
            _viewModel?.IsScreenScraperConnected ?? false;

        private void Retro3DLockConnect_Click(object sender, RoutedEventArgs e)
        {
            // Reuse the existing ScreenScraper sign-in entry point.
            try { ScreenScraperStatus_Click(sender, e); }
            catch { }
        }

        private void UpdateViewModeButtons()
        {
            if (_viewModel == null) return;
            // Each button is checked only when its mode matches, so exactly one toggle is on for
            // the listed modes.
            ViewListBtn.IsChecked = _viewModel.ViewMode == RetroViewMode.List;
            ViewGridBtn.IsChecked = _viewModel.ViewMode == RetroViewMode.Grid;
            ViewBoxesBtn.IsChecked = _viewModel.ViewMode == RetroViewMode.Boxes3D;
            ViewBannersBtn.IsChecked = _viewModel.ViewMode == RetroViewMode.Banners;
            ViewCoverflowBtn.IsChecked = _viewModel.ViewMode == RetroViewMode.Coverflow;
            ViewCoverflow2DBtn.IsChecked = _viewModel.ViewMode == RetroViewMode.Coverflow2D;
        }

        private void BeginViewModeSwitch()
        {
            try
            {
                // The overlay is shown now; the swap is posted at Background priority so the
                // overlay can render before the new view appears.
                if (LoadingOverlay is not null) LoadingOverlay.Visibility = Visibility.Visible;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        UpdateViewVisibility();
                    }
                    catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("BeginViewModeSwitch swap (suppressed): " + ex.Message); }
                    finally
                    {
                        // Hiding is posted again at ContextIdle from finally, so it runs after
                        // work queued at higher priority and even when the swap throws.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (LoadingOverlay is not null)
                            {
                                LoadingOverlay.Visibility = Visibility.Collapsed;
                            }
                        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("BeginViewModeSwitch (suppressed): " + ex.Message); try { UpdateViewVisibility(); if (LoadingOverlay is not null) LoadingOverlay.Visibility = Visibility.Collapsed; } catch { } }
        }

        // The right panel is always navigable for manual ROM scan
        // and connector actions regardless of library state, so there
        // is nothing to show or hide on empty states.
        private void UpdateEmptyState()
        {
        }

        // QuickInfo (right panel)

        private void UpdateQuickInfo()
        {
            // Without a selected game only the empty hint is shown, and the star, fanart and
            // right-panel updates are skipped.
            if (_viewModel == null) return;
            var game = _viewModel.SelectedGame;
            var qi = _viewModel.QuickInfo;

            if (game == null)
            {
                QiEmptyHint.Visibility = Visibility.Visible;
                QiContentGrid.Visibility = Visibility.Collapsed;
                return;
            }

            QiEmptyHint.Visibility = Visibility.Collapsed;
            QiContentGrid.Visibility = Visibility.Visible;

            QiTitle.Text = qi.Title;
            // Console-and-year and region are joined with two spaces.
            QiConsoleInfo.Text = qi.ConsoleAndYear + "  " + qi.RegionText;
            QiPlayInfo.Text = qi.PlayInfo;
            QiFavorite.IsChecked = qi.IsFavorite;

            QiSpeedrunThisButton.Visibility = IsSpeedrunAffordanceVisible()
                ? Visibility.Visible : Visibility.Collapsed;
            // Backlog membership is cross-platform, so look it up against
            // MainWindow's cached set rather than the per-platform SelectedGame.Status.
            var mw = System.Windows.Application.Current?.MainWindow as MainWindow;
            // If the main window is missing or is not a MainWindow, the game counts as not on the
            // backlog.
            bool onBacklog = mw is not null && mw.IsRetroInBacklog(game);
            RepaintQuickInfoButtons(onBacklog);

            UpdateRatingStars(qi.Rating);
            CrossfadeFanart(game);
            UpdateRightPanel();
        }

        private void RepaintQuickInfoButtons(bool inBacklog)
        {
            // The backlog button's label toggles between remove and add.
            QiBacklogButton.Content = inBacklog
                ? EvmeRen.Helpers.Localization.LocalizationManager.Instance["MainWindow_RemoveFromBacklog"]
                : EvmeRen.Helpers.Localization.LocalizationManager.Instance["MainWindow_CtxAddToBacklog"];
            // The localized template has ActionFeeService.MarkComplete inserted into its
            // placeholder.
            QiCompleteButton.Content = string.Format(
                EvmeRen.Helpers.Localization.LocalizationManager.Tr("RetroPage_MarkCompletedCr"),
                EvmeRen.Services.Economy.ActionFeeService.MarkComplete);
        }

        private void UpdateRatingStars(int rating)
        {
            // Stars fill cumulatively: a rating of 3 checks stars 1 to 3 and clears 4 and 5; 0 or
            // less clears all, and anything above 5 checks all five.
            QiStar1.IsChecked = rating >= 1;
            QiStar2.IsChecked = rating >= 2;
            QiStar3.IsChecked = rating >= 3;
            QiStar4.IsChecked = rating >= 4;
            QiStar5.IsChecked = rating >= 5;
        }

        // Right panel - metadata

        private void RepaintRightPanelMetadata(RetroGame game)
        {
            if (game == null) return;

            // A trimmed four-digit number such as "1994" is shown as is; otherwise
            // ReleaseDateHelper.Display is tried, then GetYear, with "—" when both give nothing;
            // blank dates show "—" directly.
            var rel = game.ReleaseDate?.Trim();
            RpYear.Text = string.IsNullOrWhiteSpace(rel)
                ? "—"
                : (rel!.Length == 4 && int.TryParse(rel, out _)
                    ? rel
                    : (EvmeRen.Helpers.Retro.ReleaseDateHelper.Display(rel) is var d && !string.IsNullOrWhiteSpace(d)
                        ? d
                        : EvmeRen.Helpers.Retro.ReleaseDateHelper.GetYear(rel) is int y ? y.ToString() : "—"));
            // Empty genres, developer or publisher show a dash, and a missing description shows a
            // localized placeholder.
            RpGenre.Text = game.Genres.Count > 0 ? string.Join(", ", game.Genres) : "—";
            RpDeveloper.Text = !string.IsNullOrEmpty(game.Developer) ? game.Developer : "—";
            RpPublisher.Text = !string.IsNullOrEmpty(game.Publisher) ? game.Publisher : "—";
            RpDescription.Text = !string.IsNullOrEmpty(game.Description)
                ? game.Description : LocalizationManager.Tr("No description available.");
        }

        // Metadata self-heal

        private void KickOffMetadataSelfHeal(RetroGame game)
        {
            try
            {
                // The view model is copied to a local so the background task keeps the instance it
                // started with.
                var vm = _viewModel;
                if (game is null || vm is null) return;
                // Only games that NeedsMetadata reports as lacking metadata are enriched, on a
                // thread-pool task that is not awaited; failures are logged as breadcrumbs.
                if (!EvmeRen.ViewModels.Retro.RetroPageViewModel.NeedsMetadata(game)) return;

                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try { await vm.EnrichMetadataAsync(game); }
                    catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("FetchMetadataForAsync (suppressed): " + ex.Message); }
                });
            }
            catch { }
        }

        // full library metadata refresh
        public void StartFullMetadataRefresh(string? platformId = null, string? consoleName = null)
        {
            try
            {
                // With no metadata service yet, the user is told to retry instead of starting
                // anything.
                var svc = _viewModel?.MetadataRefreshService;
                if (svc is null)
                {
                    DarkMessageBox.Show(
                        LocalizationManager.Tr("The metadata service isn't ready yet. Give the app a moment to finish starting up, then try again."),
                        LocalizationManager.Tr("Not ready yet"),
                        MessageBoxButton.OK,
                        MessageBoxImage.None);
                    return;
                }

                // The same call both starts and stops: during a run it requests cancellation,
                // shows a stopping status and returns.
                if (svc.IsRunning)
                {
                    svc.Cancel();
                    ImportProgressBanner.Visibility = Visibility.Visible;
                    SetImportBannerStatus(LocalizationManager.Tr("STOPPING METADATA REFRESH..."));
                    return;
                }

                // Don't kick the refresh off while games are still being added
                // to the library.
                EnsureImportAggregator();
                // EnsureImportAggregator is called before _importAggregator is read; a refresh is
                // refused while an import is active.
                if (_importAggregator.IsActive)
                {
                    DarkMessageBox.Show(
                        LocalizationManager.Tr("Games are still being added. Let that finish, then press REFRESH again to fetch metadata for your whole library."),
                        LocalizationManager.Tr("Still adding games"),
                        MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }

                // The progress handler is attached once per page; without the flag, each refresh
                // would add another subscription and paint every update again.
                if (!_metadataRefreshWired)
                {
                    _metadataRefreshWired = true;
                    svc.Progress += OnMetadataRefreshProgress;
                }

                // The ETA estimate and the banner's percent, ETA and bar are reset to the empty
                // starting state before the run.
                _etaEstimator.Reset();
                ImportProgressBanner.Visibility = Visibility.Visible;
                SetImportBannerStatus(string.IsNullOrWhiteSpace(consoleName)
                    ? LocalizationManager.Tr("STARTING METADATA REFRESH...")
                    : string.Format(LocalizationManager.Tr("STARTING METADATA REFRESH — {0}"), consoleName));
                if (ImportBannerPercent is not null) ImportBannerPercent.Text = "0%";
                if (ImportBannerEta is not null) ImportBannerEta.Text = string.Empty;
                if (ImportBannerBar is not null) ImportBannerBar.Width = 0;

                ShowRefreshControls();
                // Suppress the per-item Games.Add debounce during a full metadata
                // refresh so the library stays still until it's done.
                _viewModel?.SuppressRefresh();

                // RunAsync runs on a thread-pool task that is not awaited; a failure is only
                // logged, with a null platformId shown as "all".
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try { await svc.RunAsync(platformId); }
                    catch (Exception ex)
                    {
                        EvmeRen.Helpers.Log.Warning($"[Retro] metadata refresh failed (platform={platformId ?? "all"}): {ex.Message}");
                    }
                });
            }
            catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("StartFullMetadataRefresh failed (suppressed): " + ex.Message); }
        }

        private void ShowRefreshControls()
        {
            try
            {
                if (ImportControlsPanel is not null) ImportControlsPanel.Visibility = Visibility.Visible;
                if (ImportPauseButton is not null)
                {
                    // ApplyTemplate makes sure the template exists before FindName looks up the
                    // named icon.
                    ImportPauseButton.ApplyTemplate();
                    var icon = ImportPauseButton.Template?.FindName("ImportPauseIcon", ImportPauseButton) as System.Windows.Controls.TextBlock;
                    // The icon is set to the pause glyph, so the controls start in the running
                    // state.
                    if (icon is not null) icon.Text = "⏸";
                    ImportPauseButton.ToolTip = LocalizationManager.Tr("Pause metadata refresh");
                }
                if (ImportStopButton is not null)
                    ImportStopButton.ToolTip = LocalizationManager.Tr("Stop metadata refresh");
            }
            catch { }

        }

        private void OnMetadataRefreshProgress(object? sender, RetroRefreshProgress p)
        {
            try
            {
                // The refresh runs on a thread-pool task, so each update is posted to the
                // dispatcher before it touches any controls.
                Dispatcher.BeginInvoke(new Action(() => PaintMetadataRefresh(p)));
            }
            catch { }
        }
    }
}
