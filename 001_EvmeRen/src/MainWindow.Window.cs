/*
 * Provides cached GOG Galaxy credentials, a few account and sign-in helpers, and the periodic
 * owned-games poll for the main window. GetFreshGogGalaxyCredsAsync keeps the token, user id and
 * refresh time in shared fields and uses _gogGalaxyGate so that only one refresh runs at a time.
 * StartOwnedGamesPoll creates a DispatcherTimer once; each tick runs a fixed pipeline. The
 * pipeline goes: account sync, a throttled server credential pull, local scan and owned-games
 * sync, new-game offers, install and size healing, fire-and-forget achievement and playtime syncs,
 * Metacritic, leaderboards and video backfill. IsLibraryRefreshStopped is checked between stages
 * so a stopped run ends early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using EvmeRen.Helpers.Diagnostics;
using System.Windows.Threading;
using Microsoft.Win32;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform;
using EvmeRen.Services;
using EvmeRen.ViewModels;
using EvmeRen.Controls;
using LiveChartsCore.SkiaSharpView.WPF;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using Vortice.Direct3D11;
using EvmeRen.Models;
using EvmeRen.Helpers.Localization;
using System.Windows.Controls;
using EvmeRen.Services.Core;

namespace EvmeRen
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Returns a GOG (userId, token) pair, reusing the cached token while it is younger than
        /// GogGalaxyTtl and otherwise refreshing it. Any exception gives an empty pair, so callers
        /// never see a throw.
        /// </summary>
        internal async System.Threading.Tasks.Task<(string userId, string token)> GetFreshGogGalaxyCredsAsync()
        {
            try
            {
                // Lock-free fast path. An empty cached token never qualifies, so an empty result
                // is never served from the cache.
                if (!string.IsNullOrEmpty(_gogGalaxyToken)
                    && System.DateTime.UtcNow - _gogGalaxyRefreshedUtc < GogGalaxyTtl)
                    return (_gogGalaxyUserId, _gogGalaxyToken);

                // Serializes refreshes so concurrent callers, such as the GOG achievement and
                // playtime syncs on the same tick, do not both hit the refresh endpoint.
                await _gogGalaxyGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Checked again after acquiring the gate, because a caller that held it may
                    // have just refreshed the cache while this one waited.
                    if (!string.IsNullOrEmpty(_gogGalaxyToken)
                        && System.DateTime.UtcNow - _gogGalaxyRefreshedUtc < GogGalaxyTtl)
                        return (_gogGalaxyUserId, _gogGalaxyToken);

                    var creds = AuthViewModel.GogCredentials;
                    // With no stored credentials the cache fields stay untouched, so the next call
                    // tries again instead of caching emptiness.
                    if (creds == null) return (string.Empty, string.Empty);

                    string userId = creds.UserId ?? string.Empty;
                    string token = string.Empty;

                    // A refresh is only attempted with a refresh token; without one the code falls
                    // through to the stored access token below.
                    if (!string.IsNullOrEmpty(creds.RefreshToken))
                    {
                        try
                        {
                            var fresh = await EvmeRen.Services.Platform.PlatformTokenRefresher
                                .RefreshGogAsync(creds).ConfigureAwait(false);
                            if (fresh != null && !string.IsNullOrEmpty(fresh.AccessToken))
                            {
                                token = fresh.AccessToken!;
                                // The refreshed user id replaces the stored one only when it is
                                // non-empty.
                                if (!string.IsNullOrEmpty(fresh.UserId)) userId = fresh.UserId;
                                try
                                {
                                    // The await above uses ConfigureAwait(false), so this code may
                                    // be on a pool thread; the view-model update and save are
                                    // marshalled to the UI dispatcher. A failed save is swallowed
                                    // and the fresh token is still used.
                                    await Dispatcher.InvokeAsync(() =>
                                    {
                                        AuthViewModel.GogCredentials = fresh;
                                        try { PlatformCredentialStore.Save(AuthViewModel); } catch { }
                                    });
                                }
                                catch { }
                            }
                        }
                        catch { }
                    }

                    // mintOk records whether a new token was obtained; otherwise the possibly
                    // stale stored access token is returned.
                    bool mintOk = !string.IsNullOrEmpty(token);
                    if (!mintOk) token = creds.AccessToken ?? string.Empty;

                    _gogGalaxyToken = token;
                    _gogGalaxyUserId = userId;
                    // On a failed refresh the timestamp is backdated so the entry expires two
                    // minutes from now. For example, with a 30-minute TTL the stamp is now minus
                    // 28 minutes, and the fast path stops serving it after 2 minutes.
                    _gogGalaxyRefreshedUtc = mintOk
                        ? System.DateTime.UtcNow
                        : System.DateTime.UtcNow - GogGalaxyTtl + System.TimeSpan.FromMinutes(2);
                    return (userId, token);
                }
                finally
                {
                    // Released in finally so early returns and exceptions cannot leave the gate
                    // held.
                    _gogGalaxyGate.Release();
                }
            }
            catch
            {
                return (string.Empty, string.Empty);
            }
        }



        /// <summary>
        /// Treats a name as a placeholder when it equals "&lt;label&gt; Player" in either the
        /// localized or the English form, trimmed and case-insensitive. For example, with label
        /// "Steam", " steam player " gives false and "Rogue42" gives true. Blank names also give
        /// false.
        /// </summary>
        private static bool IsRealPlatformName(string name, string platformLabel)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            var n = name.Trim();
            try
            {
                // Formatting or lookup errors are swallowed, so the English comparison below still
                // runs.
                var pretty = string.Format(LocalizationManager.Tr("{0} Player"), platformLabel);
                if (string.Equals(n, pretty.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            }
            catch { }
            return !string.Equals(n, platformLabel + " Player", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches the account whose AccountKey equals accountId, ignoring case, and returns the
        /// first match or null. A blank id returns null without searching.
        /// </summary>
        private EvmeRen.Services.GameAdding.PlatformCredentials? FindServerAccount(string platform, string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId)) return null;
            return AuthViewModel.GetAccounts(platform).FirstOrDefault(a =>
                string.Equals(EvmeRen.ViewModels.MultiPlatformAuthViewModel.AccountKey(a), accountId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns true when a background sign-in was started, not when it succeeded. It returns
        /// false if the service is unavailable, already signed in, or lookup throws.
        /// </summary>
        private static bool RestoreScreenScraperLogin(string username, string password)
        {
            try
            {
                var ss = App.Services?.GetService<EvmeRen.Services.Retro.IScreenScraperAuthService>();
                if (ss == null || ss.IsSignedIn) return false;
                // Sign-in runs on the thread pool and its failures are swallowed, so the caller
                // never waits on the network.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try { await ss.SignInAsync(username, password, default).ConfigureAwait(false); } catch { }
                });
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Starts the background library poll. The timer null check makes repeated calls no-ops,
        /// and the SaveRequested handler sits behind it, so it is subscribed only once.
        /// </summary>
        internal void StartOwnedGamesPoll()
        {
            try
            {
                if (_ownedGamesPollTimer != null) return;
                // A video resolved off-thread persists itself via this event.
                EvmeRen.Services.Platform.GameVideoMetadataService.Current.SaveRequested += (_, __) =>
                {
                    try { _ = SaveGamesAsync(); } catch { }
                };
                _ownedGamesPollTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = OwnedGamesPollInterval,
                };
                // The tick handler is async. Each stage has its own try/catch so one failing stage
                // does not stop the ones after it.
                _ownedGamesPollTimer.Tick += async (_, _) =>
                {
                    // A tick is skipped entirely while another library refresh is in progress.
                    if (ViewModel == null || ViewModel.IsLibraryRefreshing || IsLibraryRefreshRunActive) return;
                    // The run handle is disposed when the handler exits, including through every
                    // early return below.
                    using var pollRun = BeginLibraryRefreshRun(false);

                    // Snapshot Games once so every closure below can capture it.
                    var pollSnapshot = ViewModel?.Games != null
                        ? new List<GameData>(ViewModel.Games)
                        : new List<GameData>();
                    // The sync triggers get this delegate, so all of them see the same pre-sync
                    // list rather than the live collection.
                    Func<IReadOnlyList<GameData>> pollGames = () => pollSnapshot;

                    // Account sync comes first so later stages work with current account state.
                    try { await SyncAccountEverythingAsync("poll", false); } catch { }

                    // Silent re-pull of server-held platform credentials on its own cadence.
                    try
                    {
                        // Throttled separately from the poll interval. The timestamp is set before
                        // the pull, so a failing pull waits a full SilentCredPullInterval before
                        // retrying.
                        if (System.DateTime.UtcNow - _lastSilentCredPullUtc >= SilentCredPullInterval)
                        {
                            _lastSilentCredPullUtc = System.DateTime.UtcNow;
                            await PullServerPlatformCredentialsAsync(silentReRefresh: true);
                        }
                    }
                    catch { }

                    // Stop everything after the account pull when the run was stopped.
                    if (IsLibraryRefreshStopped) return;

                    // The local scan starts here but is not awaited. Its task is handed to
                    // OfferNewLocalGamesIfEnabledAsync, so scanning overlaps the owned-games sync.
                    System.Threading.Tasks.Task<IReadOnlyList<EvmeRen.Models.Platform.LocalScanCandidate>>? pollLocalScan = null;
                    try
                    {
                        if (EvmeRen.Services.Core.SettingsService.GetLocalGamesAutoAddEnabled())
                            pollLocalScan = ScanLocalCandidatesAsync(new System.Collections.Generic.List<EvmeRen.Models.GameData>(ViewModel!.Games));
                        else
                            EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb(
                                "poll: watched-folder scan SKIPPED (Settings > Directories > detect new games is off)");
                    }
                    catch { }
                    // Both deferred-add slots are cleared before the deferAnnounce sync, so the
                    // Take calls below receive only adds produced by this tick.
                    System.Threading.Interlocked.Exchange(ref _deferredAnnounceAdds, null);
                    System.Threading.Interlocked.Exchange(ref _deferredNewCopyAdds, null);
                    try { await System.Threading.Tasks.Task.Run(() => SyncOwnedGamesAtLaunchAsync("poll", deferAnnounce: true)); } catch { }
                    if (IsLibraryRefreshStopped) return;
                    // The scan results and deferred adds are offered silently (showFeedback false)
                    // because this is a background poll.
                    try { await OfferNewLocalGamesIfEnabledAsync(
                        showFeedback: false,
                        preloadedLocalCandidates: pollLocalScan,
                        crossAccountAdds: TakeDeferredAnnounceAdds(),
                        newPlatformCopies: TakeDeferredNewCopyAdds()); } catch { }
                    if (IsLibraryRefreshStopped) return;
                    // Runs on the thread pool like the other heavy sweeps so the dispatcher stays
                    // responsive.
                    try { await System.Threading.Tasks.Task.Run(() => EvmeRen.Services.Platform.GameModeHealSweep.RunAsync(this)); } catch { }
                    if (IsLibraryRefreshStopped) return;
                    try
                    {
                        // Reconciles install state for the library; skipped when the watcher is
                        // not registered.
                        var installStateWatcher = App.Services.GetService<EvmeRen.Services.Platform.InstallStateWatcher>();
                        if (installStateWatcher is not null) await System.Threading.Tasks.Task.Run(() => installStateWatcher.ReconcileAllAsync());
                    }
                    catch { }
                    if (IsLibraryRefreshStopped) return;
                    try
                    {
                        var installedCountsReporter = App.Services.GetService<EvmeRen.Services.Server.InstalledCountsReporter>();
                        // Not awaited; the reporter gets the snapshot delegate and the value 5000.
                        installedCountsReporter?.TriggerAsync(pollGames, 5000);
                    }
                    catch { }
                    try
                    {
                        // Re-resolves the watcher for the size heal. If any sizes changed, the
                        // detail panel for the last selected game is rebuilt on the UI thread to
                        // show them.
                        var installStateWatcher = App.Services.GetService<EvmeRen.Services.Platform.InstallStateWatcher>();
                        if (installStateWatcher is not null)
                        {
                            int sizeChanged = await System.Threading.Tasks.Task.Run(
                                () => installStateWatcher.HealInstalledSizesAsync(force: false));
                            if (sizeChanged > 0 && _lastSelectedGameInListView != null)
                                await Dispatcher.InvokeAsync(() =>
                                {
                                    try { PopulateDetailPanel(_lastSelectedGameInListView); }
                                    catch { }
                                });
                        }
                    }
                    catch { }
                    if (IsLibraryRefreshStopped) return;

                    // Achievement and playtime syncs, fire-and-forget.
                    try
                    {
                        var steamAchievementSync = App.Services.GetService<EvmeRen.Services.Completion.SteamAchievementSyncService>();
                        // From here to the Metacritic stage, triggers are started without
                        // awaiting, so they run alongside the rest of the tick.
                        steamAchievementSync?.TriggerAsync(pollGames, () => SaveGamesAsync(), ViewModel.Steam64Id, 0, true);
                    }
                    catch { }
                    try
                    {
                        var retroAchievementSync = App.Services.GetService<EvmeRen.Services.Completion.RetroAchievementSyncService>();
                        retroAchievementSync?.TriggerAsync(0, true);
                    }
                    catch { }
                    try
                    {
                        // The token delegate reads PSN credentials on the UI thread when it is
                        // invoked, so the sync gets the current token rather than one captured
                        // now.
                        EvmeRen.Services.Completion.PsnTrophySyncService.Instance.TriggerAsync(pollGames, () => SaveGamesAsync(),
                            () => Dispatcher.Invoke(() => AuthViewModel.PsnCredentials?.AccessToken ?? string.Empty), 0, true);
                    }
                    catch { }
                    try
                    {
                        var gogAchievementSync = App.Services.GetService<EvmeRen.Services.Completion.GogAchievementSyncService>();
                        // Both GOG syncs fetch credentials through GetFreshGogGalaxyCredsAsync, so
                        // they share one cached token and one gated refresh.
                        gogAchievementSync?.TriggerAsync(pollGames, () => SaveGamesAsync(), () => GetFreshGogGalaxyCredsAsync(), 0, false);
                    }
                    catch { }
                    try
                    {
                        var gogPlaytimeSync = App.Services.GetService<EvmeRen.Services.Completion.GogPlaytimeSyncService>();
                        gogPlaytimeSync?.TriggerAsync(pollGames, () => SaveGamesAsync(), () => GetFreshGogGalaxyCredsAsync(), 0, false);
                    }
                    catch { }
                    try
                    {
                        var epicPlaytimeSync = App.Services.GetService<EvmeRen.Services.Completion.EpicPlaytimeSyncService>();
                        // The Epic provider must return a Task, so the account id and token read
                        // on the UI thread are wrapped with Task.FromResult.
                        epicPlaytimeSync?.TriggerAsync(pollGames, () => SaveGamesAsync(),
                            () => Dispatcher.Invoke(() =>
                            {
                                var p = AuthViewModel.EpicCredentials;
                                return Task.FromResult((p?.AccountId ?? string.Empty, p?.AccessToken ?? string.Empty));
                            }), 0, false);
                    }
                    catch { }
                    try
                    {
                        var steamPlaytimeSync = App.Services.GetService<EvmeRen.Services.Completion.SteamPlaytimeSyncService>();
                        steamPlaytimeSync?.TriggerAsync(pollGames, () => SaveGamesAsync(), 0, false);
                    }
                    catch { }
                    try
                    {
                        var xboxAchievementSync = App.Services.GetService<EvmeRen.Services.Completion.XboxAchievementSyncService>();
                        // The Xbox provider returns an empty header when the user hash or XSTS
                        // token is missing, instead of building a partial header.
                        xboxAchievementSync?.TriggerAsync(pollGames, () => SaveGamesAsync(),
                            () => Dispatcher.Invoke(() =>
                            {
                                var p = AuthViewModel.XboxCredentials;
                                var header = p == null || string.IsNullOrEmpty(p.XblUserHash) || string.IsNullOrEmpty(p.XstsToken)
                                    ? string.Empty
                                    : EvmeRen.Helpers.XboxAuthHelper.BuildAuthHeader(p.XblUserHash, p.XstsToken);
                                return (p?.UserId ?? string.Empty, header);
                            }), 0);
                    }
                    catch { }
                    try
                    {
                        var xboxPlaytimeSync = App.Services.GetService<EvmeRen.Services.Completion.XboxPlaytimeSyncService>();
                        xboxPlaytimeSync?.TriggerAsync(pollGames, () => SaveGamesAsync(),
                            () => Dispatcher.Invoke(() =>
                            {
                                var p = AuthViewModel.XboxCredentials;
                                var header = p == null || string.IsNullOrEmpty(p.XblUserHash) || string.IsNullOrEmpty(p.XstsToken)
                                    ? string.Empty
                                    : EvmeRen.Helpers.XboxAuthHelper.BuildAuthHeader(p.XblUserHash, p.XstsToken);
                                return (p?.UserId ?? string.Empty, header);
                            }), 0);
                    }
                    catch { }
                    // EA: one trigger per account so each account's token is used for its own games.
                    try
                    {
                        var eaAchievementSync = App.Services.GetService<EvmeRen.Services.Completion.EaAchievementSyncService>();
                        if (eaAchievementSync != null)
                        {
                            // Each EA account gets its own trigger, and acct is a fresh variable
                            // per iteration, so each closure returns that account's token.
                            foreach (var acct in AuthViewModel.GetAccounts("EA"))
                            {
                                eaAchievementSync.TriggerAsync(pollGames, () => SaveGamesAsync(),
                                    () => (acct.AccessToken ?? string.Empty, acct.PersonaId ?? string.Empty), 0);
                            }
                        }
                    }
                    catch { }
                    try
                    {
                        var eaPlaytimeSync = App.Services.GetService<EvmeRen.Services.Completion.EaPlaytimeSyncService>();
                        if (eaPlaytimeSync != null)
                        {
                            // Same per-account pattern for EA playtime, passing only the access
                            // token.
                            foreach (var acct in AuthViewModel.GetAccounts("EA"))
                            {
                                eaPlaytimeSync.TriggerAsync(pollGames, () => SaveGamesAsync(),
                                    () => acct.AccessToken ?? string.Empty, 0);
                            }
                        }
                    }
                    catch { }
                    // Awaited before the Valdemex syncs so they read credentials after the session
                    // keeper has run.
                    try { await System.Threading.Tasks.Task.Run(() => EvmeRen.Services.Platform.Valdemex.ValdemexSessionKeeper.EnsureAndApplyAsync(this)); } catch { }
                    try
                    {
                        var valdemexPlaytimeSync = App.Services.GetService<EvmeRen.Services.Completion.ValdemexPlaytimeSyncService>();
                        valdemexPlaytimeSync?.TriggerAsync(pollGames, () => SaveGamesAsync(),
                            () => Dispatcher.Invoke(() =>
                            {
                                // Valdemex credentials are read on the UI thread when invoked,
                                // after the session keeper above has finished.
                                var p = AuthViewModel.ValdemexCredentials;
                                return (p?.Ticket ?? string.Empty, p?.SessionId ?? string.Empty);
                            }), 0);
                    }
                    catch { }
                    try
                    {
                        var valdemexAchievementSync = App.Services.GetService<EvmeRen.Services.Completion.ValdemexAchievementSyncService>();
                        valdemexAchievementSync?.TriggerAsync(pollGames, () => SaveGamesAsync(),
                            () => Dispatcher.Invoke(() =>
                            {
                                var p = AuthViewModel.ValdemexCredentials;
                                return (p?.Ticket ?? string.Empty, p?.SessionId ?? string.Empty);
                            }), 0);
                    }
                    catch { }
                    if (IsLibraryRefreshStopped) return;
                    // Metacritic per-game refresh.
                    try
                    {
                        // The list is copied so the sweep on the pool thread does not enumerate
                        // the live collection.
                        if (ViewModel.Games is { } mcGames)
                        {
                            var mcList = new System.Collections.Generic.List<EvmeRen.Models.GameData>(mcGames);
                            // Off the UI thread, same as the other poll sweeps.
                            await System.Threading.Tasks.Task.Run(() => _metacriticRefresher.SweepAsync(mcList, () => SaveGamesAsync(), false));
                        }
                    }
                    catch { }

                    // Leaderboards are updated with the poll's own label; the false flag is passed
                    // as in the other background calls.
                    try { UpdateAllLeaderboardsNow("5-minute poll", false); } catch { }
                    // Called without awaiting, so playtime crediting does not hold up the rest of
                    // the tick.
                    try { CreditMeasuredConsolePlaytimeAsync(); } catch { }
                    try { HookSessionEndLeaderboardPush(); } catch { }
                    try
                    {
                        // Backfill runs only while the games page is showing, and the same check
                        // is passed to the sweep as a delegate.
                        if (IsOnGamesPageForVideoSweep())
                            await EvmeRen.Services.Platform.GameVideoMetadataService.Current.RunBackfillSweepAsync(
                                pollSnapshot, 60, System.Threading.CancellationToken.None, null,
                                System.TimeSpan.Zero, System.TimeSpan.FromMinutes(2.5), IsOnGamesPageForVideoSweep);
                    }
                    catch { }
                };
                // Both hooks are attached before the timer starts, so they are in place before the
                // first tick.
                try { HookXboxConsolePlaytime(); } catch { }
                try { HookSessionEndLeaderboardPush(); } catch { }
                // DispatcherTimer raises its first Tick only after one full
                // OwnedGamesPollInterval, not immediately on Start.
                _ownedGamesPollTimer.Start();
            }
            catch { }
        }
    }
}
