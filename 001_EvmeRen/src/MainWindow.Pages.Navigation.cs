/*
 * Drives page switching in the main window and the smaller flows around it: the onboarding
 * language menu and sign-out link, the hands-off first-run jump to the PC games view once the
 * library has a row, one-time page-upgrade celebrations, and the Party Up context-menu actions.
 * The History, Backlog and Completed handlers share ViewModel.ActivePage, _previousPage and the
 * paywall flags. Each records the page it came from and releases History thumbnails when leaving
 * History. Each then awaits its entitlement check before touching any page, and either shows the
 * page blurred behind its paywall or unblurs it, wires its events and animates it in. Heavy builds
 * for Home and History data are queued at Background dispatcher priority after a loading overlay
 * is made visible, so the overlay renders first. The celebration and first-run flows guard against
 * running twice with an in-flight key set and a done latch.
 */
using System;
using System.Collections.Generic;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animations;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Social;
using EvmeRen.Models;

namespace EvmeRen
{
    public partial class MainWindow
    {
        // --- ONBOARDING LANGUAGE SWITCHER HANDLERS ---
        private void OnboardingLanguageOption_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only a Button whose Tag is a string is accepted, and that Tag carries the language
            // code. Any other sender or Tag returns silently.
            if (!(sender is System.Windows.Controls.Button btn) || !(btn.Tag is string newLangRaw)) return;

            // The popup is closed before the same-language check, so picking the language that is
            // already active still dismisses the menu.
            if (_onboardingLanguagePopup != null)
                _onboardingLanguagePopup.IsOpen = false;

            // Normalize bare "en" -> "en-US" so the same language isn't treated as a change.
            string currentMenuLang = string.Equals(LocalizationManager.Instance.CurrentLanguage, "en", StringComparison.OrdinalIgnoreCase)
                ? "en-US"
                : LocalizationManager.Instance.CurrentLanguage;
            // Example: the current language is "en" and the user picks "en-US". After
            // normalisation both read "en-US", so the method returns here without calling
            // SetLanguage or reporting a change.
            if (string.Equals(newLangRaw, currentMenuLang, StringComparison.OrdinalIgnoreCase)) return;

            // Only a real change reaches this point. The order is: switch the language, report the
            // "Language" settings change, then play the sound.
            LocalizationManager.Instance.SetLanguage(newLangRaw, true);
            EvmeRen.Services.Career.SettingsChangeReporter.Report("Language");
            // A failure in the sound is swallowed so it cannot escape the click handler after the
            // switch has already happened.
            try { EvmeRen.Helpers.Sfx.Navigation(); } catch { }
        }

        // --- ONBOARDING SIGN-OUT LINK ---
        // Builds the small underlined "Want to sign out instead?" link shown during
        // onboarding. It uses the shared ConnectPlatformButtonStyle when available.
        private System.Windows.FrameworkElement BuildOnboardingSignOutLink()
        {
            // If there is no Application.Current, the resource is missing, or it is not a Style,
            // templateStyle is null and the button keeps its default look.
            var templateStyle = System.Windows.Application.Current?.TryFindResource("ConnectPlatformButtonStyle")
                as System.Windows.Style;

            // The link text uses fixed styling: 11-point base size passed through Fs, gray
            // #888888, Segoe UI, and an underline.
            var signOutText = new System.Windows.Controls.TextBlock
            {
                Text = TrAg("Want to sign out instead?"),
                FontSize = Fs(11),
                FontWeight = System.Windows.FontWeights.Normal,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#888888")),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                TextDecorations = System.Windows.TextDecorations.Underline
            };
            // Wrapping the text in a Button gives the link standard click and keyboard activation
            // instead of a bare TextBlock.
            var link = new System.Windows.Controls.Button
            {
                Margin = new System.Windows.Thickness(0, 10, 4, 12),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand,
                Content = signOutText
            };
            // The shared style is applied only when it was found, so a missing resource degrades
            // to a plain button instead of failing.
            if (templateStyle != null) link.Style = templateStyle;
            link.Click += OnboardingSignOutLink_Click;

            // Each call replaces _onboardingSignOutLink with the newest button, so the field
            // refers to the most recently built link.
            _onboardingSignOutLink = link;
            return link;
        }

