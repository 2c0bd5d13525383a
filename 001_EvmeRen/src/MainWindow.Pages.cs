/*
 * Creates the main window's secondary pages and paywall overlays only when they are first needed,
 * and starts the server uploads for leaderboards and reports. Each Ensure method builds its page
 * once, reusing an instance built earlier by a background pump. After the app settles, that pump
 * builds one page per timer tick while the user is idle, then runs a layout pass on three of them.
 * Paywall overlays are built on first read of cached properties; HookPaywallActivation reads them
 * when a view-model flag turns true, and each overlay binds its visibility to that flag. Almost
 * every step swallows exceptions so a failing page or service leaves the window running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using EvmeRen.Controls;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services;
using EvmeRen.Services.Data;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Profile;
using EvmeRen.Services.Server;
using EvmeRen.Views;
using EvmeRen.Views.Pages;

namespace EvmeRen
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns at once if the page exists, so repeated navigation never inserts a second
        /// instance. Takes the page the pump built if there is one and clears that field so it is
        /// handed over only once; otherwise it is constructed here.
        /// </summary>
        internal void EnsureCompletedPageLoaded()
        {
            if (CompletedPageContent != null) return;
            CompletedPageContent = _prebuiltCompletedPage ?? new CompletedPage();
            _prebuiltCompletedPage = null;
            InsertPageContent(CompletedPageGrid, CompletedPageContent);
        }

        /// <summary>
        /// Same pattern as the completed page: reuse and clear the prebuilt rankings page, or
        /// construct one.
        /// </summary>
        internal void EnsureRankingsPageLoaded()
        {
            if (RankingsPageContent != null) return;
            RankingsPageContent = _prebuiltRankingsPage ?? new RankingsPage();
            _prebuiltRankingsPage = null;
            InsertPageContent(RankingsPageContainer, RankingsPageContent);
        }

        /// <summary>
        /// Same pattern again, consuming the friends page the pump may have built.
        /// </summary>
        internal void EnsureFriendsPageLoaded()
        {
            if (FriendsPageContent != null) return;
            FriendsPageContent = _prebuiltFriendsPage ?? new FriendsPage();
            _prebuiltFriendsPage = null;
            InsertPageContent(FriendsPageContainer, FriendsPageContent);
        }

        /// <summary>
        /// This page has no prebuilt field, so the first call always constructs it.
        /// </summary>
        internal void EnsureSocialPageLoaded()
        {
            if (SocialPageContent != null) return;
            SocialPageContent = new SocialPage();
            InsertPageContent(SocialPageContainer, SocialPageContent);
        }

        internal void EnsureCareerProfileLoaded()
        {
            if (CareerProfilePageContent != null) return;
            CareerProfilePageContent = new CareerProfilePage();
            // Unlike the other pages, this one is added straight to the grid's Children rather
            // than through InsertPageContent.
            CareerProfilePageGrid.Children.Add(CareerProfilePageContent);
        }

        internal void EnsurePublicProfileLoaded()
        {
            if (PublicProfilePageContent != null) return;
            // The store is loaded and autosave started before the page is constructed, so the page
            // sees loaded data. A failure in either is ignored and the page is still built.
            try { PublicProfileStore.EnsureLoaded(); } catch { }
            try { PublicProfileAutoSave.Start(); } catch { }
            PublicProfilePageContent = new PublicProfilePage();
            InsertPageContent(PublicProfilePageContainer, PublicProfilePageContent);
        }

        internal void SchedulePreloadHeavyPages()
        {
            // The flag makes scheduling one-shot: a later call does nothing, even if the pump has
            // not started yet.
            if (_heavyPagesPreloadStarted) return;
            _heavyPagesPreloadStarted = true;
            RunWhenAppSettled(StartHeavyPagePump);
        }

        // Defers a piece of pre-construction until initial loading has completed (or a tick
        // cap is reached as a fallback), then waits SettleTicksBeforePreload further ticks.
        internal void RunWhenAppSettled(Action start)
        {
            if (start == null) return;
            try
            {
                // Background priority means ticks run only after higher-priority dispatcher work,
                // such as input and rendering, has been handled.
                var startGate = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(500)
                };
                // These counters are captured by the lambda and persist across ticks; waited
                // counts every tick, settled counts only ticks after the gate opens.
                int waited = 0;
                int settled = 0;
                startGate.Tick += (s, e) =>
                {
                    try
                    {
                        waited++;
                        // Example with SettleTicksBeforePreload = 2: if loading completes by tick
                        // 4, tick 4 sets settled to 1, tick 5 sets it to 2, and tick 6 starts. If
                        // loading never completes, the gate opens at tick 20, about 10 seconds in.
                        if (!_isInitialLoadingComplete && waited < 20) return;
                        if (settled < SettleTicksBeforePreload)
                        {
                            settled++;
                            return;
                        }
                        // Stopping before invoking means start runs only once, even if it throws;
                        // its exception is swallowed by the catch below.
                        startGate.Stop();
                        start();
                    }
                    catch { }
                };
                startGate.Start();
            }
            catch { }
        }

        private void EnsureUserActivityTracked()
        {
            // Records the time of the latest user input. Idempotent hook.
            if (_userActivityHooked) return;
            _userActivityHooked = true;
            try
            {
                // PostProcessInput is raised after each input event the InputManager processes, so
                // any key or mouse input refreshes the timestamp. The handler stays attached for
                // the life of the process.
                InputManager.Current.PostProcessInput += (_, _) => _lastUserInputUtc = DateTime.UtcNow;
            }
            catch { }
        }

        private bool IsUserRecentlyActive()
        {
            // True if the user produced input within the quiet cutoff.
            try
            {
                // Elapsed milliseconds since the last recorded input are compared against
                // CompactDefaultWidth. Any exception yields false, which lets the pump go ahead.
                return (DateTime.UtcNow - _lastUserInputUtc).TotalMilliseconds < CompactDefaultWidth;
            }
            catch { return false; }
        }

        private void StartHeavyPagePump()
        {
            // Pages are built one per tick, in queue order, only while the user is idle.
            var queue = new Queue<Action>();
            // Each builder checks both the live content field and the prebuilt field, so a page
            // already opened or already built is skipped rather than duplicated. A skipped item
            // still uses up one tick.
            queue.Enqueue(() => { if (PulsePageContent == null && _prebuiltPulsePage == null) _prebuiltPulsePage = new PulsePage(); });
            queue.Enqueue(() => { if (StorePageContent == null && _prebuiltStorePage == null) _prebuiltStorePage = new StorePage(); });
            queue.Enqueue(() => { if (RetroPageContent == null && _prebuiltRetroPage == null) _prebuiltRetroPage = new EvmeRen.Views.Retro.RetroPage(); });
            queue.Enqueue(() => { if (SpeedrunPageContent == null && _prebuiltSpeedrunPage == null) _prebuiltSpeedrunPage = new SpeedrunPage(); });
            queue.Enqueue(() => { if (HistoryPageViewControl == null && _prebuiltHistoryPage == null) _prebuiltHistoryPage = new HistoryPageView(); });
            // The completed, rankings and friends pages built here are the ones
            // EnsureCompletedPageLoaded, EnsureRankingsPageLoaded and EnsureFriendsPageLoaded take
            // over.
            queue.Enqueue(() => { if (CompletedPageContent == null && _prebuiltCompletedPage == null) _prebuiltCompletedPage = new CompletedPage(); });
            queue.Enqueue(() => { if (RankingsPageContent == null && _prebuiltRankingsPage == null) _prebuiltRankingsPage = new RankingsPage(); });
            queue.Enqueue(() => { if (FriendsPageContent == null && _prebuiltFriendsPage == null) _prebuiltFriendsPage = new FriendsPage(); });
            queue.Enqueue(() => { if (CrosshairPageContent == null && _prebuiltCrosshairPage == null) _prebuiltCrosshairPage = new CrosshairPage(); });
            queue.Enqueue(() => { if (SpotlightPageContent == null && _prebuiltSpotlightPage == null) _prebuiltSpotlightPage = new SpotlightPage(); });
            queue.Enqueue(() => { if (JournalPageContent == null && _prebuiltJournalPage == null) _prebuiltJournalPage = new JournalPage(); });
            queue.Enqueue(() => { if (StreamPageContent == null && _prebuiltStreamPage == null) _prebuiltStreamPage = new StreamPage(); });
            // After the pages are built, measure+arrange some of them once so
            // their very first real navigation does not pay layout initialisation.
            queue.Enqueue(() => PrewarmPageLayout(_prebuiltPulsePage));
            // The lambda reads the field when the item runs, not when it is queued, so it sees the
            // page built earlier in the queue. If the field is null at that moment,
            // PrewarmPageLayout returns without doing anything.
            queue.Enqueue(() => PrewarmPageLayout(_prebuiltStorePage));
            queue.Enqueue(() => PrewarmPageLayout(_prebuiltRetroPage));

            // Hooking input before the timer starts makes sure the idle check has timestamps to
            // work from.
            EnsureUserActivityTracked();

            var pumpTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            pumpTimer.Tick += (_, _) =>
            {
                try
                {
                    // The timer stops on the first tick that finds the queue empty, so it does not
                    // keep firing after the last item.
                    if (queue.Count == 0)
                    {
                        pumpTimer.Stop();
                        return;
                    }

                    // While the user is active, the item stays queued and is retried 300 ms later.
                    // Under continuous input the pump can stall indefinitely.
                    if (IsUserRecentlyActive()) return;

                    var build = queue.Dequeue();
                    // The item was already dequeued, so a builder that throws is dropped rather
                    // than retried.
                    try { build(); }
                    catch { }
                }
                catch { }
            };
            pumpTimer.Start();
        }

        private void PrewarmPageLayout(FrameworkElement page)
        {
            if (page == null) return;
            try
            {
                // Example: before the window is laid out, ActualWidth is 0, so the width falls
                // back to 1600. With ActualHeight 900 the height is 900 - 172 = 728. A result
                // below 1 is clamped to 1 so the Size is never zero or negative, which Size would
                // reject.
                double w = ActualWidth > 0 ? ActualWidth : 1600d;
                double h = (ActualHeight > 0 ? ActualHeight : CompactDefaultWidth) - 172d;
                if (h < 1d) h = 1d;
                var size = new Size(w, h);
                // Measure, Arrange and UpdateLayout run a full layout pass on the page while it is
                // not yet parented under any container.
                page.Measure(size);
                page.Arrange(new Rect(new Point(0, 0), size));
                page.UpdateLayout();
            }
            catch { }
        }

        /// <summary>
        /// ??= builds each overlay on first read and caches it. Building also adds the overlay to
        /// its host panel, so merely reading one of these properties puts that overlay into the
        /// visual tree.
        /// </summary>
        internal PaywallOverlay BacklogPaywallOverlay => _backlogPaywallOverlay ??= BuildBacklogPaywall();
        internal PaywallOverlay HistoryPaywallOverlay => _historyPaywallOverlay ??= BuildHistoryPaywall();
        internal PaywallOverlay JournalPaywallOverlay => _journalPaywallOverlay ??= BuildJournalPaywall();
        internal PaywallOverlay RetroPaywallOverlay => _retroPaywallOverlay ??= BuildRetroPaywall();
        internal PaywallOverlay CompletedPaywallOverlay => _completedPaywallOverlay ??= BuildCompletedPaywall();
        internal PaywallOverlay SpotlightPaywallOverlay => _spotlightPaywallOverlay ??= BuildSpotlightPaywall();
        internal PaywallOverlay SpeedrunPaywallOverlay => _speedrunPaywallOverlay ??= BuildSpeedrunPaywall();
        internal PaywallOverlay CrosshairPaywallOverlay => _crosshairPaywallOverlay ??= BuildCrosshairPaywall();

        // Accessors that return the overlay only if it has already been built.
        internal PaywallOverlay BacklogPaywallOverlayPeek => _backlogPaywallOverlay;
        internal PaywallOverlay HistoryPaywallOverlayPeek => _historyPaywallOverlay;
        internal PaywallOverlay JournalPaywallOverlayPeek => _journalPaywallOverlay;
        internal PaywallOverlay RetroPaywallOverlayPeek => _retroPaywallOverlay;
        internal PaywallOverlay CompletedPaywallOverlayPeek => _completedPaywallOverlay;
        internal PaywallOverlay SpotlightPaywallOverlayPeek => _spotlightPaywallOverlay;
        internal PaywallOverlay SpeedrunPaywallOverlayPeek => _speedrunPaywallOverlay;
        internal PaywallOverlay CrosshairPaywallOverlayPeek => _crosshairPaywallOverlay;

        /// <summary>
        /// Builds one overlay, binds its localized name and description, binds its Visibility to a
        /// boolean path on this window, and adds it to the host panel. AutoDismiss is false.
        /// AchievementId is set only when non-empty, and Margin only when one is given; otherwise
        /// the overlay keeps its own defaults.
        /// </summary>
        private PaywallOverlay BuildPaywall(
            System.Windows.Controls.Panel host,
            string activeFlagPath,
            string featureId,
            string storeItemId,
            string achievementId,
            string featureNameKey,
            string featureDescriptionKey,
            int unlockPrice,
            string previewImagePath,
            Thickness? margin = null)
        {
            var overlay = new PaywallOverlay
            {
                FeatureId = featureId,
                StoreItemId = storeItemId,
                UnlockPrice = unlockPrice,
                PreviewImagePath = previewImagePath,
                AutoDismiss = false,
            };
            if (!string.IsNullOrEmpty(achievementId))
                overlay.AchievementId = achievementId;
            if (margin.HasValue)
                overlay.Margin = margin.Value;
            // Within a Panel, a higher ZIndex draws on top, so the overlay covers the page content
            // that shares its host.
            Panel.SetZIndex(overlay, PaywallZIndex);
            BindingOperations.SetBinding(overlay, PaywallOverlay.FeatureNameProperty, LocBinding(featureNameKey));
            BindingOperations.SetBinding(overlay, PaywallOverlay.FeatureDescriptionProperty, LocBinding(featureDescriptionKey));
            // The path is resolved against the window, for example
            // "ViewModel.IsBacklogPaywallActive", so the overlay follows the view model's change
            // notifications. The converter is attached only if the application resource is found.
            var visibility = new Binding(activeFlagPath) { Source = this };
            if (Application.Current?.TryFindResource("BoolToVisibilityConverter") is System.Windows.Data.IValueConverter converter)
                visibility.Converter = converter;
            BindingOperations.SetBinding(overlay, UIElement.VisibilityProperty, visibility);
            // If host is null, the overlay is still built and returned but is not placed anywhere.
            try { host?.Children.Add(overlay); } catch { }
            return overlay;
        }

        private static Binding LocBinding(string key)
        {
            // The path "[key]" binds to the localization manager's indexer; for example,
            // "MainWindow_JournalPageName" becomes "[MainWindow_JournalPageName]". FallbackValue
            // shows the key itself if the binding cannot produce a value.
            var b = new Binding($"[{key}]") { Source = LocalizationManager.Instance, Mode = BindingMode.OneWay };
            b.FallbackValue = key;
            return b;
        }

        private PaywallOverlay BuildBacklogPaywall()
        {
            // This is the only overlay built with a margin: the top 172 units of the backlog grid
            // stay uncovered.
            var o = BuildPaywall(BacklogPageGrid,
                "ViewModel.IsBacklogPaywallActive", "backlog_page_unlocked", "backlog_page", "BACKLOG_PAGE_UNLOCK",
                "MainWindow_BacklogPageName", "MainWindow_BacklogPageDescription",
                unlockPrice: 10000, previewImagePath: @"img\backlogdemo.jpg",
                margin: new Thickness(0, 172, 0, 0));
            // Handlers are attached here, and since the cached property builds each overlay only
            // once, each handler is subscribed once.
            o.PurchaseCompleted += BacklogPaywallOverlay_PurchaseCompleted;
            o.Dismissed += BacklogPaywallOverlay_Dismissed;
            return o;
        }

        private PaywallOverlay BuildHistoryPaywall()
        {
            var o = BuildPaywall(HistoryPageGrid,
                "ViewModel.IsHistoryPaywallActive", "history_page_unlocked", "history_page", "HISTORY_PAGE_UNLOCK",
                "MainWindow_HistoryPageName", "MainWindow_HistoryPageDescription",
                unlockPrice: 10000, previewImagePath: "img/Demo_History_Page.jpg");
            o.PurchaseCompleted += HistoryPaywallOverlay_PurchaseCompleted;
            o.Dismissed += HistoryPaywallOverlay_Dismissed;
            return o;
        }

        private PaywallOverlay BuildJournalPaywall()
        {
            var o = BuildPaywall(JournalPageGrid,
                "ViewModel.IsJournalPaywallActive", "journal_page_unlocked", "journal_page", "JOURNAL_PAGE_UNLOCK",
                "MainWindow_JournalPageName", "MainWindow_JournalPageDescription",
                unlockPrice: 5000, previewImagePath: "img/Demo_Journal_Page.jpg");
            o.PurchaseCompleted += JournalPaywallOverlay_PurchaseCompleted;
            o.Dismissed += JournalPaywallOverlay_Dismissed;
            return o;
        }

        private PaywallOverlay BuildRetroPaywall()
        {
            var o = BuildPaywall(RetroPageContainer,
                "ViewModel.IsRetroPaywallActive", "retro_page_unlocked", "retro_page", "RETRO_PAGE_UNLOCK",
                "MainWindow_RetroPageName", "MainWindow_RetroPageDescription",
                unlockPrice: 10000, previewImagePath: "img/Demo_Retro_Page.jpg");
            o.PurchaseCompleted += RetroPaywallOverlay_PurchaseCompleted;
            o.Dismissed += RetroPaywallOverlay_Dismissed;
            return o;
        }

        private PaywallOverlay BuildCompletedPaywall()
        {
            var o = BuildPaywall(CompletedPageGrid,
                "ViewModel.IsCompletedPaywallActive", "completed_page_unlocked", "completed_page", "COMPLETED_PAGE_UNLOCK",
                "MainWindow_CompletedPageName", "MainWindow_CompletedPageDescription",
                unlockPrice: ForeignNameHealDelayMs, previewImagePath: "img/Demo_Completed_Page.jpg");
            o.PurchaseCompleted += CompletedPaywallOverlay_PurchaseCompleted;
            o.Dismissed += CompletedPaywallOverlay_Dismissed;
            return o;
        }

        private PaywallOverlay BuildSpotlightPaywall()
        {
            var o = BuildPaywall(SpotlightPageGrid,
                "ViewModel.IsSpotlightPaywallActive", "spotlight_page_unlocked", "spotlight_page", "SPOTLIGHT_PAGE_UNLOCK",
                "MainWindow_SpotlightPageName", "MainWindow_SpotlightPageDescription",
                unlockPrice: 5000, previewImagePath: "img/Demo_Spotlight_Page.jpg");
            o.PurchaseCompleted += SpotlightPaywallOverlay_PurchaseCompleted;
            o.Dismissed += SpotlightPaywallOverlay_Dismissed;
            return o;
        }

        private PaywallOverlay BuildSpeedrunPaywall()
        {
            // Only Dismissed is subscribed for this overlay; no PurchaseCompleted handler is
            // attached here.
            var o = BuildPaywall(SpeedrunPageGrid,
                "ViewModel.IsSpeedrunPaywallActive", "speedrun_page_unlocked", "speedrun_page", "SPEEDRUN_PAGE_UNLOCK",
                "MainWindow_SpeedrunPageName", "MainWindow_SpeedrunPageDescription",
                unlockPrice: 10000, previewImagePath: "img/Demo_Speedrun_Page.jpg");
            o.Dismissed += SpeedrunPaywallOverlay_Dismissed;
            return o;
        }

        // CrosshairPage is parented under CrosshairPageContainer; its paywall lives on the
        // same container.
        private PaywallOverlay BuildCrosshairPaywall()
        {
            // The null achievementId leaves AchievementId unset. Unlike the other calls, the name
            // and description are passed as plain text through the same key-based LocBinding.
            var o = BuildPaywall(CrosshairPageContainer,
                "ViewModel.IsCrosshairPaywallActive", "crosshair", "crosshair", null,
                "Crosshair", "A crosshair that is always dead center of your screen, in any game and on the desktop. 134 reticles, full control of thickness, color, outline and size, and a saved library you can switch between.",
                unlockPrice: 1250,
                previewImagePath: "img/crosshair_store.jpg");
            o.PurchaseCompleted += CrosshairPaywallOverlay_PurchaseCompleted;
            o.Dismissed += CrosshairPaywallOverlay_Dismissed;
            return o;
        }

        /// <summary>
        /// One-shot, guarded by the flag. If the early return below is taken, the flag is already
        /// set, so later calls never retry.
        /// </summary>
        internal void HookPaywallActivation()
        {
            if (_paywallActivationHooked) return;
            _paywallActivationHooked = true;
            try
            {
                // A view model without INotifyPropertyChanged gets no listener, and the initial
                // reads below are skipped as well.
                if (ViewModel is not INotifyPropertyChanged npc) return;
                npc.PropertyChanged += (_, e) =>
                {
                    try
                    {
                        // Overlays are built only when a flag turns true. When it turns false
                        // nothing is removed; the visibility binding hides the overlay that
                        // already exists.
                        switch (e.PropertyName)
                        {
                            case "IsBacklogPaywallActive":
                                if (ViewModel.IsBacklogPaywallActive) _ = BacklogPaywallOverlay;
                                break;
                            case "IsHistoryPaywallActive":
                                if (ViewModel.IsHistoryPaywallActive) _ = HistoryPaywallOverlay;
                                break;
                            case "IsJournalPaywallActive":
                                if (ViewModel.IsJournalPaywallActive) _ = JournalPaywallOverlay;
                                break;
                            case "IsRetroPaywallActive":
                                if (ViewModel.IsRetroPaywallActive) _ = RetroPaywallOverlay;
                                break;
                            case "IsCompletedPaywallActive":
                                if (ViewModel.IsCompletedPaywallActive) _ = CompletedPaywallOverlay;
                                break;
                            case "IsSpotlightPaywallActive":
                                if (ViewModel.IsSpotlightPaywallActive) _ = SpotlightPaywallOverlay;
                                break;
                            case "IsSpeedrunPaywallActive":
                                if (ViewModel.IsSpeedrunPaywallActive) _ = SpeedrunPaywallOverlay;
                                break;
                            case "IsCrosshairPaywallActive":
                                if (ViewModel.IsCrosshairPaywallActive) _ = CrosshairPaywallOverlay;
                                break;
                        }
                    }
                    catch { }
                };
                // Touch any overlay already activated before the hook attached.
                if (ViewModel.IsBacklogPaywallActive) _ = BacklogPaywallOverlay;
                if (ViewModel.IsHistoryPaywallActive) _ = HistoryPaywallOverlay;
                if (ViewModel.IsJournalPaywallActive) _ = JournalPaywallOverlay;
                if (ViewModel.IsRetroPaywallActive) _ = RetroPaywallOverlay;
                if (ViewModel.IsCompletedPaywallActive) _ = CompletedPaywallOverlay;
                if (ViewModel.IsSpotlightPaywallActive) _ = SpotlightPaywallOverlay;
                if (ViewModel.IsSpeedrunPaywallActive) _ = SpeedrunPaywallOverlay;
                if (ViewModel.IsCrosshairPaywallActive) _ = CrosshairPaywallOverlay;
            }
            catch { }
        }

        internal void UpdateAllLeaderboardsNow(string reason, bool force)
        {
            // Cooldown gate, skipped when forced.
            try
            {
                // The timestamp is updated inside the lock, so a second non-forced call within
                // LeaderboardPushMinInterval returns early. A forced call skips the check but
                // still resets the timestamp, which restarts the interval for later callers.
                lock (_leaderboardPushGate)
                {
                    if (!force && DateTime.UtcNow - _lastLeaderboardPushUtc < LeaderboardPushMinInterval)
                        return;
                    _lastLeaderboardPushUtc = DateTime.UtcNow;
                }
                // Request times for playtime and achievement reports are recorded under their own
                // locks, separate from the leaderboard gate.
                lock (_playtimeReportGate) { _lastPlaytimeReportRequestUtc = DateTime.UtcNow; }
                lock (_achievementReportGate) { _lastAchievementReportRequestUtc = DateTime.UtcNow; }

                // The local function copies LibraryGames on the UI thread through
                // Dispatcher.Invoke, so callers get a list that is not changed while they read it.
                // It is passed as a delegate, so each client takes its copy whenever it calls it,
                // not now.
                IReadOnlyList<GameData> snapshot() => Dispatcher.Invoke(
                    () => (IReadOnlyList<GameData>)new System.Collections.Generic.List<GameData>(ViewModel.LibraryGames));

                try
                {
                    var playtime = App.Services?.GetService<PlaytimeReportClient>();
                    // The playtime and achievement clients receive the same snapshot delegate with
                    // different numeric arguments (3000 and 20000). The returned tasks are not
                    // awaited.
                    playtime?.TriggerAsync(snapshot, 3000);
                }
                catch { }

                try
                {
                    var platformAchievements = App.Services?.GetService<PlatformAchievementReporter>();
                    platformAchievements?.TriggerAsync(snapshot, 20000);
                }
                catch { }

                // The PSN trophy sweep request is fired with its own numeric argument, and its
                // failure is ignored.
                try { RequestServerPsnTrophySweep(5000); } catch { }

                try
                {
                    var completedService = App.Services?.GetService<EvmeRen.Services.Completion.CompletedGameService>();
                    var completedClient = App.Services?.GetService<CompletedGamesClient>();
                    if (completedService != null && completedClient != null)
                    {
                        // A background task waits 25 seconds, then pushes every completed game in
                        // one batch. A null or empty result sends nothing. The task is not tied to
                        // the window's lifetime.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await Task.Delay(25000).ConfigureAwait(false);
                                var all = await completedService.GetAllAsync().ConfigureAwait(false);
                                if (all != null && all.Count > 0)
                                    completedClient.PushBatch(all);
                            }
                            catch { }
                        });
                    }
                }
                catch { }

                // Best-effort retro library upload.
                try
                {
                    var retroLib = App.Services?.GetService<RetroLibraryReportClient>();
                    if (retroLib != null)
                    {
                        _ = Task.Run(async () =>
                        {
                            // The upload runs on the thread pool with a default argument, and its
                            // exceptions are swallowed.
                            try { await retroLib.ReportNowAsync(default).ConfigureAwait(false); }
                            catch { }
                        });
                    }
                }
                catch { }

                try
                {
                    var auth = App.Services?.GetService<EvmeRen.Services.Server.ServerAuthBridge>();
                    if (auth != null)
                    {
                        // A new sync client is created on every call, and the reason string is
                        // forwarded. The returned task is not awaited.
                        var syncNow = new PlatformSyncNowClient(auth);
                        syncNow.RequestAsync(reason, default);
                    }
                }
                catch { }
            }
            catch { }
        }

        internal void InitializeBacklogAndPaywall()
        {
            // The filter handler gets both the single-player and multiplayer search and filter
            // controls, plus the IsFeatureUnlocked delegate it uses to check feature access.
            _backlogFilterHandler = new BacklogFilterHandler(
                _backlogViewModel,
                SinglePlayerBacklogSearchBox, MultiPlayerBacklogSearchBox,
                SinglePlayerBacklogSearchPlaceholder, MultiPlayerBacklogSearchPlaceholder,
                SinglePlayerBacklogSearchClearButton, MultiPlayerBacklogSearchClearButton,
                SinglePlayerBacklogFilterAllButton, SinglePlayerBacklogFilterInstalledButton, SinglePlayerBacklogFilterNotInstalledButton,
                MultiPlayerBacklogFilterAllButton, MultiPlayerBacklogFilterInstalledButton, MultiPlayerBacklogFilterNotInstalledButton,
                SinglePlayerBacklogListControl, MultiPlayerBacklogListControl,
                ViewModel.IsFeatureUnlocked);
            // When the handler asks for advanced filters, the generic paywall overlay is shown for
            // the "advanced_filters" feature.
            _backlogFilterHandler.OnAdvancedFilterRequested += async (s, e) =>
            {
                await ShowPaywallOverlay(
                    "advanced_filters",
                    LocalizationManager.Tr("Advanced Filters"),
                    LocalizationManager.Tr("Filter your backlog by installation status and other advanced criteria."),
                    @"img\advfilters.jpg");
            };

            // The default view of each backlog collection is sorted by Name ascending and then
            // assigned as the list's ItemsSource.
            var singleView = System.Windows.Data.CollectionViewSource.GetDefaultView(_backlogViewModel.SinglePlayerBacklogGames);
            singleView.SortDescriptions.Add(new System.ComponentModel.SortDescription("Name", System.ComponentModel.ListSortDirection.Ascending));
            // Live sorting must be enabled after the sort description is added, because it copies
            // the current sort properties.
            EnableBacklogLiveSorting(singleView);
            SinglePlayerBacklogListControl.ItemsSource = singleView;

            var multiView = System.Windows.Data.CollectionViewSource.GetDefaultView(_backlogViewModel.MultiPlayerBacklogGames);
            multiView.SortDescriptions.Add(new System.ComponentModel.SortDescription("Name", System.ComponentModel.ListSortDirection.Ascending));
            EnableBacklogLiveSorting(multiView);
            MultiPlayerBacklogListControl.ItemsSource = multiView;

            if (CompactBacklogListControl != null)
            {
                // One composite list shows single-player entries followed by multiplayer entries,
                // drawn from the same two collections.
                CompactBacklogListControl.ItemsSource = new CompositeCollection
                {
                    new CollectionContainer { Collection = _backlogViewModel.SinglePlayerBacklogGames },
                    new CollectionContainer { Collection = _backlogViewModel.MultiPlayerBacklogGames },
                };
            }

            SinglePlayerBacklogListControl.SelectionChanged += BacklogListControl_SelectionChanged;
            MultiPlayerBacklogListControl.SelectionChanged += BacklogListControl_SelectionChanged;
            // Any change to either list, or any view-model property change, refreshes the bottom
            // panel.
            _backlogViewModel.SinglePlayerBacklogGames.CollectionChanged += (s, e) => RefreshBacklogBottomPanel();
            _backlogViewModel.MultiPlayerBacklogGames.CollectionChanged += (s, e) => RefreshBacklogBottomPanel();
            _backlogViewModel.PropertyChanged += (s, e) => RefreshBacklogBottomPanel();

            var nagService = App.Services.GetService<NagPaywallService>();
            if (nagService != null)
            {
                // Nag events are wired only when the service is registered. Show requests reuse
                // ShowPaywallOverlay, and dismiss requests close the overlay for that feature id.
                nagService.ShowNagPaywallRequested += async (featureId, name, description, previewPath) =>
                {
                    await ShowPaywallOverlay(featureId, name, description, previewPath);
                };
                nagService.DismissNagPaywallRequested += (featureId) =>
                {
                    DismissNagPaywallForFeature(featureId);
                };
            }

            // The remaining setup steps run after the backlog lists and nag events are wired.
            EnableEntitlementPaywallAutoClear();
            WirePageVisibilityEnforcement();
            WireOnboardingLockReaction();
            InitOnboardingLanguageButton();
        }

        /// <summary>
        /// Copies the view's current sort property names into LiveSortingProperties, so items
        /// re-sort when those properties change. Example: a Name sort makes Name the live property.
        /// Views that cannot change live sorting are left as they are.
        /// </summary>
        private static void EnableBacklogLiveSorting(System.ComponentModel.ICollectionView view)
        {
            if (view is System.ComponentModel.ICollectionViewLiveShaping live && live.CanChangeLiveSorting)
            {
                live.LiveSortingProperties.Clear();
                foreach (var sd in view.SortDescriptions) live.LiveSortingProperties.Add(sd.PropertyName);
                live.IsLiveSorting = true;
            }
        }
    }
}
