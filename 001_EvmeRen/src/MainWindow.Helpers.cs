/*
 * Helpers for MainWindow that put library refresh progress on the view model, open and refresh the
 * career page, link store accounts, build coach-mark tour steps, seed the library from the server,
 * and read store credentials. Many helpers wrap each step in a try with an empty catch, so one
 * failing UI update does not stop the steps after it. The credential getters go through
 * Dispatcher.Invoke, so background code can call them, and they return empty strings when no
 * credentials are stored.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Models;
using EvmeRen.Services.Career;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Server;
using EvmeRen.Controls.Onboarding;
using EvmeRen.Views.Windows;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;

namespace EvmeRen;

public partial class MainWindow : Window
{
    // Library refresh helpers

    private List<GameData> SnapshotLibraryGames()
        => ViewModel.Games != null
            ? new List<GameData>(ViewModel.Games)
            : new List<GameData>();

    /// <summary>
    /// Any exception from RefreshListItems is caught and dropped, so the caller goes on.
    /// </summary>
    private void TryRefreshListItems()
    {
        try
        {
            RefreshListItems();
        }
        catch { }
    }

    private Task<int> RescanAndFoldInAsync()
        => App.RescanAndFoldInAsync(this, null, null);

    /// <summary>
    /// The status callback gets a pair of strings (platform, detail) and the progress callback gets
    /// a double; the third argument of SyncAsync is always null here.
    /// </summary>
    private static Task<List<GameData>> SyncOwnedGamesAsync(
        OwnedGamesSyncService sync,
        List<IPlatformGameProvider> providers,
        Action<string, string> onStatus,
        Action<double> onProgress)
        => sync.SyncAsync(providers, onStatus, null, onProgress);

    private void ApplyRefreshStatus(string platform, string detail)
        => ViewModel.SetRefreshStatus(platform, detail);

    /// <summary>
    /// Unlike ApplyRefreshStatus, this also shows the status area and sets the refreshing flag, and
    /// a null detail becomes an empty string.
    /// </summary>
    private void ShowRefreshStatus(string platformToken, string detail)
    {
        ViewModel.SetRefreshStatus(platformToken, detail ?? string.Empty);
        ViewModel.IsRefreshStatusVisible = true;
        ViewModel.IsLibraryRefreshing = true;
    }

    /// <summary>
    /// Sets the whole status text instead of a platform/detail pair; null becomes empty, and the
    /// same two flags are set.
    /// </summary>
    private void ShowRefreshMessage(string message)
    {
        ViewModel.RefreshStatusText = message ?? string.Empty;
        ViewModel.IsRefreshStatusVisible = true;
        ViewModel.IsLibraryRefreshing = true;
    }

    private static async Task RunGameAddingAsync(
        GameAddingOrchestrator orchestrator,
        List<IPlatformGameProvider> providers,
        CancellationTokenSource cts)
    {
        // Only the token is passed, so the caller keeps the CancellationTokenSource and is the one
        // that can cancel it.
        await orchestrator.RunAsync(providers, cts.Token, null, null);
    }

    // First-visit achievements

    private static async Task TriggerFirstStoreVisitAsync(AchievementEngine achievementEngine)
    {
        // Each of these three helpers triggers one achievement by its fixed identifier.
        await achievementEngine.TriggerAchievementAsync("FIRST_STORE_VISIT");
    }

    private static async Task TriggerFirstCareerPageAsync(AchievementEngine achievementEngine)
    {
        await achievementEngine.TriggerAchievementAsync("FIRST_CAREER_PAGE");
    }

    private static async Task TriggerFirstBacklogPageAsync(AchievementEngine achievementEngine)
    {
        await achievementEngine.TriggerAchievementAsync("FIRST_BACKLOG_PAGE");
    }

    // Career page

    private void ShowCareerPage(string targetTab)
    {
        // The outer finally hides the loading indicator even if logging the crash throws as well.
        try
        {
            try
            {
                EnsureCareerProfileLoaded();
                // A null or empty tab selects the default tab.
                if (string.IsNullOrEmpty(targetTab))
                    CareerProfilePageContent?.SelectDefaultTab();
                else
                    CareerProfilePageContent?.SelectTab(targetTab);
                CareerProfilePageContent?.EvaluateObjectAwards();
            }
            catch (Exception ex)
            {
                // Load, tab-select and award errors are logged under "Career_Click" and not
                // rethrown.
                LogNavCrash("Career_Click", ex);
            }
        }
        finally
        {
            if (CareerLoadingIndicator != null)
                CareerLoadingIndicator.Visibility = Visibility.Collapsed;
        }
        // Called outside the try, so an exception from the tour reaches the caller.
        ShowPageTourIfNeeded("CAREER", BuildCareerSteps);
    }

    private void RefreshCareerPage(string targetTab)
    {
        // Unlike ShowCareerPage, there is no null check, try or loading indicator, so this expects
        // the career page content to exist already.
        CareerProfilePageContent.RefreshData();
        if (string.IsNullOrEmpty(targetTab))
            CareerProfilePageContent.SelectDefaultTab();
        else
            CareerProfilePageContent.SelectTab(targetTab);
        ShowPageTourIfNeeded("CAREER", BuildCareerSteps);
    }

    // Account linking

    private static Task<bool> WaitForSteamLoginAsync(SteamLoginWindow win)
    {
        // The task completes when the window closes. It is true only if SteamId is non-empty at
        // that point, and it never completes if the window never closes.
        var tcs = new TaskCompletionSource<bool>();
        // TrySetResult keeps a second Closed event from throwing.
        win.Closed += (s, e) => tcs.TrySetResult(!string.IsNullOrEmpty(win.SteamId));
        return tcs.Task;
    }

    /// <summary>
    /// True when both strings match without regard to case. For example Provider "PSN" and Status
    /// "Active" match the token "psn".
    /// </summary>
    private static bool IsActiveConnection(PlatformLinkClient.Connection c, string providerToken)
        => c != null
           && string.Equals(c.Provider, providerToken, StringComparison.OrdinalIgnoreCase)
           && string.Equals(c.Status, "active", StringComparison.OrdinalIgnoreCase);

    private void RefreshDetailActionButtonsIfCurrent(GameData game)
    {
        try
        {
            // Compares by reference, so the buttons are rebuilt only while the detail panel still
            // shows this same object.
            if (ReferenceEquals(_lastDetailPanelGame, game))
                RefreshDetailActionButtons(game);
        }
        catch { }
    }

    // Polls for the PlayStation library size (up to 180 tries, 5 s apart) and
    // reports it to the link server once it is known.
    private void BeginPsnLibrarySizeReport(string accountId, string accessToken, string refreshToken)
    {
        // Runs on the thread pool and is not awaited; the discard drops the task, and errors are
        // traced inside.
        _ = Task.Run(async () =>
        {
            try
            {
                // 180 tries 5000 ms apart gives up to 15 minutes of polling.
                for (var attempt = 0; attempt < 180; attempt++)
                {
                    var librarySize = await TryReadPsnLibrarySizeAsync().ConfigureAwait(false);
                    // Zero or less means the size is not known yet, so the loop waits and tries
                    // again.
                    if (librarySize > 0)
                    {
                        var client = ResolvePlatformLinkClient();
                        // With no link client the report is dropped without a retry.
                        if (client == null) return;

                        var outcome = await client.LinkPsnDetailedAsync(
                            accountId, accessToken, refreshToken, librarySize, default).ConfigureAwait(false);
                        // Linking is tried once: the method returns after it whether or not the
                        // server accepted it.
                        if (outcome.Ok)
                        {
                            try
                            {
                                // After ConfigureAwait(false) the code is off the UI thread, so
                                // the UI update is sent back through the Dispatcher.
                                await Dispatcher.InvokeAsync(ClearPsnServerLinkFailure);
                            }
                            catch { }
                        }
                        return;
                    }

                    await Task.Delay(5000).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // An exception from reading, linking or waiting ends the polling.
                PsnTrace("BeginPsnLibrarySizeReport: EXCEPTION " + ex.GetType().Name + ": " + ex.Message);
            }
        });
    }

    private void ClearPsnServerLinkFailure()
    {
        // Does nothing unless a PSN link failure was recorded, so repeat calls are harmless.
        if (!_psnServerLinkFailed) return;
        _psnServerLinkFailed = false;
        _psnServerLinkError = null;
        try
        {
            MarkLoginButtonAsAuthenticated(
                ConnectPsnButton,
                ConnectPsnButtonBorder,
                LocalizationManager.Tr("PLAYSTATION CONNECTED"),
                null);
        }
        catch { }
    }

    // Page tours

    private static void AddCoachStep(List<CoachMarkStep> list, FrameworkElement target, string titleKey, string bodyKey)
    {
        // A null target adds no step, so the tour lists only the elements that exist.
        if (target == null) return;
        list.Add(new CoachMarkStep
        {
            Target = target,
            Title = Tr(titleKey),
            Body = Tr(bodyKey)
        });
    }

    /// <summary>
    /// Same as AddCoachStep, but it also sets VisibleRightWidth to 40.
    /// </summary>
    private static void AddCoachStepRightEdge(List<CoachMarkStep> list, FrameworkElement target, string titleKey, string bodyKey)
    {
        if (target == null) return;
        list.Add(new CoachMarkStep
        {
            Target = target,
            Title = Tr(titleKey),
            Body = Tr(bodyKey),
            VisibleRightWidth = 40d
        });
    }

    private void ShowHelpReveal() => AnimateHelpReveal(true);

    private void HideHelpReveal() => AnimateHelpReveal(false);

    // Server library seeding

    private void TryExtendAccountLibraryWait()
    {
        try
        {
            ViewModel?.ExtendAccountLibraryWait();
        }
        catch { }
    }

    private (Dictionary<string, GameData> ByAppKey, HashSet<string> NameKeys) BuildLibraryGameIndex()
    {
        // Both lookups ignore case, so keys that differ only in case count as the same game.
        var byAppKey = new Dictionary<string, GameData>(StringComparer.OrdinalIgnoreCase);
        var nameKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var game in ViewModel.LibraryGames)
        {
            // A game with no platform is left out of both lookups.
            if (game == null || string.IsNullOrWhiteSpace(game.Platform)) continue;
            var nameKey = LocalNameKey(game.Platform, game.Name);
            // An empty name key is not stored; a game without an AppId can still add its name key.
            if (nameKey.Length > 0) nameKeys.Add(nameKey);
            if (string.IsNullOrWhiteSpace(game.AppId)) continue;
            // When two games share a platform/AppId key, the later one replaces the earlier one.
            byAppKey[LocalGameKey(game.Platform, game.AppId)] = game;
        }
        return (byAppKey, nameKeys);
    }

    private static void ApplyPlaytimeFixups(List<(GameData Game, double Minutes)> playtimeFixups)
    {
        // Each assignment has its own try, so one failing setter does not stop the rest.
        foreach (var (game, minutes) in playtimeFixups)
        {
            try
            {
                game.PlaytimeMinutes = minutes;
            }
            catch { }
        }
    }

    private async Task RetrySeedLibraryFromServerAsync(TimeSpan wait, int attempt)
    {
        try
        {
            // Waits, then seeds again with attempt + 1; ConfigureAwait(false) keeps the retry off
            // the UI thread, and errors are swallowed.
            await Task.Delay(wait).ConfigureAwait(false);
            await SeedLibraryFromServerAsync(attempt + 1).ConfigureAwait(false);
        }
        catch { }
    }

    private void ResolveAccountLibraryAnswer(bool ownsGames)
    {
        // Separate try blocks let the notice unlock even if the view model update throws.
        try
        {
            ViewModel?.ResolveAccountLibraryAnswer(ownsGames);
        }
        catch { }
        try
        {
            UnlockAccountSyncNotice();
        }
        catch { }
    }

    private void MarkAccountHasServerGames(bool deviceIsRestoring)
    {
        try
        {
            ViewModel?.MarkAccountHasServerGames();
        }
        catch { }
        // Only a restoring device switches to the PC games page and shows the sync notice; each
        // step has its own try.
        if (deviceIsRestoring)
        {
            try
            {
                ViewModel.ActivePage = "PCGAMES";
            }
            catch { }
            try
            {
                ShowAccountSyncNoticeIfFirstTime();
            }
            catch { }
        }
    }

    // Store credentials, read on the UI thread

    private IReadOnlyList<GameData> SnapshotGamesOnDispatcher()
        => Dispatcher.Invoke<IReadOnlyList<GameData>>(() => new List<GameData>(ViewModel.Games));

    /// <summary>
    /// Dispatcher.Invoke makes the calling thread wait until the UI thread has read the
    /// credentials.
    /// </summary>
    private (string UserId, string AuthHeader) GetXboxAuth()
        => Dispatcher.Invoke(() =>
        {
            var creds = AuthViewModel.XboxCredentials;
            var userId = creds?.UserId ?? string.Empty;
            // The auth header is built only when credentials, user hash and XSTS token are all
            // present; otherwise it is empty.
            var authHeader = !(creds == null || string.IsNullOrEmpty(creds.XblUserHash) || string.IsNullOrEmpty(creds.XstsToken))
                ? XboxAuthHelper.BuildAuthHeader(creds.XblUserHash, creds.XstsToken)
                : string.Empty;
            return (userId, authHeader);
        });

    /// <summary>
    /// Credentials are read synchronously on the UI thread and wrapped in an already completed
    /// task.
    /// </summary>
    private Task<(string AccountId, string AccessToken)> GetEpicCredentialsAsync()
        => Dispatcher.Invoke(() =>
        {
            var creds = AuthViewModel.EpicCredentials;
            return Task.FromResult((creds?.AccountId ?? string.Empty, creds?.AccessToken ?? string.Empty));
        });

    private (string AccessToken, string PersonaId) GetEaCredentials()
        => Dispatcher.Invoke(() =>
        {
            // Missing EA credentials become two empty strings and not null.
            var creds = AuthViewModel.EaCredentials;
            return (creds?.AccessToken ?? string.Empty, creds?.PersonaId ?? string.Empty);
        });

    private string GetEaAccessToken()
        => Dispatcher.Invoke(() => AuthViewModel.EaCredentials?.AccessToken ?? string.Empty);

    private string GetPsnAccessToken()
        => Dispatcher.Invoke(() => AuthViewModel.PsnCredentials?.AccessToken ?? string.Empty);

    private (string Ticket, string SessionId) GetValdemexCredentials()
        => Dispatcher.Invoke(() =>
        {
            // Each missing field turns into an empty string on its own.
            var creds = AuthViewModel.ValdemexCredentials;
            return (creds?.Ticket ?? string.Empty, creds?.SessionId ?? string.Empty);
        });
}