        /// <summary>
        /// If AccountDisplayVm or its SignOutCommand is null, the click does nothing. The command
        /// receives a null parameter.
        /// </summary>
        private void OnboardingSignOutLink_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Reuse the exact sign-out command wired to every other sign-out control.
            AccountDisplayVm?.SignOutCommand?.Execute(null);
        }

        // While true, a hands-off first-run page owns the onboarding navigation.
        internal bool OnboardingContinueFlowOwnsNavigation
        {
            // Reads the backing field that ArmGamesPageNavigationOnFirstRow sets to true. Nothing
            // in this file sets it back to false.
            get { return _onboardingContinueFlowOwnsNavigation; }
        }

        // Hands-off first-run landing: navigate the instant the FIRST library row lands
        // in GamesListControl. If the list is already populated, navigate immediately;
        // otherwise listen for ViewModel.Games to gain a row (CollectionChanged).
        internal void ArmGamesPageNavigationOnFirstRow()
        {
            try
            {
                // Ownership is claimed and the done latch is reset first, so each arming can
                // navigate exactly once.
                _onboardingContinueFlowOwnsNavigation = true;
                _onboardingContinueNavDone = false;
                // Removing any earlier subscription before possibly adding a new one keeps arming
                // twice from attaching the handler twice.
                UnhookGamesChangedForOnboardingContinueNav();

                // Comparing with true treats a null GamesListControl as "not populated", so the
                // code falls through to the subscription path.
                if (GamesListControl?.HasItems == true)
                {
                    NavigateNowForOnboardingContinue();
                    return;
                }

                // When ViewModel or Games is null, nothing is hooked and this call triggers no
                // navigation.
                if (ViewModel?.Games != null)
                {
                    ViewModel.Games.CollectionChanged += OnGamesChangedForOnboardingContinueNav;
                    // The flag records that the handler was added, so the unhook step only removes
                    // a subscription that exists.
                    _onboardingContinueGamesHooked = true;
                }
            }
            catch { /* non-fatal */ }
        }

        private void UnhookGamesChangedForOnboardingContinueNav()
        {
            try
            {
                // The removal is guarded by the flag because ViewModel.Games could be a different
                // or null collection by the time this runs.
                if (_onboardingContinueGamesHooked && ViewModel?.Games != null)
                    ViewModel.Games.CollectionChanged -= OnGamesChangedForOnboardingContinueNav;
            }
            catch { }
            // The flag is cleared even if the removal threw, so a later unhook does not try again.
            _onboardingContinueGamesHooked = false;
        }

        /// <summary>
        /// This fires on any change to the collection, removals included. It tests the control's
        /// HasItems rather than the event arguments, so it reacts to the rows actually shown.
        /// </summary>
        private void OnGamesChangedForOnboardingContinueNav(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            try
            {
                // Wait for ANY row in the list.
                if (GamesListControl?.HasItems != true) return;
                // Several change events may arrive before the navigation runs. The done latch
                // inside makes only the first one count.
                NavigateNowForOnboardingContinue();
            }
            catch { }
        }

        private void NavigateNowForOnboardingContinue()
        {
            // Collection changes can be raised off the UI thread. In that case the call re-queues
            // itself on the dispatcher and returns, so everything below runs on the UI thread. If
            // CheckAccess itself throws, the navigation is abandoned.
            try { if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new System.Action(NavigateNowForOnboardingContinue)); return; } }
            catch { return; }
            // The latch is tested and set on the UI thread before any side effect. Queued
            // duplicate calls from earlier change events therefore exit here.
            if (_onboardingContinueNavDone) return;
            _onboardingContinueNavDone = true;
            // The collection handler is detached once navigation is committed, so later library
            // changes do not re-enter.
            UnhookGamesChangedForOnboardingContinueNav();

            // Onboarding is completed before the split view opens. NavigateToPCGamesSplitView
            // reads OnboardingLockService.IsLocked to decide whether to show the welcome dialog.
            try { App.Services?.GetService<EvmeRen.Services.Core.OnboardingLockService>()?.CompleteOnboarding(); } catch { }
            try { NavigateToPCGamesSplitView(); } catch { }
        }

        // --- PAGE-UPGRADE CELEBRATIONS ---
        // Each celebration shows ONCE per install: the page key is recorded in
        // CoachMarkStore once the overlay was presented. A per-page-key in-flight
        // latch makes a re-dispatch for the same key a cheap no-op.
        internal void TryShowPageUpgradeCelebration(string pageKey)
        {
            try
            {
                // A null or empty key returns at once. The catch block below also tolerates a null
                // key.
                if (string.IsNullOrEmpty(pageKey)) return;

                // Only the seven keys that TryGetPageUpgradeCopy knows pass this check. Any other
                // key, for example "STORE", exits with no effect.
                if (!TryGetPageUpgradeCopy(pageKey, out string name, out string description)) return;
                // The checks run from cheapest to stateful: paywalled page, then view-as
                // simulation, then the persisted shown flag. Any one of them suppresses the
                // celebration.
                if (IsPageTourPaywalled(pageKey)) return;
                if (App.Services.GetService<EvmeRen.Services.Economy.ViewAsService>()?.IsSimulating == true) return;
                if (CoachMarkStore.IsPageCelebrationShown(pageKey)) return;

                // Per-page-key in-flight latch: a re-dispatch for the same key
                // while this flow is pending must not show a second celebration.
                lock (_celebrationInFlight)
                {
                    // Add returns false when the key is already pending, so a second dispatch for
                    // the same page returns here. Different keys can be in flight at the same
                    // time.
                    if (!_celebrationInFlight.Add(pageKey)) return;
                }

                // The expected page is computed now because the overlay later checks
                // ViewModel.ActivePage against it, after the deferral.
                string expectedActivePage = ActivePageForTourKey(pageKey);

                // The overlay waits for DeferUntilActiveAndRestored and then a dispatcher pass at
                // Loaded priority. The async task is started without being awaited, and its own
                // try/finally releases the latch.
                DeferUntilActiveAndRestored(() =>
                    Dispatcher.BeginInvoke(new System.Action(() =>
                            {
                                PresentPageUpgradeCelebrationAsync(pageKey, name, description, expectedActivePage);
                            }),
                        System.Windows.Threading.DispatcherPriority.Loaded));
            }
            catch (Exception ex)
            {
                // The latch is released on failure so a later call for the same page can try
                // again, and the failure is logged as a breadcrumb instead of being thrown.
                try { lock (_celebrationInFlight) { if (pageKey != null) _celebrationInFlight.Remove(pageKey); } } catch { }
                EvmeRen.Helpers.CrashLogger.Breadcrumb(
                    "TryShowPageUpgradeCelebration " + pageKey + " (suppressed): " + ex.Message);
            }
        }

        private async System.Threading.Tasks.Task PresentPageUpgradeCelebrationAsync(
            string pageKey,
            string name,
            string description,
            string expectedActivePage)
        {
            try
            {
                // The third argument is a predicate that compares the current ActivePage, as a
                // string, with the expected page, ignoring case. For "RETRO" the expected page is
                // "Retro", so an ActivePage of "retro" also matches.
                var presented = await EvmeRen.Controls.PageUpgradeOverlay.PresentAsync(
                    name,
                    description,
                    () => string.Equals(Convert.ToString(ViewModel.ActivePage),
                        expectedActivePage, StringComparison.OrdinalIgnoreCase));
                // The page is recorded as shown only when PresentAsync returns true. A celebration
                // that was not presented stays eligible for a later visit.
                if (presented)
                    CoachMarkStore.MarkPageCelebrationShown(pageKey);
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("PageUpgradeOverlay present (suppressed): " + ex.Message);
            }
            finally
            {
                // The in-flight key is removed whatever the outcome (presented, skipped or
                // failed), so the latch can never stay held after this task ends.
                try { lock (_celebrationInFlight) { _celebrationInFlight.Remove(pageKey); } } catch { }
            }
        }

        // Maps a page tour key to its ActivePage literal.
        private static string ActivePageForTourKey(string pageKey) => pageKey switch
        {
            "RETRO" => "Retro",
            "BACKLOG" => "Backlog",
            "HISTORY" => "History",
            "JOURNAL" => "Journal",
            "SPOTLIGHT" => "Spotlight",
            "COMPLETED" => "Completed",
            "SPEEDRUN" => "Speedrun",
            _ => pageKey
        };

        // Localized name and description shown by the first-unlock celebration.
        private static bool TryGetPageUpgradeCopy(string pageKey, out string name, out string description)
        {
            // Both out values are assigned on every path. Unknown keys get empty strings and
            // false, which makes TryShowPageUpgradeCelebration stop.
            switch (pageKey)
            {
                case "RETRO":
                    name = Tr("Retro");
                    description = Tr("Relive the classics. Import your ROMs, auto-match box art, and launch every retro console right inside EvmeRen.");
                    return true;
                case "BACKLOG":
                    name = Tr("Backlog");
                    description = Tr("Tame your pile of shame. Organize everything you plan to play, pick a random next game, and watch your backlog shrink.");
                    return true;
                case "HISTORY":
                    name = Tr("History");
                    description = Tr("Your whole gaming story in one timeline: every session, playtime total, and milestone across all your platforms.");
                    return true;
                case "JOURNAL":
                    name = Tr("Journal");
                    description = Tr("Your personal gaming diary. Write rich entries linked to your games, build a book collection, and pin sticky notes to your desktop.");
                    return true;
                case "SPOTLIGHT":
                    name = Tr("Spotlight");
                    description = Tr("Showcase your best moments. EvmeRen gathers your screenshots and clips into a sleek gallery you can browse and replay.");
                    return true;
                case "COMPLETED":
                    name = Tr("Completed");
                    description = Tr("Celebrate every finish. Track completion stats, 100% status, and per-system breakdowns for every game you have beaten.");
                    return true;
                case "SPEEDRUN":
                    name = Tr("Speedrun");
                    description = Tr("Chase world records. Live splits and timer, global leaderboards, and a full broadcast studio built for speedrunners.");
                    return true;
                // The default branch covers any key outside the seven pages, including mixed-case
                // variants, because the switch is case-sensitive.
                default:
                    name = string.Empty;
                    description = string.Empty;
                    return false;
            }
        }

        // --- PAYWALL RESET HELPER ---
        private void ResetPaywallFlags()
        {
            // "Reset" means every paywall flag is set back to active. A caller that unlocks a page
            // then clears only its own flag, as Backlog_Click does right after calling this.
            ViewModel.IsHistoryPaywallActive = true;
            ViewModel.IsStorePaywallActive = true;
            ViewModel.IsBacklogPaywallActive = true;
            ViewModel.IsJournalPaywallActive = true;
            ViewModel.IsRetroPaywallActive = true;
            ViewModel.IsSpotlightPaywallActive = true;
            ViewModel.IsCompletedPaywallActive = true;
            ViewModel.IsCrosshairPaywallActive = true;
            ViewModel.IsSpeedrunPaywallActive = true;
        }

        // --- PAGE NAVIGATION ---
        internal void NavigateHome()
        {
            // Leaving History releases its thumbnails.
            if (ViewModel.ActivePage == "History") DisposeHistoryThumbnails();

            // All paywall flags are set to active on the way home. Home itself has no flag of its
            // own in this list.
            ResetPaywallFlags();
            // Set the real opacity & hit-testing up front.
            HomePageGrid.Opacity = 1.0;
            // Opacity and hit-testing are restored here because other pages, for example
            // Backlog_Click, set them to 0 and false.
            HomePageGrid.IsHitTestVisible = true;
            // Home is identified by OnboardingLockPageKey. Home_Click passes the same key to the
            // page tour.
            ViewModel.ActivePage = OnboardingLockPageKey;
            AnimatePageIn(HomePageGrid, PageMotion.Direction.Back);
            // The lazy build runs after ActivePage changes and the animation starts, so the page
            // can become visible while its content is queued.
            BuildHomeIfStale();
        }

        // Home is lazily built. Navigating to an already-built Home does nothing. When
        // the state is stale, shows a localised loading overlay, lets it render, then
        // raises HomeStateChanged once before dismissing the overlay.
        private void BuildHomeIfStale()
        {
            try
            {
                // The early return makes navigating to an already-built Home cheap. The stale flag
                // is cleared before the build is queued, so a second navigation meanwhile does not
                // queue another build.
                if (ViewModel == null || !ViewModel.HomeStateIsStale) return;
                ViewModel.HomeStateIsStale = false;
                if (HomeLoadingOverlay != null)
                    HomeLoadingOverlay.Visibility = System.Windows.Visibility.Visible;
                // Contextual subtitle for the loading overlay.
                if (HomeLoadingSubtitle != null)
                {
                    try
                    {
                        // The phrase has a {0} slot that is filled with the word for Home. If
                        // formatting fails, the subtitle keeps its previous text.
                        string phrase = EvmeRen.Helpers.Localization.LocalizationManager.Tr("This only loads when you open {0}.");
                        string navWord = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Nav_Home");
                        HomeLoadingSubtitle.Text = string.Format(phrase, navWord);
                    }
                    catch { }
                }
                // Defer the build so the overlay can draw before the synchronous Home build.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(() =>
                {
                    try
                    {
                        try
                        {
                            // On failure the stale flag is set back to true, so the next visit to
                            // Home retries the build.
                            ViewModel.RaiseHomeStateChanged(); // staged build: ALL conditional UI
                        }
                        catch (System.Exception ex)
                        {
                            LogNavCrash("BuildHomeIfStale", ex);
                            try { ViewModel.HomeStateIsStale = true; } catch { }
                        }
                    }
                    finally
                    {
                        try
                        {
                            // The finally block hides the overlay whether the build succeeded or
                            // failed, so it cannot stay on screen.
                            if (HomeLoadingOverlay != null)
                            {
                                HomeLoadingOverlay.Visibility = System.Windows.Visibility.Collapsed;
                            }
                        }
                        catch { }
                    }
                }));
            }
            catch (System.Exception ex)
            {
                // This outer path handles failures before or while queuing. It hides the overlay,
                // marks Home stale again, and tries one synchronous build as a fallback.
                LogNavCrash("BuildHomeIfStale", ex);
                try { if (HomeLoadingOverlay != null) HomeLoadingOverlay.Visibility = System.Windows.Visibility.Collapsed; } catch { }
                try { if (ViewModel != null) ViewModel.HomeStateIsStale = true; } catch { }
                try { ViewModel?.RaiseHomeStateChanged(); } catch { }
            }
        }

        private void Home_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The click is counted in career stats before any navigation work.
            ViewModel.CareerStats.TotalMouseClicks++;
            EvmeRen.Helpers.Sfx.Navigation();

            NavigateHome();
            // The tour is requested after navigation, using the same key that was just written to
            // ActivePage.
            ShowPageTourIfNeeded(OnboardingLockPageKey, BuildHomeSteps);
        }

        // --- OpenDashboard_Click ---
        private void OpenDashboard_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModel.CareerStats.TotalMouseClicks++;
            EvmeRen.Helpers.Sfx.Navigation();
            // Same navigation as Home_Click, without the click sound differing, but with no page
            // tour request.
            NavigateHome();
        }

        // --- History_Click ---
        internal async void History_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // async void handler: the outer try covers the code after the await too, so failures
            // are logged and shown as a notification instead of reaching the dispatcher.
            try
            {
            EvmeRen.Helpers.Sfx.Navigation();
            // A blocked feature returns before _previousPage changes, so Back still leads where it
            // did before.
            if (FeatureBlocked("feature.history", "History"))
                return;

            _previousPage = ViewModel.ActivePage;

            // When History is already active, its thumbnails are released now and loaded again by
            // LoadHistoryThumbnailsAsync further down.
            if (ViewModel.ActivePage == "History") DisposeHistoryThumbnails();

            // Entitlement gates need an ASYNC IsOwnedAsync resolution; navigation
            // does not begin until this resolution settles.

                var _ents = App.Services.GetService<EvmeRen.Services.Economy.EntitlementsService>();
                // The page defaults to unlocked. If the service is missing, the snapshot is not
                // loaded, or the ownership query throws, the page opens normally.
                bool isUnlocked = true;
                if (_ents != null && _ents.IsSnapshotLoaded)
                {
                    try { isUnlocked = await _ents.IsOwnedAsync("history_page_unlocked"); }
                    catch { isUnlocked = true; }
                }

                // Locked path: the other pages are hidden and History is loaded so a blurred
                // backdrop exists. No tour, event wiring or data load happens.
                if (!isUnlocked)
                {
                    // LOCKED: show the locked page (blurred) as the backdrop.
                    HideAllPages();
                    EnsureHistoryPageLoaded();
                    ViewModel.IsHistoryPaywallActive = true;
                    HistoryPageViewControl.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 25 };
                    ViewModel.ActivePage = "History";
                    return;
                }

                // UNLOCKED: clear the display mode and navigate to History normally.
                ViewModel.CurrentDisplayMode = "";

                EnsureHistoryPageLoaded();

                // --- UNLOCK PAYWALL ---
                ViewModel.IsHistoryPaywallActive = false;
                // Clears any blur left by an earlier locked visit.
                HistoryPageViewControl.Effect = null;

                // --- ACTIVATE HISTORY ---
                ViewModel.ActivePage = "History";

                AnimatePageIn(HistoryPageGrid, EvmeRen.Helpers.Animations.PageMotion.Direction.FadeUp);
                // The tour is requested right after the animation starts, before the data is
                // populated.
                ShowPageTourIfNeeded("HISTORY", BuildHistorySteps);

                // --- DATA POPULATION ---
                HistoryPageViewControl.GameLaunchRequested -= OnHistoryGameLaunch;
                // Removing then adding each handler keeps exactly one subscription across repeated
                // visits. Removing a handler that was never added does nothing with C# events.
                HistoryPageViewControl.GameLaunchRequested += OnHistoryGameLaunch;

                HistoryPageViewControl.GameReplayRequested -= OnHistoryGameReplay;
                HistoryPageViewControl.GameReplayRequested += OnHistoryGameReplay;

                HistoryPageViewControl.GameMoveToBacklogRequested -= OnHistoryMoveToBacklog;
                HistoryPageViewControl.GameMoveToBacklogRequested += OnHistoryMoveToBacklog;

                HistoryPageViewControl.GameRemoveFromHistoryRequested -= OnHistoryRemoveGame;
                HistoryPageViewControl.GameRemoveFromHistoryRequested += OnHistoryRemoveGame;

                HistoryPageViewControl.GameCompletedToggled -= OnHistoryGameCompleted;
                HistoryPageViewControl.GameCompletedToggled += OnHistoryGameCompleted;

                HistoryPageViewControl.GameEdited -= OnHistoryGameEdited;
                HistoryPageViewControl.GameEdited += OnHistoryGameEdited;

                HistoryPageViewControl.GameRated -= OnHistoryGameRated;
                HistoryPageViewControl.GameRated += OnHistoryGameRated;

                HistoryPageViewControl.GameSelected -= OnHistoryGameSelected;
                HistoryPageViewControl.GameSelected += OnHistoryGameSelected;

                HistoryPageViewControl.SearchTextChangedByPage -= OnHistorySearchTextChangedFromPage;
                HistoryPageViewControl.SearchTextChangedByPage += OnHistorySearchTextChangedFromPage;

                // LAZY BUILD: show the loading overlay first, then populate the page
                // from the dispatcher queue so the overlay can render before the build.
                if (HistoryPageViewControl.LoadingOverlayRef != null)
                    HistoryPageViewControl.LoadingOverlayRef.Visibility = System.Windows.Visibility.Visible;
                // Background priority runs after rendering, so the overlay made visible just above
                // draws before the synchronous LoadData. LoadData receives the historical games
                // and the full library.
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new System.Action(() =>
                    {
                        try
                        {
                            HistoryPageViewControl.LoadData(ViewModel.HistoricalGames, ViewModel.Games);
                            // The thumbnail load starts after the data is in place and is not
                            // awaited here.
                            LoadHistoryThumbnailsAsync();
                        }
                        catch (System.Exception ex)
                        {
                            // On a failed load this path collapses the overlay itself, so the page
                            // is not left covered.
                            LogNavCrash("History_Click", ex);
                            if (HistoryPageViewControl?.LoadingOverlayRef != null)
                                HistoryPageViewControl.LoadingOverlayRef.Visibility = System.Windows.Visibility.Collapsed;
                        }
                    }));
            }
            catch (System.Exception ex)
            {
                // Failures before the deferred build, including in the entitlement await, end here
                // with a localised toast.
                LogNavCrash("History_Click", ex);
                try { ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("History page failed to open. Please try again.")); }
                catch { }
            }
        }

        // --- Backlog_Click ---
        internal async void Backlog_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
            EvmeRen.Helpers.Sfx.Navigation();
            // A blocked feature returns before any state changes.
            if (FeatureBlocked("feature.backlog", "Backlog")) return;

            // --- 1. SAVE STATE & TEAR DOWN HISTORY ---
            if (ViewModel.ActivePage == "History") DisposeHistoryThumbnails();
            // The previous page is recorded after the History teardown but before any change to
            // ActivePage.
            _previousPage = ViewModel.ActivePage;

            // --- EXPERT CHECK: Skill Issue Achievement ---
                var achievementEngine = App.Services.GetService<EvmeRen.Services.Career.AchievementEngine>();
                if (achievementEngine != null)
                {
                    // The achievement event is recorded on the thread pool without being awaited,
                    // so it does not delay navigation.
                    _ = System.Threading.Tasks.Task.Run(async () =>
                    {
                        achievementEngine.RecordSystemEvent("Guard_Backlog_Match_Played");
                    });
                }

            // Entitlement gates need an ASYNC IsOwnedAsync resolution; navigation
            // does not begin until this resolution settles.

                var _ents = App.Services.GetService<EvmeRen.Services.Economy.EntitlementsService>();
                // As with History, the page defaults to unlocked when the service is absent, the
                // snapshot is not loaded, or the query fails.
                bool isUnlocked = true;
                if (_ents != null && _ents.IsSnapshotLoaded)
                {
                    try { isUnlocked = await _ents.IsOwnedAsync("backlog_page_unlocked"); }
                    catch { isUnlocked = true; }
                }

                // Locked path: Home is hidden, only the Backlog flag stays active, and the main
                // content is blurred. No data load, animation or tour follows.
                if (!isUnlocked)
                {
                    // LOCKED: blur the Backlog main content.
                    HomePageGrid.Opacity = 0;
                    HomePageGrid.IsHitTestVisible = false;

                    // ResetPaywallFlags already marks Backlog as active. The next line states it
                    // explicitly for the locked view.
                    ResetPaywallFlags();
                    ViewModel.IsBacklogPaywallActive = true;
                    BacklogMainContentGrid.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 25 };
                    ViewModel.ActivePage = "Backlog";
                    return;
                }

                // UNLOCKED: clear the display mode and navigate to Backlog normally.
                HomePageGrid.Opacity = 0;
                HomePageGrid.IsHitTestVisible = false;
                ResetPaywallFlags();
                ViewModel.IsBacklogPaywallActive = false;
                // Hit-testing and blur are both restored, since the locked path leaves the content
                // blurred.
                BacklogMainContentGrid.IsHitTestVisible = true;
                BacklogMainContentGrid.Effect = null;
                ViewModel.CurrentDisplayMode = "";

                // Backlog Page lives in the main MainWindow Grid (BacklogPageGrid),
                // so animate it exactly like the other top-level pages.
                ViewModel.ActivePage = "Backlog";

                // --- 3. LOAD DATA & VIEW MODE ---
                LoadAndApplyBacklogViewMode();

                // --- RETROARCH: Populate backlog from installed RetroArch paths ---
                await PopulateBacklogFromRetroAsync();

                // Runs only after the RetroArch population has finished, and receives both backlog
                // lists and the library.
                EvmeRen.Helpers.Dev.VerifyDemoHooks.SeedBacklog(
                    _backlogViewModel.SinglePlayerBacklogGames, _backlogViewModel.MultiPlayerBacklogGames, ViewModel.Games);

                // The bottom panel is refreshed after all backlog data sources have been applied.
                RefreshBacklogBottomPanel();

                // ANIMATE IN
                AnimatePageIn(BacklogPageGrid, EvmeRen.Helpers.Animations.PageMotion.Direction.FadeUp);
                // The tour is requested after the page animates in.
                ShowPageTourIfNeeded("BACKLOG", BuildBacklogSteps);
            }
            catch (System.Exception ex)
            {
                LogNavCrash("Backlog_Click", ex);
                try { ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Backlog page failed to open. Please try again.")); }
                catch { }
            }
        }

        internal void OpenInPulseBrowser(string url, string title = "")
        {
            // A blank or whitespace URL returns before _previousPage or the visible page changes.
            if (string.IsNullOrWhiteSpace(url)) return;

            _previousPage = ViewModel.ActivePage;
            if (ViewModel.ActivePage == "History") DisposeHistoryThumbnails();

            // Hide every top-level page so the Pulse page appears cleanly.
            HideAllPages();

            // ActivePage is set before the lazy load, so the page is already marked active when
            // NavigateToUrl runs. The title defaults to an empty string.
            ViewModel.ActivePage = "Pulse";

            // Lazy-load the page and tell it which URL/title to load.
            EnsurePulsePageLoaded();
            PulsePageContent.NavigateToUrl(url, title);
        }

        // Switches the Home page into PC Games grid layout
        public void NavigateToPCGamesSplitView()
        {
            EvmeRen.Helpers.Sfx.Navigation();

            // Leaving History releases its thumbnails, as the other navigation paths do.
            if (ViewModel.ActivePage == "History") DisposeHistoryThumbnails();

            // 1. Clear all paywall flags FIRST
            ResetPaywallFlags();

            // 2. Set target page
            ViewModel.ActivePage = "PCGAMES";

            // 3. Set SplitDetail mode
            ViewModel.CurrentDisplayMode = "SplitDetail";

            // 4. Reset last selected
            _lastSelectedGameInListView = null;

            // 5. Apply display mode (handles grid visibility)
            ApplyDisplayMode(ViewModel.CurrentDisplayMode);

            // 6. Animate
            AnimatePageIn(GamesListContainer, EvmeRen.Helpers.Animations.PageMotion.Direction.Forward);

            // 7. Show placeholder
            if (NoGameSelectedPlaceholder != null)
                ViewModel.IsNoGameSelectedVisible = true;

            // 8. Populate empty state
            PopulateDetailPanel(null);

            // 9. Show welcome dialog - SKIPPED while the first-launch onboarding is locked.
            bool onboardingLocked;
            // Comparing with true treats a missing service, or one that throws, as unlocked, so
            // the welcome check still runs.
            try { onboardingLocked = App.Services?.GetService<EvmeRen.Services.Core.OnboardingLockService>()?.IsLocked == true; }
            catch { onboardingLocked = false; }
            if (!onboardingLocked)
                ShowWelcomeIfNeeded();
        }

        // --- Completed_Click ---
        internal async void Completed_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
            EvmeRen.Helpers.Sfx.Navigation();
            // A blocked feature returns before _previousPage changes.
            if (FeatureBlocked("feature.completed", "Completed")) return;

            // Remember where we came from so Back returns there.
            _previousPage = ViewModel.ActivePage;
            if (ViewModel.ActivePage == "History") DisposeHistoryThumbnails();

            // Entitlement gates need an ASYNC IsOwnedAsync resolution; navigation
            // does not begin until this resolution settles.

                var _ents = App.Services.GetService<EvmeRen.Services.Economy.EntitlementsService>();
                // The unlocked default and the fallback on exceptions match History and Backlog.
                bool unlocked = true;
                if (_ents != null && _ents.IsSnapshotLoaded)
                {
                    try { unlocked = await _ents.IsOwnedAsync("completed_page_unlocked"); }
                    catch { unlocked = true; }
                }

                if (!unlocked)
                {
                    // LOCKED: blur the Completed page; the current page stays the backdrop.
                    EnsureCompletedPageLoaded();
                    ViewModel.IsCompletedPaywallActive = true;
                    // The page content may be null after loading, so the blur is applied only when
                    // it exists.
                    if (CompletedPageContent != null)
                        CompletedPageContent.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 25 };
                    ViewModel.ActivePage = "Completed";
                    return;
                }

                // UNLOCKED: normal navigation.
                ViewModel.CurrentDisplayMode = "";
                EnsureCompletedPageLoaded();
                ViewModel.IsCompletedPaywallActive = false;
                if (CompletedPageContent != null)
                {
                    CompletedPageContent.Effect = null;
                    // Unsubscribe-then-subscribe keeps it idempotent across re-navigation to the page.
                    CompletedPageContent.GameRated -= OnCompletedGameRated;
                    CompletedPageContent.GameRated += OnCompletedGameRated;
                }
                // ActivePage is set after the page is unblurred and the rating event is wired,
                // then the page animates in and the tour is requested.
                ViewModel.ActivePage = "Completed";
                AnimatePageIn(CompletedPageGrid, EvmeRen.Helpers.Animations.PageMotion.Direction.FadeUp);
                ShowPageTourIfNeeded("COMPLETED", BuildCompletedSteps);
            }
            catch (System.Exception ex)
            {
                LogNavCrash("Completed_Click", ex);
                try { ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Completed page failed to open. Please try again.")); }
                catch { }
            }
        }

        // --- DETAIL PAGE PARTY UP ---
        private void DetailPartyUp_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // The game shown in the detail panel is preferred, with the list selection as a
                // fallback. A selection that is not GameData becomes null and is ignored by
                // OpenPartyUpPicker.
                var game = CurrentDetailGame ?? (GamesListControl.SelectedItem as GameData);
                OpenPartyUpPicker(game);
            }
            catch (System.Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("DetailPartyUp_Click (suppressed): " + ex.Message);
            }
        }

        private void CtxPartyUp_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // The game the context menu was opened on is preferred over the list selection.
                var game = _ctxMenuGame ?? (GamesListControl.SelectedItem as GameData);
                OpenPartyUpPicker(game);
            }
            catch (System.Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("CtxPartyUp_Click (suppressed): " + ex.Message);
            }
        }

        private void OpenPartyUpPicker(GameData game)
        {
            // The checks run in a fixed order: muted, then available, then ready. Only the first
            // failing check shows a toast. Example: a muted game that is also not installed
            // reports only that Party Up is paused.
            if (game == null) return;
            if (PartyUp.IsMuted(game))
            {
                ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Party Up is paused for this game."));
                return;
            }
            if (!PartyUp.IsAvailable(game))
            {
                ShowNotificationText(Helpers.Localization.LocalizationManager.Tr("Turn on Co-op/Multiplayer for this game first."));
                return;
            }
            if (!IsPartyUpReady(game))
            {
                ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Install this game before inviting a friend to play it."));
                return;
            }

            // The picker opens only when all three checks pass.
            EvmeRen.Controls.Social.PartyUpPickerOverlay.Show(game);
        }

        // A PSN game is always play-ready; every other game must be INSTALLED.
        private static bool IsPartyUpReady(GameData game) =>
            string.Equals(game.Platform, "PSN", StringComparison.OrdinalIgnoreCase)
            || game.Status == "INSTALLED";

        // Pause / resume Party Up for the selected game (per-game). Bound from the
        // context menu; the handler resolves the game the same way the other
        // per-game toggles do.

        private async void CtxPartyUpPause_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var game = _ctxMenuGame ?? (GamesListControl.SelectedItem as GameData);
                if (game == null) return;

                // A Tag of "forever" means no end time. A positive whole number means that many
                // hours, so "8" becomes 8 hours. "0", "-3", text or a missing Tag return without
                // changes.
                var tag = (sender as System.Windows.Controls.MenuItem)?.Tag as string ?? string.Empty;
                TimeSpan? duration; // null = until the user resumes
                if (string.Equals(tag, "forever", StringComparison.OrdinalIgnoreCase))
                    duration = null;
                else if (int.TryParse(tag, out int hours) && hours > 0)
                    duration = TimeSpan.FromHours(hours);
                else
                    return;

                // When Mute reports no change, nothing is saved and no toast appears.
                if (!PartyUp.Mute(game, duration)) return;

                // The games are saved before the detail panel refreshes and the toast shows, so
                // what the user sees matches what was saved.
                await SaveGamesAsync();
                // The panel is refreshed only when it is showing this exact game instance,
                // compared by reference.
                try { if (ReferenceEquals(CurrentDetailGame, game)) PopulateDetailPanel(game); } catch { }
                // The toast reads the end time that Mute wrote to PartyUpMutedUntilUtc, formatted
                // by FormatPauseEnd.
                ShowNotificationText(duration.HasValue
                    ? string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Party Up paused for this game until {0}."), FormatPauseEnd(game.PartyUpMutedUntilUtc))
                    : EvmeRen.Helpers.Localization.LocalizationManager.Tr("Party Up paused for this game until you turn it back on."));
            }
            catch (System.Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("CtxPartyUpPause_Click (suppressed): " + ex.Message);
            }
        }

        private async void CtxPartyUpResume_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var game = _ctxMenuGame ?? (GamesListControl.SelectedItem as GameData);
                if (game == null) return;
                // When Unmute reports no change, the method returns without saving or showing a
                // toast.
                if (!PartyUp.Unmute(game)) return;
                await SaveGamesAsync();
                try { if (ReferenceEquals(CurrentDetailGame, game)) PopulateDetailPanel(game); } catch { }
                ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Party Up turned back on for this game."));
            }
            catch (System.Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("CtxPartyUpResume_Click (suppressed): " + ex.Message);
            }
        }

        // Human "resume" time for the pause toast. If the pause ends today we show just
        // the time (e.g. "10:43"); any other date gets month/day/year plus the time.
        private static string FormatPauseEnd(System.DateTime? untilUtc)
        {
            // A missing end time gives an empty string.
            if (!untilUtc.HasValue) return string.Empty;
            try
            {
                // The stored value is UTC. It is converted to local time before comparing with
                // today's local date.
                var local = untilUtc.Value.ToLocalTime();
                var culture = System.Globalization.CultureInfo.CurrentCulture;
                if (local.Date == System.DateTime.Now.Date)
                    return local.ToString("t", culture);
                // The date uses the invariant culture, so it always reads month/day/year with
                // slashes. The time part uses the short "t" pattern of the current culture.
                return local.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture) + " " + local.ToString("t", culture);
            }
            catch
            {
                // Any failure in conversion or formatting gives an empty string instead of
                // breaking the toast.
                return string.Empty;
            }
        }

        // Toggles Co-op/Multiplayer for the selected game and reports the result in a toast.
        private async void CtxToggleCoop_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var game = _ctxMenuGame ?? (GamesListControl.SelectedItem as GameData);
                if (game == null) return;
                // The current state is read through PartyUp.IsAvailable. A game that is enabled
                // but muted counts as off, so this toggle turns it on.
                bool turningOn = !PartyUp.IsAvailable(game);
                if (turningOn)
                {
                    // Unmute first: PartyUp.IsAvailable returns false while the game is muted.
                    PartyUp.Unmute(game);
                    game.PartyUpEnabled = true;
                }
                else
                {
                    // Mute with no duration = until turned back on.
                    game.PartyUpEnabled = false;
                    // Turning off both clears PartyUpEnabled and mutes the game with no end time.
                    // The return values of Mute and Unmute are ignored, unlike in the pause and
                    // resume handlers.
                    PartyUp.Mute(game, null);
                }
                // The change is saved before the panel refreshes and the toast reports the new
                // state.
                await SaveGamesAsync();
                try { if (ReferenceEquals(CurrentDetailGame, game)) PopulateDetailPanel(game); } catch { }
                ShowNotificationText(turningOn
                    ? EvmeRen.Helpers.Localization.LocalizationManager.Tr("Co-op/Multiplayer turned on for this game.")
                    : EvmeRen.Helpers.Localization.LocalizationManager.Tr("Co-op/Multiplayer turned off for this game."));
            }
            catch (System.Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("CtxToggleCoop_Click (suppressed): " + ex.Message);
            }
        }
    }
}
