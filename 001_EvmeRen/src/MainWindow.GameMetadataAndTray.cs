using EvmeRen;
using EvmeRen.Controls;
using EvmeRen.Controls.NowPlaying;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animations;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.UI;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services;
using EvmeRen.Services.Completion;
using EvmeRen.Services.Core;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Server;
using EvmeRen.ViewModels.StatsInsights;
using EvmeRen.Views.Windows;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows;
using EvmeRen.Controls.Onboarding;
using Microsoft.Data.Sqlite;
using ScreenRecorderLib;
using System.Windows.Threading;
using System.Xml.XPath;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using UIElement = System.Windows.UIElement;
using UserControl = System.Windows.Controls.UserControl;
using Diag = System.Diagnostics.Debug;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Thickness = System.Windows.Thickness;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Timers.Timer;
using Vortice.Direct2D1;
using VerticalAlignment = System.Windows.VerticalAlignment;
using ControlTemplate = System.Windows.Controls.ControlTemplate;
using VTBitmap = Vortice.Direct2D1.Bitmap;
using VisualTreeHelper = System.Windows.Media.VisualTreeHelper;
using ScrollViewer = System.Windows.Controls.ScrollViewer;

namespace EvmeRen;

public partial class MainWindow
{
    /// <summary>
    /// Awaitable, status-bubbled metadata fetch for one game. The list row is reloaded
    /// afterwards, and a game that's currently open is refreshed in place.
    /// </summary>
    internal async Task FetchMetadataForSelectedGameAsync(GameData? game)
    {
        if (game == null) return;
        // The fetch key falls back to the name when the ID is empty, so two unnamed games with no
        // ID both return early instead of sharing an empty key.
        string id = !string.IsNullOrEmpty(game.ID) ? game.ID : game.Name;
        if (string.IsNullOrEmpty(id)) return;

        // De-dupe overlapping invocations for the same game. The first run to register
        // wins; subsequent ones bail and let the in-flight work land.
        if (!TryBeginMetadataFetch(id)) return;

        // Captured before the refresher runs so a rename made during the fetch can be detected
        // afterwards and the list re-sorted.
        string originalName = game.Name ?? string.Empty;
        bool ownsStatusNotice = false;
        try
        {
            ShowNotificationText(string.Format(LocalizationManager.Tr("Fetching metadata for {0}..."), game.Name));

            // Kick the game's video set alongside the metadata so the carousel has something
            // to play.
            try
            {
                var videoService = GameVideoMetadataService.Current;
                // Explicit manual refresh: re-arm so the videos re-download.
                videoService.RearmVideoFill(game);
                _ = videoService.EnsureVideosAsync(game, false, null, System.Threading.CancellationToken.None, true);
            }
            catch { }

            // Build the auth bundle the refresher uses to call provider-specific metadata
            // endpoints.
            string xboxXuid = string.Empty;
            string xboxHeader = string.Empty;
            string epicToken = string.Empty;
            try
            {
                var xc = AuthViewModel.XboxCredentials;
                xboxXuid = xc?.UserId ?? string.Empty;
                xboxHeader = (xc != null && !string.IsNullOrEmpty(xc.XblUserHash) && !string.IsNullOrEmpty(xc.XstsToken))
                    ? XboxAuthHelper.BuildAuthHeader(xc.XblUserHash, xc.XstsToken)
                    : string.Empty;
                epicToken = AuthViewModel.EpicCredentials?.AccessToken ?? string.Empty;
            }
            catch { }

            // Only the caller that found the status bubble hidden takes ownership of it. A fetch
            // started while another refresh is showing progress leaves that bubble and its ring
            // alone, and never hides it.
            ownsStatusNotice = !ViewModel.IsRefreshStatusVisible;
            EvmeRen.Helpers.RefreshProgressPlan? progressRing = null;
            if (ownsStatusNotice)
            {
                // The progress ring splits this operation into five weighted phases; the
                // bubble text follows the refresher's own status messages.
                progressRing = ViewModel.BeginRefreshProgress(new[] { 0.4, 0.25, 0.15, 0.15, 0.05 });
                ViewModel.IsRefreshStatusVisible = true;
                ViewModel.RefreshStatusText = LocalizationManager.Tr("Loading metadata...") + "  -  " + ClampName(game.Name, 30);
                progressRing.Phase(0);
            }

            // Per-phase status callback: each refresher message advances the ring and is
            // forwarded to the status bubble.
            var tickBeat = 0;
            // The callback is invoked from the refresher's background thread. The ring phase is
            // advanced there, but the bound status text is marshalled to the dispatcher because it
            // feeds the UI.
            Action<string> report = message =>
            {
                if (!ownsStatusNotice) return;
                try
                {
                    // Each refresher message advances one phase by index, starting at 0. If the
                    // refresher reports more messages than there are phases, the index runs past
                    // 4, and the catch absorbs whatever Phase does with it.
                    try { progressRing?.Phase(tickBeat++); }
                    catch { }
                    _ = Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            ViewModel.RefreshStatusText = message + "  -  " + ClampName(game.Name, 30);
                        }
                        catch { }
                    });
                }
                catch { }
            };

            var refresher = new SingleGameMetadataRefresher(xboxXuid, xboxHeader, epicToken);
            try
            {
                // The refresh runs on the thread pool so that any synchronous work inside it does
                // not block the UI. ConfigureAwait(false) means everything after this point runs
                // off the UI thread until the next dispatcher call.
                await Task.Run(() => refresher.RefreshAsync(game, report)).ConfigureAwait(false);
            }
            catch (Exception innerEx)
            {
                // A failed refresh is only logged. Syncs, save and UI refresh still run, so
                // whatever partial changes the refresher made are still persisted.
                CrashLogger.Breadcrumb("SingleGameMetadataRefresher (suppressed): " + innerEx.Message);
            }

            // Phases 3 and 4 are set explicitly, regardless of how many messages the refresher
            // reported, so the ring always ends on the last phase.
            try { progressRing?.Phase(3); }
            catch { }

            // Re-sync this game's achievements and playtime for its platform.
            try { TriggerPlatformSyncsForGame(game); } catch { }

            // Persist the refresher's in-memory changes to disk.
            try
            {
                await SaveGamesAsync().ConfigureAwait(false);
            }
            catch { }

            try { progressRing?.Phase(4); }
            catch { }

            // Compared ordinally, so a change in letter case alone also counts as a rename and
            // triggers a list refresh.
            bool nameChanged = !string.Equals(originalName, game.Name ?? string.Empty, StringComparison.Ordinal);

            // The UI refresh is awaited, so the completion toast below only appears after the row,
            // the detail panel and the progress ring have been updated.
            await Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // Re-trigger the row thumbnail loader so a newly found cover is loaded
                    // into the list card; RowThumbnail is cleared first to force the load.
                    game.RowThumbnail = null;
                    // RowThumbnail was nulled on the line above. Without that, the loader would
                    // see an existing thumbnail and skip the newly found cover.
                    ImageStorageService.LoadCoverImageForRow(game);

                    // Reference equality is used because the detail panel is only rebuilt when
                    // this exact object is the one the list last selected, not merely a game with
                    // the same name.
                    if (ReferenceEquals(_lastSelectedGameInListView, game))
                    {
                        // Drop the prior contents of the images panel so stale screenshots
                        // don't linger until the user re-clicks the row.
                        ForgetPcImagesPanelContents();
                        PopulateDetailPanel(game);
                        // Re-render the images panel so newly saved screenshots show up
                        // without the user having to re-click the row.
                        RefreshPcImagesForSelectedGame(game);
                    }
                    if (nameChanged) RefreshListItems();

                    // Live-refresh the Achievements tab when this game's details are open.
                    RefreshOpenGameAchievementsNow();

                    // Only the owner completes and hides the ring, mirroring the ownership rule
                    // taken at the start.
                    if (ownsStatusNotice)
                    {
                        ViewModel.CompleteRefreshProgress();
                        ViewModel.IsRefreshStatusVisible = false;
                        ViewModel.RefreshStatusText = string.Empty;
                    }
                }
                catch { }
            });
            EvmeRen.Controls.GameAddedToast.ShowMetadataComplete(game);
        }
        catch (Exception innerEx)
        {
            CrashLogger.Breadcrumb("FetchMetadataForSelectedGameAsync (suppressed): " + innerEx.Message);
            try
            {
                // Clear the bubble so the user doesn't see stuck "Loading metadata" text
                // when the refresh throws partway through.
                await Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // A run that never took ownership must not hide a bubble that belongs to
                        // another refresh.
                        if (!ownsStatusNotice) return;
                        ViewModel.IsRefreshStatusVisible = false;
                    }
                    catch { }
                });
            }
            catch { }
        }
        finally
        {
            // Release the in-flight slot whether we ran to completion or threw.
            EndMetadataFetch(id);
        }
    }

    /// <summary>
    /// Queues this game's achievement and playtime syncs on the service that matches its store. The
    /// sync calls are not awaited, and each one is isolated so that a missing or failing service
    /// does not stop the others.
    /// </summary>
    private void TriggerPlatformSyncsForGame(GameData? game)
    {
        if (game == null) return;
        string platform = game.Platform ?? string.Empty;
        // The store flags are checked alongside the platform string, so a game tagged by either
        // means is treated as belonging to that store. Steam is tested first and wins when both
        // Steam and Xbox match.
        bool xbox = game.IsXboxGame || string.Equals(platform, "Xbox", StringComparison.OrdinalIgnoreCase);
        bool steam = game.IsSteamGame || string.Equals(platform, "Steam", StringComparison.OrdinalIgnoreCase);

        // Each sync service receives a snapshot holding only this game, so the sync stays limited
        // to it rather than covering the whole library.
        Func<IReadOnlyList<GameData>> gamesSnapshot = () => new List<GameData> { game };

        if (steam)
        {
            // Steam syncs are not forced, unlike the GOG and Epic per-game refreshes below.
            try { App.Services?.GetService<SteamAchievementSyncService>()?.TriggerAsync(gamesSnapshot, SaveGamesAsync, ViewModel.Steam64Id, 0, false); } catch { }
            try { App.Services?.GetService<SteamPlaytimeSyncService>()?.TriggerAsync(gamesSnapshot, SaveGamesAsync, 0); } catch { }
        }
        else if (string.Equals(platform, "GOG", StringComparison.OrdinalIgnoreCase))
        {
            // Manual refresh forces a full re-sync of this game.
            try { App.Services?.GetService<GogAchievementSyncService>()?.TriggerAsync(gamesSnapshot, SaveGamesAsync, GetFreshGogGalaxyCredsAsync, 0, force: true); } catch { }
            // Manual per-game refresh: a forced full sync (last-seen date + total).
            try { App.Services?.GetService<GogPlaytimeSyncService>()?.TriggerAsync(gamesSnapshot, SaveGamesAsync, GetFreshGogGalaxyCredsAsync, 0, true); } catch { }
        }
        else if (xbox)
        {
            // Credentials are passed as a delegate and read when the service invokes it. A failure
            // resolves to empty strings instead of throwing into the service.
            Func<(string Xuid, string Auth)> xboxCreds = () =>
            {
                try { return GetXboxAuth(); } catch { return (string.Empty, string.Empty); }
            };
            try { App.Services?.GetService<XboxAchievementSyncService>()?.TriggerAsync(gamesSnapshot, SaveGamesAsync, xboxCreds, 0); } catch { }
            try { App.Services?.GetService<XboxPlaytimeSyncService>()?.TriggerAsync(gamesSnapshot, SaveGamesAsync, xboxCreds, 0); } catch { }
        }
        else if (string.Equals(platform, "Epic", StringComparison.OrdinalIgnoreCase))
        {
            // Manual per-game refresh: force a run, since a per-game refresh click is an
            // explicit request.
            try { App.Services?.GetService<EpicPlaytimeSyncService>()?.TriggerAsync(gamesSnapshot, SaveGamesAsync, GetEpicCredentialsAsync, 0, true); } catch { }
        }
        else if (string.Equals(platform, "EA", StringComparison.OrdinalIgnoreCase))
        {
            Func<(string DefensePlayerId, string UserId)> eaCreds = () =>
            {
                try { return GetEaCredentials(); } catch { return (string.Empty, string.Empty); }
            };
            try { App.Services?.GetService<EaAchievementSyncService>()?.TriggerAsync(gamesSnapshot, SaveGamesAsync, eaCreds, 0); } catch { }
            // When the library has no EA games yet, the persona ID is first read from the Lanyard
            // source. Otherwise, or when that read yields nothing, the blocking resolver is used.
            Func<string> eaId = () =>
            {
                try
                {
                    bool hasEa = false;
                    try { hasEa = SnapshotGamesOnDispatcher().Any(g => string.Equals(g.Platform, "EA", StringComparison.OrdinalIgnoreCase)); } catch { }
                    if (!hasEa)
                    {
                        string? lan = GetEaAccessToken();
                        if (!string.IsNullOrWhiteSpace(lan)) return lan!;
                    }
                    return GetEaAccessToken();
                }
                catch { return string.Empty; }
            };
            try { App.Services?.GetService<EaPlaytimeSyncService>()?.TriggerAsync(gamesSnapshot, SaveGamesAsync, eaId, 0); } catch { }
        }
        else if (string.Equals(platform, "PSN", StringComparison.OrdinalIgnoreCase))
        {
            // Re-pull this game's trophies (not forced).
            try { EvmeRen.Services.Completion.PsnTrophySyncService.Instance.TriggerAsync(gamesSnapshot, SaveGamesAsync, GetPsnAccessToken, 0, false); } catch { }
        }
        else if (string.Equals(platform, "Valdemex", StringComparison.OrdinalIgnoreCase))
        {
            // No per-game endpoint exists; a per-game refresh queues a forced library sync.
            _ = Task.Run(() => TryQueueValdemexSyncAsync(force: true));
        }
    }

    /// <summary>Creates the Stats & Insights ViewModel and hosts its panel in the page.</summary>
    internal void InitStatsInsightsUi()
    {
        // The call is idempotent: once the view model exists, later calls do nothing. If the host
        // grid is absent, the view model is still created but no panel is added, and later calls
        // will not retry the panel.
        if (_statsInsights != null) return;
        if (ViewModel == null) return;
        _statsInsights = new StatsInsightsViewModel(
            ViewModel,
            OnInsightsSelectGame,
            OnInsightsOpenAchievements,
            OnInsightsOpenFullConversation);

        // Insights is embedded as an in-page dashboard inside StatsInsightsHostGrid.
        if (StatsInsightsHostGrid != null)
        {
            _statsInsightsPanel = new EvmeRen.Controls.StatsInsights.StatsInsightsPanel
            {
                DataContext = _statsInsights,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            StatsInsightsHostGrid.Children.Add(_statsInsightsPanel);
        }
    }

    /// <summary>Insights social widget "open full window" → the embedded Friends page.</summary>
    private void OnInsightsOpenFullConversation(string conversationPublicId) =>
        OpenFriendsPage(conversationPublicId);

    /// <summary>
    /// True while the embedded Insights panel is visible with its Friends section selected.
    /// </summary>
    internal bool IsSocialInsightsShowing()
    {
        try { return _statsInsightsPanel?.IsVisible == true && _statsInsights?.IsFriendsSelected == true; }
        catch { return false; }
    }

    private void OnInsightsSelectGame(GameData game)
    {
        if (game == null || GamesListControl == null) return;
        var target = game;
        // A secondary member of a group is swapped for the group's primary member before
        // selection; if no primary is found, the game itself is used.
        if (game.IsGroupSecondary && game.GroupMembers != null && game.GroupMembers.Count > 0)
        {
            var primary = game.GroupMembers.FirstOrDefault(m => m != null && m.IsGroupPrimary);
            if (primary != null) target = primary;
        }
        try
        {
            // 1. Widen filters if the game isn't currently displayed.
            if (!IsGameVisibleInGamesView(target))
                WidenGamesFilterToReveal(target);
            // 2. Select + scroll.
            GamesListControl.SelectedItem = target;
            GamesListControl.ScrollIntoView(target);
        }
        catch { }
    }

    /// <summary>True iff <paramref name="game"/> is currently visible in GamesListControl's filtered view.</summary>
    private bool IsGameVisibleInGamesView(GameData game)
    {
        try
        {
            // This checks the default view of ViewModel.Games, and assumes it is the same view the
            // games list is bound to.
            var view = CollectionViewSource.GetDefaultView(ViewModel.Games);
            return view != null && view.Contains(game);
        }
        catch { return false; }
    }

    /// <summary>
    /// Widens the games filter (CurrentGamesFilter) and, if that is not enough, the
    /// platform chips and search text, to reveal <paramref name="game"/>; re-applies
    /// the filter and persists the new filter value.
    /// </summary>
    private void WidenGamesFilterToReveal(GameData game)
    {
        try
        {
            // 1. Flyout filter.
            var needFilter = game.IsHidden ? "Hidden" : "All";
            if (ViewModel.CurrentGamesFilter != needFilter)
            {
                ViewModel.CurrentGamesFilter = needFilter;
                ApplyGamesFilter();
                // The value is copied into a local so the background save persists this filter
                // even if CurrentGamesFilter changes before the task runs.
                string persistFilter = needFilter;
                _ = Task.Run(() =>
                {
                    try { SettingsService.SaveGamesFilterToSettings(persistFilter); }
                    catch { }
                });
            }

            // 2. Re-check visibility. If filter widen was enough, done. If not,
            //    clear platform chips + search text (least-restrictive widen).
            if (IsGameVisibleInGamesView(game)) return;

            bool changed = false;
            if (ViewModel?.PlatformFilters != null)
            {
                foreach (var toggle in ViewModel.PlatformFilters)
                    if (toggle.IsSelected) { toggle.IsSelected = false; changed = true; }
            }
            if (SplitDetailSearchBox != null && !string.IsNullOrEmpty(SplitDetailSearchBox.Text))
            {
                SplitDetailSearchBox.Text = string.Empty;
                changed = true;
            }
            // The filter is re-applied only when something actually changed, which avoids a
            // needless refresh of the view.
            if (changed) ApplyGamesFilter();
        }
        catch { }
    }

    private void OnInsightsOpenAchievements()
    {
        if (ViewModel == null) return;
        try
        {
            ViewModel.ActivePage = "CareerProfile";
            // A page that was already loaded may hold stale data, so refresh it.
            bool wasLoaded = CareerProfilePageContent != null;
            EnsureCareerProfileLoaded();
            if (wasLoaded) CareerProfilePageContent?.RefreshData();
            CareerProfilePageContent?.SelectTab("Achievements");
        }
        catch { }
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);

        // This runs on first render, so the notification label and view model exist before the
        // visibility handler is attached.
        InitializeNotificationPositioning();
    }

    private void InitializeNotificationPositioning()
    {
        // When the notification label becomes visible while the status label is shown,
        // move it below the status label.
        NotificationText.IsVisibleChanged += (s, args) =>
        {
            if (NotificationText.Visibility != Visibility.Visible) return;
            bool synopsisShowing = ViewModel.IsStatusLabelVisible;
            if (synopsisShowing)
            {
                var m = NotificationText.Margin;
                // Only the top margin is replaced. Left, right and bottom are kept as they are.
                // The margin is not reset when the status label later hides.
                NotificationText.Margin = new Thickness(m.Left, NotificationBelowLabelMarginTop, m.Right, m.Bottom);
            }
        };
    }

    /// <summary>
    /// After a Steam Add Game, works out whether the library read was partial. With no
    /// owned games and a non-public profile the public-profile guide is offered; with
    /// games read only from the local install and a non-public profile a one-time nudge
    /// is shown.
    /// </summary>
    internal async Task EvaluateSteamProfileVisibilityAsync(System.Collections.Generic.IEnumerable<EvmeRen.Services.GameAdding.IPlatformGameProvider> providers)
    {
        try
        {
            if (providers == null) return;
            var steam = providers.OfType<EvmeRen.Services.GameAdding.SteamGameProvider>().FirstOrDefault();
            if (steam == null) return;
            await EvaluateSteamProfileVisibilityCoreAsync(steam, allowGuide: true);
        }
        catch { }
    }

    private async Task EvaluateSteamProfileVisibilityCoreAsync(EvmeRen.Services.GameAdding.SteamGameProvider steam, bool allowGuide)
    {
        int owned = steam.LastOwnedCount;
        string source = steam.LastReadSource;
        // An import that owned games and did not come from the local install is treated as a full
        // read, so nothing is shown.
        if (owned > 0 && !string.Equals(source, "local", StringComparison.OrdinalIgnoreCase)) return;
        // The Steam ID comes from the view model when it is set, otherwise from the stored Steam
        // credentials. When both are empty, privacy is taken as non-public without making a
        // request.
        string steamId = string.IsNullOrEmpty(ViewModel?.Steam64Id) ? (AuthViewModel?.SteamCredentials?.UserId ?? "") : ViewModel.Steam64Id;
        string privacy = string.IsNullOrEmpty(steamId) ? "" : await _steamManager.FetchSteamProfilePrivacyAsync(steamId);
        bool isPublic = string.Equals(privacy, "public", StringComparison.OrdinalIgnoreCase);
        if (owned == 0)
        {
            // When allowGuide is false, as on the re-evaluation after a reimport, an empty result
            // only shows a notice. This prevents the guide and reimport from looping.
            if (!isPublic && allowGuide)
                await ShowSteamPublicGuideAndReimportAsync();
            else
                ShowNotificationText(LocalizationManager.Tr("No Steam games found."));
            return;
        }
        if (!isPublic) ShowSteamPublicNudgeOnce();
    }

    /// <summary>Public-profile guide dialog + offer to re-run the Steam import.</summary>
    private async Task ShowSteamPublicGuideAndReimportAsync()
    {
        try
        {
            var dlg = new EvmeRen.Views.Dialogs.SteamPublicProfileGuideDialog { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            // ShowDialog blocks until the guide is closed, so WantsRelogin is read only after the
            // user has made a choice.
            dlg.ShowDialog();
            if (dlg.WantsRelogin) await RunSteamReimportAsync();
        }
        catch { }
    }

    /// <summary>
    /// One-time hint that only installed Steam games were found and that a public
    /// profile exposes the complete library. Persisted so it never nags on every import.
    /// </summary>
    private void ShowSteamPublicNudgeOnce()
    {
        try
        {
            // The flag is set before the toast is shown, so a toast that fails to appear still
            // counts as shown and is not retried.
            if (EvmeRen.Helpers.MiscFlagsStore.Get(SteamPublicNudgeFlagKey, false)) return;
            EvmeRen.Helpers.MiscFlagsStore.Set(SteamPublicNudgeFlagKey, true);
            EvmeRen.Controls.AchievementToast.ShowActionableToast(MainContentGrid,
                "", LocalizationManager.Tr("You're seeing your installed Steam games."),
                LocalizationManager.Tr("Make your Steam profile public to import your complete library and have new purchases added automatically. Click here to see how."),
                "#00C853", LocalizationManager.Tr("STEAM"),
                () => { try { _ = ShowSteamPublicGuideAndReimportAsync(); } catch { } },
                "", "EVMEREN", 0, "Reminders");
        }
        catch { }
    }

    private async Task RunSteamReimportAsync()
    {
        try
        {
            // Relink Steam first; a cancelled or failed relink leaves everything as it was.
            bool relinked = await RelinkSteamFreshForReimportAsync();
            // A null credential after a successful relink also aborts, because the provider below
            // needs it.
            if (!relinked || AuthViewModel.SteamCredentials == null) return;

            GameAddingInitiated = true;

            // Re-run the whole add pipeline the way the Add Game button does. Results are
            // deferred so they can be shown after the follow-up steps.
            SettingsService.SaveDefaultWindowToSettings("PCGAMES");
            ViewModel.CurrentDisplayMode = "SplitDetail";
            var provider = new EvmeRen.Services.GameAdding.SteamGameProvider(this, AuthViewModel.SteamCredentials);
            var cts = new CancellationTokenSource();
            try
            {
                var orchestrator = new EvmeRen.Services.GameAdding.GameAddingOrchestrator(this);
                // Results are deferred so that duplicate reconciliation, offline artwork and the
                // local-games offer all run before the results window opens.
                orchestrator.DeferResultsWindow = true;
                var providers = new List<EvmeRen.Services.GameAdding.IPlatformGameProvider> { provider };
                BeginLocalGamePreparation();
                await Task.Run(async () =>
                {
                    await orchestrator.RunAsync(providers, cts.Token);
                });
                AuthViewModel.MarkGamesAdded("Steam");
                // Each follow-up step is isolated, so a failure in one does not block the results
                // window or the visibility re-check.
                try { await ReconcileLibraryDuplicatesAsync(); } catch { }
                try { await Task.Run(BuildOfflineArtworkForCollectedGamesAsync); } catch { }
                await orchestrator.ShowResultsWithCustomGamesAsync(null);
                try { await OfferLocalGamesAfterStoreLinkAsync(new[] { "Steam" }); } catch { }
                // Re-evaluate visibility without offering the guide again.
                await EvaluateSteamProfileVisibilityCoreAsync(provider, allowGuide: false);
            }
            finally { cts.Dispose(); }
        }
        catch { }
    }

    /// <summary>
    /// Opens a fresh Steam login window. A failed or cancelled login leaves the existing
    /// identity untouched. Returns true only after the new identity was accepted and
    /// saved; the server link is attempted afterwards.
    /// </summary>
    private async Task<bool> RelinkSteamFreshForReimportAsync()
    {
        try
        {
            // The login window is modeless, so its Closed handler completes this source. Every
            // path in the handler sets a result, which keeps the awaiting caller from hanging.
            var tcs = new TaskCompletionSource<bool>();
            var win = new SteamLoginWindow(false) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            win.Closed += async (s, e) =>
            {
                try
                {
                    // Closing the window without a Steam ID counts as cancelled, and the existing
                    // identity is left untouched.
                    if (string.IsNullOrEmpty(win.SteamId)) { tcs.TrySetResult(false); return; }
                    ViewModel.Steam64Id = win.SteamId;
                    SettingsService.SaveSteam64IdToSettings(win.SteamId);
                    AuthViewModel.SteamCredentials = new PlatformCredentials
                    {
                        Platform = "Steam",
                        UserId = win.SteamId,
                        ProfileName = ViewModel.SteamProfileName ?? ""
                    };
                    AuthViewModel.IsSteamAuthenticated = true;
                    // Credentials are saved before the server link is attempted, so a failed link
                    // still leaves the new identity in place.
                    PlatformCredentialStore.Save(AuthViewModel);
                    // Link the account on the server while the OpenID assertion is fresh.
                    var client = App.Services?.GetService<EvmeRen.Services.Server.PlatformLinkClient>();
                    if (client != null && !string.IsNullOrWhiteSpace(win.OpenIdQuery))
                    {
                        try { await client.LinkSteamAsync(win.OpenIdQuery); } catch { }
                    }
                    tcs.TrySetResult(true);
                }
                catch { tcs.TrySetResult(false); }
            };
            win.Show();
            return await tcs.Task;
        }
        catch { return false; }
    }

    internal void EnsureStreamPageLoaded()
    {
        if (StreamPageContent != null) return;
        // A page built ahead of time is used once, then dropped, so a later load builds a fresh
        // page.
        StreamPageContent = _prebuiltStreamPage ?? new EvmeRen.Views.Pages.StreamPage();
        _prebuiltStreamPage = null;
        InsertPageContent(StreamPageGrid, StreamPageContent);
    }

    /// <summary>
    /// Returns true while any in-window overlay, the shortcut cheatsheet or the
    /// now-playing overlay is open.
    /// </summary>
    internal bool IsAnyInWindowOverlayOpen()
    {
        try
        {
            if (ShareDialogOverlayPeek?.Visibility == Visibility.Visible) return true;
            if (AchievementDetailOverlayPeek?.Visibility == Visibility.Visible) return true;
            if (MessageDetailOverlayPeek?.Visibility == Visibility.Visible) return true;
            if (InviteFriendOverlayPeek?.Visibility == Visibility.Visible) return true;
            if (WelcomeOverlayPeek?.Visibility == Visibility.Visible) return true;
            if (CoachMarkHostPeek?.Visibility == Visibility.Visible) return true;
            // The cheatsheet reports IsOpen, while the overlay peeks are checked through
            // Visibility.
            if (ShortcutCheatsheetHostPeek?.IsOpen == true) return true;
            if (EvmeRen.Controls.NowPlaying.NowPlayingOverlay.IsShowing) return true;
        }
        catch { }
        return false;
    }

    /// <summary>More flyout / menu button: stream whole library.</summary>
    internal void Stream_Click(object sender, RoutedEventArgs e) => OpenStream(null);

    /// <summary>"Stream this" from a game's right-click menu: stream that game alone.</summary>
    internal void StreamThisTarget(GameData game) => OpenStream(game);

    /// <summary>Detail-panel "Stream this" pill.</summary>
    private void DetailStreamThis_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var g = ViewModel.SelectedGame;
            if (g == null) return;
            StreamThisTarget(g);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("DetailStreamThis_Click (suppressed): " + ex.Message);
        }
    }

    internal void OpenStream(GameData? game)
    {
        try
        {
            NavigateToStreamPage();
            if (game != null) StreamPageContent?.SetGame(game);
            ShowPageTourIfNeeded("STREAM", BuildStreamSteps);
        }
        catch (Exception ex)
        {
            LogNavCrash(nameof(OpenStream), ex);
            try { ShowNotificationText(LocalizationManager.Tr("Stream page failed to open. Please try again.")); } catch { }
        }
    }

    /// <summary>Stream the selected emulator ROM.</summary>
    internal void OpenStreamRom(EvmeRen.Models.Retro.RetroGame rom)
    {
        try
        {
            NavigateToStreamPage();
            if (rom != null) StreamPageContent?.SetRom(rom);
            ShowPageTourIfNeeded("STREAM", BuildStreamSteps);
        }
        catch (Exception ex)
        {
            LogNavCrash(nameof(OpenStreamRom), ex);
            try { ShowNotificationText(LocalizationManager.Tr("Stream page failed to open. Please try again.")); } catch { }
        }
    }

    private void NavigateToStreamPage()
    {
        Sfx.Navigation();
        _previousPage = ViewModel.ActivePage;
        // History thumbnails are released when leaving that page, before the pages are collapsed.
        if (ViewModel.ActivePage == "History") DisposeHistoryThumbnails();
        CollapseAllPages();
        ViewModel.ActivePage = "Stream";
        AnimatePageIn(StreamPageGrid, PageMotion.Direction.Forward);
        // The page is loaded after navigation, so callers can call SetGame or SetRom on
        // StreamPageContent right after this method returns.
        EnsureStreamPageLoaded();
    }

    // ==================== SYSTEM TRAY ====================

    private void InitializeSystemTray()
    {
        try
        {
            bool showTray = WindowStartupPreferences.ShowSystemTrayIcon;
            System.Drawing.Icon? trayIcon = null;
            try
            {
                // The icon is read from the packed resource first. If that returns null or throws,
                // it is loaded from the img folder next to the executable. A failure there is
                // absorbed by the outer catch, leaving no tray icon.
                var iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/img/sslogobutton.ico"));
                if (iconStream != null)
                    trayIcon = new System.Drawing.Icon(iconStream.Stream);
                else
                    trayIcon = new System.Drawing.Icon(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "img", "sslogobutton.ico"));
            }
            catch
            {
                trayIcon = new System.Drawing.Icon(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "img", "sslogobutton.ico"));
            }

            // The icon is always created and its events are wired up, even when the preference
            // hides it, so EnsureTrayIconVisible can later show a working icon.
            _notifyIcon = new NotifyIcon
            {
                Icon = trayIcon,
                Text = "EvmeRen",
                Visible = showTray
            };

            _notifyIcon.DoubleClick += (s, e) =>
            {
                // NotifyIcon events arrive on the Windows Forms message loop, so WPF window calls
                // are marshalled through the dispatcher.
                Dispatcher.Invoke(() => RestoreFromSystemTray());
            };

            _notifyIcon.MouseClick += (s, e) =>
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Right)
                {
                    Dispatcher.Invoke(() => ShowTrayContextMenu());
                }
            };
        }
        catch { }
    }

    private void RestoreFromSystemTray()
    {
        ForceShowAndActivate();
    }

    /// <summary>Shows, activates, and brings the window to front.</summary>
    public void ForceShowAndActivate()
    {
        try
        {
            // Remember the saved normal size and position so they can be restored after
            // the window is shown again.
            var savedLeft = _savedNormalLeft;
            var savedTop = _savedNormalTop;
            var savedWidth = _savedNormalWidth;
            var savedHeight = _savedNormalHeight;
            // The saved rect is used only when all four values are real numbers and both sizes are
            // positive. NaN marks a value that was never saved.
            bool hasSavedRect = !double.IsNaN(savedLeft) && !double.IsNaN(savedTop)
                && !double.IsNaN(savedWidth) && savedWidth > 0
                && !double.IsNaN(savedHeight) && savedHeight > 0;

            ShowInTaskbar = true; Visibility = Visibility.Visible; Show();
            // A minimized window is restored to whichever of maximized or normal state it should
            // return to.
            if (WindowState == WindowState.Minimized) WindowState = ShouldRestoreMaximized ? WindowState.Maximized : WindowState.Normal;

            // Snap back to the user's saved normal rect.
            if (hasSavedRect && WindowState == WindowState.Normal && !_isFullScreen)
            {
                Width = savedWidth; Height = savedHeight; Left = savedLeft; Top = savedTop;
            }

            // The window is brought back on screen after the saved rect is applied, because that
            // rect may belong to a monitor that is now disconnected.
            EnsureWindowOnScreen();

            // Remeasure so scaling reflects the current monitor.
            EvmeRen.Services.Core.ResolutionScalingService.RebaselineMonitorTracking(this);
            EvmeRen.Services.Core.ResolutionScalingService.ApplyScaling(this, RootScaleTransform);

            Activate();
            // Toggling Topmost on and back off brings the window to the front without leaving it
            // pinned above other windows.
            bool wasTopmost = Topmost; Topmost = true; Topmost = wasTopmost; Focus();
        }
        catch { }
    }

    private void EnsureWindowOnScreen()
    {
        try
        {
            var screenLeft = SystemParameters.VirtualScreenLeft;
            var screenTop = SystemParameters.VirtualScreenTop;
            var screenW = SystemParameters.VirtualScreenWidth;
            var screenH = SystemParameters.VirtualScreenHeight;
            var workAreaLeft = SystemParameters.WorkArea.Left;
            var workAreaTop = SystemParameters.WorkArea.Top;
            var workAreaW = SystemParameters.WorkArea.Width;
            var workAreaH = SystemParameters.WorkArea.Height;

            // ActualWidth is 0 before layout, so the requested size is used until the window has
            // been measured.
            var currentW = ActualWidth > 0 ? ActualWidth : Width;
            var currentH = ActualHeight > 0 ? ActualHeight : Height;

            // A size under 200 in either dimension, or NaN, is treated as broken, and the window
            // is resized as well as centred.
            bool isTinyOrNaN = double.IsNaN(currentW) || double.IsNaN(currentH)
                || currentW < 200 || currentH < 200;

            bool offScreen = false;
            if (!isTinyOrNaN)
            {
                var currentLeft = Left;
                var currentTop = Top;
                if (double.IsNaN(currentLeft) || double.IsNaN(currentTop))
                    offScreen = true;
                else
                {
                    // Any overlap with the virtual screen, the union of all monitors, counts as on
                    // screen; only a window entirely outside it is moved.
                    bool onScreenHorizontally = currentLeft + currentW > screenLeft && currentLeft < screenLeft + screenW;
                    bool onScreenVertically = currentTop + currentH > screenTop && currentTop < screenTop + screenH;
                    offScreen = !(onScreenHorizontally && onScreenVertically);
                }
            }

            if (isTinyOrNaN || offScreen)
            {
                double targetW;
                double targetH;
                if (isTinyOrNaN)
                {
                    // Clamp both dimensions to a sensible size relative to the work area.
                    targetW = Math.Min(1600, Math.Max(CompactDefaultWidth, workAreaW * 0.90));
                    targetH = Math.Min(CompactDefaultWidth, Math.Max(600, workAreaH * 0.90));
                    Width = targetW;
                    Height = targetH;
                }
                else
                {
                    targetW = currentW;
                    targetH = currentH;
                }
                // The window is centred in the primary work area. For example, a 1600-wide window
                // in a 1920-wide work area at left 0 is placed at Left 160.
                Left = workAreaLeft + (workAreaW - targetW) / 2;
                Top = workAreaTop + (workAreaH - targetH) / 2;
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            }
        }
        catch { }
    }

    /// <summary>Makes the tray icon visible.</summary>
    public void EnsureTrayIconVisible()
    {
        try
        {
            if (_notifyIcon != null)
                _notifyIcon.Visible = true;
        }
        catch { }
    }
}
