using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EvmeRen.Controls;
using EvmeRen.Controls.Pulse;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animations;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;
using EvmeRen.Services;
using EvmeRen.Services.Pulse;
using EvmeRen.Services.Server;
using Microsoft.Web.WebView2.Core;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using LiveChartsCore.SkiaSharpView.WPF;
using Image = System.Windows.Controls.Image;
using PulseStoryCard = EvmeRen.Models.Pulse.PulseStoryCard;

namespace EvmeRen.Views;

/// <summary>
/// The in-app PULSE feed page: the story grids, the side reader, the game
/// sheet and the personalized recommendation row.
/// </summary>
public partial class PulsePage : UserControl, IPulseClaimBrowser
{
    private async Task LoadMoreStoriesAsync()
    {
        // Re-entry guard: a second trigger while a page request is in flight returns at once
        // instead of fetching and appending the same stories twice.
        if (_loadingMoreStories) return;
        _loadingMoreStories = true;
        // Assume the worst: if nothing new can be appended, the rollback below
        // has to cancel the pending expansion of the grid.
        // Every path that actually adds rows confirms it.
        bool confirmed = false;
        try
        {
            var client = PulseFeedClient.Current;
            if (client == null) return;
            // ConfigureAwait(true) resumes on the UI thread, which the grid reads and writes after
            // the await require.
            var wire = await client.GetMoreStoriesAsync(60).ConfigureAwait(true);
            // An empty or missing page returns with confirmed still false, so the finally block
            // cancels the grid's pending expansion rather than leaving it half open.
            if (wire == null || wire.Count == 0) return;
            var fresh = PulseFrontPageMapper.Cards(wire);
            var shown = new List<PulseStoryCard>(LatestGrid.Items ?? new List<PulseStoryCard>());
            var seen = new HashSet<string>(shown.Where(c => c?.Id != null).Select(c => c.Id), StringComparer.Ordinal);
            var added = 0;
            foreach (var c in fresh)
            {
                // Stories already on the grid or repeated within this page are skipped by Id with
                // ordinal comparison; cards without an Id are never added.
                if (c?.Id == null || !seen.Add(c.Id)) continue;
                shown.Add(c);
                _extraCards.Add(c);
                added++;
            }
            if (added == 0) return;
            // Only the grid's own confirmation marks success; if it returns false, the finally
            // block still rolls the expansion back even though the cards were already recorded in
            // _extraCards.
            confirmed = LatestGrid.ConfirmMoreStoriesExpanded(shown);
        }
        catch { /* a failed page request leaves the cards in place */ }
        finally
        {
            // The guard flag is cleared on every exit path, including a throw, so a failed request
            // never blocks later load-more attempts.
            _loadingMoreStories = false;
            // The cancel is wrapped separately so a throw during rollback cannot escape the
            // finally block and replace the original outcome.
            if (!confirmed) { try { LatestGrid.CancelMoreStoriesExpand(); } catch { } }
        }
    }

    /// <summary>Builds a <see cref="PulseSearchResult"/> from a recommendation
    /// row, carrying the deal the row showed, then hands it to the shared
    /// <see cref="GameSheet"/>.</summary>
    private void OpenRecommendationSheet(PulseRecommendation row)
    {
        try
        {
            if (row == null || string.IsNullOrWhiteSpace(row.Title)) return;
            var item = new PulseSearchResult
            {
                Title = row.Title,
                SubLabel = row.StoreDisplay,
                ThumbnailPath = row.ImagePath,
                InitialLetter = row.Title[..1].ToUpperInvariant(),
                Ownership = row.IsOwned ? PulseOwnership.Owned : PulseOwnership.OwnershipUnknown,
                ExternalStore = row.StoreDisplay,
                StoreUrl = row.Url,
                KnownOffer = OfferFor(row),
                LibraryGame = FindLibraryGame(row.NormalizedTitle, string.Empty)
            };
            // Library data overrides the row's platform, cover and ownership, so this must run
            // after the item is built and before the sheet is shown.
            FoldInLibraryGame(item);
            GameSheet.Show(item);
        }
        catch { /* the seam stays silent; the grid remains the floor */ }
    }

