using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Core;
using EvmeRen.Services.Pulse;
using EvmeRen.Services.Server;
using Microsoft.Web.WebView2.Core;

namespace EvmeRen.Views
{
    // The Pulse front page: tabs, the Top Stories rail and hero, the sales rails and the article reader.
    public partial class PulsePage : UserControl, IPulseClaimBrowser
    {
        /// <summary>
        /// Polls read() until it returns more than before, or until StoryRefreshTimeout passes.
        /// Returns how many were added, or 0 on timeout. The call always takes at least
        /// StoryRefreshMinimumVisible, so the refresh indicator never just blinks.
        /// </summary>
        private static async Task<int> WaitForGrowthAsync(Func<int> read, int before)
        {
            DateTime started = DateTime.UtcNow;
            int added = 0;
            while (DateTime.UtcNow - started < StoryRefreshTimeout)
            {
                // Waiting before the first read gives the refresh time to land.
                // ConfigureAwait(true) keeps read() and the caller on the UI thread.
                await Task.Delay(StoryRefreshPollInterval).ConfigureAwait(true);
                int now = read();
                if (now > before)
                {
                    // Example: before 12 and now 15 gives 3 added. A count that drops or stays the
                    // same is ignored.
                    added = now - before;
                    break;
                }
            }

            // Pads a fast result up to the minimum visible time. Elapsed already covers the
            // polling time, so a timeout adds no extra wait.
            TimeSpan elapsed = DateTime.UtcNow - started;
            if (elapsed < StoryRefreshMinimumVisible)
                await Task.Delay(StoryRefreshMinimumVisible - elapsed).ConfigureAwait(true);
            return added;
        }

        private static string DescribeStoryRefreshResult(int added)
            => added > 0 ? string.Format(Tr("Added {0} new stories"), added)
                                              : Tr("No new stories right now - check back later");
        private void InitializeTabs()
        {
            // The front page is a permanent pinned tab: it can be refreshed, never closed.
            _tabs.Add(new PulseBrowserTab { Id = "__pulse_front_page__", Title = Tr("PULSE"), IsPinned = true, IsActive = true });

            TabStrip.Items = _tabs;
            TabStrip.TabSelected += (s, tab) => SelectTab(tab);
            TabStrip.TabClosed += (s, tab) => CloseTab(tab);
            // The strip holds only the PULSE tab at first, so keep it hidden until another tab
            // opens rather than showing one lone tab floating under the platform header.
            UpdateTabStripVisibility();
        }

        // Repaint only the pinned PULSE tab's title for a live language switch. Every open article
        // tab keeps its own website title, and the new-tab start-page tile is not a tab so it is
        // never touched here.
        private void RepaintPinnedTabTitle()
        {
            try
            {
                var front = _tabs.FirstOrDefault(t => t.IsPinned);
                if (front != null) front.Title = Tr("PULSE");
            }
            catch { }
        }

        // Show the strip only once there is a tab beyond the permanent PULSE front page.
        private void UpdateTabStripVisibility()
        {
            TabStrip.Visibility = _tabs.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        }


