using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursors = System.Windows.Input.Cursors;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using EvmeRen.Models;
using EvmeRen.Controls;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform;
using EvmeRen.ViewModels;
using SkiaSharp;
using Forms = System.Windows.Forms;
using Label = System.Windows.Controls.Label;
using ListView = System.Windows.Controls.ListView;
using RadioButton = System.Windows.Controls.RadioButton;
using Path = System.IO.Path;

namespace EvmeRen
{
    public partial class MainWindow
    {
        /// <summary>One Windows toast when a previously-linked platform's stored login has expired,
        /// so the user knows to re-link.</summary>
        private void ShowRelinkToast(List<string> platforms)
        {
            if (platforms == null || platforms.Count == 0) return;
            var names = string.Join(", ", platforms.Distinct());
            try
            {
                AchievementToast.ShowAchievementToast(
                    MainContentGrid, "", "RE-LINK " + names.ToUpper(),
                    "Your " + names + " session expired - re-link to sync newly-purchased games.",
                    "#C9A84C", 0, 0, "SESSION EXPIRED", 0, "", names, "");
            }
            catch { }
        }

        /// <summary>
        /// After a new-game sync succeeds, announce every newly-added title (and any new
        /// cross-platform copies) in one popup, then let the Pulse feed pick up the extended library.
        /// </summary>
        private async Task ShowOwnedGamesAddedToastAsync(List<GameData> announceable,
            List<Models.Platform.NewPlatformCopy> crossPlatform = null)
        {
            var announce = BuildAnnounceList(announceable);
            var copies = BuildNewCopyList(crossPlatform);
            if (announce.Count == 0 && copies.Count == 0) return;
            try { await Controls.NewGamesOverlay.PresentAsync(announce, copies); }
            catch { }   // a popup can't block the refresh flow / the import path

            try { PulsePageContent?.OnLibraryGamesAdded(); } catch { }
        }

        /// <summary>
        /// Collapse cross-platform siblings (e.g. Metaphor x64 + x32 on GOG) to one row before
        /// announce. Falls back to the original list if matching throws.
        /// </summary>
        private static List<Models.Platform.NewPlatformCopy> BuildNewCopyList(
            List<Models.Platform.NewPlatformCopy> copies)
        {
            if (copies == null || copies.Count == 0) return new List<Models.Platform.NewPlatformCopy>();
            try
            {
                var deduped = new List<Models.Platform.NewPlatformCopy>(copies.Count);
                var seenMatchKeys = new HashSet<string>(StringComparer.Ordinal);
                foreach (var c in copies)
                {
                    if (c?.Game == null || string.IsNullOrWhiteSpace(c.Game.Name)) continue;
                    var matchKey = OwnedGamesSyncService.GameMatchKey(c.Game.Name);
                    if (string.IsNullOrEmpty(matchKey)) { deduped.Add(c); continue; }
                    if (!seenMatchKeys.Add(matchKey)) continue;
                    deduped.Add(c);
                }
                return deduped;
            }
            catch { return copies; }
        }

        /// <summary>
        /// The same game can arrive twice when a library carries one copy per platform build -
        /// Metaphor's x64 and x32, say. This dedupes on the match key
        /// <see cref="OwnedGamesSyncService"/> uses and keeps the first.
        /// Falls back to the original list if matching throws, so the overlay never silently empties.
        /// </summary>
        private static List<GameData> BuildAnnounceList(List<GameData> announceable)
        {
            if (announceable == null || announceable.Count == 0) return new List<GameData>();
            try
            {
                var deduped = new List<GameData>(announceable.Count);
                var seenMatchKeys = new HashSet<string>(StringComparer.Ordinal);
                foreach (var g in announceable)
                {
                    if (g == null || string.IsNullOrWhiteSpace(g.Name)) continue;
                    var matchKey = OwnedGamesSyncService.GameMatchKey(g.Name);
                    if (string.IsNullOrEmpty(matchKey)) { deduped.Add(g); continue; }
                    if (!seenMatchKeys.Add(matchKey)) continue;
                    deduped.Add(g);
                }
                return deduped;
            }
            catch { return announceable; }
        }

