/*
 * Lets the Pulse front page's sections be reordered by drag, saved, restored from disk and the
 * server, and reset to the default. It also runs a new-tab page inside the reader's tab strip,
 * decides which "new deals / free games" notice the main window shows, and turns story ids from
 * the board's controls into articles for the reader. Board order flows one way through
 * PulseLayoutStore.ResolveOrder and FrontPageBoard.SetOrder, and comes back through OrderChanged
 * to PulseLayoutStore.Save, with SectionFor mapping live controls back to sections. Shared state
 * includes _tabs, the one-shot flags _boardOrderRecheckedOnShow and _syncedLayoutPrimeAttempted,
 * and _vm.FrontPage. InitializeLayout must run before the page first loads, or the re-apply on
 * first show is never hooked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using EvmeRen.Controls;
using EvmeRen.Controls.Pulse;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Core;
using EvmeRen.Services.Pulse;
using EvmeRen.Services.Server;
using EvmeRen.ViewModels.Pages;
using Microsoft.Web.WebView2.Core;
using PulseStoryCard = EvmeRen.Models.Pulse.PulseStoryCard;

namespace EvmeRen.Views
{
    /// <summary>The Pulse page: a news front page with a reorderable board of sections,
    /// a built-in reader with browser tabs, and notices for new deals and free games.</summary>
    public partial class PulsePage : UserControl, IPulseClaimBrowser
    {
        // ---- the board's drag organizer ----
        // The Pulse page reorders its own column (FrontPageBoard). Saved order resolves
        // through PulseLayoutStore.

        /// <summary>Map a live board child back to its section.</summary>
        private PulseLayoutSection? SectionFor(UIElement element)
        {
            // Matching is by reference identity against the named board controls. Any other child
            // returns null, and OnBoardOrderChanged then leaves it out of the saved order.
            if (ReferenceEquals(element, LeadYourGamesScroller)) return PulseLayoutSection.YourGames;
            if (ReferenceEquals(element, HeroStory)) return PulseLayoutSection.Hero;
            if (ReferenceEquals(element, TopStoriesRail)) return PulseLayoutSection.TopStories;
            if (ReferenceEquals(element, LatestGrid)) return PulseLayoutSection.Latest;
            if (ReferenceEquals(element, TopSellersRail)) return PulseLayoutSection.TopSellers;
            if (ReferenceEquals(element, DealStrip)) return PulseLayoutSection.Deals;
            if (ReferenceEquals(element, FreeGamesStrip)) return PulseLayoutSection.FreeGames;
            if (ReferenceEquals(element, CheckItOut)) return PulseLayoutSection.CheckItOut;
            if (ReferenceEquals(element, SimilarGames)) return PulseLayoutSection.SimilarGames;
            if (ReferenceEquals(element, WishlistCard)) return PulseLayoutSection.Wishlist;
            if (ReferenceEquals(element, DigestStack)) return PulseLayoutSection.Digest;
            return null;
        }

        /// <summary>Every section with a live board element, in the enum's order.</summary>
        private List<PulseLayoutSection> BuildLiveSectionList()
        {
            var live = new List<PulseLayoutSection>();
            // Enum declaration order is the default layout. ResetPulseLayout applies this list as
            // is, so reordering the enum members changes the default board. Sections whose
            // ElementFor is null are left out.
            foreach (PulseLayoutSection section in Enum.GetValues<PulseLayoutSection>())
            {
                if (ElementFor(section) != null) live.Add(section);
            }

            return live;
        }

        private List<UIElement> ElementsFor(IReadOnlyList<PulseLayoutSection> sections)
        {
            // Sections without a live element are skipped, so the result can be shorter than the
            // input list.
            var elements = new List<UIElement>(sections.Count);
            foreach (PulseLayoutSection section in sections)
            {
                UIElement element = ElementFor(section);
                if (element != null) elements.Add(element);
            }

            return elements;
        }

        /// <summary>Wire the organizer: restore the saved order, persist drag reorders,
        /// hold reorders while the game sheet is open, hook the reset button and the
        /// right-click menu, and re-apply the order the first time the page is shown.</summary>
        private void InitializeLayout()
        {
            // (A) the drag organizer.
            try
            {
                // Each wiring step has its own try block, so a failure in one only leaves a
                // breadcrumb and the later hooks are still attached.
                ApplySavedBoardOrder();
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("Pulse layout: apply saved order failed: " + ex.Message);
            }

            try
            {
                // Every order the board reports is persisted by OnBoardOrderChanged, which then
                // refreshes the reset button.
                FrontPageBoard.OrderChanged += new Action<IReadOnlyList<UIElement>>(OnBoardOrderChanged);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("Pulse layout: order-changed hook failed: " + ex.Message);
            }

            try
            {
                // While the game sheet is open the board does not reorder.
                FrontPageBoard.ReorderGate = () =>
                {
                    // The gate returns true to allow a reorder. If reading GameSheet.IsOpen
                    // throws, reordering stays allowed rather than locking the board.
                    try
                    {
                        return !GameSheet.IsOpen;
                    }
                    catch
                    {
                        return true;
                    }
                };
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("Pulse layout: reorder gate failed: " + ex.Message);
            }

            try
            {
                // The header's reset button and the right-click menu both end in ResetPulseLayout.
                PulseHeader.ResetLayoutRequested += new EventHandler((s, e) => ResetPulseLayout());
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("Pulse layout: reset button hook failed: " + ex.Message);
            }

            // The reset button lights up only for a customized board.
            RefreshResetLayoutAffordances();
            try
            {
                InstallPulseLayoutMenu();
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("Pulse layout: right-click menu failed: " + ex.Message);
            }

            try
            {
                // First time the page is actually on screen: re-apply the saved layout
                // (construction can precede the swap-in).
                Loaded += new RoutedEventHandler(OnPulseBoardFirstLoaded);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("Pulse layout: first-shown hook failed: " + ex.Message);
            }
        }

        private void OnPulseBoardFirstLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again whenever the control re-enters the visual tree. The flag plus
            // the unsubscribe keep this re-apply to the first showing only. Removing a new
            // delegate instance works because delegate equality compares target and method.
            if (_boardOrderRecheckedOnShow) return;
            _boardOrderRecheckedOnShow = true;
            try
            {
                Loaded -= new RoutedEventHandler(OnPulseBoardFirstLoaded);
            }
            catch
            {
            }

            try
            {
                // The reset button state is refreshed afterwards even if this throws, because the
                // refresh sits outside the try.
                ApplySavedBoardOrder();
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("Pulse layout: re-apply on show failed: " + ex.Message);
            }

            RefreshResetLayoutAffordances();
        }

        private void ApplySavedBoardOrder()
        {
            // Live sections go through PulseLayoutStore.ResolveOrder, and the resolved list is
            // mapped back to elements. Entries with no element are dropped before SetOrder.
            List<PulseLayoutSection> live = BuildLiveSectionList();
            List<PulseLayoutSection> order = PulseLayoutStore.ResolveOrder(live);
            FrontPageBoard.SetOrder(ElementsFor(order));
            // Only the first call starts the server pull. When the pull later calls
            // ApplySavedBoardOrder again, PrimeSyncedLayoutOnce returns at its flag, so the two
            // methods cannot loop.
            PrimeSyncedLayoutOnce();
        }

        private void PrimeSyncedLayoutOnce()
        {
            if (_syncedLayoutPrimeAttempted) return;
            _syncedLayoutPrimeAttempted = true;
            // Fire-and-forget: the task is discarded, and PrimeSyncedLayoutAsync catches all of
            // its own exceptions.
            _ = PrimeSyncedLayoutAsync();
        }

        private async Task PrimeSyncedLayoutAsync()
        {
            try
            {
                // ConfigureAwait(false) can resume on a pool thread, which is why the re-apply
                // below is marshalled through the Dispatcher before touching FrontPageBoard.
                // Nothing is re-applied when the store reports that nothing was pulled.
                bool pulled = await PulseLayoutStore.PrimeFromServerAsync().ConfigureAwait(false);
                if (!pulled) return;
                await Dispatcher.InvokeAsync(new Action(() =>
                {
                    try
                    {
                        ApplySavedBoardOrder();
                    }
                    catch
                    {
                    }
                }));
            }
            catch
            {
            }
        }

        private void OnBoardOrderChanged(IReadOnlyList<UIElement> order)
        {
            try
            {
                // Elements that SectionFor does not recognise are skipped, so only known sections
                // are saved, in the order the board reported them.
                var sections = new List<PulseLayoutSection>(order.Count);
                foreach (UIElement element in order)
                {
                    PulseLayoutSection? section = SectionFor(element);
                    if (section.HasValue) sections.Add(section.Value);
                }

                PulseLayoutStore.Save(sections);
                // After a save the order may differ from the default, so the reset button's
                // enabled state is recomputed.
                RefreshResetLayoutAffordances();
            }
            catch
            {
            }
        }

        internal void ResetPulseLayout()
        {
            try
            {
                // The store is cleared first, so that HasCustomPulseLayout reports false when the
                // button is refreshed below. The board is then set to the enum order.
                PulseLayoutStore.Clear();
                List<PulseLayoutSection> live = BuildLiveSectionList();
                FrontPageBoard.SetOrder(ElementsFor(live));
                RefreshResetLayoutAffordances();
                ShowPulseLayoutResetToast();
            }
            catch
            {
            }
        }

        private void ShowPulseLayoutResetToast()
        {
            try
            {
                // The toast is shown only when the application's main window is a MainWindow;
                // otherwise the reset happens silently.
                var mainWindow = Application.Current?.MainWindow as MainWindow;
                if (mainWindow == null) return;
                AchievementToast.ShowAchievementToast(mainWindow.MainContentGrid, "↺", Tr("Layout reset"),
                    Tr("The Pulse page is back to the way it started."), "#00C853", 0, 0, Tr("RESET LAYOUT"), 0, "", "EVMEREN", "");
            }
            catch
            {
            }
        }

        private void RefreshResetLayoutAffordances()
        {
            // custom starts false, so if the check throws, the reset button ends up disabled.
            bool custom = false;
            try
            {
                custom = HasCustomPulseLayout();
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("Pulse layout: custom-layout check failed: " + ex.Message);
            }

            try
            {
                // A breadcrumb is written on every refresh, recording the result and the data
                // folder path.
                CrashLogger.Breadcrumb($"Pulse layout: custom layout = {custom}, data folder = {SettingsService.GetDataFolderPath()}");
            }
            catch
            {
            }

            try
            {
                // This keeps the header button in step with the store; the context menu checks the
                // store on its own each time it opens.
                PulseHeader.SetResetLayoutEnabled(custom);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("Pulse layout: enabling reset button failed: " + ex.Message);
            }
        }

        internal bool HasCustomPulseLayout() => PulseLayoutStore.HasCustomLayout();

        private ContextMenu BuildPulseLayoutMenu()
        {
            var menu = new ContextMenu();
            // The header is set once here and again on every Opened event, so the label follows
            // the current translation at each opening.
            var reset = new MenuItem { Header = "🔄  " + Tr("Reset layout to default") };
            reset.Click += new RoutedEventHandler((s, e) => ResetPulseLayout());
            menu.Items.Add(reset);
            menu.Opened += new RoutedEventHandler((s, e) =>
            {
                reset.Header = "🔄  " + Tr("Reset layout to default");
                // The enabled state is recomputed on every opening rather than cached from build
                // time.
                reset.IsEnabled = HasCustomPulseLayout();
            });
            return menu;
        }

        internal void InstallPulseLayoutMenu()
        {
            try
            {
                // This replaces whatever ContextMenu the board already had.
                FrontPageBoard.ContextMenu = BuildPulseLayoutMenu();
            }
            catch
            {
            }
        }

        // ---- the new-tab page ----

        private void InitializeNewTab()
        {
            try
            {
                // If the header or its new-tab button is missing, no click handler is attached and
                // the new-tab page can only be opened by other callers.
                if (PulseHeader?.NewTabBtn != null) PulseHeader.NewTabBtn.Click += new RoutedEventHandler(NewTabBtn_Click);
            }
            catch
            {
            }
        }

        private void NewTabBtn_Click(object sender, RoutedEventArgs e) => OpenNewTabPage();

        private bool IsNewTabPageShowing => NewTabOverlay != null && NewTabOverlay.Visibility == Visibility.Visible;

        private void OpenNewTabPage()
        {
            try
            {
                // At most one new-tab tab exists at a time; asking again just selects the existing
                // one.
                PulseBrowserTab existing = _tabs.FirstOrDefault(t => t.IsNewTab);
                if (existing != null)
                {
                    SelectTab(existing);
                    return;
                }

                // Make room by dropping inactive tabs (never the first one).
                while (_tabs.Count >= MaxTabs)
                {
                    // The victim is the first inactive tab after index 0. If every tab after the
                    // first is active, the loop breaks with the count still at or above MaxTabs,
                    // and the new tab is added anyway.
                    PulseBrowserTab victim = _tabs.Skip(1).FirstOrDefault(t => !t.IsActive);
                    if (victim == null) break;
                    _tabs.Remove(victim);
                }

                // The id is a fresh GUID in "N" format (32 hex digits, no hyphens). The empty Url
                // together with IsNewTab marks a tab with no page yet.
                var tab = new PulseBrowserTab
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Url = string.Empty,
                    IsNewTab = true,
                    Title = Tr("New tab")
                };
                _tabs.Add(tab);
                // The strip's visibility is updated before selecting, so a strip that was hidden
                // for a single tab can appear for the new one.
                UpdateTabStripVisibility();
                SelectTab(tab);
            }
            catch
            {
            }
        }

        private void ShowNewTabPage(PulseBrowserTab tab)
        {
            // Each step runs through NewTabStep, so a failing step is logged and the rest still
            // run. Clearing the current article first means the later steps see no article loaded.
            NewTabStep("state", () =>
            {
                _currentArticleUrl = string.Empty;
                _currentArticleItem = null;
            });
            NewTabStep("title", () => ReaderTitleText.Text = tab.Title);
            NewTabStep("urlbox", () => SetUrlBoxText(string.Empty));
            NewTabStep("star", UpdateFavoriteStar);
            NewTabStep("panel", ShowReaderPanel);
            NewTabStep("show", ApplyNewTabPageState);
            NewTabStep("nav", UpdateBrowserNavState);
            // The sweep starts even if every step above failed.
            StartNewTabSettleSweep();
        }

        private void NewTabStep(string name, Action step)
        {
            try
            {
                step();
            }
            catch (Exception ex)
            {
                // Only the step name, exception type and message are logged; the failure goes no
                // further.
                NewTabLog($"step '{name}' FAILED: {ex.GetType().Name}: {ex.Message}");
            }
        }

        private void ApplyNewTabPageState()
        {
            // Opacity is forced to 1, and the web view and loading overlay are collapsed so that
            // only the new-tab overlay shows in the reader.
            if (ReaderPanel != null) ReaderPanel.Opacity = 1d;
            if (ArticleWebView != null) ArticleWebView.Visibility = Visibility.Collapsed;
            if (ReaderLoadingOverlay != null) ReaderLoadingOverlay.Visibility = Visibility.Collapsed;
            if (NewTabSearchBox != null) NewTabSearchBox.Text = string.Empty;
            if (NewTabSearchPrompt != null) NewTabSearchPrompt.Visibility = Visibility.Visible;
            if (NewTabOverlay != null) NewTabOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>For about a second after opening, keep re-applying the new-tab state and
        /// the search box focus while the active tab is still the new tab.</summary>
        private void StartNewTabSettleSweep()
        {
            try
            {
                int ticks = 0;
                // The timer fires every 100 ms. ticks increments before the check, so ticks 1 to
                // 10 do work and tick 11 stops it: about one second in total.
                var sweep = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                sweep.Tick += new EventHandler((s, e) =>
                {
                    ticks++;
                    // The sweep also stops at the first tick where no tab is both active and a new
                    // tab, for example after navigating or switching tabs.
                    if (ticks > 10 || !_tabs.Any(t => t.IsActive && t.IsNewTab))
                    {
                        sweep.Stop();
                        return;
                    }

                    try
                    {
                        ApplyNewTabPageState();
                        // Focus is forced only when it isn't already inside the search box, so a
                        // box the user is typing in is left as it is.
                        if (NewTabSearchBox != null && !NewTabSearchBox.IsKeyboardFocusWithin)
                        {
                            NewTabSearchBox.Focus();
                            Keyboard.Focus(NewTabSearchBox);
                        }
                    }
                    catch (Exception ex)
                    {
                        NewTabLog($"settle tick {ticks} FAILED: {ex.GetType().Name}: {ex.Message}");
                    }
                });
                sweep.Start();
            }
            catch (Exception ex)
            {
                NewTabLog("settle sweep could not start: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Static, and it swallows its own failures, so logging can never break the new-tab flow.
        /// </summary>
        private static void NewTabLog(string message)
        {
            try
            {
                CrashLogger.Breadcrumb("PulseNewTab: " + message);
            }
            catch
            {
            }
        }

        private void HideNewTabPage()
        {
            try
            {
                // Nothing changes when the overlay is not showing, so the web view's visibility is
                // only restored when leaving the new-tab page.
                if (NewTabOverlay == null || NewTabOverlay.Visibility != Visibility.Visible) return;
                NewTabOverlay.Visibility = Visibility.Collapsed;
                if (ArticleWebView != null) ArticleWebView.Visibility = Visibility.Visible;
            }
            catch
            {
            }
        }

        private void NewTabSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (NewTabSearchPrompt == null || NewTabSearchBox == null) return;
                // The prompt acts as a placeholder and is visible only while the box is empty.
                NewTabSearchPrompt.Visibility = string.IsNullOrEmpty(NewTabSearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
            }
        }

        private void NewTabSearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Any key other than Enter passes through untouched.
            if (e.Key != Key.Enter && e.Key != Key.Return) return;
            // The key is marked handled before the blank check, so Enter in an empty box is still
            // consumed and goes nowhere else.
            e.Handled = true;
            string typed = NewTabSearchBox?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(typed)) return;
            // BuildNavigationUrl turns the typed text into a URL, and the entry is recorded in the
            // activity log before navigating.
            string url = BuildNavigationUrl(typed);
            ActivityEvents.RecordPulseTypedEntry(typed, url);
            NavigateNewTab(url);
        }

        private void NavigateNewTab(string url)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url)) return;
                // When no active new tab exists, for example if the user switched away, the URL
                // opens in a separate tab instead.
                PulseBrowserTab tab = _tabs.FirstOrDefault(t => t.IsActive && t.IsNewTab);
                if (tab == null)
                {
                    OpenInNewTab(url, null);
                    return;
                }

                // The new tab is converted in place: it stops being a new tab, takes the URL and a
                // label for it, and its overlay is hidden.
                tab.IsNewTab = false;
                tab.Url = url;
                tab.Title = LabelForUrl(url);
                HideNewTabPage();
                // IsActive is cleared before SelectTab, so the tab is selected again from an
                // inactive state with its new URL.
                tab.IsActive = false;
                SelectTab(tab);
            }
            catch
            {
            }
        }

        // ---- deals & free games "new" notices ----

        public void AcknowledgeOfferNoticeFromOutside(string target)
        {
            try
            {
                // Only the free-games and deals tokens act; any other target is ignored, as is a
                // missing front-page snapshot.
                if (string.IsNullOrEmpty(target)) return;
                PulseFrontPageSnapshot snapshot = _vm?.FrontPage;
                if (snapshot == null) return;
                if (target == TokenFreeGames)
                {
                    // Every free game currently listed is marked seen, keyed by title and store.
                    // Tiles whose key comes out empty are skipped.
                    List<string> keys = (snapshot.FreeGames ?? new List<PulseFreeGameTile>())
                        .Select(f => PulseSeenItemStore.MakeKey(f?.Title, f?.StoreDisplay))
                        .Where(k => k.Length > 0)
                        .ToList();
                    // With nothing to mark, the strip and the badge are left unchanged.
                    if (keys.Count == 0) return;
                    PulseSeenItemStore.Instance.MarkManySeen("freegame", keys);
                    FreeGamesStrip?.RefreshSeenState();
                    RecomputeFreeGamesUnseenBadge();
                }
                else if (target == TokenDeals)
                {
                    // Same flow as free games, but for deals: mark every listed deal as seen, then
                    // repaint the strip and recompute its badge.
                    List<string> keys = (snapshot.Deals ?? new List<PulseDealTile>())
                        .Select(d => PulseSeenItemStore.MakeKey(d?.Title, d?.StoreDisplay))
                        .Where(k => k.Length > 0)
                        .ToList();
                    if (keys.Count == 0) return;
                    PulseSeenItemStore.Instance.MarkManySeen("deal", keys);
                    DealStrip?.RefreshSeenState();
                    RecomputeDealsUnseenBadge();
                }
            }
            catch
            {
            }
        }

        private void CheckForNewOffers()
        {
            try
            {
                PulseFrontPageSnapshot snapshot = _vm?.FrontPage;
                if (snapshot == null) return;
                IReadOnlyList<PulseDealTile> deals = snapshot.Deals ?? new List<PulseDealTile>();
                IReadOnlyList<PulseFreeGameTile> freeGames = snapshot.FreeGames ?? new List<PulseFreeGameTile>();
                // Legacy seen data is converted first. The deal strip is repainted only when at
                // least one entry was converted.
                if (PulseSeenLegacyOfferMigration.ConvertDealsFromLiveTiles(deals) > 0) DealStrip?.RefreshSeenState();
                List<string> dealKeys = deals
                    .Select(d => PulseSeenItemStore.MakeKey(d?.Title, d?.StoreDisplay))
                    .Where(k => k.Length > 0)
                    .ToList();
                List<string> freeKeys = freeGames
                    .Select(f => PulseSeenItemStore.MakeKey(f?.Title, f?.StoreDisplay))
                    .Where(k => k.Length > 0)
                    .ToList();
                // On a category's first run, the current listing becomes the baseline before
                // counting, so existing offers don't show up as new.
                BaselineIfFirstRun("deal", dealKeys, () => DealStrip?.RefreshSeenState());
                BaselineIfFirstRun("freegame", freeKeys, () => FreeGamesStrip?.RefreshSeenState());
                int unseenDeals = PulseSeenItemStore.Instance.CountUnseen("deal", dealKeys);
                int unseenFree = PulseSeenItemStore.Instance.CountUnseen("freegame", freeKeys);
                var mainWindow = Application.Current?.MainWindow as MainWindow;
                if (mainWindow == null) return;
                // Free games take priority over deals. For example, 2 unseen free games and 5
                // unseen deals show only the free-games notice with 2. With neither, the notice is
                // hidden.
                if (unseenFree > 0) mainWindow.ShowPulseFreeGamesNotice(unseenFree);
                else if (unseenDeals > 0) mainWindow.ShowPulseDealsNotice(unseenDeals);
                else mainWindow.HidePulseOffersNotice();
            }
            catch
            {
            }
        }

        /// <summary>On a category's first run, everything currently listed counts as seen.</summary>
        private static void BaselineIfFirstRun(string category, List<string> keys, Action repaint)
        {
            // With no keys, no baseline is recorded and the first-run check is left for a later
            // call.
            if (keys.Count == 0) return;
            if (!PulseSeenItemStore.Instance.IsFirstRunForCategory(category)) return;
            PulseSeenItemStore.Instance.BaselineFirstRun(category, keys);
            repaint();
        }

        // ---- opening stories in the reader ----

        private void InitializeStoryOpening()
        {
            // The four story surfaces all lead to OpenStoryById. These handlers are attached
            // without null checks, so the controls must exist when this runs.
            HeroStory.StoryActivated += new EventHandler<string>((s, id) => OpenStoryById(id));
            LatestGrid.StoryActivated += new EventHandler<string>((s, id) => OpenStoryById(id));
            TopStoriesRail.StoryActivated += new EventHandler<string>((s, id) => OpenStoryById(id));
            YourGamesList.RowActivated += new EventHandler<string>((s, id) => OpenStoryById(id));
            // The task from LoadMoreStoriesAsync is discarded.
            LatestGrid.MoreStoriesRequested += new EventHandler((s, e) => LoadMoreStoriesAsync());
            InitializeStoryRefreshButtons();
            TopStoriesRail.ViewAllRequested += new EventHandler((s, e) =>
            {
                try
                {
                    // "View all" on the top-stories rail switches the header filter to the
                    // top-news token.
                    PulseHeader.SelectFilter(TokenTopNews);
                }
                catch
                {
                }
            });
        }

        private void OpenStoryById(string id)
        {
            try
            {
                // Blank ids, and ids whose lookup yields no link, open nothing and record nothing.
                if (string.IsNullOrWhiteSpace(id)) return;
                (string link, string title, string gameName, string source) = FindStory(id);
                if (string.IsNullOrWhiteSpace(link)) return;
                ActivityEvents.RecordPulseArticleOpened(title, link);
                // The reader gets a PulseNewsItem built from the lookup, keeping the original id
                // as ArticleId.
                OpenArticleInReader(new PulseNewsItem
                {
                    ArticleId = id,
                    Headline = title,
                    GameName = gameName,
                    Source = source,
                    Link = link
                });
            }
            catch
            {
            }
        }

        /// <summary>Look a story up by id across the shown surfaces, then the front page
        /// snapshot. Returns (link, title, game name, source), empty strings when not found.</summary>
        private (string Link, string Title, string GameName, string Source) FindStory(string id)
        {
            // Search order is: Latest grid, _extraCards, the shown top stories, the Your Games
            // list, then the snapshot's hero, top stories, your games and latest. The first
            // ordinal id match wins.
            if (LatestGrid.Items != null)
            {
                foreach (PulseStoryCard card in LatestGrid.Items)
                {
                    if (card != null && string.Equals(card.Id, id, StringComparison.Ordinal))
                        return (card.Link ?? string.Empty, card.Title ?? string.Empty, card.ArtTitle ?? string.Empty, card.SourceName ?? string.Empty);
                }
            }

            foreach (PulseStoryCard card in _extraCards)
            {
                if (string.Equals(card.Id, id, StringComparison.Ordinal))
                    return (card.Link ?? string.Empty, card.Title ?? string.Empty, card.ArtTitle ?? string.Empty, card.SourceName ?? string.Empty);
            }

            if (TopStoriesRail != null)
            {
                foreach (PulseTopStory story in TopStoriesRail.ShownStories)
                {
                    if (story != null && string.Equals(story.Id, id, StringComparison.Ordinal))
                        return (story.Link ?? string.Empty, story.Title ?? string.Empty, string.Empty, story.PlatformDisplay ?? string.Empty);
                }
            }

            if (YourGamesList?.Items != null)
            {
                foreach (PulseStoryCard card in YourGamesList.Items)
                {
                    if (card != null && string.Equals(card.Id, id, StringComparison.Ordinal))
                        return (card.Link ?? string.Empty, card.Title ?? string.Empty, card.ArtTitle ?? string.Empty, card.SourceName ?? string.Empty);
                }
            }

            // The snapshot fallback finds stories that are not among the cards currently shown.
            PulseFrontPageSnapshot snapshot = _vm.FrontPage;
            if (snapshot != null)
            {
                if (snapshot.Hero != null && string.Equals(snapshot.Hero.Id, id, StringComparison.Ordinal))
                    return (snapshot.Hero.Link ?? string.Empty, snapshot.Hero.Title ?? string.Empty, snapshot.Hero.ArtTitle ?? string.Empty, snapshot.Hero.BylineName ?? string.Empty);

                foreach (PulseTopStory story in snapshot.TopStories ?? new List<PulseTopStory>())
                {
                    if (string.Equals(story.Id, id, StringComparison.Ordinal))
                        return (story.Link ?? string.Empty, story.Title ?? string.Empty, string.Empty, story.PlatformDisplay ?? string.Empty);
                }

                foreach (PulseStoryCard card in snapshot.YourGames ?? new List<PulseStoryCard>())
                {
                    if (string.Equals(card.Id, id, StringComparison.Ordinal))
                        return (card.Link ?? string.Empty, card.Title ?? string.Empty, card.ArtTitle ?? string.Empty, card.SourceName ?? string.Empty);
                }

                foreach (PulseStoryCard card in snapshot.Latest ?? new List<PulseStoryCard>())
                {
                    if (string.Equals(card.Id, id, StringComparison.Ordinal))
                        return (card.Link ?? string.Empty, card.Title ?? string.Empty, card.ArtTitle ?? string.Empty, card.SourceName ?? string.Empty);
                }
            }

            // All four strings are empty when the id is not found, which makes OpenStoryById stop
            // at its link check.
            return (string.Empty, string.Empty, string.Empty, string.Empty);
        }

        private async Task ExtendTickerAsync()
        {
            try
            {
                PulseFeedClient client = PulseFeedClient.Current;
                if (client == null) return;
                // Up to 60 more wire stories are requested. Without ConfigureAwait(false), the
                // code resumes on the calling context, which is needed to set PulseTicker.Items.
                IReadOnlyList<PulseWireStory> wire = await client.GetMoreStoriesAsync(60);
                if (wire == null || wire.Count == 0) return;
                IReadOnlyList<PulseTickerItem> current = PulseTicker.Items;
                int had = current?.Count ?? 0;
                List<PulseTickerItem> extended = PulseFrontPageMapper.MoreTickerItems(wire, current);
                // The ticker is replaced only when the merge grew the list. For example, with 20
                // items, a merge of 20 changes nothing and a merge of 35 replaces it.
                if (extended.Count > had) PulseTicker.Items = extended;
            }
            catch { }
        }
    }
}
