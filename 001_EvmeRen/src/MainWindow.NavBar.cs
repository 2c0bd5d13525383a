/*
 * Drives the main window's navigation bar and its tab reordering. Each page handler plays the
 * navigation sound and checks any feature gate. It halts History GIF tiles when leaving History,
 * collapses every page, sets ViewModel.ActivePage, animates the target container in and passes
 * page-specific work to BeginPageLoad. Store deep links wait in two pending fields until
 * FlushStoreDeepLink finds a live Store control, and a loading veil covers content until clicked
 * or until a 6-second watchdog drops it. Reordering works by gesture: a long press or right-click
 * turns on edit mode, which wiggles the tabs. A press-and-drag in edit mode swaps the tab past
 * neighbours, and each finished drag writes the tag order to settings, which startup reapplies
 * after a one-time migration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using EvmeRen.Controls.Onboarding;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animations;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Career;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;
using EvmeRen.ViewModels;
using EvmeRen.Views.Dialogs;
using EvmeRen.Views.Windows;

namespace EvmeRen
{
    public partial class MainWindow : Window
    {
        // -- Page loading veil -------------------------------------------------
        // Hides the page content under a themed curtain during navigation until
        // it is dropped, or until a 6s watchdog fires in case something stalls.
        private System.Windows.Threading.DispatcherTimer? _veilWatchdog;
        /// <summary>
        /// Makes sure the click escape hatch is attached only once, even though RaiseVeil runs
        /// again on every navigation; without it each raise would add another DropVeil subscription
        /// to the veil.
        /// </summary>
        private bool _veilClickHooked;

        private void RaiseVeil()
        {
            // With no veil element the method returns before creating the watchdog, so nothing is
            // shown and no timer exists.
            if (PageLoadingVeil == null) return;
            PageLoadingVeil.Visibility = Visibility.Visible;
            if (!_veilClickHooked)
            {
                _veilClickHooked = true;
                PageLoadingVeil.MouseLeftButtonDown += (_, _) => DropVeil(); // escape hatch: click anyway
            }
            // The watchdog is created lazily once and reused; Send is the highest dispatcher
            // priority, so its tick is processed ahead of other queued work on a busy UI thread.
            if (_veilWatchdog == null)
            {
                _veilWatchdog = new DispatcherTimer(DispatcherPriority.Send) { Interval = TimeSpan.FromSeconds(6) };
                _veilWatchdog.Tick += (_, _) => DropVeil();
            }
            // Stop then Start restarts the countdown from now, so a second raise extends the veil
            // rather than inheriting the first deadline: raised at t=0 and again at t=4s, it drops
            // at t=10s, not t=6s.
            _veilWatchdog.Stop();
            _veilWatchdog.Start();
        }

        /// <summary>
        /// Safe to call repeatedly; stopping the timer keeps a pending tick from running later, and
        /// each step has its own try so a failure in one still lets the other run.
        /// </summary>
        private void DropVeil()
        {
            try { _veilWatchdog?.Stop(); } catch { }
            try { if (PageLoadingVeil != null) PageLoadingVeil.Visibility = Visibility.Collapsed; } catch { }
        }

        // Navigation handlers log the crash first, outside any try, so a toast
        // that itself throws can never swallow it; then they show a toast.
        internal void Store_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EvmeRen.Services.Career.AchievementEngine ach;
                EvmeRen.Helpers.Sfx.Navigation();
                // Clearing both pending deep links when Store is blocked keeps a link queued by
                // NavigateToStorePage from being delivered on some later, unrelated Store visit.
                if (FeatureBlocked("feature.store", "Store")) { _pendingStoreItemDeepLink = null; _pendingStoreCategoryDeepLink = null; return; }
                ach = App.Services.GetService<EvmeRen.Services.Career.AchievementEngine>();
                // The first-visit achievement runs on the thread pool and is not awaited, so
                // navigation continues at once and any exception it throws is not observed here.
                if (ach != null) _ = Task.Run(async () => await TriggerFirstStoreVisitAsync(ach));
                if (ViewModel.ActivePage == "History") DisposeHistoryThumbnails(); // leaving History - halt its GIF tiles.
                CollapseAllPages();
                // The Store paywall flag is reset on every entry so the page opens in its normal
                // state, regardless of how the previous visit ended.
                ViewModel.IsStorePaywallActive = false;
                ViewModel.ActivePage = "Store";
                AnimatePageIn(StorePageContainer, PageMotion.Direction.Forward);
                // The flush runs from the page load because StorePageContent may only exist once
                // loading has built it; the tour loads the page, flushes the link and runs the tour.
                BeginPageLoad(() => EnterStoreCoachTour());
            }
            catch (Exception ex)
            {
                LogNavCrash("Store_Click", ex);
                try
                {
                    ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Store page failed to open. Please try again."));
                }
                catch
                {
                    // Toast subsystem itself unavailable - the page simply
                    // doesn't show. No further fallback is possible or useful.
                }
            }
        }

        // Public player profile page; the control is created on first open.
        internal void PublicProfile_Click(object sender, RoutedEventArgs e)
        {
            // Unlike Store, Rankings, Friends and Social, this handler checks no feature gate
            // before opening.
            try
            {
                EvmeRen.Helpers.Sfx.Navigation();
                if (ViewModel.ActivePage == "History") DisposeHistoryThumbnails(); // leaving History - halt its GIF tiles.
                CollapseAllPages();
                ViewModel.ActivePage = "PublicProfile";
                AnimatePageIn(PublicProfilePageContainer, PageMotion.Direction.Forward);
                BeginPageLoad(() =>
                {
                    // EnsurePublicProfileLoaded creates the control on first open; the
                    // null-conditional call means a missing control leaves the page empty instead
                    // of throwing into the catch.
                    EnsurePublicProfileLoaded();
                    PublicProfilePageContent?.ShowOwnProfile();
                });
            }
            catch (Exception ex)
            {
                LogNavCrash("PublicProfile_Click", ex);
                try
                {
                    ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Public profile failed to open. Please try again."));
                }
                catch
                {
                    // Toast subsystem itself unavailable - the page simply
                    // doesn't show. No further fallback is possible or useful.
                }
            }
        }

        internal void Pro_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EvmeRen.Helpers.Sfx.Navigation();
                // ShowDialog blocks until the modal Pro window closes; ActivePage is not changed,
                // so the user is back on whatever page was showing.
                var win = new ProWindow { Owner = this };
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                LogNavCrash("Pro_Click", ex);
                try
                {
                    ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("EvmeRen Pro page failed to open. Please try again."));
                }
                catch
                {
                    // Toast subsystem itself unavailable - the page simply
                    // doesn't show. No further fallback is possible or useful.
                }
            }
        }

        // Header Donate button opens a dedicated donate window rather than routing to a page.
        internal void Donate_Click(object sender, RoutedEventArgs e)
        {
            // While the user previews the app as another tier, donating is
            // switched off and only an explanation is shown.
            var viewAs = App.Services.GetService<EvmeRen.Services.Economy.ViewAsService>();
            // Only a registered service that reports simulating takes this branch; when the
            // service is not registered, viewAs is null and the normal donate flow runs.
            if (viewAs?.IsSimulating == true)
            {
                try
                {
                    EvmeRen.Views.Dialogs.DarkMessageBox.Show(
                        EvmeRen.Helpers.Localization.LocalizationManager.Tr("Donating is switched off while you preview the app as another tier - this pill only appears because the preview hides your Pro membership. Switch back to your real account in Settings to donate."),
                        EvmeRen.Helpers.Localization.LocalizationManager.Tr("You're previewing another account tier"),
                        MessageBoxButton.OK,
                        MessageBoxImage.None);
                }
                catch { }
                // Returning here skips the navigation sound and the donation window entirely.
                return;
            }
            try
            {
                EvmeRen.Helpers.Sfx.Navigation();
                var win = new DonationWindow { Owner = this };
                // Because ShowDialog blocks, the hint collapse below only runs once the donation
                // window has closed.
                win.ShowDialog();
                // Always collapse the hide hint on return.
                try { if (DonateHideHint != null) DonateHideHint.Visibility = Visibility.Collapsed; } catch { }
            }
            catch (Exception ex)
            {
                LogNavCrash("Donate_Click", ex);
                try
                {
                    ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Donate window failed to open. Please try again."));
                }
                catch
                {
                    // Toast subsystem itself unavailable - the page simply
                    // doesn't show. No further fallback is possible or useful.
                }
            }
        }

        // Shows the "right-click to hide" hint while the pointer is over the Donate pill.
        internal void DonatePill_MouseEnter(object sender, MouseEventArgs e)
        {
            // Wrapped so that a missing or faulting hint element never breaks pointer handling on
            // the pill.
            try { if (DonateHideHint != null) DonateHideHint.Visibility = Visibility.Visible; } catch { }
        }

        internal void DonatePill_MouseLeave(object sender, MouseEventArgs e)
        {
            try { if (DonateHideHint != null) DonateHideHint.Visibility = Visibility.Collapsed; } catch { }
        }

        /// <summary>
        /// Switches to the Store tab and opens the named plan item's purchase window.
        /// The request is DEFERRED through the Store page's queue: StorePageContent
        /// is built lazily on first Store visit, so this call often arrives before
        /// any Store instance exists.
        /// </summary>
        internal void NavigateToStorePage(string? featureId)
        {
            // Blank or whitespace ids become null so FlushStoreDeepLink ignores them, and the
            // category link is cleared so only one kind of link is pending at a time.
            _pendingStoreItemDeepLink = string.IsNullOrWhiteSpace(featureId) ? null : featureId;
            _pendingStoreCategoryDeepLink = null;
            // If the Store control already exists, the flush below delivers the link immediately;
            // if not, StorePageContent is null, the flush returns early and the link waits for the
            // page-load path. If Store is blocked, Store_Click has already cleared both fields and
            // the flush finds nothing to deliver.
            Store_Click(null, null);
            FlushStoreDeepLink();
        }

        /// <summary>
        /// Switches to the Store tab scrolled to a specific category section.
        /// Same deferral rationale as <see cref="NavigateToStorePage"/> - the
        /// Store page may not be built yet.
        /// </summary>
        internal void NavigateToStoreCategory(string category)
        {
            // Mirrors NavigateToStorePage with the roles swapped: a whitespace category becomes
            // null and any pending item link is dropped.
            _pendingStoreCategoryDeepLink = string.IsNullOrWhiteSpace(category) ? null : category;
            _pendingStoreItemDeepLink = null;
            Store_Click(null, null);
            FlushStoreDeepLink();
        }

        // Delivers a queued Store deep link. Called after the Store page is shown AND
        // from the page load - whichever runs first with a live Store instance
        // consumes the request; the other sees null and no-ops.
        private void FlushStoreDeepLink()
        {
            try
            {
                // With no Store control yet, both pending fields are left untouched so the later
                // call can still consume them.
                var page = StorePageContent;
                if (page == null) return;
                var itemId = _pendingStoreItemDeepLink;
                var category = _pendingStoreCategoryDeepLink;
                // The fields are cleared before delivery, so a second flush cannot redeliver the
                // link, even if the request call throws.
                _pendingStoreItemDeepLink = null;
                _pendingStoreCategoryDeepLink = null;
                // If both fields were set, the item link wins and the category is discarded.
                if (!string.IsNullOrWhiteSpace(itemId)) page.RequestItemDeepLink(itemId);
                else if (!string.IsNullOrWhiteSpace(category)) page.RequestCategoryDeepLink(category);
            }
            catch { }
        }

        internal void Rankings_Click(object sender, RoutedEventArgs e)
        {
            // Passing null leaves the Rankings page on whatever board it already shows.
            OpenRankings(null);
        }

        // Opens the Rankings page and (optionally) switches it to the given board tab.
        // The tab is set AFTER the lazy control loads and BEFORE its data refresh, so
        // we land on the requested board with fresh data.
        internal void OpenRankings(string? boardKey)
        {
            try
            {
                EvmeRen.Helpers.Sfx.Navigation();
                // The gate check comes after the sound but before any page state changes, so a
                // blocked feature leaves the current page as it was.
                if (FeatureBlocked("feature.leaderboards", "Rankings")) return;
                if (ViewModel.ActivePage == "History") DisposeHistoryThumbnails(); // leaving History - halt its GIF tiles.
                CollapseAllPages();
                ViewModel.ActivePage = "Rankings";
                AnimatePageIn(RankingsPageContainer, PageMotion.Direction.Forward);
                BeginPageLoad(() =>
                {
                    EnsureRankingsPageLoaded();
                    // With a board key, RequestBoard runs before RefreshData, so the refresh loads
                    // the requested board; with null or whitespace the current board is refreshed.
                    // The tour is offered only after both.
                    if (!string.IsNullOrWhiteSpace(boardKey)) RankingsPageContent?.RequestBoard(boardKey);
                    RankingsPageContent?.RefreshData();
                    ShowPageTourIfNeeded("RANKINGS", BuildRankingsSteps);
                });
            }
            catch (Exception ex)
            {
                LogNavCrash("Rankings_Click", ex);
                try
                {
                    ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Rankings page failed to open. Please try again."));
                }
                catch
                {
                    // Toast subsystem itself unavailable - the page simply
                    // doesn't show. No further fallback is possible or useful.
                }
            }
        }
        
        internal void Friends_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EvmeRen.Helpers.Sfx.Navigation();
                // Friends and Social share the "feature.friends" gate, so blocking it closes both
                // pages; only the label passed differs.
                if (FeatureBlocked("feature.friends", "Friends")) return;
                if (ViewModel.ActivePage == "History") DisposeHistoryThumbnails(); // leaving History - halt its GIF tiles.
                CollapseAllPages();
                ViewModel.ActivePage = "Friends";
                AnimatePageIn(FriendsPageContainer, PageMotion.Direction.Forward);
                BeginPageLoad(() =>
                {
                    // The control is built on first open; the null-conditional calls leave an
                    // empty page rather than throwing if it is still missing.
                    EnsureFriendsPageLoaded();
                    FriendsPageContent?.RefreshData();
                    ShowPageTourIfNeeded("FRIENDS", BuildFriendsSteps);
                });
            }
            catch (Exception ex)
            {
                LogNavCrash("Friends_Click", ex);
                try
                {
                    ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Friends page failed to open. Please try again."));
                }
                catch
                {
                    // Toast subsystem itself unavailable - the page simply
                    // doesn't show. No further fallback is possible or useful.
                }
            }
        }
        
        internal void Social_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EvmeRen.Helpers.Sfx.Navigation();
                // Uses the same gate key as Friends, with "Social" as the label.
                if (FeatureBlocked("feature.friends", "Social")) return;
                if (ViewModel.ActivePage == "History") DisposeHistoryThumbnails(); // leaving History - halt its GIF tiles.
                CollapseAllPages();
                ViewModel.ActivePage = "Social";
                AnimatePageIn(SocialPageContainer, PageMotion.Direction.Forward);
                BeginPageLoad(() =>
                {
                    // Same load sequence as Friends: build the control if needed, refresh its
                    // data, then offer the page tour keyed "SOCIAL".
                    EnsureSocialPageLoaded();
                    SocialPageContent?.RefreshData();
                    ShowPageTourIfNeeded("SOCIAL", BuildSocialSteps);
                });
            }
            catch (Exception ex)
            {
                LogNavCrash("Social_Click", ex);
                try
                {
                    ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Social page failed to open. Please try again."));
                }
                catch
                {
                    // Toast subsystem itself unavailable - the page simply
                    // doesn't show. No further fallback is possible or useful.
                }
            }
        }

        internal void Career_Click(object sender, RoutedEventArgs e)
        {
            OpenCareer(null);
        }

        /// <summary>
        /// Opens the Career Profile page, optionally on the given tab. When the
        /// lazy-loaded control doesn't exist yet, the loading indicator is shown
        /// and the page load is deferred to a background-priority dispatch.
        /// </summary>
        internal void OpenCareer(string? targetTab)
        {
            try
            {
                EvmeRen.Helpers.Sfx.Navigation();
                // The first-career-page achievement is fired off on the thread pool without
                // waiting, just as the Store visit achievement is.
                var achievementEngine = App.Services.GetService<AchievementEngine>();
                if (achievementEngine != null)
                    _ = Task.Run(async () => await TriggerFirstCareerPageAsync(achievementEngine));

                CollapseAllPages();
                ViewModel.ActivePage = "CareerProfile";
                AnimatePageIn(CareerProfilePageGrid, PageMotion.Direction.FadeUp);

                // Both counters are bumped on every open, before the page has loaded, on both the
                // cold and warm paths.
                ViewModel.CareerStats.CareerPageViews++;
                ViewModel.CareerStats.TotalMouseClicks++;

                // The cold path is chosen purely by whether the control exists yet. Dispatching at
                // Background priority, which is below Render, lets the container and the loading
                // indicator draw before the page load starts.
                if (CareerProfilePageContent == null)
                {
                    // First-open cold path: the control isn't built yet, so the
                    // page load waits for a background-priority dispatch.
                    if (CareerLoadingIndicator != null) CareerLoadingIndicator.Visibility = Visibility.Visible;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BeginPageLoad(() =>
                        {
                            // Camera/gamepad state is recomputed on each open from whether
                            // CamServerHost.Shared exists; a failure there is swallowed so the tab
                            // selection below still runs.
                            try { CareerProfilePageContent?.SetCameraGamepadState(CamServerHost.Shared != null); } catch { }
                            // Optional deep link (Ranks button on the achievements album).
                            if (!string.IsNullOrWhiteSpace(targetTab))
                                CareerProfilePageContent?.SelectTab(targetTab);
                        });
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
                else
                {
                    // Warm path: the control exists, so the same post-load steps run without
                    // waiting for a background dispatch.
                    BeginPageLoad(() =>
                    {
                        try { CareerProfilePageContent?.SetCameraGamepadState(CamServerHost.Shared != null); } catch { }
                        if (!string.IsNullOrWhiteSpace(targetTab))
                            CareerProfilePageContent?.SelectTab(targetTab);
                    });
                }
            }
            catch (Exception ex)
            {
                LogNavCrash("Career_Click", ex);
                try
                {
                    ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Career page failed to open. Please try again."));
                }
                catch
                {
                    // Toast subsystem itself unavailable - the page simply
                    // doesn't show. No further fallback is possible or useful.
                }
            }
        }


        /// <summary>
        /// Clears the display mode and the History paywall, then lets EnforceActivePageVisibility
        /// recompute which page containers are visible from the current view-model state.
        /// </summary>
        private void HideAllPages()
        {
            ViewModel.CurrentDisplayMode = "";
            ViewModel.IsHistoryPaywallActive = false;
            EnforceActivePageVisibility();
        }

        /// <summary>
        /// Sets local brush values, which take precedence over any style setters for this button's
        /// Background and Foreground.
        /// </summary>
        private void HighlightButton(Button button)
        {
            button.Background = Brushes.Blue;
            button.Foreground = Brushes.White;
        }

        #region Navbar tab reorder (long-press -> drag, Android-style)

        /// <summary>
        /// Stored in IsNavEditModeProperty through GetValue and SetValue, so anything bound to the
        /// property sees each change.
        /// </summary>
        public bool IsNavEditMode
        {
            get => (bool)GetValue(IsNavEditModeProperty);
            set => SetValue(IsNavEditModeProperty, value);
        }

        // Starts or stops the tab wiggle when edit mode changes.
        private static void OnIsNavEditModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The callback is static, so the window instance is recovered from d; a change on any
            // other type of object is ignored.
            if (d is not MainWindow win) return;
            if ((bool)e.NewValue) win.StartNavWiggle();
            else win.StopNavWiggle();
        }

        // Grabs the nav buttons, captures the shipped default order, and wires the gestures.
        internal void InitializeNavReorder()
        {
            // The done flag is set only at the very end, so an early return (no panel, no tagged
            // buttons) or a failure leaves it false and a later call will try again.
            if (_navReorderInitialized) return;
            try
            {
                if (NavbarButtonsStackPanel == null) return;

                _navReorderButtons.Clear();
                _defaultTabOrder.Clear();
                var shippedTags = new List<string>();
                // Only Button children with a string Tag count as tabs; every other child of the
                // panel is left where it is.
                foreach (var child in NavbarButtonsStackPanel.Children)
                {
                    if (child is Button b && b.Tag is string tag)
                    {
                        _navReorderButtons.Add(b);
                        shippedTags.Add(tag);
                    }
                }
                if (_navReorderButtons.Count == 0) return;

                // The default order is DefaultNavTabOrder filtered to tags actually present,
                // followed by any present tag it does not list, in panel order. Example:
                // DefaultNavTabOrder [A,B,C] with panel tabs [C,D,A] gives [A,C,D].
                var liveSet = new HashSet<string>(shippedTags, StringComparer.Ordinal);
                foreach (var tag in DefaultNavTabOrder)
                    if (liveSet.Contains(tag)) _defaultTabOrder.Add(tag);
                var defaultSet = new HashSet<string>(_defaultTabOrder, StringComparer.Ordinal);
                foreach (var tag in shippedTags)
                    if (defaultSet.Add(tag)) _defaultTabOrder.Add(tag);

                // One long-press timer is shared by all tabs; the press handler records which
                // button started it.
                _navLongPressTimer = new DispatcherTimer { Interval = NavLongPressDuration };
                _navLongPressTimer.Tick += OnNavLongPressElapsed;

                foreach (var b in _navReorderButtons)
                {
                    b.PreviewMouseLeftButtonDown += NavTab_PreviewMouseLeftButtonDown;
                    b.PreviewMouseMove += NavTab_PreviewMouseMove;
                    b.PreviewMouseLeftButtonUp += NavTab_PreviewMouseLeftButtonUp;
                    b.PreviewMouseRightButtonUp += NavTab_PreviewMouseRightButtonUp;
                }
                // Window-level handlers keep tracking a drag after the pointer leaves the dragged
                // button; both return at once unless _dragButton is set.
                PreviewMouseMove += Window_NavDrag_PreviewMouseMove;
                PreviewMouseLeftButtonUp += Window_NavDrag_PreviewMouseLeftButtonUp;

                // The migration must run before the saved order is applied, because it may clear a
                // legacy saved order so that ApplySavedNavOrder falls back to the default.
                MigrateNavOrderDefaultOnce();

                ApplySavedNavOrder();
                _navReorderInitialized = true;
            }
            catch { }
        }

        private void NavTab_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // In edit mode the press is marked handled, which stops the button from starting a
                // click and navigating; it only records a drag candidate.
                if (IsNavEditMode)
                {
                    e.Handled = true;
                    if (sender is Button b) BeginNavDrag(b, e);
                    return;
                }
                // Outside edit mode the press stays unhandled so a normal click still works, and
                // the timer is restarted so the long press is timed from this press.
                _navLongPressButton = sender as Button;
                _navPressOrigin = e.GetPosition(this);
                _navEnteredEditThisGesture = false;
                _navLongPressTimer?.Stop();
                _navLongPressTimer?.Start();
            }
            catch { }
        }

        private void NavTab_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (IsNavEditMode) return;
                if (_navLongPressTimer == null || !_navLongPressTimer.IsEnabled) return;
                var pos = e.GetPosition(this);
                // Drifting more than the tolerance on either axis cancels the long press; the
                // gesture then ends as an ordinary click.
                if (Math.Abs(pos.X - _navPressOrigin.X) > NavLongPressMoveTolerance ||
                    Math.Abs(pos.Y - _navPressOrigin.Y) > NavLongPressMoveTolerance)
                {
                    _navLongPressTimer.Stop();
                }
            }
            catch { }
        }

        private void NavTab_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Once edit mode is on, releases are left to the window-level drag handler.
                if (IsNavEditMode) return;
                _navLongPressTimer?.Stop();
                if (_navEnteredEditThisGesture)
                {
                    e.Handled = true;
                    _navEnteredEditThisGesture = false;
                }
            }
            catch { }
        }

        private void OnNavLongPressElapsed(object? sender, EventArgs e)
        {
            _navLongPressTimer?.Stop();
            if (IsNavEditMode) return;
            _navEnteredEditThisGesture = true;
            // Releases the capture the button took on press, so the release that ends this long
            // press is not taken by the button as the end of a click.
            try { _navLongPressButton?.ReleaseMouseCapture(); } catch { }
            EnterNavEditMode();
        }

        internal void EnterNavEditMode()
        {
            // Does nothing if edit mode is already on, so the sound only plays on an actual
            // transition.
            if (IsNavEditMode) return;
            IsNavEditMode = true;
            try { EvmeRen.Helpers.Sfx.Navigation(); } catch { }
        }

        internal void ExitNavEditMode()
        {
            if (!IsNavEditMode) return;
            // Any drag in progress is ended first, restoring its visuals and saving the order if
            // it had moved, before edit mode switches off and the wiggle stops.
            CancelNavDrag();
            IsNavEditMode = false;
        }

        private void NavTab_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Right-button release on a tab is marked handled in every case; outside edit mode
                // it enters edit mode at once as a quick alternative to the long press.
                e.Handled = true;
                if (IsNavEditMode) return;
                _navLongPressTimer?.Stop();
                _navEnteredEditThisGesture = false;
                EnterNavEditMode();
            }
            catch { }
        }

        private void NavEditDone_Click(object sender, RoutedEventArgs e) => ExitNavEditMode();

        private void NavEditReset_Click(object sender, RoutedEventArgs e) => ResetNavOrderToDefault();

        private void StartNavWiggle()
        {
            try
            {
                // The loop index is passed on so that each button gets its own period and start
                // delay.
                for (int i = 0; i < _navReorderButtons.Count; i++)
                    StartWiggleOn(_navReorderButtons[i], i);
            }
            catch { }
        }

        private void StopNavWiggle()
        {
            try
            {
                foreach (var b in _navReorderButtons)
                {
                    StopWiggleOn(b);
                    // After the animation is removed, the rotation transform is replaced with
                    // Identity so no leftover transform remains on the button.
                    b.RenderTransform = Transform.Identity;
                }
            }
            catch { }
        }

        private void StartWiggleOn(Button b, int index)
        {
            b.RenderTransformOrigin = new Point(0.5, 0.5);
            var rotate = new RotateTransform(0);
            b.RenderTransform = rotate;
            // The period cycles over three values: index 0 gives 0.12s, 1 gives 0.138s, 2 gives
            // 0.156s, and 3 is back to 0.12s. The start is staggered 35ms per index, so index 4
            // begins at 140ms. With AutoReverse, each full swing of -2.2° to +2.2° and back takes
            // twice the period.
            double period = 0.12 + (index % 3) * 0.018;
            var wiggle = new DoubleAnimation
            {
                From = -2.2,
                To = 2.2,
                Duration = new Duration(TimeSpan.FromSeconds(period)),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromMilliseconds(index * 35)
            };
            rotate.BeginAnimation(RotateTransform.AngleProperty, wiggle);
        }

        private void StopWiggleOn(Button b)
        {
            if (b.RenderTransform is RotateTransform rt)
            {
                // Passing null removes the running animation; without that, the animated value
                // would keep overriding the base Angle set to 0 below.
                rt.BeginAnimation(RotateTransform.AngleProperty, null);
                rt.Angle = 0;
            }
        }

        /// <summary>
        /// Reads the live panel order on every call; the drag loop relies on this to see moves it
        /// has just made.
        /// </summary>
        internal List<Button> CurrentTabsInOrder()
        {
            var result = new List<Button>();
            if (NavbarButtonsStackPanel == null) return result;
            foreach (var child in NavbarButtonsStackPanel.Children)
                if (child is Button b && b.Tag is string) result.Add(b);
            return result;
        }

        // Persists the CURRENT on-screen nav order to settings. Called after each drag drop.
        internal void SaveNavOrder()
        {
            try
            {
                var tags = new List<string>();
                foreach (var b in CurrentTabsInOrder())
                    if (b.Tag is string tag) tags.Add(tag);
                // Stored as a comma-joined tag list such as "A,B,C", in the order currently on
                // screen.
                EvmeRen.Services.Core.SettingsService.SetNavTabOrder(string.Join(",", tags));
            }
            catch { }
        }

        private void ApplySavedNavOrder()
        {
            try
            {
                var saved = EvmeRen.Services.Core.SettingsService.GetNavTabOrder();
                if (!string.IsNullOrWhiteSpace(saved))
                    ReorderNavbarTo(saved.Split(',')); // unknown/missing tags are handled leniently
                else
                    ReorderNavbarTo(_defaultTabOrder);
            }
            catch { }
        }

        private void MigrateNavOrderDefaultOnce()
        {
            try
            {
                int version = EvmeRen.Services.Core.SettingsService.GetNavOrderDefaultVersion();
                // Runs once per settings store: after it writes version 1 it never runs again,
                // even if the saved order later matches the legacy one.
                if (version >= 1) return;
                string saved = EvmeRen.Services.Core.SettingsService.GetNavTabOrder();
                // An empty order, or one matching the old default, is treated as never customised
                // and cleared so the current default applies; any other custom order is kept.
                if (string.IsNullOrWhiteSpace(saved) || MatchesLegacyDefaultOrder(saved))
                    EvmeRen.Services.Core.SettingsService.SetNavTabOrder(string.Empty);
                EvmeRen.Services.Core.SettingsService.SetNavOrderDefaultVersion(1);
            }
            catch { }
        }

        private static bool MatchesLegacyDefaultOrder(string saved)
        {
            // Tags are trimmed and empties dropped; only tags found in LegacyNavTabOrder_V0 are
            // kept, and at least three are needed. Their relative order must then equal the legacy
            // order limited to those same tags. With legacy [A,B,C,D], "X, A,C,D" gives [A,C,D]
            // against [A,C,D], so it matches; "C,A,D" gives [C,A,D] against [A,C,D], so it does
            // not; "A,B" has too few tags.
            var savedTranslatedTags = new List<string>();
            foreach (var raw in saved.Split(','))
            {
                var tag = raw.Trim();
                if (tag.Length > 0) savedTranslatedTags.Add(tag);
            }
            var legacySet = new HashSet<string>(LegacyNavTabOrder_V0, StringComparer.Ordinal);
            var saveRelevant = new List<string>();
            foreach (var tag in savedTranslatedTags)
                if (legacySet.Contains(tag)) saveRelevant.Add(tag);
            if (saveRelevant.Count < 3) return false;
            var legacyRelevant = new HashSet<string>(saveRelevant, StringComparer.Ordinal);
            var legacyOrder = new List<string>();
            foreach (var tag in LegacyNavTabOrder_V0)
                if (legacyRelevant.Contains(tag)) legacyOrder.Add(tag);
            // Counts differ when the saved list repeats a tag: "A,A,C,D" gives four relevant
            // entries against three legacy ones, so it does not match.
            if (saveRelevant.Count != legacyOrder.Count) return false;
            for (int i = 0; i < saveRelevant.Count; i++)
                if (!string.Equals(saveRelevant[i], legacyOrder[i], StringComparison.Ordinal)) return false;
            return true;
        }

        private void ReorderNavbarTo(IEnumerable<string> order)
        {
            // Removes every tab, then reinserts them as one contiguous block starting at the first
            // tab's old index. The requested order comes first, skipping null, unknown and
            // repeated tags; any remaining tabs follow in default order. Example: children
            // [P,A,B,C,Q], order [C,X,A], default [A,B,C] gives [P,C,A,B,Q].
            if (NavbarButtonsStackPanel == null) return;
            var children = NavbarButtonsStackPanel.Children;
            var byTag = new Dictionary<string, Button>(StringComparer.Ordinal);
            foreach (var child in CurrentTabsInOrder())
                if (child.Tag is string t) byTag[t] = child;
            if (byTag.Count == 0) return;
            // The first tab index must be read before the buttons are removed; afterwards no tab
            // remains, and FirstTabChildIndex would return the end of the list.
            int firstTabIndex = FirstTabChildIndex();
            foreach (var b in byTag.Values)
                children.Remove(b);
            var placed = new HashSet<string>(StringComparer.Ordinal);
            int insertAt = firstTabIndex;
            foreach (var tagRaw in order)
            {
                if (tagRaw == null) continue;
                if (byTag.TryGetValue(tagRaw, out var button) && placed.Add(tagRaw))
                    children.Insert(insertAt++, button);
            }
            foreach (var tag in _defaultTabOrder)
            {
                if (!placed.Contains(tag) && byTag.TryGetValue(tag, out var button))
                {
                    children.Insert(insertAt++, button);
                    placed.Add(tag);
                }
            }
        }

        private void ResetNavOrderToDefault()
        {
            try
            {
                ReorderNavbarTo(_defaultTabOrder);
                // Clearing the stored order, rather than writing the default list, makes the next
                // start re-derive the default from DefaultNavTabOrder.
                EvmeRen.Services.Core.SettingsService.SetNavTabOrder(string.Empty);
                // The wiggle is restarted so each button's period and start delay match its new
                // index.
                if (IsNavEditMode) StartNavWiggle();
            }
            catch { }
        }

        // Children-index of the first tab button inside the stack panel;
        // tabs are never inserted below this index.
        private int FirstTabChildIndex()
        {
            if (NavbarButtonsStackPanel == null) return 0;
            var children = NavbarButtonsStackPanel.Children;
            for (int i = 0; i < children.Count; i++)
                if (children[i] is Button b && b.Tag is string) return i;
            // When there are no tab buttons, the end index is returned, so tabs would be inserted
            // after all other children.
            return children.Count;
        }

        private void BeginNavDrag(Button b, MouseButtonEventArgs e)
        {
            // Only records a drag candidate; the drag visuals start in UpdateNavDrag once the
            // pointer has moved far enough. The grab offset is measured from LayoutLeftOf(b),
            // which keeps the pointer over the same spot on the button as it moves.
            if (NavbarButtonsStackPanel == null) return;
            _dragButton = b;
            _navDragging = false;
            _dragDownPoint = e.GetPosition(NavbarButtonsStackPanel);
            _dragGrabOffsetX = _dragDownPoint.X - LayoutLeftOf(b);
        }

        private void Window_NavDrag_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_dragButton == null) return;
            try { UpdateNavDrag(e); } catch { }
        }

        private void Window_NavDrag_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragButton == null) return;
            try { EndNavDrag(); } catch { }
        }

        private void UpdateNavDrag(MouseEventArgs e)
        {
            if (_dragButton == null || NavbarButtonsStackPanel == null) return;
            // If the button is no longer down when a move arrives, for example because the release
            // was never seen, the drag is ended here.
            if (e.LeftButton != MouseButtonState.Pressed) { EndNavDrag(); return; }
            var pos = e.GetPosition(NavbarButtonsStackPanel);
            if (!_navDragging)
            {
                // Only horizontal distance counts toward starting a drag; vertical motion alone
                // never starts one.
                if (Math.Abs(pos.X - _dragDownPoint.X) < 4) return; // ignore jitter on the original press
                BeginDragVisual();
                _navDragging = true;
            }
            // The tab moves one slot at a time while its virtual centre lies past a neighbour's
            // centre, re-reading the order after each move. Example: with a centre at 230 and the
            // right neighbour's centre at 200 it moves right; if the next neighbour's centre is
            // 280 it stops. A move that leaves the index unchanged ends the loop so it cannot spin
            // forever.
            double desiredLeft = pos.X - _dragGrabOffsetX;
            double center = desiredLeft + _dragButton.ActualWidth / 2.0;
            while (true)
            {
                var tabs = CurrentTabsInOrder();
                int idx = tabs.IndexOf(_dragButton);
                if (idx < 0) break;
                if (idx < tabs.Count - 1 && center > CenterOf(tabs[idx + 1]))
                {
                    MoveDraggedRightOne();
                    if (CurrentTabsInOrder().IndexOf(_dragButton) == idx) break;
                }
                else if (idx > 0 && center < CenterOf(tabs[idx - 1]))
                {
                    MoveDraggedLeftOne();
                    if (CurrentTabsInOrder().IndexOf(_dragButton) == idx) break;
                }
                else break;
            }
            // The translate is the gap between the desired left edge and the button's layout
            // position, which keeps the button under the pointer after its slot changes.
            if (_dragTranslate != null)
                _dragTranslate.X = desiredLeft - LayoutLeftOf(_dragButton);
        }

        private void BeginDragVisual()
        {
            if (_dragButton == null) return;
            // The wiggle is stopped and replaced by a scale-then-translate group, so the dragged
            // tab stands still, slightly enlarged, and follows the pointer.
            StopWiggleOn(_dragButton);
            _dragButton.RenderTransformOrigin = new Point(0.5, 0.5);
            var group = new TransformGroup();
            group.Children.Add(new ScaleTransform(1.06, 1.06));
            _dragTranslate = new TranslateTransform();
            group.Children.Add(_dragTranslate);
            _dragButton.RenderTransform = group;
            _dragOrigZIndex = System.Windows.Controls.Panel.GetZIndex(_dragButton);
            // Raises the dragged tab above its siblings; the original Z-index is saved in
            // _dragOrigZIndex and restored in EndNavDrag.
            System.Windows.Controls.Panel.SetZIndex(_dragButton, 500);
            _dragButton.Opacity = 0.92;
        }

        private void EndNavDrag()
        {
            // The drag fields are cleared first, so any handler that runs during the cleanup sees
            // no active drag.
            var b = _dragButton;
            bool wasDragging = _navDragging;
            _dragButton = null;
            _navDragging = false;
            // A press that never became a drag has no visuals to restore and nothing to save.
            if (b == null) { _dragTranslate = null; return; }
            if (wasDragging)
            {
                System.Windows.Controls.Panel.SetZIndex(b, _dragOrigZIndex);
                b.Opacity = 1.0;
                b.RenderTransform = Transform.Identity;
                // In edit mode the wiggle is restarted with the button's new index, because the
                // drag replaced its rotation transform.
                if (IsNavEditMode)
                {
                    int idx = CurrentTabsInOrder().IndexOf(b);
                    StartWiggleOn(b, idx < 0 ? 0 : idx);
                }
                // Settings are written only after a real drag, so a press in edit mode without
                // movement leaves the stored order untouched.
                SaveNavOrder();
            }
            _dragTranslate = null;
        }

        private void CancelNavDrag()
        {
            if (_dragButton != null)
            {
                // Cancelling goes through EndNavDrag, so a drag in progress when edit mode ends
                // keeps its new position and is saved, not reverted.
                try { EndNavDrag(); } catch { }
            }
        }

        #endregion
    }
}