        /// <summary>
        /// Advance the refresh progress plan to a stage, and the fraction done within it.
        /// </summary>
        private void ReportRefreshStage(int stage, double within = 0)
        {
            try { _refreshStagePlan?.Phase(stage, within); } catch { }
        }

        internal async Task RefreshInstalledGamesMetadataAsync()
        {
            if (ViewModel.IsLibraryRefreshing) return;

            // Only one refresh runs at a time: the IsLibraryRefreshing check returns at once, and
            // the run scope is disposed on every exit path, including the early returns after
            // IsLibraryRefreshStopped.
            using var refreshRun = BeginLibraryRefreshRun(true, RefreshStageWeights);
            try
            {
                // Start the serverside reads NOW, behind the local disk scan, so their round
                // trips overlap it instead of queueing after it.
                var credsPull = PullServerPlatformCredentialsAsync(force: true);
                var accountSync = SyncAccountEverythingAsync("manual refresh", true);

                // ---- Phase 1: find games on disk (local, fast). ----
                ViewModel.RefreshStatusText = LocalizationManager.Tr("Checking your game folders");
                ReportRefreshStage(0);
                // The local scan is started here but not awaited here. Its task goes to the Phase
                // 4 offer, so the disk walk overlaps the credential pull, the account sync and the
                // platform sync.
                var localScan = ScanLocalCandidatesAsync(
                    new List<GameData>(ViewModel.Games));

                if (IsLibraryRefreshStopped) return;
                // These two awaits have to finish before Phase 2, because the owned-games sync
                // reads the credentials and account state they refresh. A failure in either is
                // swallowed so the refresh carries on with whatever state is already stored.
                try { await credsPull; } catch { }
                try { await accountSync; } catch { }

                // ---- Phase 2: fold in games on the connected platforms themselves. ----
                ViewModel.RefreshStatusText = LocalizationManager.Tr("Checking for new games");
                ReportRefreshStage(1);
                int platformAdded = 0;

                // Fresh per-run announce buffers.
                Interlocked.Exchange(ref _deferredAnnounceAdds, null);
                Interlocked.Exchange(ref _deferredNewCopyAdds, null);
                try
                {
                    platformAdded = await SyncOwnedGamesFromLinkedPlatformsAsync(true, true, null, true, true, true);
                }
                catch { }

                if (IsLibraryRefreshStopped) return;

                // ---- Phase 3: rescan the library folders and fold in what they hold. ----
                var newlyAdded = 0;

                ReportRefreshStage(2);
                try { newlyAdded = await App.RescanAndFoldInAsync(this, null, null); } catch { }
                // The status text counts games added from the platforms as well as from the folder
                // rescan. For example, 2 from the platforms plus 1 from the rescan shows "Added 3
                // new games".
                newlyAdded += platformAdded;

                if (IsLibraryRefreshStopped) return;

                // ---- Phase 4: offer the local games the scan found, with the buffered announces. ----
                ReportRefreshStage(3);
                try
                {
                    // TakeDeferredAnnounceAdds and TakeDeferredNewCopyAdds hand the buffered
                    // titles to this offer. Phases 2 and 3 must finish first, or titles added late
                    // in those phases would miss this announcement.
                    await OfferNewLocalGamesIfEnabledAsync(true, localScan,
                        TakeDeferredAnnounceAdds(), TakeDeferredNewCopyAdds());
                }
                catch { }

                if (IsLibraryRefreshStopped) return;

                try { await HealForeignGameNamesAsync(); } catch { }

                if (IsLibraryRefreshStopped) return;

                // ---- Phase 5: what's INSTALLED. ----
                ViewModel.RefreshStatusText = LocalizationManager.Tr("Checking installed games");
                ReportRefreshStage(4);
                try { TriggerAllPlatformSyncsNow(); } catch { }
                try
                {
                    var installStateWatcher = App.Services.GetService<Services.Platform.InstallStateWatcher>();
                    if (installStateWatcher != null) await installStateWatcher.DeepReconcileAsync();
                }
                catch { }
                ReportRefreshStage(4, 1d);

                // ---- Phase 6: the size of each installed game. ----
                if (IsLibraryRefreshStopped) return;
                try
                {
                    ViewModel.RefreshStatusText = LocalizationManager.Tr("Calculating game sizes");
                    ReportRefreshStage(5);
                    var installStateWatcher = App.Services.GetService<Services.Platform.InstallStateWatcher>();
                    if (installStateWatcher != null)
                    {
                        var sizeChanged = await installStateWatcher.HealInstalledSizesAsync(force: true);
                        // A heal that changed sizes refreshes the selected game's detail page.
                        if (sizeChanged > 0 && _lastSelectedGameInListView != null)
                            await Dispatcher.InvokeAsync(() =>
                            {
                                try { PopulateDetailPanel(_lastSelectedGameInListView); } catch { }
                            });
                    }
                }
                catch { }

                ReportRefreshStage(5, 1d);

                if (IsLibraryRefreshStopped) return;

                // ---- Phase 7: repair hero artwork. ----
                ReportRefreshStage(6);
                try { await HealHeroArtworkAsync(); } catch { }
                ReportRefreshStage(6, 1d);

                // ---- Phase 8: heal logo graphics. ----
                if (IsLibraryRefreshStopped) return;
                ReportRefreshStage(7);
                try { await HealGameLogosAsync(); } catch { }
                ReportRefreshStage(7, 1d);

                // ---- Phase 9: heal game videos. ----
                if (IsLibraryRefreshStopped) return;
                ReportRefreshStage(8);
                try { await HealGameVideosAsync(); } catch { }
                ReportRefreshStage(8, 1d);

                // ---- Phase 10: fill gaps for games already in the library. ----
                if (IsLibraryRefreshStopped) return;
                var bare = new List<GameData>();
                try
                {
                    // A game is picked only if both groups hold. The first group says something is
                    // missing or has never been tried. The second group says the enricher can
                    // still act on it. Once the give-up policy has fired for a game, its
                    // description, genre and mode gaps no longer count, so a game that can't be
                    // filled isn't retried on every refresh.
                    if (ViewModel.Games != null)
                        bare = ViewModel.Games.Where(g =>
                            g != null
                            && (!g.MetadataEnrichmentAttempted
                                || Services.Platform.InstalledGamesMetadataEnricher.IsPlaceholderThumb(g.RowThumbnailPath)
                                || Services.Platform.InstalledGamesMetadataEnricher.NeedsImageRepair(g)
                                || Services.Platform.InstalledGamesMetadataEnricher.NeedsRowThumbnail(g)
                                || (!Services.Platform.MetadataFillGiveUpPolicy.HasGivenUp(g)
                                     && Services.Platform.InstalledGamesMetadataEnricher.NeedsDescription(g))
                                || (!Services.Platform.MetadataFillGiveUpPolicy.HasGivenUp(g)
                                     && (Services.Platform.InstalledGamesMetadataEnricher.NeedsGenre(g)
                                          || Services.Platform.InstalledGamesMetadataEnricher.NeedsGameModes(g))))
                            && (Services.Platform.InstalledGamesMetadataEnricher.NeedsEnrichment(g)
                                || Services.Platform.InstalledGamesMetadataEnricher.NeedsImageRepair(g)
                                || Services.Platform.InstalledGamesMetadataEnricher.NeedsRowThumbnail(g)
                                || (!Services.Platform.MetadataFillGiveUpPolicy.HasGivenUp(g)
                                     && Services.Platform.InstalledGamesMetadataEnricher.NeedsGameModes(g)))).ToList();
                }
                catch { bare = new List<GameData>(); }

                // Process the games the user is looking at right now first.
                bare = OrderVisibleFirst(bare);
                // With nothing to backfill, the run finishes here. The status is shown for 1.6 s;
                // cancelling the token cuts the wait short, and that cancellation is swallowed.
                if (bare.Count == 0)
                {
                    ViewModel.CompleteRefreshProgress();
                    ViewModel.RefreshStatusText = newlyAdded > 0
                        ? string.Format(LocalizationManager.Tr(newlyAdded == 1 ? "Added {0} new game" : "Added {0} new games"), newlyAdded)
                        : LocalizationManager.Tr("Library up to date");
                    try { await Task.Delay(1600, LibraryRefreshToken); } catch { }
                    return;
                }

                int total = bare.Count, done = 0;
                ViewModel.RefreshStatusText = string.Format(
                    LocalizationManager.Tr("Updating games  {0} / {1}"), 0, total);
                ReportRefreshStage(9);

                var enricher = CreateConfiguredEnricher();
                // A single catalog prefill runs over the whole batch before the games are
                // processed one by one.
                try { await enricher.PrefillFromCatalogAsync(bare, null, LibraryRefreshToken); } catch { }

                foreach (var game in bare)
                {
                    if (IsLibraryRefreshStopped) break;
                    ViewModel.RefreshStatusText = string.Format(
                        LocalizationManager.Tr("Updating games  {0} / {1}  -  {2}"),
                        done + 1, total, ClampName(game.Name, 30));
                    try { await enricher.EnrichAsync(game); }
                    catch { /* a single game's failure must never stop the rest of the refresh */ }

                    // Keep the on-screen card + detail page coherent with the new values
                    // without a full library rebuild.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            // The cached thumbnail is cleared before the reload so the row decodes
                            // the healed image again instead of keeping the old bitmap.
                            game.RowThumbnail = null;
                            ImageStorageService.LoadCoverImageForRow(game);
                            if (ReferenceEquals(_lastSelectedGameInListView, game))
                                PopulateDetailPanel(game);
                        }
                        catch { }
                    });

