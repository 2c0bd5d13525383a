/*
 * Starts and coordinates the refreshes that pull platform data into the library. It launches the
 * per-platform achievement, playtime, score and report jobs, imports owned games from linked
 * accounts one sync at a time, and handles interactive re-login and storage of the new credentials
 * for Epic, GOG, Xbox and EA. Sync services get a delegate that copies ViewModel.Games, a save
 * callback, and credential getters that read AuthViewModel through the Dispatcher, so each service
 * reads whatever is current when it calls them. The owned-games import holds the _ownedSyncBusy
 * flag with Interlocked and clears it, together with _ownedSyncNarrates, in a finally block. Every
 * Apply* method finishes by persisting AuthViewModel through PlatformCredentialStore.Save.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using EvmeRen.Services;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Platform;
using EvmeRen.Views.Windows;
using EvmeRen.Services.Completion;
using EvmeRen.Views;
using EvmeRen.ViewModels;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform.Valdemex;
using EvmeRen.Services.Server;

namespace EvmeRen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Starts every sync without awaiting it, so the method returns almost at once; only the
        /// Valdemex chain awaits, inside its own background task. Each block has its own try, so
        /// one service failing to start does not stop the ones after it. These catches only see
        /// exceptions thrown while a call is being started, because the returned tasks are not
        /// awaited here.
        /// </summary>
        internal void TriggerAllPlatformSyncsNow()
        {
            // Snapshot of ViewModel.Games, taken on the UI thread.
            IReadOnlyList<GameData> GamesSnapshot() => Dispatcher.Invoke(() => new List<GameData>(ViewModel.Games));

            // Steam -> achievements
            try
            {
                // A service is fetched from the container only if it exists, so a null
                // App.Services or an unregistered type skips the block. GamesSnapshot is passed as
                // a delegate, so each service copies the list when it asks for it, and
                // Dispatcher.Invoke blocks that caller until the UI thread has made the copy.
                var steamAchievementSync = App.Services?.GetService<EvmeRen.Services.Completion.SteamAchievementSyncService>();
                // The Steam id is read once here and passed as a value, not as a getter, and this
                // call passes no force flag.
                if (steamAchievementSync != null)
                    steamAchievementSync.TriggerAsync(GamesSnapshot, () => SaveGamesAsync(), ViewModel.Steam64Id);
            }
            catch { }

            // GOG -> achievements
            try
            {
                var gogAchievementSync = App.Services?.GetService<EvmeRen.Services.Completion.GogAchievementSyncService>();
                // GetFreshGogGalaxyCredsAsync is wrapped in a lambda, so GOG credentials are
                // fetched only when the service asks for them.
                if (gogAchievementSync != null)
                    gogAchievementSync.TriggerAsync(GamesSnapshot, () => SaveGamesAsync(), () => GetFreshGogGalaxyCredsAsync(), force: true);
            }
            catch { }

            // GOG -> playtime
            try
            {
                var gogPlaytimeSync = App.Services?.GetService<EvmeRen.Services.Completion.GogPlaytimeSyncService>();
                // GOG playtime takes the same lazy credential getter as GOG achievements, and is
                // also forced.
                if (gogPlaytimeSync != null)
                    gogPlaytimeSync.TriggerAsync(GamesSnapshot, () => SaveGamesAsync(), () => GetFreshGogGalaxyCredsAsync(), force: true);
            }
            catch { }

            // Epic -> playtime
            try
            {
                var epicPlaytimeSync = App.Services?.GetService<EvmeRen.Services.Completion.EpicPlaytimeSyncService>();
                if (epicPlaytimeSync != null)
                {
                    // Epic credentials are read on the UI thread each time the service asks. A
                    // missing credential object or field becomes an empty string, and the pair is
                    // wrapped in a finished Task to fit the async getter shape.
                    epicPlaytimeSync.TriggerAsync(GamesSnapshot, () => SaveGamesAsync(),
                        getCreds: () => Dispatcher.Invoke(() =>
                        {
                            // Read inside the Dispatcher call, so the service sees the credentials
                            // current at call time.
                            var c = AuthViewModel.EpicCredentials;
                            return Task.FromResult((c?.AccountId ?? string.Empty, c?.AccessToken ?? string.Empty));
                        }), force: true);
                }
            }
            catch { }

            // Steam -> playtime
            try
            {
                var steamPlaytimeSync = App.Services?.GetService<EvmeRen.Services.Completion.SteamPlaytimeSyncService>();
                if (steamPlaytimeSync != null)
                    steamPlaytimeSync.TriggerAsync(GamesSnapshot, () => SaveGamesAsync(), force: true);
            }
            catch { }

            // Metacritic scores
            try
            {
                // Unlike the other jobs, the Metacritic sweep gets a list copied right away
                // instead of a snapshot delegate, and it is called directly on the
                // _metacriticRefresher field.
                _metacriticRefresher.SweepAsync(GamesSnapshot(), () => SaveGamesAsync(), true);
            }
            catch { }

            // Xbox -> achievements
            try
            {
                var xboxAchievementSync = App.Services?.GetService<EvmeRen.Services.Completion.XboxAchievementSyncService>();
                if (xboxAchievementSync != null)
                {
                    // Xbox auth is a pair of user id and authorization header, built on the UI
                    // thread whenever the service calls the getter.
                    xboxAchievementSync.TriggerAsync(GamesSnapshot, () => SaveGamesAsync(),
                        getAuth: () => Dispatcher.Invoke(() =>
                        {
                            var x = AuthViewModel.XboxCredentials;
                            string uhs = x?.UserId ?? string.Empty;
                            // The header is built only when both XblUserHash and XstsToken are
                            // non-empty; otherwise an empty string is passed, next to an empty
                            // user id when there are no credentials at all.
                            string xbl = (x != null && !string.IsNullOrEmpty(x.XblUserHash) && !string.IsNullOrEmpty(x.XstsToken))
                                ? XboxAuthHelper.BuildAuthHeader(x.XblUserHash, x.XstsToken) : string.Empty;
                            return (uhs, xbl);
                        }));
                }
            }
            catch { }

            // Xbox -> playtime
            try
            {
                var xboxPlaytimeSync = App.Services?.GetService<EvmeRen.Services.Completion.XboxPlaytimeSyncService>();
                if (xboxPlaytimeSync != null)
                {
                    // Uses the same auth getter as the Xbox achievement block above, so both
                    // services read the same stored Xbox credentials.
                    xboxPlaytimeSync.TriggerAsync(GamesSnapshot, () => SaveGamesAsync(),
                        getAuth: () => Dispatcher.Invoke(() =>
                        {
                            var x = AuthViewModel.XboxCredentials;
                            string uhs = x?.UserId ?? string.Empty;
                            string xbl = (x != null && !string.IsNullOrEmpty(x.XblUserHash) && !string.IsNullOrEmpty(x.XstsToken))
                                ? XboxAuthHelper.BuildAuthHeader(x.XblUserHash, x.XstsToken) : string.Empty;
                            return (uhs, xbl);
                        }));
                }
            }
            catch { }

            // PlayStation -> trophies / playtime
            try
            {
                // PSN is reached through its static Instance rather than the service container, so
                // this block runs even when App.Services is null. The token is read on the UI
                // thread, and an empty string is passed when there are no PSN credentials.
                PsnTrophySyncService.Instance.TriggerAsync(GamesSnapshot, () => SaveGamesAsync(),
                    getAccessToken: () => Dispatcher.Invoke(() => AuthViewModel.PsnCredentials?.AccessToken ?? string.Empty), periodic: true);
            }
            catch { }

            // RetroAchievements
            try
            {
                // The RetroAchievements service gets no snapshot, save callback or credentials
                // from this method, only periodic: true.
                var retroSync = App.Services?.GetService<EvmeRen.Services.Completion.RetroAchievementSyncService>();
                if (retroSync != null)
                    retroSync.TriggerAsync(periodic: true);
            }
            catch { }

            // EA achievements, once per signed-in EA account with that account's
            // own token and persona.
            try
            {
                var eaSync = App.Services?.GetService<EvmeRen.Services.Completion.EaAchievementSyncService>();
                if (eaSync != null)
                {
                    // One trigger per EA account returned by GetAccounts("EA"); when that list is
                    // empty, no EA achievement sync starts.
                    foreach (var acct in AuthViewModel.GetAccounts("EA"))
                    {
                        // Each lambda captures its own account, so every trigger reads that
                        // account's token and persona and never another account's.
                        var ea = acct;
                        // The credential getter reads the captured account object directly, not
                        // AuthViewModel on the Dispatcher, and null fields become empty strings.
                        eaSync.TriggerAsync(GamesSnapshot, () => SaveGamesAsync(),
                            getCreds: () => (ea.AccessToken ?? string.Empty, ea.PersonaId ?? string.Empty));
                    }
                }
            }
            catch { }

            // EA -> playtime, once per signed-in EA account.
            try
            {
                var eaPlaytimeSync = App.Services?.GetService<EvmeRen.Services.Completion.EaPlaytimeSyncService>();
                if (eaPlaytimeSync != null)
                {
                    // Same per-account loop as the EA achievement block, but only the access token
                    // is passed.
                    foreach (var acct in AuthViewModel.GetAccounts("EA"))
                    {
                        var ea = acct;
                        eaPlaytimeSync.TriggerAsync(GamesSnapshot, () => SaveGamesAsync(),
                            getToken: () => ea.AccessToken ?? string.Empty);
                    }
                }
            }
            catch { }

            // Valdemex: refresh the session first on a background thread so the
            // Valdemex services below act on a live token, then the server reports.
            try
            {
                // The Valdemex session is renewed first, and the Valdemex services are awaited in
                // order so both read the renewed ticket and session.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    // Awaited first so the Valdemex services below read the ticket and session it
                    // sets. A failure is swallowed, and the services then run with whatever
                    // credentials are already stored.
                    try { await ValdemexSessionKeeper.EnsureAndApplyAsync(this); } catch { }

                    // Valdemex playtime
                    try
                    {
                        var valdemexPlaytimeSync = App.Services?.GetService<EvmeRen.Services.Completion.ValdemexPlaytimeSyncService>();
                        if (valdemexPlaytimeSync != null)
                        {
                            // Awaited, so the achievement sync starts only after playtime sync has
                            // finished, and both read credentials on the UI thread at call time.
                            await valdemexPlaytimeSync.TriggerAsync(GamesSnapshot, () => SaveGamesAsync(),
                                getCreds: () => Dispatcher.Invoke(() =>
                                {
                                    var u = AuthViewModel.ValdemexCredentials;
                                    return (u?.Ticket ?? string.Empty, u?.SessionId ?? string.Empty);
                                }));
                        }
                    }
                    catch { }

                    // Valdemex achievements
                    try
                    {
                        var valdemexAchievementSync = App.Services?.GetService<EvmeRen.Services.Completion.ValdemexAchievementSyncService>();
                        if (valdemexAchievementSync != null)
                        {
                            // Reads the same ticket and session pair as the playtime sync above,
                            // using the same empty-string fallback.
                            await valdemexAchievementSync.TriggerAsync(GamesSnapshot, () => SaveGamesAsync(),
                                getCreds: () => Dispatcher.Invoke(() =>
                                {
                                    var u = AuthViewModel.ValdemexCredentials;
                                    return (u?.Ticket ?? string.Empty, u?.SessionId ?? string.Empty);
                                }));
                        }
                    }
                    catch { }

                    // Achievement and playtime reports to the server, delayed.
                    try
                    {
                        // Reports start only after both Valdemex syncs have finished. They are not
                        // awaited, and deferMs staggers them: achievements at 20000 ms and
                        // playtime at 25000 ms, 5 s apart.
                        var achievementReporter = App.Services?.GetService<EvmeRen.Services.Server.PlatformAchievementReporter>();
                        if (achievementReporter != null)
                            achievementReporter.TriggerAsync(GamesSnapshot, deferMs: 20000);
                    }
                    catch { }

                    // The playtime report uses the later deferral of the two.
                    try
                    {
                        var playtimeReportClient = App.Services?.GetService<EvmeRen.Services.Server.PlaytimeReportClient>();
                        if (playtimeReportClient != null)
                            playtimeReportClient.TriggerAsync(GamesSnapshot, deferMs: 25000);
                    }
                    catch { }
                });
            }
            catch { }

            // Refresh the open game's achievement panel.
            try
            {
                // Runs the panel refresh directly when already on the UI thread; otherwise it is
                // queued with BeginInvoke, which does not block the caller.
                if (Dispatcher.CheckAccess()) RefreshOpenGameAchievementsNow();
                else Dispatcher.BeginInvoke(new Action(RefreshOpenGameAchievementsNow));
            }
            catch { }
        }

        /// <summary>
        /// Removes duplicate library rows; when any were removed, saves the
        /// library and history and refreshes the list.
        /// </summary>
        internal async Task ReconcileLibraryDuplicatesAsync()
        {
            // Saves and refreshes only when DeduplicateLibrary reports that something was removed.
            // Each step has its own try, so a failed save does not skip the later steps. The order
            // is games, then history, then the pending-save flush, then the list redraw.
            try
            {
                bool removed = App.DeduplicateLibrary(this);
                if (removed)
                {
                    try { await SaveGamesAsync(); } catch { }
                    try { await SaveHistoricalGamesAsync(); } catch { }
                    try { await FlushPendingSavesAsync(); } catch { }
                    try { RefreshListItems(); } catch { }
                }
            }
            catch { }
        }

        // === Owned-library sync: bundled server + session-only providers ===========

        /// <summary>
        /// Imports owned games from every linked platform (or only
        /// <paramref name="onlyPlatform"/>). Only one sync runs at a time; with
        /// <paramref name="waitIfBusy"/> the call waits for the running one, up to
        /// a limit. Returns the number of games added.
        /// </summary>
        private async Task<int> SyncOwnedGamesFromLinkedPlatformsAsync(bool showRelinkToast = true, bool interactive = false, string? onlyPlatform = null, bool deferAnnounce = false, bool waitIfBusy = false, bool narrateStatus = false)
        {
            // Returns 0 without syncing while the add flow or the Continue step is active, so the
            // import does not run alongside a manual add.
            if (ViewModel.IsContinueButtonVisible || ViewModel.UnifiedAddInProgress || ViewModel.IsAddingGames)
                return 0;

            // Swaps _ownedSyncBusy from 0 to 1 to take the single-run slot. A non-zero result
            // means another sync holds the slot.
            if (Interlocked.CompareExchange(ref _ownedSyncBusy, 1, 0) != 0)
            {
                // Without waitIfBusy, a busy slot simply means 0 games added.
                if (!waitIfBusy)
                    return 0;
                var waitStarted = DateTime.UtcNow;
                // Polls the same swap every ForeignNameHealDelayMs. It gives up with 0 when the
                // live library refresh is cancelled, when the wait passes OwnedSyncWaitLimit, or
                // when the delay throws. These returns happen before the try/finally, so they
                // never clear a flag that another run owns.
                while (Interlocked.CompareExchange(ref _ownedSyncBusy, 1, 0) != 0)
                {
                    var liveRun = Volatile.Read(ref _libraryRefreshCts);
                    if (liveRun != null && liveRun.IsCancellationRequested)
                        return 0;
                    if (DateTime.UtcNow - waitStarted > OwnedSyncWaitLimit)
                        return 0;
                    try { await Task.Delay(ForeignNameHealDelayMs); }
                    catch { return 0; }
                }
            }

            // Written only after the slot is held, so it belongs to the run that owns the slot,
            // and the finally block resets it to 0.
            Volatile.Write(ref _ownedSyncNarrates, narrateStatus ? 1 : 0);
            try
            {
                var relinkNeeded = new List<string>();
                if (OwnedSyncMayNarrate) ViewModel.RefreshStatusText = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Checking for new games");
                // The builder gets relinkNeeded to fill; the filter below treats its entries as
                // platform names.
                var providers = await BuildProvidersForRefreshAsync(relinkNeeded, interactive);
                if (!string.IsNullOrWhiteSpace(onlyPlatform))
                {
                    // A case-insensitive match, so onlyPlatform "gog" keeps a provider named
                    // "GOG". relinkNeeded is narrowed the same way, so a relink toast names only
                    // the requested platform.
                    providers = providers.Where(p => string.Equals(p.PlatformName, onlyPlatform, StringComparison.OrdinalIgnoreCase)).ToList();
                    relinkNeeded.RemoveAll(r => !string.Equals(r, onlyPlatform, StringComparison.OrdinalIgnoreCase));
                }
                // Returns 0 when no provider is left, for example when every platform needs
                // relinking; the toast is shown only when showRelinkToast is true and there is
                // something to relink.
                if (providers.Count == 0)
                {
                    if (showRelinkToast && relinkNeeded.Count > 0) ShowRelinkToast(relinkNeeded);
                    return 0;
                }

                var sync = new OwnedGamesSyncService(this);
                List<GameData> added;
                try
                {
                    // SyncAsync runs on a thread-pool thread. Any exception becomes 0 added, and
                    // the finally block still releases the slot.
                    added = await Task.Run(() => sync.SyncAsync(providers));
                }
                catch (Exception)
                {
                    return 0;
                }

                // PSN backfill of trophies and playtime on the current library.
                try
                {
                    // Runs after every successful sync, even one that added nothing. It uses a
                    // copy of the games made on the UI thread, and saves and redraws only when
                    // either backfill reports a positive count.
                    var psnBackfillSnapshot = await Dispatcher.InvokeAsync(() => new List<GameData>(ViewModel.Games));
                    int psnTrophiesHealed = EvmeRen.Services.Platform.Psn.PsnLegacyTrophyBackfill.Apply(psnBackfillSnapshot);
                    int psnPlaytimeHealed = EvmeRen.Services.Platform.Psn.PsnPlaytimeBackfill.Apply(psnBackfillSnapshot);
                    if (psnTrophiesHealed > 0 || psnPlaytimeHealed > 0)
                    {
                        await SaveGamesAsync();
                        await Dispatcher.InvokeAsync(() => RefreshListItems());
                    }
                }
                catch (Exception) { }

                // A null or empty result ends the run with 0; a relink toast may still be shown
                // for platforms whose providers could not be built.
                if (added == null || added.Count == 0)
                {
                    if (showRelinkToast && relinkNeeded.Count > 0) ShowRelinkToast(relinkNeeded);
                    return 0;
                }

                // Runs right after the adds land, so copies a sync brought in are merged before
                // the new games are announced.
                try { await ReconcileLibraryDuplicatesAsync(); } catch { }

                // With deferAnnounce, the announce lists are stored for later instead of shown.
                // Interlocked.Exchange replaces any lists that were still pending from an earlier
                // run.
                if (deferAnnounce)
                {
                    try
                    {
                        Interlocked.Exchange(ref _deferredAnnounceAdds, BuildAnnounceList(sync.LastAnnounceableAdds));
                        Interlocked.Exchange(ref _deferredNewCopyAdds, BuildNewCopyList(sync.LastCrossPlatformAdds));
                    }
                    catch { }
                }
                else
                {
                    try { await ShowOwnedGamesAddedToastAsync(sync.LastAnnounceableAdds, sync.LastCrossPlatformAdds); } catch { }
                }
                // The result is the count of games SyncAsync returned.
                return added.Count;
            }
            finally
            {
                // Clears narration before freeing the slot, so a waiting caller never takes over a
                // run that still reads as narrating.
                Volatile.Write(ref _ownedSyncNarrates, 0);
                Interlocked.Exchange(ref _ownedSyncBusy, 0);
            }
        }

        /// <summary>
        /// Shows the platform on the refresh status line and advances the
        /// provider-build share of the progress ring by one platform; the share
        /// is full at ten platforms.
        /// </summary>
        private void SetRefreshPlatformStatus(string platformToken)
        {
            // Exceptions are swallowed because this is status display only.
            try
            {
                if (OwnedSyncMayNarrate) ViewModel.SetRefreshStatus(platformToken, EvmeRen.Helpers.Localization.LocalizationManager.Tr("Checking for new games"));
                // _providerBuildStep is never reset in this method. Example: the 3rd call gives
                // 0.3 of ProviderBuildRingShare, and the 10th or any later call gives the full
                // share.
                int step = ++_providerBuildStep;
                double fraction = (step >= 10) ? 1.0 : (step / 10.0);
                if (OwnedSyncMayNarrate) ReportRefreshStage(1, ProviderBuildRingShare * fraction);
            }
            catch { }
        }

        /// <summary>
        /// Adds a provider for each extra (non-primary) account of a platform.
        ///
        /// An account with a refresh token is refreshed when its token is not
        /// usable or its last refresh is older than the interval; a successful
        /// refresh is stored and its provider built from the fresh credentials.
        /// Otherwise the stored credentials are used while still usable, and an
        /// account with none is skipped.
        /// </summary>
        private async System.Threading.Tasks.Task AddExtraAccountProvidersAsync(string platform, List<IPlatformGameProvider> providers,
            Func<PlatformCredentials, bool> hasUsableToken, Func<PlatformCredentials, System.Threading.Tasks.Task<PlatformCredentials?>> refreshAsync,
            Dictionary<string, DateTime> refreshedAt, TimeSpan refreshInterval, Func<PlatformCredentials, IPlatformGameProvider> makeProvider)
        {
            // A failure getting the account list is swallowed, and providers is left as it was.
            try
            {
                var accounts = AuthViewModel.GetAccounts(platform);
                // Starts at index 1, so accounts[0], the primary account, is skipped.
                for (int i = 1; i < accounts.Count; i++)
                {
                    var acct = accounts[i];
                    // The account key indexes refreshedAt, which the caller owns and which keeps
                    // refresh times between calls.
                    var id = MultiPlatformAuthViewModel.AccountKey(acct);
                    try
                    {
                        bool usable = hasUsableToken(acct);
                        bool hasRefresh = !string.IsNullOrEmpty(acct.RefreshToken);
                        // Due only if the account has a refresh token and also either its token is
                        // not usable, it has no entry in refreshedAt, or that entry is older than
                        // refreshInterval. Example: a usable token refreshed 10 minutes ago with a
                        // 30-minute interval is not due, so the stored credentials are used.
                        var due = hasRefresh
                            && (!(usable && refreshedAt.TryGetValue(id, out var _last)) || DateTime.UtcNow - _last > refreshInterval);
                        if (due)
                        {
                            // A null result falls through to the usable check, so a refresh that
                            // fails still uses the stored token while that token is usable, and
                            // skips the account otherwise.
                            var fresh = await refreshAsync(acct);
                            if (fresh != null)
                            {
                                // The fresh credentials are stored, persisted and timestamped
                                // before the provider is built, so the next call sees them as
                                // recently refreshed.
                                AuthViewModel.AddOrUpdateAccount(platform, fresh);
                                PlatformCredentialStore.Save(AuthViewModel);
                                refreshedAt[id] = DateTime.UtcNow;
                                providers.Add(makeProvider(fresh));
                                continue;
                            }
                        }
                        if (usable)
                        {
                            // Reached when no refresh was due, or when a refresh returned null.
                            providers.Add(makeProvider(acct));
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Applies a successful Epic re-authentication to the stored Epic
        /// credentials, keeping the prior identity fields the window left empty.
        /// </summary>
        private void ApplyEpicReauth(EpicLoginWindow win)
        {
            // Tokens are replaced outright, with null becoming an empty string, while each
            // identity field keeps its prior value when the window returned none.
            var prior = AuthViewModel.EpicCredentials;
            AuthViewModel.EpicCredentials = new PlatformCredentials
            {
                Platform = "Epic",
                AccessToken = win.AccessToken ?? "",
                RefreshToken = win.RefreshToken ?? "",
                AccountId = string.IsNullOrEmpty(win.AccountId) ? (prior?.AccountId ?? "") : win.AccountId,
                ProfileName = string.IsNullOrEmpty(win.EpicDisplayName) ? (prior?.ProfileName ?? "") : win.EpicDisplayName,
                CountryCode = string.IsNullOrEmpty(win.EpicCountryCode) ? (prior?.CountryCode ?? "") : win.EpicCountryCode,
                CountryFlagUrl = string.IsNullOrEmpty(win.EpicCountryFlagUrl) ? (prior?.CountryFlagUrl ?? "") : win.EpicCountryFlagUrl,
            };
            // Stamped before saving; the GOG path does the same with its own timestamp, while the
            // Xbox and EA paths set none.
            _epicTokenRefreshedAt = DateTime.UtcNow;
            PlatformCredentialStore.Save(AuthViewModel);
        }

        /// <summary>
        /// Opens the Epic login window modally and returns it once authenticated,
        /// or null when cancelled/failed.
        /// </summary>
        private EpicLoginWindow? ShowInteractiveEpicLogin()
        {
            try
            {
                // silent: false opens the visible login flow.
                var win = new EpicLoginWindow(silent: false);
                // A failure to set the owner is ignored, so the dialog still opens, just without
                // centering on this window.
                try { win.Owner = this; } catch { }
                win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                win.ShowDialog();
                // Success needs both the AuthSuccess flag and a non-empty access token; anything
                // else, including an exception, gives null.
                return (win.AuthSuccess && !string.IsNullOrEmpty(win.AccessToken)) ? win : null;
            }
            catch { return null; }
        }

        // ===== GOG / Xbox / EA interactive login + credential application =====
        // Each Apply* stores a login window's fresh tokens and identity in
        // AuthViewModel, keeping prior identity fields the window left empty; each
        // Show* opens the platform's login window modally and returns it once
        // authenticated, or null when cancelled/failed.

        private void ApplyGogReauth(GogLoginWindow win)
        {
            // Same pattern as the Epic path: both tokens are replaced, while UserId, profile name,
            // country and avatar fall back to the prior values.
            var prior = AuthViewModel.GogCredentials;
            AuthViewModel.GogCredentials = new PlatformCredentials
            {
                Platform = "GOG",
                AccessToken = win.AccessToken ?? "",
                RefreshToken = win.RefreshToken ?? "",
                UserId = string.IsNullOrEmpty(win.UserId) ? (prior?.UserId ?? "") : win.UserId,
                ProfileName = string.IsNullOrEmpty(win.GogProfileName) ? (prior?.ProfileName ?? "") : win.GogProfileName,
                CountryCode = string.IsNullOrEmpty(win.GogCountryCode) ? (prior?.CountryCode ?? "") : win.GogCountryCode,
                AvatarUrl = string.IsNullOrEmpty(win.GogAvatarUrl) ? (prior?.AvatarUrl ?? "") : win.GogAvatarUrl,
            };
            _gogTokenRefreshedAt = DateTime.UtcNow;
            PlatformCredentialStore.Save(AuthViewModel);
        }

        /// <summary>
        /// The Xuid fills both UserId and AccountId. XblUserHash and XstsToken are replaced without
        /// fallback, and TriggerAllPlatformSyncsNow needs both of them to build the Xbox header.
        /// </summary>
        private void ApplyXboxReauth(XboxLoginWindow win)
        {
            var prior = AuthViewModel.XboxCredentials;
            AuthViewModel.XboxCredentials = new PlatformCredentials
            {
                Platform = "Xbox",
                AccessToken = win.AccessToken ?? "",
                RefreshToken = win.RefreshToken ?? "",
                UserId = string.IsNullOrEmpty(win.Xuid) ? (prior?.UserId ?? "") : win.Xuid,
                AccountId = string.IsNullOrEmpty(win.Xuid) ? (prior?.AccountId ?? "") : win.Xuid,
                XblUserHash = win.XblUserHash ?? "",
                XstsToken = win.XstsToken ?? "",
                ProfileName = string.IsNullOrEmpty(win.Gamertag) ? (prior?.ProfileName ?? "") : win.Gamertag,
            };
            PlatformCredentialStore.Save(AuthViewModel);
        }

        /// <summary>
        /// Unlike the Epic, Xbox and EA logins, success here is judged only by a non-empty
        /// AccessToken, with no AuthSuccess check.
        /// </summary>
        private GogLoginWindow? ShowInteractiveGogLogin()
        {
            try
            {
                var win = new GogLoginWindow(clearSession: false);
                try { win.Owner = this; } catch { }
                win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                win.ShowDialog();
                return !string.IsNullOrEmpty(win.AccessToken) ? win : null;
            }
            catch { return null; }
        }

        private XboxLoginWindow? ShowInteractiveXboxLogin()
        {
            try
            {
                var win = new XboxLoginWindow(clearSession: false);
                try { win.Owner = this; } catch { }
                win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                win.ShowDialog();
                // Success needs the XSTS token rather than the access token, since that is the
                // token used for the Xbox auth header.
                return (win.AuthSuccess && !string.IsNullOrEmpty(win.XstsToken)) ? win : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Unlike the other Apply methods, the refresh token falls back to the prior one when the
        /// window returned none. AccountId is set from UserId.
        /// </summary>
        private void ApplyEaReauth(EaLoginWindow win)
        {
            var prior = AuthViewModel.EaCredentials;
            AuthViewModel.EaCredentials = new PlatformCredentials
            {
                Platform = "EA",
                AccessToken = win.AccessToken ?? "",
                RefreshToken = string.IsNullOrEmpty(win.RefreshToken) ? (prior?.RefreshToken ?? "") : win.RefreshToken,
                UserId = string.IsNullOrEmpty(win.UserId) ? (prior?.UserId ?? "") : win.UserId,
                AccountId = string.IsNullOrEmpty(win.UserId) ? (prior?.AccountId ?? "") : win.UserId,
                PersonaId = string.IsNullOrEmpty(win.PersonaId) ? (prior?.PersonaId ?? "") : win.PersonaId,
                ProfileName = string.IsNullOrEmpty(win.EaDisplayName) ? (prior?.ProfileName ?? "") : win.EaDisplayName,
                CountryCode = string.IsNullOrEmpty(win.EaCountryCode) ? (prior?.CountryCode ?? "") : win.EaCountryCode,
                CountryFlagUrl = string.IsNullOrEmpty(win.EaCountryFlagUrl) ? (prior?.CountryFlagUrl ?? "") : win.EaCountryFlagUrl,
            };
            PlatformCredentialStore.Save(AuthViewModel);
        }

        private EaLoginWindow? ShowInteractiveEaLogin()
        {
            try
            {
                // The EA login is opened the same way as the Epic, GOG and Xbox logins.
                var win = new EaLoginWindow(clearSession: false);
                try { win.Owner = this; } catch { }
                win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                win.ShowDialog();
                return (win.AuthSuccess && !string.IsNullOrEmpty(win.AccessToken)) ? win : null;
            }
            catch { return null; }
        }

        /// <summary>True when any library game belongs to the given platform.</summary>
        private bool LibraryHasPlatform(string platform)
        {
            try
            {
                // Returns false when Games is null, but the match itself runs over LibraryGames,
                // case-insensitively, skipping null entries; any exception also gives false.
                return ViewModel.Games != null &&
                    ViewModel.LibraryGames.Any(g => g != null && string.Equals(g.Platform, platform, StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }
    }
}