        // Opens a link in a brand-new tab - middle-click, ctrl-click and the right-click "open in
        // new tab" entries all land here. If the link is already open somewhere, focus that tab
        // instead of stacking duplicates.
        private void OpenInNewTab(string url, string title)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url)) return;

                // Already open? just switch to that tab rather than making a dupe.
                var existing = _tabs.FirstOrDefault(t => !t.IsPinned &&
                    string.Equals(t.Url, url, StringComparison.OrdinalIgnoreCase));
                // The match ignores URL case, so URLs that differ only in case reuse one tab.
                if (existing != null) { SelectTab(existing); return; }

                // Respect the cap: past it, close the oldest non-pinned tab that isn't the active one.
                while (_tabs.Count >= MaxTabs)
                {
                    // Skip(1) protects the pinned PULSE tab at index 0, and the active tab is
                    // never evicted. If no other tab qualifies, the loop stops and the list may go
                    // past MaxTabs instead of spinning forever.
                    var oldest = _tabs.Skip(1).FirstOrDefault(t => !t.IsActive);
                    if (oldest == null) break;
                    _tabs.Remove(oldest);
                }

                var tab = new PulseBrowserTab
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Url = url,
                    Title = IsUsableTabTitle(title) ? title : LabelForUrl(url)
                };
                _tabs.Add(tab);
                // The strip is shown before SelectTab so the new tab is visible in it while it is
                // chosen.
                UpdateTabStripVisibility();       // a second tab just appeared - reveal the strip
                SelectTab(tab);
            }
            catch { /* opening a tab must never crash Pulse */ }
        }


        // Shows whatever a tab holds: the front page for the pinned Pulse tab, the new-tab start
        // page for a Blank New Tab, the article reader for a real link. Keeps the tab selection,
        // the header mode and the visible surface in step.
        private async void SelectTab(PulseBrowserTab tab)
        {
            // _switchingTab blocks re-entry. If a second select arrives during an awaited switch,
            // it is dropped, not queued.
            if (tab == null || _switchingTab) return;
            _switchingTab = true;
            try
            {
                // Mark only this one active.
                foreach (var t in _tabs) t.IsActive = ReferenceEquals(t, tab);

                if (!tab.IsNewTab) HideNewTabPage();   // the start page (if open) belongs to the new tab only

                if (tab.IsPinned)
                {
                    // Selecting the Pulse tab closes the reader: back to the front page.
                    if (ReaderPanel.Visibility == Visibility.Visible)
                        CloseReader();
                    else
                        ApplyMode(EvmeRen.Controls.Pulse.PulseHeaderMode.FrontPage);
                    // The finally block still clears _switchingTab on this early return.
                    return;
                }

                if (tab.IsNewTab)
                {
                    ShowNewTabPage(tab);
                    return;
                }

                // An article tab: quietly reopen it. No "not connected" scare if offline - only
                // surface an error when the link is actually unreachable.
                _currentArticleUrl = tab.Url;
                // No item is known when reopening from a tab, only its URL. Item-specific UI must
                // handle null.
                _currentArticleItem = null;
                ReaderTitleText.Text = tab.Title;
                SetUrlBoxText(tab.Url);
                UpdateFavoriteStar();
                ShowReaderPanel();
                UpdateBrowserNavState();

                // The reader panel is already showing before this await, so the tab switch feels
                // instant. Navigation waits for WebView2 to be ready.
                await EnsureWebViewInitializedAsync();
                if (_webViewInitialized)
                {
                    // Suppresses background error UI, so reopening a tab offline does not flash a
                    // connection error.
                    NavigateReader(tab.Url);
                }
            }
            catch { /* a failed tab switch must never crash Pulse */ }
            finally { _switchingTab = false; }
        }

        // Closes a tab. Closing the active tab selects a neighbour. The pinned Pulse tab never
        // closes - it can only be refreshed.
        private void CloseTab(PulseBrowserTab tab)
        {
            try
            {
                if (tab == null || tab.IsPinned) return;

                int idx = _tabs.IndexOf(tab);
                // A tab that is no longer in the list, for example one already evicted, is
                // ignored.
                if (idx < 0) return;

                bool wasActive = tab.IsActive;
                _tabs.Remove(tab);
                // Visibility is updated before the neighbour is selected, so the strip hides as
                // soon as only PULSE is left.
                UpdateTabStripVisibility();            // drop back to a lone, hidden PULSE tab if this was the last

                if (!wasActive) return;

                // Move to the previous neighbour, or else the first tab.
                var next = _tabs.ElementAtOrDefault(Math.Max(0, idx - 1)) ?? _tabs.FirstOrDefault();
                // SelectTab returns early if a switch is already in progress, so this selection
                // can be dropped while another switch runs.
                SelectTab(next);                        // re-selects the pinned Pulse tab at worst
            }
            catch { /* closing a tab must never crash Pulse */ }
        }

        // Jump back to the permanent PULSE front-page tab.
        private void SelectFrontPageTab()
        {
            // Assumes the pinned tab is first. InitializeTabs adds it before any other tab, and
            // eviction skips index 0.
            SelectTab(_tabs.FirstOrDefault());
        }


        // Public entry: return to the Pulse front-page tab. Called by the host when the user hits
        // its Pulse nav while the shared Pulse surface is already on screen, so a click still
        // navigates there instead of appearing dead.
        public void ShowFrontPageFromOutside()
        {
            try { SelectFrontPageTab(); } catch { }
        }


        // Closes the active article tab from the reader's X button. Because the reader only opens
        // on top of a tab, closing it closes that tab - so the strip is the single thing to manage.
        private void CloseActiveReaderTab()
        {
            // Only a non-pinned active tab counts. With PULSE active, the X does nothing to the
            // strip.
            var active = _tabs.FirstOrDefault(t => t.IsActive && !t.IsPinned);
            if (active != null) CloseTab(active);
        }

        // Keeps the active tab's URL/title in step as the reader navigates, so the strip always
        // reflects where the tab actually is rather than where it started.
        private void UpdateActiveTab(string url, string title)
        {
            try
            {
                var active = _tabs.FirstOrDefault(t => t.IsActive && !t.IsPinned);
                if (active == null) return;
                // Only re-key the tab when the address actually changed; a title-only update stays put.
                if (!string.IsNullOrWhiteSpace(url) &&
                    !string.Equals(active.Url, url, StringComparison.OrdinalIgnoreCase))
                {
                    active.Url = url;
                    // The label is reset to the host so the old page's title does not sit on the
                    // new address. A usable title below then replaces it.
                    active.Title = LabelForUrl(url);
                }
                if (IsUsableTabTitle(title)) active.Title = title;
            }
            catch { }
        }

        // True for a real page title. Browsers can briefly surface internal URLs such as
        // about:blank while a target is opening - never let those overwrite a tab's label.
        private static bool IsUsableTabTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title)) return false;
            // TrimStart lets " about:blank" also be rejected.
            return !title.TrimStart().StartsWith("about:", StringComparison.OrdinalIgnoreCase);
        }

        // Terse fallback label for a tab whose page has no title yet: the bare host, www. dropped.
        private static string LabelForUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return string.Empty;
            try
            {
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                {
                    var host = uri.Host ?? string.Empty;
                    if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) host = host.Substring(4);
                    if (host.Length > 0) return host;
                }
            }
            catch { }
            // Input that does not parse, or has an empty host, shows the raw URL as the label.
            return url;
        }

        // Called when the user dismisses the reader (B / back / X). The reader was only ever
        // opened on top of a tab, so backing out of it retires that tab and marks the Pulse
        // front-page tab active again.
        private void OnReaderClosedByUser()
        {
            try
            {
                HideNewTabPage();
                var active = _tabs.FirstOrDefault(t => t.IsActive && !t.IsPinned);
                if (active != null)
                {
                    // The tab is removed directly, not through CloseTab, so no neighbour is
                    // selected. The front page becomes active below.
                    _tabs.Remove(active);
                    UpdateTabStripVisibility();
                }
                var front = _tabs.FirstOrDefault();      // the pinned PULSE tab, if present
                // If the list were empty, front would be null and no tab would be marked active.
                foreach (var t in _tabs) t.IsActive = ReferenceEquals(t, front);
            }
            catch { }
        }
        private void InitializeTopSellers()
        {
            TopSellersRail.RowActivated += OnTopSellerRowActivated;
            // Not awaited. LoadTopSellersAsync catches its own failures, so the caller does not
            // wait on the fetch.
            LoadTopSellersAsync();
        }

        // Replaces the seed sales with the API snapshot when it lands.
        private async Task LoadTopSellersAsync()
        {
            try
            {
                var response = await _vm.GetTopSellersAsync();
                // A null response leaves the seed rows and the period text unchanged.
                if (response == null) return;

                TopSellersRail.Items = PulseTopSellersMapper.Rows(response.TopSellers);
                // Shows the period only when both ends are known. A range with one end missing
                // shows no text.
                TopSellersRail.PeriodText = (response.PeriodStartUtc.HasValue && response.PeriodEndUtc.HasValue)
                    ? EvmeRen.Helpers.DateDisplayHelper.Date(response.PeriodStartUtc.Value) + " - " + EvmeRen.Helpers.DateDisplayHelper.Date(response.PeriodEndUtc.Value)
                    : string.Empty;
                // The VGChartz section rides the same snapshot, so it costs no extra fetch.
                ApplyVgChartzFromTopSellers(response.UnitsLeaders ?? response.TopSellers);
            }
            catch { /* a failed sales fetch keeps showing the seed columns */ }
        }

        // A sales row was clicked: open its product page in the Pulse reader, exactly like a
        // news story. A row without a product link is left alone.
        private void OnTopSellerRowActivated(object sender, PulseTopSellerRow row)
        {
            if (row == null || !row.HasProductUrl) return;
            var link = row.ProductUrl;
            // If the rewrite throws, the original product URL is used instead.
            try { link = AffiliateLinkService.Rewrite(link); } catch { }
            NavigateToUrl(link, row.Title ?? string.Empty);
        }


        // Clears any fixed heights on the lead-row columns so each rail sizes to its own content.
        private void PinLeadRowColumnHeights()
        {
            try
            {
                if (LeadYourGamesScroller != null) LeadYourGamesScroller.ClearValue(FrameworkElement.HeightProperty);
                if (HeroStory != null) HeroStory.ClearValue(FrameworkElement.HeightProperty);
                // The stories rail keeps its own measured height (it grows as the expander opens).
                if (TopStoriesRail != null) TopStoriesRail.ClearValue(FrameworkElement.HeightProperty);
                if (TopSellersRail != null) TopSellersRail.ClearValue(FrameworkElement.HeightProperty);
            }
            catch { }
        }

        private void TopStoriesRail_ExpansionHeightChanged(object sender, double extraHeight)
        {
            // Kept as a no-op for the designer's event wiring.
        }


        private void TopStoriesRail_StoryActivated(object sender, string id)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(id)) return;
                // Restart so the user gets a fresh rotation beat instead of having a story swap
                // out moments after they clicked one.
                RestartFeaturedRotation();
                var hero = BuildHeroPreviewForTopStory(id);
                if (hero != null) HeroStory.Story = hero;
            }
            catch { /* never block UI */ }
        }

        // Start the rotation and listen for the rail's "More stories" link.
        private void InitializeTopStoryRotation()
        {
            _featuredRotationTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = FeaturedRotationEvery
            };
            _featuredRotationTimer.Tick += (s, e) => RotateFeaturedTopStory();
            this.IsVisibleChanged += OnFeaturedRotationVisibleChanged;

            // "More stories" sits at the base of the rail, outside ItemsControl - wire it directly.
            try { if (TopStoriesRail != null) TopStoriesRail.MoreStoriesRequested += OnTopStoriesLoadMoreRequested; }
            catch (Exception ex) { CrashLogger.Breadcrumb("Pulse top stories more link (suppressed): " + ex.Message); }
        }

        // Maps wire stories to Top-Stories rows, skipping nulls and duplicate ids.
        private static IReadOnlyList<PulseTopStory> BuildTopStoryRowsFromWire(IReadOnlyList<PulseWireStory> stories)
        {
            var rows = new List<PulseTopStory>();
            if (stories == null || stories.Count == 0) return rows;

            var seen = new HashSet<long>();
            // n counts only rows that are kept, so skipped nulls and duplicates leave no gaps in
            // the 01/02 badges.
            int n = 0;  // index within the list - used by the Top-Stories rail's "01/02/..." badge
            foreach (var p in stories)
            {
                // The first story with a given Id wins; later duplicates are dropped.
                if (p == null || !seen.Add(p.Id)) continue;
                n++;
                // Invariant culture gives a plain digit string, which matches the ordinal Id
                // comparisons in BuildHeroPreviewForTopStory.
                var id = p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
                rows.Add(new PulseTopStory
                {
                    Id = id,
                    Rank = n,
                    Title = p.Title ?? string.Empty,
                    PlatformToken = string.Empty,
                    PlatformDisplay = p.SourceName ?? string.Empty,
                    AgeText = PulseFrontPageMapper.Age(p.PublishedUtc),
                    ReadTimeText = PulseReadTimeFormatter.FormatWireStory(p.ReadMinutes, p.Title, p.Summary),
                    RewardChipText = PulseReadRewardCalculator.ChipText(id),
                    RewardPaysCr = PulseReadRewardCalculator.PaysCr(id),
                    Link = p.Link ?? string.Empty
                });
            }
            return rows;
        }

        // Restarts the featured-story rotation from zero. Called by story clicks so automatic
        // swaps never fire on top of what the user is actively looking at.
        private void RestartFeaturedRotation()
        {
            try
            {
                // Only restarts a timer that is already running. A paused rotation, for example
                // while hidden, stays paused.
                if (_featuredRotationTimer == null || !_featuredRotationTimer.IsEnabled) return;
                _featuredRotationTimer.Stop();
                _featuredRotationTimer.Start();
            }
            catch { }
        }

        // Pick the next story in the Top Stories rail and make it the spotlighted story. The pick is
        // delegated to the rail so both the auto-rotation and hero chevrons share one "next" rule.
        private void RotateFeaturedTopStory()
        {
            try
            {
                // Checking visibility stops a hidden page from advancing the rail unseen.
                if (HeroStory == null || !HeroStory.IsVisible) return;          // user is on a different tab
                if (TopStoriesRail == null || !TopStoriesRail.IsVisible) return;

                var nextId = TopStoriesRail.SelectNextStory();
                if (string.IsNullOrWhiteSpace(nextId)) return;

                var hero = BuildHeroPreviewForTopStory(nextId);
                if (hero != null) HeroStory.Story = hero;
            }
            catch { }
        }
        // Retranslate the already-bound hero chips in place, so the TOP STORY style labels, age
        // and read time track the current language.
        internal void RepaintHeroCardForLanguage()
        {
            try
            {
                var hero = HeroStory;
                if (hero == null) return;
                var story = hero.Story;
                // Only hero cards built from live localized text are retranslated. Their fixed
                // text stays as it is.
                if (story == null || !story.HasLiveLocalizedText) return;

                story.LeadChipLabel = Tr(story.LeadChipToken);
                story.SecondChipLabel = Tr(story.CategoryToken);
                story.AgeText = PulseFrontPageMapper.Age(story.PublishedUtc);
                story.ReadTimeText = PulseReadTimeFormatter.FormatWireStory(
                    story.RawReadMinutes, story.Title, story.Standfirst);
                // Rebinds the named text blocks, because the model properties were changed in
                // place.
                RepaintBoundTextBlocks(hero, nameof(PulseHeroStory.LeadChipLabel),
                    nameof(PulseHeroStory.SecondChipLabel), nameof(PulseHeroStory.AgeText),
                    nameof(PulseHeroStory.ReadTimeText));
            }
            catch { }
        }
        // Build a PulseHeroStory preview from a Top-Stories entry, borrowing extras (category,
        // main card description) from the matching Latest story when one exists. Returning a
        // complete PulseHeroStory means the hero never re-renders mid-transition.
        private PulseHeroStory BuildHeroPreviewForTopStory(string id)
        {
            var snapshot = _vm.FrontPage;
            // The rail's shown list is checked first, then the front-page snapshot, so an id from
            // either one resolves.
            var topStory = (TopStoriesRail?.ShownStories ?? Array.Empty<PulseTopStory>())
                               .FirstOrDefault(t => t != null && string.Equals(t.Id, id, StringComparison.Ordinal))
                         ?? (snapshot?.TopStories ?? Array.Empty<PulseTopStory>())
                               .FirstOrDefault(t => t != null && string.Equals(t.Id, id, StringComparison.Ordinal));
            if (topStory == null) return null;

            // Uses the bound Latest items when present, and otherwise the snapshot.
            var latest = LatestGrid.Items ?? snapshot?.Latest ?? Array.Empty<PulseStoryCard>();
            var match = latest.FirstOrDefault(c => c != null && string.Equals(c.Id, id, StringComparison.Ordinal));

            if (match != null)
            {
                // The description comes from the Latest card's Dek; without one the hero shows
                // the headline only.
                return new PulseHeroStory
                {
                    Id = match.Id,
                    Title = match.Title,
                    Standfirst = match.Dek,
                    ImagePath = match.ImagePath,
                    ArtTitle = match.ArtTitle,
                    ArtIndex = match.ArtIndex,
                    LeadChipLabel = Tr("TOP STORY"),
                    SecondChipLabel = string.IsNullOrWhiteSpace(match.CategoryLabel) ? Tr("Story") : match.CategoryLabel,
                    BylineName = match.SourceName,
                    AgeText = topStory.AgeText,
                    ReadTimeText = !string.IsNullOrWhiteSpace(topStory.ReadTimeText)
                        ? topStory.ReadTimeText
                        : EvmeRen.Helpers.Pulse.PulseReadTimeFormatter.Estimate(match.Title, match.Dek),
                    Link = match.Link,
                    RewardChipText = match.RewardChipText,
                    RewardPaysCr = match.RewardPaysCr,
                    HasLiveLocalizedText = match.HasLiveLocalizedText,
                    LeadChipToken = "TOP STORY",
                    CategoryToken = (match.HasLiveLocalizedText && !string.IsNullOrEmpty(match.CategoryToken))
                        ? match.CategoryToken : "Story",
                    RawReadMinutes = match.RawReadMinutes,
                    PublishedUtc = match.PublishedUtc
                };
            }

            // Worst case - featured story isn't in Latest yet. Synthesise a small "headline-only"
            // preview from the rail entry. Still a complete PulseHeroStory, so no Story.Set race.
            return new PulseHeroStory
            {
                Id = topStory.Id,
                Title = topStory.Title,
                ArtTitle = topStory.Title,
                LeadChipLabel = Tr("TOP STORY"),
                SecondChipLabel = string.IsNullOrWhiteSpace(topStory.PlatformDisplay) ? Tr("Story") : topStory.PlatformDisplay,
                BylineName = topStory.PlatformDisplay,
                AgeText = topStory.AgeText,
                ReadTimeText = !string.IsNullOrWhiteSpace(topStory.ReadTimeText)
                    ? topStory.ReadTimeText
                    : EvmeRen.Helpers.Pulse.PulseReadTimeFormatter.Estimate(topStory.Title),
                Link = topStory.Link,
                RewardChipText = topStory.RewardChipText,
                RewardPaysCr = topStory.RewardPaysCr
            };
        }
        // Copies the current address to the clipboard and flashes the "URL copied" confirmation
        // over the URL bar for about two seconds.
        private void CopyCurrentAddress()
        {
            try
            {
                // Copy whatever is actually in the box. The pill is the confirmation.
                var text = UrlBox?.Text?.Trim() ?? string.Empty;
                // An empty box copies nothing and shows no pill.
                if (string.IsNullOrWhiteSpace(text)) return;

                UrlBox.Focus();
                UrlBox.SelectAll();     // the selection shows what was copied
                if (CopyToClipboard(text)) FlashUrlCopied();
            }
            catch { /* copying must never crash Pulse */ }
        }

        // The clipboard can be locked by another process, so SetDataObject is tried first and
        // SetText is the fallback. Returns false rather than throwing when both fail.
        private static bool CopyToClipboard(string text)
        {
            // The second argument keeps the text on the clipboard after the app exits.
            try { Clipboard.SetDataObject(text, true); return true; }
            catch
            {
                try { Clipboard.SetText(text); return true; }
                catch { return false; }
            }
        }

        // The URL-copied confirmation is a fixed overlay over the URL box (see the header XAML),
        // so the pill sits in the same place regardless of how wide the URL text is, and never
        // pushes the back/forward/etc. controls around.
        private void FlashUrlCopied()
        {
            var pill = UrlCopiedPill;
            if (pill == null) return;
            try
            {
                // Hold the pill visible, then fade it - so the user has time to read it (a short
                // hard blink was easy to miss). ~1.5s on screen, ~0.5s fade.
                var fade = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
                // Key times are absolute: the pill reaches full opacity by 0.15s, holds until
                // 1.6s, and fades to zero by 2.1s.
                fade.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(1.0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.15))));
                fade.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(1.0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.6))));
                fade.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0.0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.1))));
                // BeginAnimation replaces any running fade, so a quick second copy restarts the
                // full timing.
                pill.BeginAnimation(OpacityProperty, fade);
            }
            catch { }
        }

        // Initialize VGChartz live section
        private void InitializeVgChartz()
        {
            TopSellersRail.VgChartzRowActivated += OnVgChartzRowActivated;
        }

        // Map computed rows into the rail. Called from LoadTopSellersAsync after the merchant
        // snapshot lands. The compute engine reads whatever the snapshot has; nothing here fetches.
        private void ApplyVgChartzFromTopSellers(IReadOnlyList<PulseTopSellerEntry> entries)
        {
            try
            {
                var snap = EvmeRen.Services.Server.PulseFeedClient.Current?.TopSellersSnapshot;
                List<PulseTopSellerEntry> combined = null;
                if (snap != null)
                {
                    combined = new List<PulseTopSellerEntry>();
                    // Null halves are skipped. If there is no snapshot at all, the mapper receives
                    // a null combined list.
                    if (snap.TopSellers != null) combined.AddRange(snap.TopSellers);
                    if (snap.UnitsLeaders != null) combined.AddRange(snap.UnitsLeaders);
                }
                TopSellersRail.VgChartzItems = PulseVgChartzMapper.RowsFromTopSellers(entries, combined);
            }
            catch { /* never block UI paint */ }
        }

        // Open the click-through URL in the existing reader WebView2, just like every other
        // PULSE link, so the user stays inside the app instead of firing a new window.
        private void OnVgChartzRowActivated(object sender, PulseVgChartzRow row)
        {
            if (row == null || !row.HasProductUrl) return;
            var link = row.ProductUrl;
            try { link = AffiliateLinkService.Rewrite(link); } catch { }
            NavigateToUrl(link, row.Title ?? string.Empty);
        }
        // Lowers the reader WebView's memory target while the page is hidden and restores it
        // when the page is shown again.
        private void PulsePage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                // Before WebView2 exists there is no core to adjust.
                if (!_webViewInitialized) return;              // handled on first nav instead
                // The WebView stays mounted so back/forward keep operating on the live object;
                // while hidden its memory target drops to Low, and returns to Normal on show.
                var core = ArticleWebView?.CoreWebView2;
                if (core == null) return;
                // Any NewValue that is not a true bool counts as hidden, which sets the target to
                // Low.
                var v = e.NewValue is bool show && show;
                try { core.MemoryUsageTargetLevel = v ? CoreWebView2MemoryUsageTargetLevel.Normal : CoreWebView2MemoryUsageTargetLevel.Low; } catch { }
            }
            catch { }
        }

        /// <summary>
        /// The first caller starts WebView2 setup and every later caller awaits that same task, so
        /// the core is created once. A failed setup stays cached as a faulted task and is not
        /// retried here.
        /// </summary>
        private Task EnsureWebViewInitializedAsync() => _webViewInitTask ??= InitializeWebViewCoreAsync();

    }
}