                    done++;
                    // The within-stage fraction is done divided by total; for example, 3 of 12
                    // games reports 0.25. The total > 0 check guards the division, though this
                    // branch only runs with a non-empty list.
                    ReportRefreshStage(9, total > 0 ? (double)done / total : 1);
                    // There is a 60 ms pause between games. If the wait is cancelled, the loop
                    // breaks, and the flush, save and repaint below still run on the games already
                    // done.
                    try { await Task.Delay(60, LibraryRefreshToken); } catch { break; }
                }

                try { await enricher.FlushPendingContributionsAsync(); } catch { }
                // Persist the refreshed metadata / image values so the refresh survives a restart.
                try { await SaveGamesAsync(); }
                catch { }
                try { await SaveHistoricalGamesAsync(); }
                catch { }
                // Repaint the library grid once with the healed images.
                await Dispatcher.InvokeAsync(() =>
                {
                    try { RefreshListItems(); } catch { }
                });
                ViewModel.CompleteRefreshProgress();
                ViewModel.RefreshStatusText = string.Format(LocalizationManager.Tr("Metadata updated  ({0})"), total);
                try { await Task.Delay(1600, LibraryRefreshToken); } catch { }
            }
            catch
            {
                // Swallow any failure - a bad metadata pass must never break a refresh.
            }
            finally
            {
                try
                {
                    // The leaderboards are updated in the finally block, so they refresh whether
                    // the run completed, stopped early or threw.
                    UpdateAllLeaderboardsNow("refresh button", force: true);
                }
                catch { }
            }
        }

        /// <summary>
        /// An enricher fed with the stored Xbox and Epic credentials.
        /// </summary>
        private Services.Platform.InstalledGamesMetadataEnricher CreateConfiguredEnricher()
        {
            var enricher = new Services.Platform.InstalledGamesMetadataEnricher(new Services.Platform.SteamManager());
            // The credential callbacks read AuthViewModel through Dispatcher.Invoke, so the
            // enricher can call them from any thread and still get the current values. If any part
            // is missing, an empty string is returned instead of null.
            enricher.ConfigureXboxCredentials(() => Dispatcher.Invoke(() =>
            {
                var xb = AuthViewModel.XboxCredentials;
                var uid = xb?.UserId ?? string.Empty;
                // A header is built only when both the user hash and the XSTS token are non-empty.
                // Otherwise the header is an empty string.
                var hdr = xb is { XblUserHash: { Length: > 0 }, XstsToken: { Length: > 0 } }
                    ? Helpers.XboxAuthHelper.BuildAuthHeader(xb.XblUserHash, xb.XstsToken)
                    : string.Empty;
                return (uid, hdr);
            }));
            enricher.ConfigureEpicCredentials(() => Dispatcher.Invoke(
                () => AuthViewModel.EpicCredentials?.AccessToken ?? string.Empty));
            return enricher;
        }

        /// <summary>
        /// Reentrancy guard for <see cref="EnsureCompletionMetadataAsync"/>: one metadata fetch
        /// per game id at a time. The key is <see cref="GameData.ID"/>, falling back to the AppId
        /// or the name when the game has no ID.
        /// </summary>
        private readonly HashSet<string> _fetchingMetadataIds = new(StringComparer.Ordinal);

        internal async Task EnsureCompletionMetadataAsync(GameData game)
        {
            try
            {
                if (game == null) return;
                // NULL means not looked up yet.
                var missing = (game.ReleaseDate is null && game.ReleaseYear is null)
                           || game.Developer is null || game.Publisher is null
                           || game.Genre is null;
                if (!missing) return;   // already hydrated - nothing to fetch
                // The guard key is the ID, then the AppId, then the name. If all three are empty,
                // the guard is skipped and the fetch runs without a claim.
                var guardId = !string.IsNullOrEmpty(game.ID) ? game.ID : (game.AppId ?? game.Name ?? string.Empty);
                if (!string.IsNullOrEmpty(guardId) && !TryBeginMetadataFetch(guardId)) return;   // another caller is already hydrating this game
                try
                {
                    var enricher = CreateConfiguredEnricher();   // same credential-fed pipeline as the library pass
                    try { await enricher.EnrichAsync(game); } catch { /* metadata must never break completion */ }
                    try { await enricher.FlushPendingContributionsAsync(); } catch { }
                    try { await SaveGamesAsync(); } catch { }
                    // Repaint the detail page and the list once the fields have landed.
                    try
                    {
                        await Dispatcher.InvokeAsync(() =>
                        {
                            try { if (ReferenceEquals(_lastSelectedGameInListView, game)) PopulateDetailPanel(game); RefreshListItems(); } catch { }
                        });
                    }
                    catch { }
                }
                finally
                {
                    // The claim is released in finally, so a failed fetch never leaves the id
                    // stuck in the set. Releasing an id that was never claimed does nothing.
                    EndMetadataFetch(guardId);
                }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("EnsureCompletionMetadataAsync (suppressed): " + ex.Message); }
        }

        /// <summary>Claim a game id for one metadata fetch. Returns false when one is already in flight for it.</summary>
        private bool TryBeginMetadataFetch(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            // The set is locked because callers can run on different threads. HashSet.Add returns
            // false when the id is already in the set, which is how a second caller learns a fetch
            // is in flight.
            lock (_fetchingMetadataIds) return _fetchingMetadataIds.Add(id);
        }

        /// <summary>Release the id claimed by <see cref="TryBeginMetadataFetch"/>; safe for an id never claimed.</summary>
        private void EndMetadataFetch(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            lock (_fetchingMetadataIds) _fetchingMetadataIds.Remove(id);
        }

        /// <summary>
        /// Reorder the backfill candidates so games the user is actually looking at RIGHT NOW
        /// are hydrated first: every candidate that is on screen moves to the front, and
        /// off-viewport games follow in their original order. The candidate SET is untouched.
        /// </summary>
        private List<GameData> OrderVisibleFirst(List<GameData> candidates)
        {
            try
            {
                if (candidates == null || candidates.Count <= 1) return candidates ?? new List<GameData>();
                var visible = GetVisibleGamesInViewport();
                // With no containers laid out, the candidates are returned unchanged rather than
                // being reordered on empty data.
                if (visible.Count == 0) return candidates;          // page not laid out yet - keep the intended order
                var candidateSet = new HashSet<GameData>(candidates);
                var front = new List<GameData>(candidates.Count);
                var placed = new HashSet<GameData>();
                foreach (var g in visible)
                    if (candidateSet.Contains(g) && placed.Add(g)) front.Add(g);
                foreach (var g in candidates)
                    if (placed.Add(g)) front.Add(g);
                return front;
            }
            catch { return candidates; }
        }

        /// <summary>
        /// Games whose item container is currently inside the visible part of the library scroll
        /// viewport, top to bottom. Empty when the list isn't visible or no viewport is found.
        /// </summary>
        private List<GameData> GetVisibleGamesInViewport()
        {
            var visible = new List<GameData>();
            try
            {
                var list = GamesListControl;
                // The list is checked while it is showing, so items that are collapsed or never
                // realized are skipped.
                if (list == null || list.Items.Count == 0 || !list.IsVisible) return visible;
                var viewer = FindScrollViewer(list);
                if (viewer == null) return visible;
                double viewHeight = viewer.ViewportHeight;
                for (int i = 0; i < list.Items.Count; i++)
                {
                    if (list.ItemContainerGenerator.ContainerFromIndex(i) is not ListBoxItem c) continue;
                    if (!c.IsVisible || c.ActualHeight <= 0) continue;
                    try
                    {
                        var pos = c.TransformToAncestor(viewer).TransformBounds(new Rect(0, 0, c.ActualWidth, c.ActualHeight));
                        // This keeps rows that are even partly inside the viewport: the bottom
                        // edge is below the top and the top edge is above the viewport height.
                        if (pos.Bottom > 0 && pos.Top < viewHeight && list.Items[i] is GameData gd) visible.Add(gd);
                    }
                    catch { }
                }
            }
            catch { }
            return visible;
        }

        /// <summary>
        /// The first ScrollViewer in the visual tree under <paramref name="root"/>.
        /// </summary>
        private static ScrollViewer FindScrollViewer(DependencyObject root)
        {
            if (root is ScrollViewer viewer) return viewer;
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                // This is a depth-first search, so the first ScrollViewer found is the outermost
                // one along the first branch.
                var hit = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>Clamp a game name for the bottom-bar ticker.</summary>
        private static string ClampName(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return "";
            text = text.Trim();
            // The ellipsis takes the place of the last character, so the result is never longer
            // than max. For example, a 40-character name with max 30 becomes 29 characters plus
            // "…". A max of 0 or less would make Substring throw.
            return text.Length <= max ? text : text.Substring(0, max - 1).TrimEnd() + "…";
        }

        /// <summary>
        /// Returns the top-level page container that is currently bound to the main window's ActivePage.
        /// The home grid doubles as the Onboarding Lock page.
        /// Returns null when the current ActivePage has no top-level page container.
        /// </summary>
        internal FrameworkElement GetActivePageContainer()
        {
            return ViewModel.ActivePage switch
            {
                OnboardingLockPageKey => HomePageGrid,
                "PCGAMES"             => GamesListContainer,
                "History"             => HistoryPageGrid,
                "Career"              => CareerProfilePageGrid,
                "CareerProfile"       => CareerProfilePageGrid,
                "Store"               => StorePageContainer,
                "Backlog"             => BacklogPageGrid,
                "Retro"               => RetroPageContainer,
                "Journal"             => JournalPageGrid,
                "Rankings"            => RankingsPageContainer,
                "Friends"             => FriendsPageContainer,
                "Social"              => SocialPageContainer,
                "Completed"           => CompletedPageGrid,
                "Spotlight"           => SpotlightPageGrid,
                "Pulse"               => PulsePageGrid,
                "Speedrun"            => SpeedrunPageGrid,
                "Stream"              => StreamPageGrid,
                "Crosshair"           => CrosshairPageContainer,
                "PublicProfile"       => PublicProfilePageContainer,
                _                     => null,
            };
        }


        /// <summary>
        /// Clear the drawer mode and re-apply the active page's visibility, so the chosen
        /// page is the only thing on screen.
        /// </summary>
        internal void CollapseAllPages()
        {
            // "" is no drawer mode.
            ViewModel.CurrentDisplayMode = "";
            EnforceActivePageVisibility();
        }

        /// <summary>
        /// Image hygiene on page changes: the Speedrun page restores its images on entry and
        /// releases them on leave, leaving Retro drops its box-art cache entries, and leaving
        /// the library pages trims their decoded row thumbnails.
        /// </summary>
        internal void HandlePageImageLifecycle()
        {
            try {
                var page = ViewModel.ActivePage ?? string.Empty;
                var prev = _imageLifecycleLastPage;
                // Asking again for the same page does nothing, so the restore, release and trim
                // work happens once per actual page change.
                if (string.Equals(page, prev, StringComparison.Ordinal)) return;
                _imageLifecycleLastPage = page;
                // This reads DataContext; if the Speedrun page has no view model, sp is null and
                // both image calls are skipped.
                var sp = (((FrameworkElement)SpeedrunPageContent)?.DataContext as EvmeRen.ViewModels.Speedrun.SpeedrunPageViewModel);
                if (string.Equals(page, "Speedrun", StringComparison.Ordinal)) sp?.RestoreImages();
                else if (string.Equals(prev, "Speedrun", StringComparison.Ordinal)) sp?.ReleaseImages();
                if (string.Equals(prev, "Retro", StringComparison.Ordinal))
                    Services.Data.ImageCacheService.InvalidateByPrefix("boxart::");
                // Leaving the library pages frees the decoded thumbnails of off-screen rows.
                if (IsLibraryThumbnailPage(prev) && !IsLibraryThumbnailPage(page))
                    TrimLibraryThumbnails();
            }
            catch { }
        }

        private static bool IsLibraryThumbnailPage(string page)
            => string.Equals(page, "PCGAMES", StringComparison.Ordinal)
            || string.Equals(page, "History", StringComparison.Ordinal)
            || string.Equals(page, "Backlog", StringComparison.Ordinal);

        /// <summary>
        /// Drop the library's decoded row thumbnails except for the rows that are on screen
        /// (or near it), then drop the cached row-thumbnail entries.
        /// </summary>
        private void TrimLibraryThumbnails()
        {
            try
            {
                var warm = new HashSet<GameData>();
                AddWarmFromList(GamesListControl, warm);
                AddWarmFromList(HistoryPageViewControl?.HistoricalDataGridRef, warm);
                if (_backlogViewModel != null)
                {
                    // Every Backlog game counts as warm, not only the rows on screen.
                    foreach (var g in _backlogViewModel.SinglePlayerBacklogGames) if (g != null) warm.Add(g);
                    foreach (var g in _backlogViewModel.MultiPlayerBacklogGames) if (g != null) warm.Add(g);
                }
                NullNonWarmThumbnails(ViewModel.Games, warm);
                // The cache entries are dropped after the decodes are cleared, so a later reload
                // decodes the image again instead of reusing the dropped one.
                EvmeRen.Services.Data.ImageCacheService.InvalidateByPrefix("rowthumb_");
            }
            catch { }
        }

        /// <summary>The first 60 data items of a list plus ALL materialized containers
        /// count as "on screen" - their decodes stay.</summary>
        private static void AddWarmFromList(ItemsControl list, HashSet<GameData> warm)
        {
            if (list == null) return;
            try
            {
                // The first 60 items stay warm even if their containers aren't realized, so going
                // back to the top of the list doesn't show blank thumbnails.
                int first = Math.Min(60, list.Items.Count);
                for (int i = 0; i < first; i++)
                    if (list.Items[i] is GameData gd) warm.Add(gd);
                var panel = FindItemsHostPanel(list);
                if (panel != null)
                {
                    int n = VisualTreeHelper.GetChildrenCount(panel);
                    for (int i = 0; i < n; i++)
                        if (VisualTreeHelper.GetChild(panel, i) is FrameworkElement fe
                            && fe.DataContext is GameData gd) warm.Add(gd);
                }
            }
            catch { }
        }

        private static Panel FindItemsHostPanel(DependencyObject root)
        {
            if (root == null) return null;
            if (root is Panel p && p.IsItemsHost) return p;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var found = FindItemsHostPanel(VisualTreeHelper.GetChild(root, i));
                if (found != null) return found;
            }
            return null;
        }

        private static void NullNonWarmThumbnails(IEnumerable<GameData> games, HashSet<GameData> warm)
        {
            if (games == null) return;
            try
            {
                foreach (var gd in games)
                {
                    if (gd == null || warm.Contains(gd)) continue;
                    // The null check skips a pointless set on games that hold no thumbnail.
                    if (gd.RowThumbnail != null) gd.RowThumbnail = null;
                }
            }
            catch { }
        }


        /// <summary>
        /// Fade a page in over 90 ms instead of snapping it into view. With motion disabled the
        /// page is shown at full opacity at once.
        /// </summary>
        internal void AnimatePageIn(FrameworkElement targetPage, Helpers.Animations.PageMotion.Direction direction = Helpers.Animations.PageMotion.Direction.FadeUp)
        {
            try
            {
                // Cut a still-running fade first so its completion can't land on this page later.
                targetPage.BeginAnimation(UIElement.OpacityProperty, null);
                targetPage.IsHitTestVisible = true;
                if (!Helpers.Animations.Motion.Enabled) { targetPage.Opacity = 1.0; return; }
                var fade = new DoubleAnimation(0.0, 1.0, new Duration(TimeSpan.FromMilliseconds(90)))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                // With FillBehavior.Stop, the animation's hold on opacity is released when it
                // ends, and Completed then sets 1.0 as the base value. The page keeps full opacity
                // and can later be set directly.
                fade.FillBehavior = FillBehavior.Stop;
                Timeline.SetDesiredFrameRate(fade, DetailHeroCoalesceMs);
                fade.Completed += (_, _) => targetPage.Opacity = 1.0;
                // Opacity starts at 0 so there is no flash of the fully drawn page before the
                // first animated frame.
                targetPage.Opacity = 0.0;
                targetPage.BeginAnimation(UIElement.OpacityProperty, fade);
            }
            catch (Exception)
            {
                // If anything fails, the page is forced to be visible and clickable, so it can't
                // be left transparent.
                targetPage.BeginAnimation(UIElement.OpacityProperty, null);
                targetPage.Opacity = 1.0;
                targetPage.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Runs a page's load work at Background priority behind the veil, so the current frame
        /// paints first. A newer call supersedes a pending one. The veil drops once the work's
        /// layout has run.
        /// </summary>
        internal void BeginPageLoad(Action work)
        {
            if (work == null) return;
            try
            {
                RaiseVeil();
                // Each call raises the token. A queued piece of work whose token is stale skips
                // its work, and a stale veil drop is skipped too, so only the newest load lowers
                // the veil.
                var token = ++_pageLoadToken;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (token != _pageLoadToken) return;
                    try { work(); }
                    catch (Exception ex) { LogNavCrash("BeginPageLoad", ex); }
                    // After the work's own layout pass.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (token == _pageLoadToken) DropVeil();
                    }), DispatcherPriority.Loaded);
                }), DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                LogNavCrash("BeginPageLoad", ex);
                // If the dispatcher can't queue the work, it runs synchronously right away and the
                // veil is dropped at once, so the veil is never left raised.
                try { work(); } catch (Exception ex2) { LogNavCrash("BeginPageLoad", ex2); }
                DropVeil();
            }
        }
    }
}
