/*
 * Restores a signed-in account's library from the server and then fills in metadata for the
 * restored rows. SeedLibraryFromServerAsync fetches the server rows and retries on a timer when
 * throttled. It updates onboarding and account flags and page text, then adds only rows that match
 * no local game by platform and id or by platform and normalized name. For rows that already
 * exist, it raises local playtime when the server value is higher. It can open the account restore
 * gate, and RunSeedMetadataFillAsync closes that gate on every exit. The fill reports per-game
 * progress, reloads covers and saves after each game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using EvmeRen.Helpers;
using EvmeRen.ViewModels;
using EvmeRen.ViewModels.NowPlaying;
using EvmeRen.Models;
using EvmeRen.Services;
using EvmeRen.Services.Platform;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Server;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Career;
using EvmeRen.Services.Social;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Playtime;
using EvmeRen.Helpers.UI;
using System.Windows.Interop;

namespace EvmeRen;

public partial class MainWindow
{
    /// <summary>
    /// Matching ignores case and surrounding spaces, so " XBOX360 " gives "Xbox". Unknown providers
    /// give an empty string, which makes the seed loop skip the row.
    /// </summary>
    private static string MapServerProviderToPlatform(string provider)
    {
        return provider.Trim().ToLowerInvariant() switch
        {
            "steam" => "Steam",
            "epic" => "Epic",
            "gog" => "GOG",
            "xbox" => "Xbox",
            "xbox360" => "Xbox",
            "ea" => "EA",
            "valdemex" => "Valdemex",
            "itch" => "itch",
            "battlenet" => "Battlenet",
            "psn" => "PSN",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Returns how many new rows were added, not counting playtime updates. Throttled or failed
    /// calls return 0.
    /// </summary>
    internal async Task<int> SeedLibraryFromServerAsync(int attempt = 0)
    {
        try
        {
            var authBridge = App.Services?.GetService<ServerAuthBridge>()
                             ?? new ServerAuthBridge();
            if (!authBridge.IsSignedIn) return 0;

            var client = new ServerLibraryClient(authBridge);
            var serverGames = await client.FetchAsync().ConfigureAwait(false);

            // Throttled and empty results are retried at most three times. The waits are 20, 60
            // and 120 seconds unless the server gives Retry-After, which is capped at five
            // minutes.
            if (client.LastCallThrottled && serverGames.Count == 0 && attempt < 3)
            {
                var wait = client.LastRetryAfter
                           ?? TimeSpan.FromSeconds(attempt == 0 ? 20 : attempt == 1 ? 60 : 120);
                if (wait > TimeSpan.FromMinutes(5)) wait = TimeSpan.FromMinutes(5);
                try { await Dispatcher.InvokeAsync(() => ShowSignedInToast(), DispatcherPriority.Send); } catch { }

                // The retry runs detached on the thread pool, so this call returns 0 at once. The
                // later attempt does its own seeding.
                _ = Task.Run(async () =>
                {
                    try { await Task.Delay(wait).ConfigureAwait(false); } catch { }
                    try { await SeedLibraryFromServerAsync(attempt + 1).ConfigureAwait(false); } catch { }
                });
                return 0;
            }

            try
            {
                if (serverGames.Count > 0)
                    App.Services?.GetService<OnboardingLockService>()?.CompleteOnboarding();
            }
            catch { }

            try
            {
                var ownsGames = serverGames.Count > 0;
                await Dispatcher.InvokeAsync(() =>
                {
                    // The account-library answer is only resolved when the device has no local
                    // games yet.
                    var deviceOwnsGames = ViewModel != null && ViewModel.HasGames;
                    if (!deviceOwnsGames)
                        ResolveAccountLibraryAnswer(ownsGames);
                    ApplyGamesFilter();
                    if (ownsGames && ViewModel != null)
                    {
                        ViewModel.CurrentPlatform = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Your Library");
                        ViewModel.HeroTitle = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Your saved games");
                        ViewModel.RefreshPageHeroArtwork();
                    }

                    TweenMainScrollToTop();
                }, DispatcherPriority.Send);
            }
            catch { }

            // An empty local library means this device is being restored. That opens the restore
            // gate, which RunSeedMetadataFillAsync's finally block closes.
            if (serverGames.Count > 0)
            {
                try { EvmeRen.Services.Core.SettingsService.SetAccountHasServerGames(true); } catch { }
                var deviceIsRestoring = false;
                try { deviceIsRestoring = ViewModel != null && !ViewModel.HasGames; } catch { }
                if (deviceIsRestoring) { try { AccountRestoreGate.BeginRestore(); } catch { } }
                try
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            ViewModel.HeroTitle = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Restoring your account");
                            ViewModel.HeroSubtitle = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Bringing your games, rank, and history back");
                            // The status text distinguishes a full restore from a sync of a device
                            // that already has games. The sync wording includes the server row
                            // count.
                            ViewModel.RefreshStatusText = deviceIsRestoring
                                ? EvmeRen.Helpers.Localization.LocalizationManager.Tr("Restoring your account - this can take a bit, sit tight")
                                : string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Syncing your library  {0} games"), serverGames.Count);
                            ReportRefreshStage(0, 0);
                        }
                        catch { }
                    }, DispatcherPriority.Background);
                }
                catch { }
            }

            try
            {
                App.Services?.GetService<ProWelcomeWatcher>()?.SettleInitialAccountSync(serverGames.Count > 0);
            }
            catch { }

            try { EvmeRen.Services.Core.SettingsService.SetDeviceAccountInitialized(true); } catch { }

            // Flags and page text are already updated above, so an empty server library ends here
            // with nothing to seed.
            if (serverGames.Count == 0) return 0;

            // Local keys are compared ignoring case. For example, "steam|570" matches a local
            // "Steam|570".
            var localRows = Dispatcher.Invoke(SnapshotLocalGamesForSeed);
            var localKeys = new HashSet<string>(localRows.byKey.Keys, StringComparer.OrdinalIgnoreCase);
            var localNameKeys = localRows.nameKeys;

            // Playtime changes are gathered here and applied in one pass on the UI thread after
            // the loop.
            var playtimeFixups = new List<(GameData local, double serverMinutes)>();

            try { SetCompletionWatcher.BeginAccountLibraryRestore(); } catch { }

            try
            {
                int seeded = 0, playtimeUpdated = 0;
                foreach (var sg in serverGames)
                {
                    if (sg == null) continue;
                    var platform = MapServerProviderToPlatform(sg.Provider);
                    if (platform.Length == 0)
                    {
                        continue;
                    }
                    var key = LocalGameKey(platform, sg.Id);

                    if (localKeys.Contains(key))
                    {
                        // Playtime only goes up. For example, a server value of 300 against a
                        // local 120 queues a fix to 300, while a server value of 100 changes
                        // nothing.
                        if (sg.PlaytimeMinutes > 0 &&
                            localRows.byKey.TryGetValue(key, out var existingRow) && existingRow != null &&
                            sg.PlaytimeMinutes > existingRow.PlaytimeMinutes)
                        {
                            playtimeFixups.Add((existingRow, sg.PlaytimeMinutes));
                        }
                        continue;
                    }

                    if (ServerEchoRowSignature.IsClientEchoAppId(sg.Id))
                    {
                        continue;
                    }
                    // A name match on the same platform skips the row even when the ids differ, so
                    // the same game is not listed twice.
                    var nameKey = LocalNameKey(platform, sg.Name);
                    if (nameKey.Length > 0 && localNameKeys.Contains(nameKey))
                    {
                        continue;
                    }
                    // Epic and GOG rows take their server id as the local ID. Other platforms, or
                    // a blank id, get a newly generated ID.
                    var identityComesFromIdField =
                        string.Equals(platform, "Epic", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(platform, "GOG", StringComparison.OrdinalIgnoreCase);
                    var seededGame = new GameData
                    {
                        ID = identityComesFromIdField && !string.IsNullOrWhiteSpace(sg.Id)
                            ? sg.Id.Trim()
                            : GenerateGameId(),
                        Name = sg.Name,
                        AppId = sg.Id,
                        Platform = platform,
                        Status = "NOT INSTALLED",
                        Action = "INSTALL",
                        Path = "N/A",
                        Description = "No description available.",
                        LongDescription = "No description available.",
                        Genre = "N/A",
                        Developer = "N/A",
                        Publisher = "N/A",
                        HeaderImagePath = "pack://application:,,,/img/placeholder_wide.png",
                        AddedTimestampUtc = DateTime.UtcNow,
                        PlaytimeMinutes = sg.PlaytimeMinutes > 0 ? sg.PlaytimeMinutes : 0
                    };
                    if (string.Equals(sg.Provider, "xbox360", StringComparison.OrdinalIgnoreCase))
                        seededGame.PlatformEdition = "Xbox 360";
                    // Keys are added only after a successful add. A later server row with the same
                    // id or name in this batch is then skipped.
                    if (TryAddGameDeduped(seededGame))
                    {
                        seeded++;
                        localKeys.Add(key);
                        if (nameKey.Length > 0) localNameKeys.Add(nameKey);
                        try { EvmeRen.Helpers.DebugLog.WriteToDebugFiles("CrossDevice-Library-Seed.txt",
                            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  SEEDED row: platform='{platform}' " +
                            $"id='{sg.Id}' name='{sg.Name}' verified={sg.Verified}" + Environment.NewLine); } catch { }
                    }
                }

                if (playtimeFixups.Count > 0)
                {
                    try
                    {
                        await Dispatcher.InvokeAsync(() => ApplyPlaytimeFixups(playtimeFixups), DispatcherPriority.Background);
                        playtimeUpdated = playtimeFixups.Count;
                    }
                    catch { }
                }

                // Saves and the first-time notice happen only when something changed.
                if (seeded > 0 || playtimeUpdated > 0)
                {
                    try { await SaveGamesAsync(); } catch { }
                    try { ShowAccountSyncNoticeIfFirstTime(); } catch { }
                }

                return seeded;
            }
            finally
            {
                // Ends the restore window opened before the loop, even when the loop throws.
                try { SetCompletionWatcher.EndAccountLibraryRestore(); } catch { }
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Runs only when signed in and no library refresh is active. The refresh run opened here is
    /// disposed on the UI thread.
    /// </summary>
    internal async Task RunSeedMetadataFillAsync()
    {
        try
        {
            if (ViewModel == null) return;
            var authBridge = App.Services?.GetService<ServerAuthBridge>();
            if (authBridge == null || !authBridge.IsSignedIn) return;
            if (ViewModel.IsLibraryRefreshing || IsLibraryRefreshRunActive) return;

            var snapshot = Dispatcher.Invoke(() => new List<GameData>(ViewModel.LibraryGames));
            var selected = SeedLibraryMetadataFillService.SelectAndOrder(snapshot);
            if (selected.Count == 0) return;

            IDisposable? run = null;
            try
            {
                // A single stage with weight 1 carries all of the progress reported below.
                run = Dispatcher.Invoke(() => BeginLibraryRefreshRun(true, new double[] { 1d }));
                var enricher = CreateConfiguredEnricher();
                Func<IReadOnlyList<GameData>, System.Threading.CancellationToken, Task<int>> tier1PrefillAsync =
                    (list, token) => enricher.PrefillFromCatalogAsync(list, null, token);

                SetFillStatusText(string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Updating games  {0} / {1}"), 0, selected.Count));

                var fillService = new SeedLibraryMetadataFillService();
                await fillService.RunAsync(selected, enricher, tier1PrefillAsync, async (game, done, total) =>
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            ViewModel.RefreshStatusText = string.Format(
                                EvmeRen.Helpers.Localization.LocalizationManager.Tr("Updating games  {0} / {1}  -  {2}"),
                                done, total, ClampName(game.Name, 30));
                            // Progress is done over total, so 3 of 12 reports 0.25. A total of
                            // zero reports complete.
                            ReportRefreshStage(0, total > 0 ? (double)done / total : 1d);
                            // Clearing the thumbnail makes the row reload its cover from the
                            // metadata just filled. The detail panel is redrawn only if it shows
                            // this game.
                            game.RowThumbnail = null;
                            ImageStorageService.LoadCoverImageForRow(game);
                            if (_lastSelectedGameInListView == game) PopulateDetailPanel(game);
                        }
                        catch { }
                    });
                    // Saving after each game keeps finished work if the run is stopped part way.
                    try { await SaveGamesAsync(); } catch { }
                }, () => IsLibraryRefreshStopped, LibraryRefreshToken);

                try { await enricher.FlushPendingContributionsAsync(); } catch { }

                await Dispatcher.InvokeAsync(() =>
                {
                    try { RefreshListItems(); } catch { }
                });

                SetFillStatusText(string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Metadata updated  ({0})"), selected.Count));
                // The final status stays up for 1.6 seconds before the run is disposed, unless the
                // refresh token cancels the wait.
                try { await Task.Delay(1600, LibraryRefreshToken); } catch { }
            }
            finally
            {
                if (run != null)
                {
                    try { Dispatcher.Invoke(() => run.Dispose()); } catch { }
                }
            }
        }
        catch { }
        finally
        {
            // Runs on every exit, including the early returns, so the restore gate is closed
            // whether or not a fill took place.
            try { AccountRestoreGate.EndRestore(); } catch { }
        }
    }

    /// <summary>
    /// Sets the status synchronously on the UI thread from any caller. Any failure is swallowed.
    /// </summary>
    private void SetFillStatusText(string text)
    {
        try
        {
            if (Dispatcher.CheckAccess())
            {
                ViewModel.RefreshStatusText = text;
                return;
            }
            Dispatcher.Invoke(() =>
            {
                try { ViewModel.RefreshStatusText = text; } catch { }
            });
        }
        catch { }
    }

    /// <summary>
    /// Joins trimmed parts with a pipe, so "Steam" and " 570 " give "Steam|570".
    /// </summary>
    private static string LocalGameKey(string platform, string appId)
    {
        var p = platform.Trim();
        var a = appId.Trim();
        return p + "|" + a;
    }

    /// <summary>
    /// The "|n|" infix keeps name keys apart from id keys. An empty platform, or a name that
    /// normalizes to nothing, gives an empty key, which callers treat as having no name key.
    /// </summary>
    private static string LocalNameKey(string platform, string name)
    {
        var p = (platform ?? string.Empty).Trim();
        if (p.Length == 0) return string.Empty;
        var norm = EvmeRen.Services.GameAdding.GOGGameAdder.NormalizeGameName(name ?? string.Empty);
        return norm.Length == 0 ? string.Empty : p + "|n|" + norm;
    }
}
