using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Helpers;
using EvmeRen.Models;

namespace EvmeRen
{
    // MainWindow members that App, the pages and the helpers call; each written from its callers.
    public partial class MainWindow
    {
        /// <summary>The program's main window once it has been built; null before that.</summary>
        public static MainWindow? Instance { get; private set; }

        /// <summary>The nav rail's page locks, refreshed when the store's entitlements change.</summary>
        internal static readonly RolodexStoreLockState MergedRolodexState = new();

        internal sealed class RolodexStoreLockState
        {
            /// <summary>Re-runs the page paywall gates on the main window's thread.</summary>
            public void RefreshStoreLock()
            {
                var main = Instance;
                if (main == null) return;
                main.Dispatcher.BeginInvoke(new Action(main.ClearOwnedPaywalls));
            }
        }

        private bool _explicitShutdownHooked;

        /// <summary>True for an evmeren:// link, which the main window handles itself.</summary>
        internal static bool IsDeepLink(string? uri) =>
            !string.IsNullOrWhiteSpace(uri) && uri.TrimStart().StartsWith("evmeren://", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Ends the program when this window really closes (not to the tray), even while other
        /// top-level windows are still open.
        /// </summary>
        internal void OnExplicitShutdown()
        {
            if (_explicitShutdownHooked) return;
            _explicitShutdownHooked = true;
            Closed += (_, _) =>
            {
                try { Application.Current?.Shutdown(); } catch { }
            };
        }

        /// <summary>
        /// Keeps the start-up launcher, shown before the main window has loaded, in front of the
        /// main window (which activates itself once loaded).
        /// </summary>
        internal static void RegisterPendingStartupLauncher(Window launcher)
        {
            if (launcher == null) return;
            try
            {
                if (Instance is { IsVisible: true } main && !ReferenceEquals(main, launcher)) launcher.Owner = main;
            }
            catch { }
        }

        /// <summary>Snaps the account bar and the Pro-lifted page gates back to what the snapshot says.</summary>
        internal void ApplyProPresentation()
        {
            try { SyncAccountElements(); } catch { }
            try { ClearOwnedPaywalls(); } catch { }
        }

        internal void UpdateAllLeaderboardsNow(string reason, bool force = false, bool showNextLevelPopover = false)
        {
            UpdateAllLeaderboardsNow(reason, force);
            if (showNextLevelPopover) TryFloatXpDelta();
        }

        /// <summary>Fetches the account's points and level again; the bar and ranks follow the new snapshot.</summary>
        internal async Task RefreshPointsAndRankDisplayAsync()
        {
            var fetcher = App.Services?.GetService<EvmeRen.Services.Server.ServerMeFetcher>();
            if (fetcher != null) await fetcher.FetchAsync();
            await Dispatcher.InvokeAsync(() => { SyncAccountElements(); TryFloatXpDelta(); });
        }

        /// <summary>
        /// Removes the games of one linked account of a platform, named by its provider user id
        /// (the account's group key, as GroupKeyForGame reads it off each row); returns how many.
        /// </summary>
        internal int RemoveGamesForAccount(string platform, string providerUserId)
        {
            string id = (providerUserId ?? string.Empty).Trim().ToLowerInvariant();
            if (id.Length == 0 || string.IsNullOrWhiteSpace(platform)) return 0;
            var selector = AccountIdSelector(platform);
            var mine = ViewModel.Games.Where(g => g != null && string.Equals(g.Platform, platform, StringComparison.OrdinalIgnoreCase)
                && GroupKeyForGame(g, selector) is var key && (key == "id:" + id || key == "name:" + id)).ToList();
            if (mine.Count == 0) return 0;
            foreach (var g in mine) ViewModel.Games.Remove(g);
            _ = SaveGamesAsync();
            int total = ViewModel.LibraryGameCount;
            ViewModel.SearchPlaceholderText = total > 0 ? string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("SEARCH {0} GAMES..."), total) : "";
            UpdateSearchPlaceholders();
            return mine.Count;
        }

        /// <summary>Shows another player's profile; its Back returns to <paramref name="returnPage"/>.</summary>
        internal void OpenPlayerProfile(EvmeRen.ViewModels.Pages.PublicProfile profile, string returnPage)
        {
            if (profile == null) return;
            try
            {
                EvmeRen.Helpers.Sfx.Navigation();
                if (ViewModel.ActivePage == "History") DisposeHistoryThumbnails();
                CollapseAllPages();
                ViewModel.ActivePage = "PublicProfile";
                AnimatePageIn(PublicProfilePageContainer, EvmeRen.Helpers.Animations.PageMotion.Direction.Forward);
                BeginPageLoad(() =>
                {
                    EnsurePublicProfileLoaded();
                    PublicProfilePageContent?.ShowOtherProfile(profile, returnPage);
                });
            }
            catch (Exception ex) { LogNavCrash("OpenPlayerProfile", ex); }
        }