    /// <summary>Recommendation row → offer (price doubles as retail). Null when
    /// the row carries no price or no storefront name.</summary>
    private static PulsePriceQuote OfferFor(PulseRecommendation row)
    {
        // Both HasPrice and a PriceCents value are required; a row flagged as priced but carrying
        // no cents gives no offer.
        if (row == null || !row.HasPrice || !row.PriceCents.HasValue) return null;
        var store = (row.StoreDisplay ?? string.Empty).Trim();
        if (store.Length == 0) return null;
        // The row holds a single price, so retail equals price and savings is zero; a 1999-cent
        // row shows 19.99 with no discount.
        return new PulsePriceQuote
        {
            StoreName = store,
            PriceCents = row.PriceCents.Value,
            RetailCents = row.PriceCents.Value,
            SavingsPercent = 0,
            DealUrl = (row.Url ?? string.Empty).Trim(),
            FetchedUtc = DateTime.UtcNow
        };
    }

    private void OpenFreeGameSheet(PulseFreeGameTile tile)
    {
        try
        {
            if (tile == null || string.IsNullOrWhiteSpace(tile.Title)) return;
            var item = new PulseSearchResult
            {
                Title = tile.Title,
                SubLabel = tile.StoreDisplay,
                ThumbnailPath = tile.ImagePath,
                InitialLetter = tile.Title[..1].ToUpperInvariant(),
                Ownership = tile.IsOwned ? PulseOwnership.Owned : PulseOwnership.OwnershipUnknown,
                ExternalStore = tile.StoreDisplay,
                ExternalId = tile.SteamAppId,
                StoreUrl = tile.ClaimUrl,
                IsFreeNow = !tile.IsOwned,
                LibraryGame = FindLibraryGame(tile.NormalizedTitle, tile.SteamAppId)
            };
            FoldInLibraryGame(item);
            GameSheet.Show(item);
        }
        catch { /* seam stays silent */ }
    }

    /// <summary>A game in your library wins the seam: its platform, its cover
    /// and its ownership. Owned games then get their owned copies resolved.</summary>
    private static void FoldInLibraryGame(PulseSearchResult result)
    {
        if (result.LibraryGame != null)
        {
            if (!string.IsNullOrWhiteSpace(result.LibraryGame.Platform))
            {
                result.Platform = result.LibraryGame.Platform;
                result.PlatformDisplay = PlatformDisplayNameConverter.ToDisplayName(result.LibraryGame.Platform);
            }
            if (!string.IsNullOrWhiteSpace(result.LibraryGame.CoverImagePath)) result.ThumbnailPath = result.LibraryGame.CoverImagePath;
            result.Ownership = PulseOwnership.Owned;
        }
        // Reached both when a library match was just folded in and when the source already marked
        // the game owned; anything else keeps no owned copies.
        if (result.Ownership != PulseOwnership.Owned) return;
        // Launcher games + this install's own history.
        var appId = string.Equals(result.ExternalStore, "Steam", StringComparison.OrdinalIgnoreCase)
            ? result.ExternalId : string.Empty;
        result.OwnedCopies = PulseOwnershipResolver.ResolveOwnedCopies(
            result.Title, appId, LiveGames(), LiveHistory());
    }

    /// <summary>Hooks the price-alert event once the page's services are up.</summary>
    private void InitializePriceAlerts()
    {
        // The flag keeps the handler from being attached twice, which would raise two toasts per
        // alert; it is set only after the subscription succeeds, so a missing service allows a
        // later retry.
        if (_priceAlertsHooked) return;
        try
        {
            var applier = App.Services?.GetService<PendingActionsApplier>();
            if (applier == null) return;
            applier.PulsePriceAlert += OnPriceAlert;
            _priceAlertsHooked = true;
        }
        catch { }
    }

