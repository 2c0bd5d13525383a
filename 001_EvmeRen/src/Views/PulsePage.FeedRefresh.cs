using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Controls.Pulse;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Diagnostics;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Services;
using EvmeRen.Services.Server;
using EvmeRen.ViewModels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Views
{
    public partial class PulsePage : System.Windows.Controls.UserControl, EvmeRen.Services.Pulse.IPulseClaimBrowser
    {
        /// <summary>
        /// Fills Check It Out from the deals pool already on the page, excluding what is installed and what
        /// the person has turned away.
        /// </summary>
        private void FillRecommendationsFromDealsPool(
            EvmeRen.Models.Pulse.PulseTasteProfile profile, HashSet<string> excluded)
        {
            try
            {
                var candidates = BuildCandidates();
                // Cheapest path first: anything that matches on genre or maker beats a bare discount, and we
                // paint that instantly before widening.
                var fast = _recommender.Build(candidates, profile, excluded, requireTasteMatch: true);
                // Taste matching is recorded before the fallback runs, so the heading can still
                // say the tiles rest only on a discount.
                bool tasteMatched = fast.Count > 0;
                if (fast.Count == 0)
                    fast = _recommender.Build(candidates, profile, excluded, requireTasteMatch: false);
                // When both passes come back empty, the current items and heading are left
                // untouched rather than cleared.
                if (fast.Count == 0) return;
                CheckItOut.HeadingText = BuildRotatingHeading(profile, tasteMatched, fast);
                CheckItOut.Items = fast;
            }
            catch { }
        }

        /// <summary>
        /// Rotates the Check It Out title with what the page is actually showing, instead of one line forever.
        /// When a game is genuinely similar it earns the obvious credit; when only genre or maker carries the
        /// tile, the line admits it and names the game, so the band stays honest about what it knows.
        /// </summary>
        /// <remarks>
        /// The game's display name is resolved from the library rather than carried as a string of its own:
        /// the normalized key was already in hand.
        /// </remarks>
        private string BuildRotatingHeading(
            EvmeRen.Models.Pulse.PulseTasteProfile profile,
            bool tilesMatchTaste,
            IReadOnlyList<EvmeRen.Models.Pulse.PulseRecommendation> rows)
        {
            bool anyMaker = rows != null && rows.Any(r => r != null && r.MatchedMaker);
            string gameName = string.Empty;
            // The most-played game is named only when at least one shown row matched on maker.
            // Otherwise gameName stays empty and Heading gets no title.
            if (anyMaker && profile.MostPlayed.Count > 0)
            {
                // Reads the library snapshots already taken rather than re-reading the library here.
                var (lib, his) = ReadLibrarySnapshots();
                gameName = ResolveDisplayName(profile.MostPlayed[0], lib, his);
            }

            return EvmeRen.Services.Pulse.PulseRecommendationService.Heading(
                profile, gameName, _pulseVisitSeed, tilesMatchTaste);
        }

        /// <summary>
        /// Asks the always-on facts service to read the full store record for tiles that carry a store id,
        /// on its own thread, so tiles gain the genres and makers they lack.
        /// </summary>
        private static void RequestCandidateFacts(
            IEnumerable<EvmeRen.Services.Pulse.PulseRecommendationService.Candidate> candidates)
        {
            try
            {
                if (candidates == null) return;
                EvmeRen.Services.Pulse.PulseCandidateFactsService.Instance.RequestInBackground(
                    candidates.Where(c => c != null && !string.IsNullOrWhiteSpace(c.SteamAppId))
                              .Select(c => c.SteamAppId));
            }
            catch { }
        }

        /// <summary>
        /// Copies whatever the always-on facts service already knows about this game onto the candidate. Called
        /// at build time so the first paint reflects even partially remembered knowledge, while
        /// RequestCandidateFacts then fills in the rest as new reads land.
        /// </summary>
        private static void ApplyKnownFacts(
            EvmeRen.Services.Pulse.PulseRecommendationService.Candidate candidate, string steamAppId)
        {
            try
            {
                // SteamAppId is written before the lookup, so a candidate keeps its id even when
                // no facts are known yet. A null id becomes an empty string, which
                // RequestCandidateFacts then skips.
                candidate.SteamAppId = steamAppId ?? string.Empty;
                var facts = EvmeRen.Services.Pulse.PulseCandidateFactsService.Instance.TryGet(steamAppId);
                // When there are no facts, any genres and makers the candidate already had are
                // kept, not wiped.
                if (facts == null) return;
                // New lists are built from the facts, so later edits to a candidate's genres or
                // makers do not change the lists the facts service holds.
                candidate.Genres = new List<string>(facts.Genres);
                candidate.Makers = new List<string>(facts.Makers);
            }
            catch { }
        }

        /// <summary>Finds the original-cased title for a normalized key, so the line names the game properly.</summary>
        private static string ResolveDisplayName(
            string normalizedTitle, IReadOnlyList<GameData> library, IReadOnlyList<GameData> history)
        {
            if (string.IsNullOrWhiteSpace(normalizedTitle)) return string.Empty;
            foreach (var g in library.Concat(history))
            {
                if (g == null) continue;
                // Each title is normalized the same way the key was, so the first game whose
                // normalized name matches wins. The library is searched before the history.
                if (EvmeRen.Helpers.Pulse.PulseTitleKey.Normalize(g.Name) == normalizedTitle)
                    return g.Name ?? string.Empty;
            }

            // An empty string means no library or history game matched the key.
            return string.Empty;
        }

        /// <summary>
        /// Second pass over the full deals and free-games pool. The tiles already on the page are real, but a
        /// declared taste only shows a tile when it recognizes one of the few the rails carry. Reading the
        /// whole pool finds a match far more often, and the replacement arrives quietly rather than
        /// leaving a generic pick on screen.
        /// </summary>
        private async System.Threading.Tasks.Task WidenRecommendationsAsync(
            int token,
            EvmeRen.Models.Pulse.PulseTasteProfile profile,
            HashSet<string> excluded,
            int fastPassCount)
        {
            try
            {
                var wide = await BuildWideCandidatesAsync().ConfigureAwait(true);
                // The token is compared after the await. If a newer recommendation pass has moved
                // _recommendToken on in the meantime, this result is stale and is dropped rather
                // than painted over the newer one.
                if (wide.Count == 0 || token != _recommendToken) return;

                var rows = _recommender.Build(wide, profile, excluded, requireTasteMatch: true);
                bool tasteMatched = rows.Count > 0;
                if (!tasteMatched) rows = _recommender.Build(wide, profile, excluded, requireTasteMatch: false);
                // With no taste match, the untargeted wide result replaces the tiles only when it
                // has more rows than the fast pass painted. For example, a fast pass of 4 and a
                // wide result of 4 leaves the screen as it is, so a generic pick is not swapped
                // for another generic pick.
                if (!tasteMatched && rows.Count <= fastPassCount) return;

                CheckItOut.HeadingText = BuildRotatingHeading(profile, tasteMatched, rows);
                CheckItOut.Items = rows;
                // Facts are requested only after painting. Reads that land later reach the next
                // build through ApplyKnownFacts and the cache refresh, not this one.
                RequestCandidateFacts(wide);
            }
            catch { }
        }

        /// <summary>
        /// Builds the candidate list from the full pool rather than the rail subsets.
        /// </summary>
        /// <remarks>
        /// Scoring against the whole pool instead of the few rail tiles lets a result that exists anywhere
        /// in the feed score here.
        /// </remarks>
        private async System.Threading.Tasks.Task<List<EvmeRen.Services.Pulse.PulseRecommendationService.Candidate>> BuildWideCandidatesAsync()
        {
            // A cached pool is reused while it is younger than WideCandidatesTtl. Only non-empty
            // lists are ever stored, so a cache hit always has candidates.
            if (_wideCandidatesCache != null &&
                DateTime.UtcNow - _wideCandidatesFetchedUtc < WideCandidatesTtl)
            {
                // Re-apply whatever the always-on facts service has learned since the cache was built.
                foreach (var cached in _wideCandidatesCache)
                    if (cached != null) ApplyKnownFacts(cached, cached.SteamAppId);
                return _wideCandidatesCache;
            }

            var list = new List<EvmeRen.Services.Pulse.PulseRecommendationService.Candidate>();
            try
            {
                var (ownershipLibrary, ownershipHistory) = ReadLibrarySnapshots();

                var ownership = new EvmeRen.Services.Pulse.PulseOwnershipMatcher();
                ownership.Load(ownershipLibrary, ownershipHistory);

                var deals = await _vm.GetAllDealsAsync().ConfigureAwait(true);
                foreach (var d in deals ?? System.Array.Empty<EvmeRen.Models.Pulse.PulseDeal>())
                {
                    if (d == null || string.IsNullOrWhiteSpace(d.Title)) continue;
                    // Ownership is matched against the local library and history as well as the
                    // feed's own OwnedByYou flag, so the chip can show even when the feed does not
                    // mark the game as owned.
                    var owned = ownership.Check(d.Title, d.SteamAppId, d.OwnedByYou);
                    var wideDeal = new EvmeRen.Services.Pulse.PulseRecommendationService.Candidate
                    {
                        Title = d.Title,
                        NormalizedTitle = d.NormalizedTitle,
                        SavingsPercent = Math.Clamp(d.SavingsPercent, 0, 100),
                        IsFree = d.SalePriceCents <= 0,
                        PriceCents = d.SalePriceCents,
                        Url = d.DealUrl,
                        StoreDisplay = d.StoreName,
                        ImagePath = d.ThumbUrl ?? string.Empty,
                        IsOwned = owned.Owned,
                        OwnedChipText = owned.Owned
                            ? EvmeRen.Services.Pulse.PulseOwnershipMatcher.OwnedChipText(owned.PlatformToken)
                            : string.Empty
                    };
                    ApplyKnownFacts(wideDeal, d.SteamAppId);
                    list.Add(wideDeal);
                }

                var free = await _vm.GetAllFreeGamesAsync().ConfigureAwait(true);
                foreach (var f in free ?? System.Array.Empty<EvmeRen.Models.Pulse.PulseFreeGame>())
                {
                    if (f == null || string.IsNullOrWhiteSpace(f.Title)) continue;
                    var owned = ownership.Check(f.Title, f.SteamAppId, f.OwnedByYou);
                    var wideFree = new EvmeRen.Services.Pulse.PulseRecommendationService.Candidate
                    {
                        Title = f.Title,
                        NormalizedTitle = f.NormalizedTitle,
                        IsFree = true,
                        PriceCents = 0,
                        Url = f.Url,
                        StoreDisplay = f.Store,
                        ImagePath = f.ImageUrl ?? string.Empty,
                        IsOwned = owned.Owned,
                        OwnedChipText = owned.Owned
                            ? EvmeRen.Services.Pulse.PulseOwnershipMatcher.OwnedChipText(owned.PlatformToken)
                            : string.Empty
                    };
                    ApplyKnownFacts(wideFree, f.SteamAppId);
                    list.Add(wideFree);
                }
            }
            catch { }

            // An empty pool, whether from a failed read or an empty feed, is not cached, so the
            // next call tries the network again instead of serving nothing until the TTL runs out.
            if (list.Count > 0)
            {
                _wideCandidatesCache = list;
                _wideCandidatesFetchedUtc = DateTime.UtcNow;
            }

            return list;
        }

        /// <summary>
        /// Builds the owned set for Check It Out from the two lists this app already keeps: games it
        /// knows the person has installed, and games it knows the person has recorded a play of. Both are
        /// matched against the full normalized title. Dismissed titles are folded in here too, so a box
        /// dismissed on the Recommended tab never comes back.
        /// </summary>
        private HashSet<string> BuildExclusions()
        {
            // Ordinal comparison means a title is excluded only when its normalized key matches
            // exactly, so every key must come from PulseTitleKey.Normalize.
            var set = new HashSet<string>(StringComparer.Ordinal);

            var (lib, his) = ReadLibrarySnapshots();
            foreach (var g in lib.Concat(his))
            {
                if (g == null) continue;
                string key = EvmeRen.Helpers.Pulse.PulseTitleKey.Normalize(g.Name);
                // Games whose names normalize to nothing are skipped, so an untitled entry cannot
                // exclude anything.
                if (key.Length > 0) set.Add(key);
            }

            // Dismissed entries are added as they are stored, without normalizing them here.
            foreach (var d in EvmeRen.Services.Pulse.PulseTasteProfileStore.Instance.Dismissed)
                if (!string.IsNullOrWhiteSpace(d)) set.Add(d);
            return set;
        }

        /// <summary>
        /// What the first Check It Out pass has on hand: the two tile rows already built for the page.
        /// Everything here arrived with the server snapshot, so this pass needs no network at all.
        /// </summary>
        private List<EvmeRen.Services.Pulse.PulseRecommendationService.Candidate> BuildCandidates()
        {
            var list = new List<EvmeRen.Services.Pulse.PulseRecommendationService.Candidate>();
            var fp = _vm.FrontPage;
            if (fp == null) return list;

            foreach (var d in fp.Deals ?? new List<EvmeRen.Models.Pulse.PulseDealTile>())
            {
                if (d == null) continue;
                var discount = PercentFromBadge(d.DiscountText);
                // "FREE" is the one non-numeric badge, so the free case is recognized by its text.
                bool isFree = string.Equals(d.DiscountText, TrFree("FREE"), StringComparison.OrdinalIgnoreCase);
                var dealCandidate = new EvmeRen.Services.Pulse.PulseRecommendationService.Candidate
                {
                    Title = d.Title,
                    NormalizedTitle = d.NormalizedTitle,
                    SavingsPercent = discount,
                    IsFree = isFree,
                    PriceCents = d.SalePriceCents,
                    Url = d.DealUrl,
                    StoreDisplay = d.StoreDisplay,
                    ImagePath = d.ImagePath,
                    IsOwned = d.IsOwned,
                    OwnedChipText = d.OwnedChipText
                };
                ApplyKnownFacts(dealCandidate, d.SteamAppId);
                list.Add(dealCandidate);
            }

            foreach (var f in fp.FreeGames ?? new List<EvmeRen.Models.Pulse.PulseFreeGameTile>())
            {
                if (f == null) continue;
                var freeCandidate = new EvmeRen.Services.Pulse.PulseRecommendationService.Candidate
                {
                    Title = f.Title,
                    NormalizedTitle = f.NormalizedTitle,
                    IsFree = true,
                    PriceCents = 0,
                    Url = f.ClaimUrl,
                    StoreDisplay = f.StoreDisplay,
                    ImagePath = f.ImagePath,
                    IsOwned = f.IsOwned,
                    OwnedChipText = f.OwnedChipText
                };
                ApplyKnownFacts(freeCandidate, f.SteamAppId);
                list.Add(freeCandidate);
            }

            return list;
        }

        /// <summary>Pulls the digits out of a badge like "65% OFF" - used only for ranking.</summary>
        private static int PercentFromBadge(string badge)
        {
            if (string.IsNullOrWhiteSpace(badge)) return 0;
            // Every digit in the badge is joined into one number. "65% OFF" gives 65, while a
            // badge with two numbers, such as "1 of 2", gives 12.
            string digits = new string(badge.Where(char.IsDigit).ToArray());
            // An out-of-range value is clamped, so "150%" ranks as 100. Too many digits to fit an
            // int makes TryParse fail and gives 0.
            return digits.Length > 0 && int.TryParse(digits, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int n)
                ? Math.Clamp(n, 0, 100) : 0;
        }

        /// <summary>
        /// "Check for new stories" - the Pulse stand-in for the library refresh the other pages carry. It checks
        /// the library's games for new stories, then rebuilds the page the same way a server update does.
        /// </summary>
        private async void CheckStories_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The flag and the button are deliberately the same authority: a check already in flight
            // means this press does nothing.
            if (_vm.IsCheckingForStories) return;
            var games = CollectLibraryGames();

            SetCheckButtonBusy(true);
            // -1 means the check did not produce a count. ReportCheckResult stays silent for it,
            // so a failed check shows no message.
            int added = -1;
            try
            {
                added = await _vm.CheckForNewStoriesAsync(games);
                await LoadAndRenderAsync();
            }
            catch { /* never let the check wedge the page */ }
            finally
            {
                SetCheckButtonBusy(false);
            }

            // This runs after finally has released the button, so the message appears only once
            // the button is back.
            ReportCheckResult(added, userInitiated: true);
        }

        /// <summary>
        /// Once when Pulse opens (throttled by the ViewModel): without this the page showed whatever happened
        /// to be on disk and only checked after the person pressed the button.
        /// </summary>
        private async System.Threading.Tasks.Task MaybeAutoCheckForNewStoriesAsync()
        {
            try
            {
                if (!_vm.ShouldAutoCheck() || _vm.IsCheckingForStories) return;
                var games = CollectLibraryGames();
                // With an empty library there is nothing to check, so the button is never flashed
                // busy on open.
                if (games.Count == 0) return;

                SetCheckButtonBusy(true);
                int added;
                try
                {
                    added = await _vm.CheckForNewStoriesAsync(games);
                    await LoadAndRenderAsync();
                }
                finally
                {
                    SetCheckButtonBusy(false);
                }

                // added is reported only when both awaits finished. An exception jumps past this
                // to the outer catch, so no message is shown.
                ReportCheckResult(added, userInitiated: false);
            }
            catch { /* never block opening Pulse on a read check */ }
        }

        private List<EvmeRen.Models.GameData> CollectLibraryGames()
        {
            var games = new List<EvmeRen.Models.GameData>();
            try
            {
                var mw = System.Windows.Application.Current.MainWindow as MainWindow;
                var mvm = mw?.ViewModel;
                if (mvm?.Games != null) games.AddRange(mvm.Games);
            }
            catch { }

            return games;
        }

        /// <summary>Reference-counted so an overlapping check cannot re-enable the button under the one still running.</summary>
        private void SetCheckButtonBusy(bool busy)
        {
            try
            {
                // The count never drops below zero. For example, two overlapping checks give a
                // depth of 2, and when the first one ends the depth is 1, so the button stays
                // disabled until the second one ends too.
                if (busy) _checkBusyDepth++;
                else if (_checkBusyDepth > 0) _checkBusyDepth--;

                if (CheckStoriesBtn != null) CheckStoriesBtn.IsEnabled = _checkBusyDepth <= 0;
                // Repaint every time, not only on the outermost busy transition; repainting an
                // already-correct string is harmless.
                RepaintCheckButtonText();
            }
            catch { }
        }

        private void RepaintCheckButtonText()
        {
            try
            {
                if (CheckStoriesText == null) return;
                CheckStoriesText.Text = _checkBusyDepth > 0
                    ? Tr("CHECKING...")
                    : Tr("CHECK FOR NEW STORIES");
            }
            catch { }
        }

        private void ReportCheckResult(int added, bool userInitiated)
        {
            try
            {
                // A negative count means the check failed or never ran, and nothing is said.
                if (added < 0) return;
                // A silent background check should not toast "no news". Only speak when something actually
                // arrived (or when the person asked and is waiting for an answer).
                if (added == 0 && !userInitiated) return;
                var msg = added > 0
                    ? string.Format(Tr("Added {0} new stories to Pulse"), added)
                    : Tr("No new stories right now - check back later");
                (System.Windows.Application.Current.MainWindow as MainWindow)?.ShowNotificationText(msg);
            }
            catch { }
        }

        /// <summary>
        /// Subscribes to the feed client's snapshot changes and sets up the timer that paces the page's
        /// refresh against it.
        /// </summary>
        private void InitializeFeed()
        {
            var client = PulseFeedClient.Current;
            // _feedHooked stops a second InitializeFeed from subscribing twice, which would
            // rebuild the page twice for every snapshot.
            if (client != null && !_feedHooked)
            {
                client.SnapshotChanged += OnFeedSnapshotChanged;
                _feedHooked = true;
            }

            // The timer is only created here. StartFeedRefresh starts it and StopFeedRefresh stops
            // it as visibility changes.
            _feedTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = RefreshEvery
            };
            // The returned task is discarded. RefreshFeedFromServerAsync catches everything, so no
            // fault escapes onto the dispatcher.
            _feedTimer.Tick += (s, e) => RefreshFeedFromServerAsync();
            IsVisibleChanged += OnFeedRefreshVisibleChanged;
        }

        /// <summary>
        /// A fresh snapshot rebuilds the front page from the local cache, keeping the scroll position.
        /// The free-games refresh is passed false so it does not force a fresh pull.
        /// </summary>
        private void OnFeedSnapshotChanged(object sender, EventArgs e)
        {
            try
            {
                // SnapshotChanged may fire on a background thread. The handler re-posts itself to
                // the UI thread before touching any controls.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new Action(() => OnFeedSnapshotChanged(sender, e)));
                    return;
                }

                // During a page refresh the snapshot is skipped, so the two rebuilds do not
                // interleave.
                if (_isRefreshing) return;

                // The offset is read before the rebuild. It is restored at Render priority, after
                // layout has measured the new content, because scrolling earlier would clamp
                // against the old height.
                double offset = FrontPageScroll.VerticalOffset;

                _vm.LoadFrontPage();
                RefreshRecommendations();
                ApplyPersonalizationLabels();
                RefreshFreeGamesFromAllSources(false);

                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
                    new Action(() =>
                    {
                        try { FrontPageScroll.ScrollToVerticalOffset(offset); }
                        catch { /* best effort */ }
                    }));
            }
            catch { }
        }

        /// <summary>
        /// Asks the feed client to pull the latest snapshot, for the timer that keeps the page current on its own.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshFeedFromServerAsync()
        {
            try
            {
                var client = PulseFeedClient.Current;
                if (client == null) return;
                // Plain refresh, not the forcing server refresh: this timer runs constantly while the person is
                // on the page.
                await client.RefreshAsync();
            }
            catch
            {
                // Only here so the UI thread can never be handed a fault.
            }
        }

        /// <summary>
        /// Starts the refresh timer when Pulse comes into view, and pulls at once unless the last snapshot
        /// is recent enough.
        /// </summary>
        private void StartFeedRefresh()
        {
            _feedTimer?.Start();

            var client = PulseFeedClient.Current;
            if (client == null) return;

            // Skip the immediate pull only when the snapshot arrived within the floor's window.
            var current = client.Snapshot;
            // An immediate pull is skipped only when a snapshot exists and arrived within
            // ArrivalRefreshFloor. A missing snapshot always triggers one.
            bool haveRecent = current != null && DateTime.UtcNow - current.ReceivedUtc < ArrivalRefreshFloor;
            if (!haveRecent) _ = RefreshFeedFromServerAsync();
        }

        /// <summary>
        /// Stops pulling once someone is looking away at something else.
        ///
        /// A snapshot that lands while the page is hidden still takes effect, because the subscription above
        /// fires regardless of visibility - this only stops the page from going looking for new ones on a
        /// clock for a window no one can see.
        /// </summary>
        private void StopFeedRefresh()
        {
            _feedTimer?.Stop();
        }

        public bool IsRefreshingEverything => _refreshingEverything;

        /// <summary>
        /// Stops the in-flight whole-Pulse refresh. Cancelling stops the remaining steps, so the run does not
        /// go on past the point it stops mattering.
        /// </summary>
        public void CancelRefreshEverything()
        {
            try { _refreshEverythingCts?.Cancel(); } catch { }
        }

        public async System.Threading.Tasks.Task RefreshEverythingAsync()
        {
            // A second call while a run is in progress returns at once, without touching the
            // plate, the spin or the button.
            if (_refreshingEverything) return;
            _refreshingEverything = true;

            // Registered up front so a navigate-away during the first await can cancel every round.
            System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();
            _refreshEverythingCts = cts;

            // The whole-Pulse refresh wants the same top-bar spin "Refresh Library" gets. Raised here and
            // lowered in finally, so no path can strand it spinning.
            bool spinOwned = RaiseNavbarSpin();
            double offset = 0;
            try { offset = FrontPageScroll?.VerticalOffset ?? 0; } catch { }

            SetCheckButtonBusy(true);

            // One plan for the whole run, weighted to where the time goes. The feed and the store pass are the
            // slow ones, so they get the wide bands; the steps in between still announce themselves so the
            // plate names what is rendering.
            var plate = BeginRefreshPlate(35, 20, 10, 25, 10);

            try
            {
                // 1. ITAD coupons + our feed + the deep story pool.
                PlateStep(plate, 0, "IsThereAnyDeal", Tr("Top stories, deals and coupons"));
                try
                {
                    var client = PulseFeedClient.Current;
                    if (client != null)
                    {
                        // Ask the server to rebuild, then pull the snapshot carrying whatever that build found.
                        await client.RequestServerRefreshAsync();
                        await client.RefreshAsync();
                        var deep = await client.GetMoreStoriesAsync(180);
                        // An empty or null deep pool keeps the previous DeepStoryPool instead of
                        // blanking it.
                        if (deep != null && deep.Count > 0)
                            _vm.DeepStoryPool = deep;
                    }
                }
                catch { /* store refresh is best-effort */ }

                // Move the rails on now the deeper pool has landed, so step 2 sees the new slice.
                AdvanceRotations();

                // 2. Storyline - whether a news item advances a game this person plays.
                PlateStep(plate, 1, string.Empty, Tr("News about the games you play"));
                try
                {
                    var games = CollectLibraryGames();
                    // The stories step is skipped while another story check is already running,
                    // which avoids two concurrent CheckForNewStoriesAsync calls.
                    if (games != null && games.Count > 0 && !_vm.IsCheckingForStories)
                        await _vm.CheckForNewStoriesAsync(games);
                }
                catch { /* never block the page rebuild on one check */ }

                PlateStep(plate, 2, string.Empty, Tr("Building your front page"));
                try { _vm.LoadFrontPage(); } catch { }
                try { await LoadAndRenderAsync(); } catch { }

                // Navigating away cancels the run before the remaining steps.
                if (cts.IsCancellationRequested) return;

                // 3. Download & install section - free games fetched fresh from every source.
                PlateStep(plate, 3, "Steam", Tr("Games that are free right now"));
                try { await RefreshFreeGamesFromAllSourcesAsync(true); }
                catch { /* best effort */ }

                if (cts.IsCancellationRequested) return;

                // 4. Personalized recommendations - most match-like, else biggest deal.
                PlateStep(plate, 4, string.Empty, Tr("Picking games you might like"));
                try { RefreshRecommendations(); } catch { }
                // The similar-games rails are rebuilt too, so the whole-page refresh covers them.
                try { RefreshSimilarGames(); } catch { }
                try { ApplyPersonalizationLabels(); } catch { }
            }
            finally
            {
                // Teardown runs on every path, including cancellation and exceptions. The plate,
                // the button count and the spin are each released exactly once.
                EndRefreshPlate(plate);
                SetCheckButtonBusy(false);
                LowerNavbarSpin(spinOwned);
                _refreshEverythingCts = null;
                try { cts.Dispose(); } catch { }
                // The guard is cleared after the rest of the teardown, so a new run cannot start
                // while this one is still releasing the plate and spin.
                _refreshingEverything = false;

                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
                    new Action(() =>
                    {
                        try { FrontPageScroll?.ScrollToVerticalOffset(offset); }
                        catch { }
                    }));
            }
        }

        /// <summary>
        /// Moves the quick rotations on for a manual refresh, so each press shows news that was not on
        /// screen before: stories advance 6 at a time, top stories by a full tab row, and both visit seeds
        /// reroll.
        ///
        /// Caller has to re-run <c>LoadFrontPage</c> afterwards to actually repaint with the new slice.
        /// </summary>
        private void AdvanceRotations()
        {
            try
            {
                _vm.StoryRotationOffset += 6;
                // Top stories move on by MaxTabs so a whole row of tabs is replaced, while the
                // general stories move on by 6.
                _vm.TopStoryRotationOffset += MaxTabs;
                _pulseVisitSeed = Random.Shared.Next();
                _similarGamesVisitSeed = Random.Shared.Next();
            }
            catch { /* best effort */ }
        }

        /// <summary>
        /// Refreshes Pulse when new games have been added to the library. Only refreshes while Pulse is the
        /// visible page so an off-screen add does not kick a network pass; the next visit picks it up via
        /// LoadAndRenderAsync.
        /// </summary>
        public void OnLibraryGamesAdded()
        {
            try
            {
                // Nothing is done while Pulse is hidden. An add made then is picked up by the next
                // visit's load, not by a network pass.
                if (!IsVisible) return;
                // One Refresh covers a library add too: it does the free-games pull, the rebuild that
                // brings the new game in, and re-places both rails, all under one progress plan.
                _ = RefreshEverythingAsync();
            }
            catch { }
        }

        /// <summary>
        /// Prepares the whole-Pulse refresh's progress plan and brings the plate up, or reports that another
        /// owner is already driving it. A refresh the navigation safety valve started keeps ownership, so this
        /// refuses the plate then (Owned false) and <see cref="EndRefreshPlate"/> leaves it alone - the two
        /// must never both move the plates.
        /// </summary>
        private PulseRefreshPlate BeginRefreshPlate(params double[] stepWeights)
        {
            try
            {
                var mw = System.Windows.Application.Current?.MainWindow as MainWindow;
                if (mw == null || mw.ViewModel == null) return new PulseRefreshPlate(null, null, false);
                // When the navigation-triggered run owns the plate, this run gets Owned false.
                // Every PlateStep and EndRefreshPlate then does nothing.
                if (mw.IsRefreshPlateOwnedByRun) return new PulseRefreshPlate(mw, null, false);

                var plan = mw.ViewModel.BeginRefreshProgress(stepWeights);
                mw.ViewModel.IsRefreshStatusVisible = true;
                return new PulseRefreshPlate(mw, plan, true);
            }
            catch { return new PulseRefreshPlate(null, null, false); }
        }

        /// <summary>
        /// Phases the plate to step <paramref name="index"/> and announces its source. A step whose
        /// <paramref name="brand"/> is a platform token shows that platform's status; any other brand is
        /// shown as text. No-op unless this run owns the plates.
        /// </summary>
        private static void PlateStep(PulseRefreshPlate plate, int index, string brand, string detail)
        {
            try
            {
                if (plate == null || !plate.Owned) return;
                var vm = plate.Window?.ViewModel;
                if (vm == null) return;

                plate.Plan?.Phase(index);
                // An empty brand never counts as a platform token, so steps with no source go to
                // SetRefreshStatusBrand.
                if (brand.Length > 0 && IsPlatformToken(brand))
                    vm.SetRefreshStatus(brand, detail);
                else
                    vm.SetRefreshStatusBrand(brand, detail);
            }
            catch { }
        }

        /// <summary>
        /// Finishes the plan, shows DONE, and lets the plate hold briefly before fading. Leaves a plate it
        /// does not own alone, for the same reason as <see cref="BeginRefreshPlate"/>.
        /// </summary>
        private void EndRefreshPlate(PulseRefreshPlate plate)
        {
            try
            {
                if (plate == null || !plate.Owned) return;
                var window = plate.Window;
                var vm = window?.ViewModel;
                if (vm == null) return;

                plate.Plan?.Complete();
                vm.SetRefreshStatusBrand(string.Empty, Tr("Pulse is up to date"));

                // The DONE state stays on screen long enough to read, then the plate drops so the page is
                // not left wearing its own status for ever.
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = PlateHoldAtFinish };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    // Ownership is checked again when the hold ends, because another run may have
                    // taken the plate during the hold. If it has, the plate is left visible for
                    // that run.
                    try { if (window != null && !window.IsRefreshPlateOwnedByRun) vm.IsRefreshStatusVisible = false; }
                    catch { }
                };
                timer.Start();
            }
            catch { }
        }

        private static bool IsPlatformToken(string brand)
        {
            foreach (var t in PlatformTokens)
                if (string.Equals(t, brand, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Raises the top-bar refresh spin for the Refresh-everything run, unless "Refresh Library" already
        /// owns it - LowerNavbarSpin's paired teardown would otherwise cut the library run's spin short.
        /// Returns whether this run owns the teardown.
        /// </summary>
        private static bool RaiseNavbarSpin()
        {
            try
            {
                var mw = System.Windows.Application.Current?.MainWindow as MainWindow;
                if (mw == null || mw.ViewModel == null) return false;
                // If "Refresh Library" is already spinning, this run returns false and so never
                // lowers the spin that run owns.
                if (mw.ViewModel.IsLibraryRefreshing) return false;
                mw.ViewModel.IsLibraryRefreshing = true;
                mw.ApplyPulseRefreshButtonLabel(true);
                return true;
            }
            catch { return false; }
        }

        /// <summary>Pairs RaiseNavbarSpin: lowers the spin only when this run raised it.</summary>
        private static void LowerNavbarSpin(bool owned)
        {
            try
            {
                if (!owned) return;
                var mw = System.Windows.Application.Current?.MainWindow as MainWindow;
                if (mw == null || mw.ViewModel == null) return;
                mw.ViewModel.IsLibraryRefreshing = false;
                mw.ApplyPulseRefreshButtonLabel(false);
            }
            catch { }
        }

        /// <summary>
        /// Wires the header search box, the results dropdown and the game sheet to the view model.
        /// </summary>
        private void InitializeSearch()
        {
            _vm.LibrarySnapshot = () => LiveGames() ?? new List<GameData>();
            _vm.HistorySnapshot = () => LiveHistory() ?? new List<GameData>();
            _vm.RomSnapshot = LiveRoms;
            PulseHeader.SearchTextChanged += OnSearchTextChanged;
            PulseHeader.HighlightMoveRequested += (s, delta) =>
            {
                // Moving the highlight with the arrow keys reopens a dropdown that was closed, but
                // only for the same text.
                ReopenSearchDropdownIfClosed();
                _vm.MoveHighlight(delta);
            };
            PulseHeader.DismissRequested += (s, e) => _vm.CloseSearchDropdown();
            PulseHeader.EnterPressed += OnHeaderEnterPressed;
            PulseHeader.SearchBoxRefocused += (s, e) => ReopenSearchDropdownIfClosed();
            _vm.SearchRowActivated += OnSearchRowActivated;
            GameSheet.StorePageRequested += OnGameSheetStorePageRequested;
            InitializeGameSheetNews();
        }

        private void OnSearchTextChanged(object sender, string text)
        {
            // Programmatic writes to the address box must not reopen the results dropdown.
            if (_suppressSearchFromUrlBox) return;
            _vm.SearchText = text ?? string.Empty;
        }

        /// <summary>Reopens the results dropdown when the box still holds the text those results were for.</summary>
        private void ReopenSearchDropdownIfClosed()
        {
            if (_vm == null) return;
            if (_vm.IsSearchDropdownOpen) return;
            // The dropdown reopens only when the box still holds exactly the text the results were
            // built for. Stale results are never shown against edited text.
            if (!string.Equals(UrlBox.Text, _vm.SearchText, StringComparison.Ordinal)) return;
            _vm.ReopenSearchDropdown();
        }

        private void OnHeaderEnterPressed(object sender, PulseHeaderEnterEventArgs e)
        {
            // Enter counts as handled only when there was a top result to activate, so the header
            // can deal with it otherwise.
            e.Handled = _vm.ActivateTopResult();
        }

        private void OnSearchRowActivated(object sender, EvmeRen.Models.Pulse.PulseSearchRow row)
        {
            UiStallProbe.Mark($"PulsePage.Search.OnSearchRowActivated ENTRY - Title='{row?.Title}' Kind={row?.Kind}");
            if (row == null) return;

            ActivityEvents.RecordPulseSiteSearch(_vm?.SearchText);
            switch (row.Kind)
            {
                case EvmeRen.Models.Pulse.PulseSearchRowKind.Game:
                case EvmeRen.Models.Pulse.PulseSearchRowKind.FreeGame:
                case EvmeRen.Models.Pulse.PulseSearchRowKind.Deal:
                case EvmeRen.Models.Pulse.PulseSearchRowKind.Wishlist:
                    // When the front page is showing, a game pick opens the focus panel there.
                    // Otherwise it opens the game sheet.
                    bool frontPageVisible = FrontPageHost.Visibility == System.Windows.Visibility.Visible;
                    LogSearchClick(string.Format(
                        "PulsePage.Search.OnSearchRowActivated Game branch - Title='{0}' Kind={1} FrontPageHostVisible={2}",
                        row.Title, row.Kind, frontPageVisible));
                    if (frontPageVisible)
                    {
                        UiStallProbe.Mark("PulsePage.Search.OnSearchRowActivated - branch=GameFocusPanel");
                        OpenGameFocusFor(row);
                    }
                    else
                    {
                        UiStallProbe.Mark("PulsePage.Search.OnSearchRowActivated - branch=GameSheet");
                        OpenGameSheetFor(row);
                    }
                    break;
                case EvmeRen.Models.Pulse.PulseSearchRowKind.Story:
                    UiStallProbe.Mark("PulsePage.Search.OnSearchRowActivated - branch=Story");
                    OpenStoryById(row.Target);
                    break;
                case EvmeRen.Models.Pulse.PulseSearchRowKind.GoToAddress:
                    NavigateToUrl(row.Target, "");
                    break;
                case EvmeRen.Models.Pulse.PulseSearchRowKind.WebSearch:
                    // The query text is escaped so spaces, ampersands and similar characters
                    // cannot break the search URL. A null target searches for an empty string.
                    NavigateToUrl("https://www.google.com/search?q=" + Uri.EscapeDataString(row.Target ?? string.Empty), "");
                    break;
                case EvmeRen.Models.Pulse.PulseSearchRowKind.ShowAll:
                    _vm.OpenAllResultsFor(row.Target);
                    break;
            }

            // row is known to be non-null here because of the early return above.
            UiStallProbe.Mark("PulsePage.Search.OnSearchRowActivated EXIT - Title='" + row.Title + "'");
        }
    }
}