        /// <summary>Goes to the page a profile (or a challenge tile) names, e.g. "Rankings" or "PCGAMES".</summary>
        internal void ReturnFromPlayerProfile(string? page)
        {
            string key = (page ?? string.Empty).Trim().ToUpperInvariant();
            if (key == "CAREERPROFILE") key = "CAREER";
            NavigateForTour(key.Length == 0 ? "RANKINGS" : key);
        }

        /// <summary>Opens the speedrun page on the target's run history.</summary>
        internal async void ViewSpeedrunsForTarget(string? targetId)
        {
            try
            {
                if (string.IsNullOrEmpty(targetId)) return;
                Speedrun_Click(null, null);
                EnsureSpeedrunPageLoaded();
                if (SpeedrunPageContent?.DataContext is EvmeRen.ViewModels.Speedrun.SpeedrunPageViewModel vm)
                    await vm.SelectTargetByIdAsync(targetId, arm: false, EvmeRen.ViewModels.Speedrun.SpeedrunSubTab.History);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("ViewSpeedrunsForTarget (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// Gives a completion that no library game backs a library card of its own and ties the
        /// completion to it. Returns the new card, or null when nothing was added.
        /// </summary>
        internal async Task<GameData?> PromoteCompletionToLibraryAsync(CompletedGame completion, GameData? lookedUpGame)
        {
            var game = await new EvmeRen.Services.Completion.CompletedGamePromotionService().BuildPromotionAsync(completion, lookedUpGame);
            if (game == null) return null;
            if (!TryAddGameDeduped(game)) return null;
            // Linked the way LibraryGameToCompletedMapper links library games; a card with no id
            // stays matched by title.
            string sourceId = !string.IsNullOrWhiteSpace(game.ID) ? game.ID : game.AppId;
            var completed = App.Services?.GetService<EvmeRen.Services.Completion.CompletedGameService>();
            if (!string.IsNullOrWhiteSpace(sourceId) && completed != null)
            {
                completion.SourceGameId = sourceId;
                await completed.UpdateAsync(completion);
            }
            await SaveGamesAsync();
            return game;
        }

        /// <summary>The library game a completion stands for: by its source id, else by title.</summary>
        private static GameData? FindCompletionGame(System.Collections.Generic.IEnumerable<GameData>? games, CompletedGame completion)
        {
            if (games == null || completion == null) return null;
            string src = completion.SourceGameId ?? string.Empty;
            string title = (completion.GameTitle ?? string.Empty).Trim();
            return (src.Length == 0 ? null : games.FirstOrDefault(g => g != null &&
                       (string.Equals(g.ID, src, StringComparison.OrdinalIgnoreCase) || string.Equals(g.AppId, src, StringComparison.OrdinalIgnoreCase))))
                ?? (title.Length == 0 ? null : games.FirstOrDefault(g => g != null && string.Equals((g.Name ?? string.Empty).Trim(), title, StringComparison.OrdinalIgnoreCase)));
        }

        // Picking a row of a chip's account menu narrows the list to that account (the "All" row
        // ends the narrowing) or, for PSN and Xbox, to that console.
        private void PlatformAccountOption_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (sender is not System.Windows.Controls.ListBox list || list.SelectedItem is not EvmeRen.Models.Platform.PlatformAccountFilterOption option) return;
            list.SelectedItem = null;
            ClearAccountFilter(applyChange: false);
            if (!option.IsAllRow) { _activeAccountOption = option; option.IsActive = true; }
            ApplyAccountNarrowing();
        }

        private void PsnConsoleOption_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (sender is not System.Windows.Controls.ListBox list || list.SelectedItem is not EvmeRen.Models.Platform.PsnConsoleFilterOption option) return;
            list.SelectedItem = null;
            if (!option.IsEnabled) return;
            ClearAccountFilter(applyChange: false);
            _activeConsoleOption = option;
            option.IsActive = true;
            ApplyAccountNarrowing();
        }

        private void ApplyAccountNarrowing()
        {
            if (PlatformAccountFilterPopup != null) PlatformAccountFilterPopup.IsOpen = false;
            RefreshActiveAccountFilterReminderText();
            try { ApplyGamesFilter(); } catch { }
        }

        /// <summary>
        /// Puts the library game of a completion back on the backlog (through the usual add flow).
        /// False when the completion has no library game.
        /// </summary>
        internal bool MoveCompletedGameToBacklog(CompletedGame completion)
        {
            var game = FindCompletionGame(ViewModel.Games, completion);
            if (game == null) return false;
            _ = AddGameToBacklog(game);
            return true;
        }

        /// <summary>Adds the history row of a completion to a custom collection.</summary>
        internal async Task AddCompletedGameToCollectionAsync(CompletedGame completion, string collectionId)
        {
            var row = FindCompletionGame(ViewModel.HistoricalGames, completion) ?? FindCompletionGame(ViewModel.Games, completion);
            if (row == null) return;
            if (string.IsNullOrEmpty(row.InternalHistoryId))
            {
                row.InternalHistoryId = Guid.NewGuid().ToString();
                _ = SaveHistoricalGamesAsync();
            }
            await EvmeRen.Services.Data.HistoryDataService.AddGameToCollectionAsync(collectionId, row.InternalHistoryId);
        }
    }
}