    private void OnPriceAlert(JsonElement payload)
    {
        try
        {
            // The alert event can arrive off the UI thread; the call is re-posted to the
            // dispatcher because the toast and window access below need the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnPriceAlert(payload)));
                return;
            }
            var title = Str(payload, "title");
            if (string.IsNullOrWhiteSpace(title)) return;
            var nowCents = Int(payload, "priceCents");
            var prevCents = Int(payload, "previousCents");
            var store = Str(payload, "storeName");
            var url = Str(payload, "dealUrl");
            // A missing or non-integer current price drops the alert; the title check runs first,
            // so an alert needs both.
            if (nowCents == null) return;
            var now = PulseMoney.FromCents(nowCents.Value);
            // The "was" price is shown only when it is strictly higher than the new one; an equal
            // or higher current price shows just the new price.
            var line = prevCents != null && prevCents.Value > nowCents.Value
                ? string.Format(TrFree("Now {0} at {1} - was {2}"), now, store, PulseMoney.FromCents(prevCents.Value))
                : string.Format(TrFree("Now {0} at {1}"), now, store);
            var win = Application.Current?.MainWindow as MainWindow;
            if (win == null) return;
            AchievementToast.ShowActionableToast(
                win.MainContentGrid, "💰", title, line, "#00C853",
                TrFree("PRICE DROP"), () => OpenAlertTarget(title, url, nowCents, store),
                relativeTime: "", groupName: "EVMEREN", unreadCount: 0, category: "Reminders");
        }
        catch { }
    }

    private void OpenAlertTarget(string title, string dealUrl, int? nowCents, string store)
    {
        try
        {
            var normalized = PulseTitleKey.Normalize(title);
            var item = new PulseSearchResult
            {
                Title = title,
                InitialLetter = string.IsNullOrEmpty(title) ? "?" : title[..1].ToUpperInvariant(),
                StoreUrl = dealUrl ?? string.Empty,
                KnownOffer = OfferFor(nowCents, store, dealUrl),
                LibraryGame = FindLibraryGame(normalized, string.Empty)
            };
            if (item.LibraryGame != null)
            {
                item.Ownership = PulseOwnership.Owned;
                item.Platform = item.LibraryGame.Platform ?? string.Empty;
                item.PlatformDisplay = PlatformDisplayNameConverter.ToDisplayName(item.LibraryGame.Platform);
                if (!string.IsNullOrWhiteSpace(item.LibraryGame.CoverImagePath)) item.ThumbnailPath = item.LibraryGame.CoverImagePath;
                // An empty app id is passed because an alert carries no store id; owned copies
                // resolve by title alone.
                item.OwnedCopies = PulseOwnershipResolver.ResolveOwnedCopies(item.Title, string.Empty, LiveGames(), LiveHistory());
            }
            GameSheet.Show(item);
        }
        catch
        {
            // If building or showing the sheet throws, the deal link is opened instead, so a click
            // on the alert still leads somewhere.
            try { if (!string.IsNullOrWhiteSpace(dealUrl)) NavigateToUrl(dealUrl); } catch { }
        }
    }

    /// <summary>
    /// Same rule as the row overload: no price or a blank store gives no offer, and price doubles
    /// as retail with zero savings.
    /// </summary>
    private static PulsePriceQuote OfferFor(int? nowCents, string store, string dealUrl)
    {
        if (nowCents == null) return null;
        var name = (store ?? string.Empty).Trim();
        if (name.Length == 0) return null;
        return new PulsePriceQuote
        {
            StoreName = name,
            PriceCents = nowCents.Value,
            RetailCents = nowCents.Value,
            SavingsPercent = 0,
            DealUrl = (dealUrl ?? string.Empty).Trim(),
            FetchedUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Returns an empty string, never null, for a non-object payload, a missing key or a non-string
    /// value, so callers can test with IsNullOrWhiteSpace.
    /// </summary>
    private static string Str(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object) return string.Empty;
        return el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? string.Empty
            : string.Empty;
    }

    private static int? Int(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        // Values outside the int range, fractions and numeric strings all give null rather than
        // throwing.
        return el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;
    }

    private void ShowReaderPanel()
    {
        // The reader and the game sheet share one overlay column, so the sheet is stashed before
        // the reader shows.
        HideGameSheetForReader();
        // Close affordance up front, even when the panel is already showing.
        HeaderCloseReaderBtn.Visibility = Visibility.Visible;
        // Calling this while the reader is open only re-shows the close button; the slide and
        // loader are not replayed.
        if (ReaderPanel.Visibility == Visibility.Visible) return;

        ReaderPanel.Opacity = 0;
        ApplyMode(EvmeRen.Controls.Pulse.PulseHeaderMode.Browser);
        // The browser stays hidden, though still laid out, until the slide ends, so a half-drawn
        // page never slides in.
        ArticleWebView.Visibility = Visibility.Hidden;

        // Width should be calculated after layout
        ReaderPanel.UpdateLayout();
        // ActualWidth is zero before the first layout pass; 480 is the fallback slide distance in
        // that case.
        var panelWidth = ReaderPanel.ActualWidth > 0 ? ReaderPanel.ActualWidth : 480;

        ShowReaderLoadingState();

        // Set before the slide so CloseReader ignores clicks until the reveal timer or the direct
        // path clears it.
        _readerAnimating = true;
        Motion.SlideIn(ReaderTranslate, ReaderPanel, SlideDirection.Right,
            MotionTokens.Expressive, MotionTokens.Spring(), distance: panelWidth);

        if (Motion.Enabled)
        {
            // DispatcherTimer runs on the UI thread, not the thread pool, so
            // thread-pool starvation can never stall the reveal.
            var slideGuardTimer = new DispatcherTimer { Interval = MotionTokens.Expressive + TimeSpan.FromMilliseconds(60) };
            slideGuardTimer.Tick += (s, _) =>
            {
                slideGuardTimer.Stop();
                // The reveal is left to the pending dark-mode or load handlers when either is
                // waiting, and skipped while the new-tab page shows.
                if (!_pendingDarkReveal && !_pendingLoadReveal && !IsNewTabPageShowing)
                {
                    ArticleWebView.Visibility = Visibility.Visible;
                    // Only hide loader if we are not waiting for an active load to reveal
                    if (!_pendingLoadReveal)
                    {
                        HideReaderLoadingState();
                    }
                }
                // Cleared whether or not the page was revealed, so closing is never blocked
                // forever.
                _readerAnimating = false;
            };
            slideGuardTimer.Start();
        }
        else
        {
            if (!_pendingDarkReveal && !_pendingLoadReveal && !IsNewTabPageShowing)
            {
                ArticleWebView.Visibility = Visibility.Visible;
                // Only hide loader if we are not waiting for an active load to reveal
                if (!_pendingLoadReveal) HideReaderLoadingState();
            }
            _readerAnimating = false;
        }
    }

    private void ShowReaderLoadingState(string urlHint = null)
    {
        try
        {
            if (ReaderLoadingOverlay == null) return;
            ReaderLoadingTitleText.Text = ReaderTitleText?.Text ?? string.Empty;
            ReaderLoadingSourceText.Text = LabelForUrl(!string.IsNullOrWhiteSpace(urlHint) ? urlHint : _currentArticleUrl);
            ReaderLoadingOverlay.Visibility = Visibility.Visible;
            var rotation = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(0.9)))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            // The spinner runs forever; HideReaderLoadingState must clear it with a null
            // animation, or it keeps ticking behind the collapsed overlay.
            ReaderLoadingSpinnerRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, rotation);
        }
        catch { }
    }

    private void HideReaderLoadingState()
    {
        try
        {
            if (ReaderLoadingOverlay == null) return;
            ReaderLoadingSpinnerRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
            ReaderLoadingOverlay.Visibility = Visibility.Collapsed;
        }
        catch { }
    }

    private void CloseReader()
    {
        // The shared flag blocks a close during the open slide, and a second close while the close
        // slide is running.
        if (_readerAnimating) return;
        _readerAnimating = true;
        HeaderCloseReaderBtn.Visibility = Visibility.Collapsed;
        OnReaderClosedByUser();

        _currentArticleUrl = string.Empty;
        _currentArticleItem = null;
        ArticleWebView.Visibility = Visibility.Hidden;

        // A load finishing after close must not reveal the browser or the loader again.
        _pendingLoadReveal = false;
        HideReaderLoadingState();

        // The same 480 fallback as the open path keeps the slide distance symmetric when no layout
        // has happened.
        var panelWidth = ReaderPanel.ActualWidth > 0 ? ReaderPanel.ActualWidth : 480;
        Motion.SlideOut(ReaderTranslate, ReaderPanel, SlideDirection.Right, MotionTokens.Expressive,
            MotionTokens.Decelerate(), () => Motion.Reset(null, ReaderTranslate, ReaderPanel),
            panelWidth);

        if (_webViewInitialized)
        {
            try
            {
                // Blank the page behind the now-closed reader so playback doesn't continue.
                ArticleWebView.CoreWebView2.Navigate("about:blank");
            }
            catch { /* browser may not be ready */ }
        }

        if (Motion.Enabled)
        {
            // The header mode and the stashed sheet come back only after the slide-out finishes,
            // so they do not draw under the moving panel.
            var closeTimer = new DispatcherTimer { Interval = MotionTokens.Expressive };
            closeTimer.Tick += (s, _) =>
            {
                closeTimer.Stop();
                ApplyMode(EvmeRen.Controls.Pulse.PulseHeaderMode.FrontPage);
                RestoreGameSheetIfHidden();
                _readerAnimating = false;
            };
            closeTimer.Start();
        }
        else
        {
            ApplyMode(EvmeRen.Controls.Pulse.PulseHeaderMode.FrontPage);
            RestoreGameSheetIfHidden();
            _readerAnimating = false;
        }
    }

    /// <summary>Reader and GameSheet share one overlay column; opening the
    /// reader over an open sheet hands the column to the reader and remembers
    /// the hide for the close path.</summary>
    private void HideGameSheetForReader()
    {
        if (!GameSheet.IsOpen) return;
        // The flag is set only when a sheet really was open, so closing the reader never revives a
        // sheet the user closed.
        _gameSheetHiddenForReader = true;
        GameSheet.Visibility = Visibility.Collapsed;
    }

    /// <summary>When the reader closes, the stashed sheet comes back focused.</summary>
    private void RestoreGameSheetIfHidden()
    {
        if (!_gameSheetHiddenForReader) return;
        _gameSheetHiddenForReader = false;
        GameSheet.Visibility = Visibility.Visible;
        try { GameSheet.Focus(); } catch { }
    }

    private void ReaderClose_Click(object sender, RoutedEventArgs e) => CloseReader();
    private void HeaderCloseReader_Click(object sender, RoutedEventArgs e) => CloseReader();

    private void ReaderOpenExternal_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_currentArticleUrl))
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_currentArticleUrl) { UseShellExecute = true });
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Subscribes two cheap UI-thread events — a mouse move or a scroll over
    /// the feed — that start <see cref="PrewarmReaderAsync"/> once the user
    /// visibly intends to read, instead of waiting for
    /// <see cref="_readerWarmupTimer"/>.
    /// </summary>
    private void InitializeEarlyReaderPrewarmTriggers()
    {
        try
        {
            if (FrontPageScroll == null) return;
            FrontPageScroll.PreviewMouseMove += OnFrontPageEarlyPrewarmMouseMove;
            FrontPageScroll.ScrollChanged += OnFrontPageEarlyPrewarmScrollChanged;
        }
        catch { }
    }

    private void OnFrontPageEarlyPrewarmMouseMove(object sender, MouseEventArgs e) => TryTriggerEarlyPrewarm();
    private void OnFrontPageEarlyPrewarmScrollChanged(object sender, ScrollChangedEventArgs e) => TryTriggerEarlyPrewarm();

    private void TryTriggerEarlyPrewarm()
    {
        try
        {
            // Triggers only after the first feed render, and only once per page.
            if (_earlyPrewarmTriggered || !_initialFeedRenderDone) return;
            _earlyPrewarmTriggered = true;
            // Unsubscribe so the remaining mouse and scroll events of the
            // session don't keep reaching this handler.
            FrontPageScroll.PreviewMouseMove -= OnFrontPageEarlyPrewarmMouseMove;
            FrontPageScroll.ScrollChanged -= OnFrontPageEarlyPrewarmScrollChanged;
            // The timer is stopped so the same warm-up does not start a second time when it ticks.
            _readerWarmupTimer?.Stop();
            PrewarmReaderAsync();
        }
        catch { }
    }

    // ===================================================================
    //  Read reward gate
    // ===================================================================

    /// <summary>
    /// Hostname of a URL without a leading "www.", lower-cased - the second
    /// half of the stamp/check identity.
    /// </summary>
    private static string HostOf(string url)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(url)) return string.Empty;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return string.Empty;
            var h = u.Host ?? string.Empty;
            if (h.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) h = h.Substring(4);
            return h.ToLowerInvariant();
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Stamps the open story on the active tab, with the host the reward
    /// check later compares against.
    /// </summary>
    private void StampTabForReadReward(string articleId, string sourceName, string link)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(articleId)) return;
            // An article that already earned its reward is never stamped, so it cannot be granted
            // twice.
            if (_vm == null || _vm.HasEarnedReadReward(articleId)) return;
            // Pinned tabs are never stamped or granted; the grant below uses the same pinned and
            // active filter.
            var active = _tabs.FirstOrDefault(t => t.IsActive && !t.IsPinned);
            if (active == null) return;
            active.RewardArticleId = articleId;
            active.RewardSourceName = sourceName ?? string.Empty;
            active.RewardHost = HostOf(link);
        }
        catch { }
    }

    private void OnReaderWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            string msg;
            try { msg = e.TryGetWebMessageAsString() ?? string.Empty; }
            catch { return; }
            // Only an exact, case-sensitive match of the gate message grants; any other page
            // message is ignored.
            if (!string.Equals(msg, ReadGateMessage, StringComparison.Ordinal)) return;
            GrantPendingReadReward();
        }
        catch { /* page context noise */ }
    }

    private void GrantPendingReadReward()
    {
        try
        {
            if (_vm == null) return;
            var active = _tabs.FirstOrDefault(t => t.IsActive && !t.IsPinned);
            if (active == null) return;
            var id = active.RewardArticleId ?? string.Empty;
            if (id.Length == 0) return;

            var pageHost = HostOf(ArticleWebView?.CoreWebView2?.Source);
            // While the tab is still on its first page the host check is skipped; after that the
            // page host must equal the stamped host exactly, and an empty host never passes.
            var hostOk = _tabStillOnFirstPage
                      || (pageHost.Length > 0 && string.Equals(pageHost, active.RewardHost, StringComparison.Ordinal));
            if (!hostOk) return;

            var name = active.RewardSourceName ?? string.Empty;
            // The stamp is cleared before awarding, so a repeated gate message cannot grant the
            // same article again.
            active.RewardArticleId = string.Empty;
            if (_vm.AwardReadReward(id)) PulseReadRewardToast.Show(id, name);
        }
        catch { }
    }

    // ===================================================================
    //  Personalized row + Right Now
    // ===================================================================

    private void InitializeRecommendations()
    {
        // Picks: the row opens the game sheet; wishlist toggles through the
        // view model; dismiss records it in the taste store and rebuilds the row.
        CheckItOut.GameActivated += (s, row) => OpenRecommendationSheet(row);
        CheckItOut.WishlistRequested += (s, row) =>
        {
            if (row == null || string.IsNullOrWhiteSpace(row.Title)) return;
            _vm.ToggleWishlist(row.Title);
        };
        CheckItOut.DismissRequested += (s, row) =>
        {
            if (row == null) return;
            PulseTasteProfileStore.Instance.Dismiss(row.NormalizedTitle);
            RefreshRecommendations();
        };
        DigestStack.GenreActivated += (s, genre) => FilterFeedByGenre(genre);
        // Re-personalizes when the page becomes visible again.
        IsVisibleChanged += (s, _) => { if (IsVisible) RefreshRecommendations(); else ReleaseListsForMono(); };
        PulseCandidateFactsService.Instance.Refreshed += (_, _) =>
        {
            try
            {
                // Refreshed fires on a background task; everything it reaches
                // is UI-thread state. A throw out of this lambda would tear
                // down the process.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { RefreshRecommendations(); RefreshSimilarGames(); }
                    catch { }
                }));
            }
            catch { }
        };
        ApplyPersonalizationLabels();
    }

    /// <summary>Labels the header's first pill FOR YOU when the taste profile
    /// can personalize, LATEST otherwise.</summary>
    private void ApplyPersonalizationLabels()
    {
        try { PulseHeader.SetFirstPillLabel(_vm.CanPersonalize ? TrFree("FOR YOU") : TrFree("LATEST")); }
        catch { }
    }

    /// <summary>List → filtered feed. A pure client-side filter over the
    /// Latest stories the board already holds; games that never made Latest
    /// simply don't show up.</summary>
    private void FilterFeedByGenre(string genre)
    {
        if (string.IsNullOrWhiteSpace(genre)) return;
        try
        {
            var (recent, played) = ReadLibrarySnapshots();
            var titles = new HashSet<string>(StringComparer.Ordinal);
            // Recent and played snapshots are merged; a game in both only adds its title key once.
            foreach (var g in recent.Concat(played))
            {
                if (g == null) continue;
                var parts = PulseTasteProfileService.SplitGenres(g.Genre);
                if (!parts.Any(x => string.Equals(x, genre, StringComparison.OrdinalIgnoreCase))) continue;
                var key = PulseTitleKey.Normalize(g.Name);
                if (key.Length > 0) titles.Add(key);
            }
            // When no library game has the genre, or no story matches below, the grid is left as
            // it was instead of going blank.
            if (titles.Count == 0) return;

            var snap = _vm.FrontPage;
            if (snap == null) return;
            var matching = snap.Latest
                .Where(c => !string.IsNullOrWhiteSpace(c.Id) && StoryTouchesTitles(c.Id, titles))
                .ToList();
            if (matching.Count == 0) return;
            // Replaces the grid's items with only the matching Latest stories.
            LatestGrid.Items = matching;
        }
        catch { }
    }

    /// <summary>True when any of the story's game tags is a title in the
    /// library set. Reads the raw wire story rather than the mapped card,
    /// which doesn't carry the game tags.</summary>
    private bool StoryTouchesTitles(string storyId, HashSet<string> titles)
    {
        try
        {
            var client = PulseFeedClient.Current;
            var snapshot = client?.Snapshot;
            if (snapshot == null) return false;
            foreach (var s in snapshot.Latest.Concat(snapshot.Top))
            {
                // Wire ids are numbers and card ids strings, so the id is formatted with the
                // invariant culture to compare.
                if (s.Id.ToString(CultureInfo.InvariantCulture) != storyId) continue;
                // Stories with no game tags never match.
                return (s.GameTags ?? new List<string>()).Any(titles.Contains);
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Rebuilds the recommendation row from the current taste profile. Each
    /// call takes a new token so late async results of older calls are dropped.
    /// </summary>
    private void RefreshRecommendations()
    {
        // The token is taken before any work; async discovery and widening compare it after their
        // awaits and drop results when a newer refresh has started.
        var token = ++_recommendToken;
        try
        {
            var profile = _vm.TasteProfile;
            // Without enough taste data the row is cleared instead of showing generic picks.
            if (!profile.HasEnoughToPersonalize)
            {
                CheckItOut.HeadingText = string.Empty;
                CheckItOut.Items = new List<PulseRecommendation>();
                return;
            }

            var excluded = BuildExclusions();
            // Each visit picks which played genre leads the row.
            var rotatedGenre = RotatingPlayedGenre(_pulseVisitSeed);
            // A rotated genre switches to async discovery; candidate facts are still requested so
            // later refreshes have data.
            if (rotatedGenre.Length > 0)
            {
                _ = DiscoverRecommendationsAsync(token, profile, excluded, rotatedGenre);
                RequestCandidateFacts(BuildCandidates());
                return;
            }

            var candidates = BuildCandidates();
            var rows = _recommender.Build(candidates, profile, excluded, requireTasteMatch: true);
            var strict = rows.Count > 0;
            // When the strict build, which requires a genre not already covered, finds nothing,
            // the relaxed build runs and strict is false.
            if (!strict) rows = _recommender.Build(candidates, profile, excluded, requireTasteMatch: false);

            CheckItOut.HeadingText = BuildRotatingHeading(profile, strict, rows);
            CheckItOut.Items = rows;
            RequestCandidateFacts(candidates);

            // Widening runs when fewer than 6 rows were found or only the relaxed build filled the
            // row; it starts from 0 in the relaxed case.
            if (rows.Count < 6 || !strict)
                _ = WidenRecommendationsAsync(token, profile, excluded, strict ? rows.Count : 0);
        }
        catch
        {
            // An unguarded throw out of a refresh must never take the process
            // down: show the empty state instead.
            try { CheckItOut.HeadingText = string.Empty; CheckItOut.Items = new List<PulseRecommendation>(); }
            catch { }
        }
    }

    private async Task DiscoverRecommendationsAsync(
        int token,
        PulseTasteProfile profile,
        HashSet<string> excluded,
        string genre)
    {
        try
        {
            var rows = await BuildDiscoveredGenreRowsAsync(genre, _pulseVisitSeed, excluded).ConfigureAwait(true);
            // A newer refresh wins; this stale result is dropped even when it has rows.
            if (token != _recommendToken) return;
            if (rows.Count == 0)
            {
                // With no discovered rows, the deals pool fills the row only when it is empty, so
                // an existing row stays as it is.
                if (CheckItOut.Items == null || CheckItOut.Items.Count == 0) FillRecommendationsFromDealsPool(profile, excluded);
                return;
            }
            CheckItOut.HeadingText = string.Format(
                TrFree("Because you tend to play a lot of {0} games, you may like these"),
                genre);
            CheckItOut.Items = rows;
            RefreshSimilarGames();
        }
        catch { /* discovery silence keeps the current row */ }
    }
} // end partial class PulsePage
