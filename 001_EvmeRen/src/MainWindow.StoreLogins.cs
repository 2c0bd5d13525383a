/*
 * Handles the main window's store sign-ins and the "add games" session controls: GOG, Steam and
 * Discord login clicks, account and filter queries, pause, resume and stop of an add run, and
 * reporting library sizes to the server. A GOG or Steam login opens its sign-in window and, on
 * success, copies the profile fields into ViewModel, builds a PlatformCredentials on AuthViewModel
 * and persists it through PlatformCredentialStore. It then links the account through
 * PlatformLinkClient, records a reward when the link is confirmed, marks the button as connected,
 * and either continues the import or starts a background prefetch. Pause, resume and stop share
 * _gameAddingPaused, _gameAddingCts and the flash timer fields, and StartPausedFlash must be
 * matched by StopPausedFlash so the timer is halted. The _clearGogSession and _clearSteamSession
 * flags are read once and reset, so a clear-session request affects only the next sign-in window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Platform;
using EvmeRen.Services.GameAdding;
using EvmeRen.Views.Windows;
using EvmeRen.Services.Platform.Steam;
using EvmeRen.Controls;
using Microsoft.Win32;
using System.Text.Json;
using Windows.System;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Platform;
using System.Windows.Media.Imaging;

namespace EvmeRen
{
    public partial class MainWindow : Window
    {
        /// Collects the platform keys of every platform-filter pill currently
        /// toggled on. Returns an empty set when nothing is checked (which callers
        /// treat as "no filter applied").
        internal HashSet<string> GetSelectedPlatformFilterKeys()
        {
            // OrdinalIgnoreCase folds keys such as "steam" and "Steam" into one entry, and a key
            // selected on two pills is stored once.
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // If enumerating the filters throws, the catch swallows it and the keys gathered up to
            // that point are still returned.
            try
            {
                // A missing ViewModel or filter list leaves the set empty, which reads as "no
                // filter".
                if (ViewModel?.PlatformFilters != null)
                {
                    // A pill counts only when it is selected and has a non-blank key, so a
                    // selected pill with an empty key is ignored.
                    foreach (var t in ViewModel.PlatformFilters)
                        if (t.IsSelected && !string.IsNullOrWhiteSpace(t.PlatformKey)) keys.Add(t.PlatformKey);
                }
            }
            catch { }
            return keys;
        }

        /// True when ANY platform account is connected for library loading.
        internal bool HasAnyAuthenticatedPlatform()
        {
            // The checks run in a fixed order and the first match returns true. Any exception, for
            // example from a credential getter, is treated as "not authenticated".
            try
            {
                var auth = AuthViewModel;
                if (auth == null) return false;
                // Steam needs only a non-blank UserId and no token, because its credentials come
                // from the account id rather than an access token.
                if (auth.SteamCredentials != null && !string.IsNullOrWhiteSpace(auth.SteamCredentials.UserId)) return true;
                // Epic counts only with an access token, so Epic credentials that hold just a
                // refresh token do not count here.
                if (auth.EpicCredentials != null && !string.IsNullOrWhiteSpace(auth.EpicCredentials.AccessToken)) return true;
                // GOG counts with either token, so a stored refresh token alone is enough.
                if (auth.GogCredentials != null && (!string.IsNullOrWhiteSpace(auth.GogCredentials.AccessToken)
                    || !string.IsNullOrWhiteSpace(auth.GogCredentials.RefreshToken))) return true;
                // Xbox counts with either an XSTS token or a user id.
                if (auth.XboxCredentials != null && (!string.IsNullOrWhiteSpace(auth.XboxCredentials.XstsToken)
                    || !string.IsNullOrWhiteSpace(auth.XboxCredentials.UserId))) return true;
                // EA counts with either an access token or a user id.
                if (auth.EaCredentials != null && (!string.IsNullOrWhiteSpace(auth.EaCredentials.AccessToken)
                    || !string.IsNullOrWhiteSpace(auth.EaCredentials.UserId))) return true;
                // Any Battle.net credentials count as authenticated.
                if (auth.BattlenetCredentials != null) return true;
                // Reached only when every platform check failed, including a null
                // BattlenetCredentials.
                return false;
            }
            catch { return false; }
        }

        /// Logs a platform-account CONNECTION toward the platform-connection quest
        /// when the server confirmed the link. No-op if the link was not confirmed.
        private async System.Threading.Tasks.Task TrackPlatformConnectedIfLinkedAsync(string platform, bool linked)
        {
            // Returns before any service lookup, so an unconfirmed link never touches the points
            // service.
            if (!linked) return;
            try
            {
                // When the service container or the service is missing, no tracking happens and
                // the call simply completes.
                var points = App.Services?.GetService<EvmeRen.Services.GameAdding.GameAddingPointsService>();
                if (points != null) await points.TrackPlatformConnectedAsync(platform);
            }
            catch { /* never let reward tracking break the login path */ }
        }

        /// <summary>
        /// GOG login diagnostics hook; currently writes nothing.
        /// </summary>
        private static void GogDebugLog(string msg) { }

        /// <summary>
        /// Counts games in the current library whose platform matches the given
        /// platform (case-insensitive).
        /// </summary>
        private int CountGamesFromPlatformInLibrary(string platform)
        {
            // Any exception while walking the library returns 0 instead of a partial count.
            try
            {
                var library = ViewModel?.Games;
                // A blank platform name returns 0 rather than matching games that have a blank
                // Platform.
                if (library == null || string.IsNullOrWhiteSpace(platform)) return 0;
                int count = 0;
                foreach (var g in library)
                {
                    // Null entries in the library are skipped, not counted.
                    if (g == null) continue;
                    // The comparison ignores case, so a request for "epic" counts a game whose
                    // Platform is "Epic".
                    if (string.Equals(g.Platform, platform, StringComparison.OrdinalIgnoreCase)) count++;
                }
                return count;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Reports Epic and/or Xbox library sizes to the server, but only for platforms that
        /// were included in the import (i.e. listed in <paramref name="importedPlatforms"/>).
        /// Runs in the background; failures are ignored.
        /// </summary>
        private void ReportImportedLibrarySizes(List<string> importedPlatforms)
        {
            // A null or empty list returns before any counting or background work.
            if (importedPlatforms == null || importedPlatforms.Count == 0) return;
            // Only "Epic" and "Xbox" are checked (case-insensitive); other entries such as "GOG"
            // in the list have no effect here.
            bool includesEpic = importedPlatforms.Any(p => string.Equals(p, "Epic", StringComparison.OrdinalIgnoreCase));
            bool includesXbox = importedPlatforms.Any(p => string.Equals(p, "Xbox", StringComparison.OrdinalIgnoreCase));
            // When neither platform was imported, nothing is scheduled.
            if (!includesEpic && !includesXbox) return;

            // Snapshot UI-thread state BEFORE offloading.
            int epicSize = includesEpic ? CountGamesFromPlatformInLibrary("Epic") : 0;
            // The counts and credential references are read here on the calling thread, so the
            // background task never touches ViewModel or AuthViewModel.
            int xboxSize = includesXbox ? CountGamesFromPlatformInLibrary("Xbox") : 0;
            var epicCreds = includesEpic ? AuthViewModel?.EpicCredentials : null;
            // A platform that was not imported gets null credentials and a size of 0, which makes
            // its link call skip below.
            var xboxCreds = includesXbox ? AuthViewModel?.XboxCredentials : null;

            // The task is fire-and-forget and its result is discarded, so every exception has to
            // be caught inside the lambda.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    // With no PlatformLinkClient registered, neither platform is reported.
                    var client = App.Services?.GetService<EvmeRen.Services.Server.PlatformLinkClient>();
                    if (client == null) return;
                    // Epic is reported only with at least one game and a non-blank account id. For
                    // example, epicSize 0 skips the call even when credentials exist.
                    if (epicSize > 0 && epicCreds != null && !string.IsNullOrWhiteSpace(epicCreds.AccountId))
                    {
                        try
                        {
                            // ConfigureAwait(false) keeps the continuation off the UI thread,
                            // which is fine because nothing after it touches UI state.
                            await client.LinkEpicAsync(
                                epicAccountId: epicCreds.AccountId,
                                accessToken:   epicCreds.AccessToken,
                                refreshToken:  epicCreds.RefreshToken,
                                librarySize:   epicSize).ConfigureAwait(false);
                        }
                        catch { /* never surface a failure to the user */ }
                    }
                    // Xbox uses the same rule with UserId. Each platform has its own try, so an
                    // Epic failure does not stop the Xbox report.
                    if (xboxSize > 0 && xboxCreds != null && !string.IsNullOrWhiteSpace(xboxCreds.UserId))
                    {
                        try
                        {
                            await client.LinkXboxAsync(
                                xboxUserId:  xboxCreds.UserId,
                                refreshToken: xboxCreds.RefreshToken,
                                xstsToken:    xboxCreds.XstsToken,
                                xblUserHash:  xboxCreds.XblUserHash,
                                librarySize:  xboxSize).ConfigureAwait(false);
                        }
                        catch { /* never surface a failure to the user */ }
                    }
                }
                catch { /* PlatformLinkClient unresolved or other unexpected — silently swallow */ }
            });
        }

        private static System.Windows.Media.Imaging.BitmapImage LoadFrozenPackImage(string packUri)
        {
            // Falls back to a blank image so the result is never null.
            return GatedBitmap.FromUri(packUri) ?? new BitmapImage();
        }

        /// <summary>
        /// Runs the GOG sign-in. It opens the account popup when GOG is already connected;
        /// otherwise it shows a modal login window and, on success, fills the profile, saves the
        /// credentials, links on the server, then continues the import or prefetches.
        /// </summary>
        private async void GogLogin_Click(object sender, RoutedEventArgs e)
        {
            // Count stats
            ViewModel.CareerStats.TotalMouseClicks += 1;
            // Plays the navigation sound before the branch, so the popup path and the login path
            // both get it.
            Sfx.Navigation();

            // If already authenticated, show account popup instead of re-login
            if (AuthViewModel.IsGogAuthenticated && AuthViewModel.GogCredentials != null)
            {
                // The callback passed here is what a disconnect runs. It clears both the GOG flag
                // and the credentials, which makes HasAnyAuthenticatedPlatform stop counting GOG.
                HandlePlatformAccountPopup("GOG", AuthViewModel.GogCredentials, LoginToGogButton, LoginToGogButtonBorder, () =>
                {
                    AuthViewModel.IsGogAuthenticated = false;
                    AuthViewModel.GogCredentials = null;
                });
                return;
            }

            // One sign-in window per platform at a time.
            if (!PlatformSignInGate.TryStartSignIn("gog", "GOG", this)) return;
            // Everything after the gate is inside this try, so failures in the window, the flag
            // download or the import end in the catch at the bottom.
            try
            {
                // The flag is read and then reset, so the clear-session request applies to exactly
                // this one window and later logins reuse the session.
                bool clearSession = _clearGogSession;
                _clearGogSession = false;
                GogDebugLog($"Opening GogLoginWindow (clearSession={clearSession})");
                var gogLoginWindow = new GogLoginWindow(clearSession);
                gogLoginWindow.Owner = this;
                gogLoginWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                // ShowDialog blocks until the window closes, and the results are then read from
                // the window's properties.
                bool? dialogResult = gogLoginWindow.ShowDialog();

                // The ImportedGameIds count is logged as -1 when the list is null, to tell it
                // apart from an empty list.
                GogDebugLog($"GogLoginWindow closed — dialogResult={dialogResult}, AccessToken={(!string.IsNullOrEmpty(gogLoginWindow.AccessToken) ? "present" : "EMPTY/NULL")}, ImportedGameIds={gogLoginWindow.ImportedGameIds?.Count ?? -1}");

                // Success needs both a true dialog result and a non-empty access token. A true
                // result with no token takes the failure branch.
                if (dialogResult == true && !string.IsNullOrEmpty(gogLoginWindow.AccessToken))
                {
                    GogDebugLog("SUCCESS path — setting ViewModel properties");

                    // Authentication successful
                    ViewModel.GogProfileName = gogLoginWindow.GogProfileName ?? "";
                    // Every profile field is stored as "" instead of null, so bindings and the
                    // credentials built below never hold null text.
                    ViewModel.GogCountryCode = gogLoginWindow.GogCountryCode ?? "";
                    ViewModel.GogCountryFlagEmoji = gogLoginWindow.GogCountryFlagEmoji ?? "";
                    ViewModel.GogMemberSince = gogLoginWindow.GogMemberSince ?? "";
                    ViewModel.GogAvatarUrl = gogLoginWindow.GogAvatarUrl ?? "";
                    ViewModel.GogUserId = gogLoginWindow.UserId ?? "";

                    // Download flag image locally
                    if (!string.IsNullOrEmpty(gogLoginWindow.GogCountryCode))
                    {
                        GogDebugLog("Downloading flag for country=" + gogLoginWindow.GogCountryCode);
                        // This is awaited before the credentials are built, so CountryFlagUrl
                        // below holds the downloaded path. Without a country code,
                        // GogCountryFlagUrl keeps whatever value it already had.
                        string localFlagPath = await FlagImageHelper.DownloadFlagImageAsync(gogLoginWindow.GogCountryCode);
                        ViewModel.GogCountryFlagUrl = localFlagPath;
                        GogDebugLog("Flag downloaded to " + localFlagPath);
                    }

                    // Create GOG credentials
                    AuthViewModel.GogCredentials = new PlatformCredentials
                    {
                        Platform = "GOG",
                        AccessToken = gogLoginWindow.AccessToken,
                        UserId = gogLoginWindow.UserId ?? "",
                        RefreshToken = gogLoginWindow.RefreshToken ?? "",
                        ProfileName = ViewModel.GogProfileName,
                        CountryCode = ViewModel.GogCountryCode,
                        CountryFlagUrl = ViewModel.GogCountryFlagUrl,
                        MemberSince = ViewModel.GogMemberSince,
                        AvatarUrl = ViewModel.GogAvatarUrl
                    };
                    // The flag is set after the credentials object is assigned, so the Save call
                    // that follows persists both together.
                    AuthViewModel.IsGogAuthenticated = true;

                    // Persist the GOG session to disk so it survives app restarts.
                    PlatformCredentialStore.Save(AuthViewModel);

                    // At this point the session is already saved locally, so a later server-link
                    // failure does not undo the login.
                    GogDebugLog("AuthViewModel.IsGogAuthenticated = true");

                    // Link the GOG account on the server, reporting the library size when known.
                    var gogLinkClient = App.Services?.GetService<EvmeRen.Services.Server.PlatformLinkClient>();
                    // Linking is skipped when the client is unavailable or UserId is null. An
                    // empty UserId still goes through.
                    if (gogLinkClient != null && gogLoginWindow.UserId != null)
                    {
                        try
                        {
                            // A GOG total of 0 is sent as null, so the server gets "size unknown"
                            // rather than zero. A total of 42 is sent as 42.
                            int? librarySize = ViewModel.TotalGamesFromGOG > 0 ? (int?)ViewModel.TotalGamesFromGOG : null;
                            // A false result or an exception leaves the login in place. Only a
                            // true result is counted by the connection tracker.
                            bool linked = await gogLinkClient.LinkGogAsync(
                                gogUserId:    gogLoginWindow.UserId,
                                accessToken:  gogLoginWindow.AccessToken,
                                refreshToken: gogLoginWindow.RefreshToken,
                                librarySize:  librarySize);
                            GogDebugLog($"GOG platform link result: {linked}");
                            await TrackPlatformConnectedIfLinkedAsync("GOG", linked);
                        }
                        catch (Exception linkEx)
                        {
                            // Link errors are only logged and do not reach the user, so the flow
                            // continues to the button update and the import.
                            GogDebugLog("GOG platform link failed: " + linkEx.Message);
                        }
                    }

                    // The button is marked connected before the import, so the import runs with
                    // the GOG button already showing its connected state.
                    MarkLoginButtonAsAuthenticated(LoginToGogButton, LoginToGogButtonBorder, LocalizationManager.Tr("GOG CONNECTED"));
                    GogDebugLog("MarkLoginButtonAsAuthenticated called");
                    // Continue with the import; returns true when new games were imported.
                    bool gogImportedNow = await ShowContinueButton("gog");
                    // ShowContinueButton's result decides the next step: true means games were
                    // imported now, false starts the prefetch.
                    GogDebugLog("ShowContinueButton called — done");
                    // Otherwise prefetch the platform's games in the background.
                    if (!gogImportedNow)
                        BeginPlatformPrefetch("GOG");

                    // Collapse any duplicate rows left in the library.
                    await ReconcileLibraryDuplicatesAsync();
                }
                else
                {
                    // Covers both cancellation and a true result without a token, and only
                    // notifies, leaving any earlier GOG state untouched.
                    GogDebugLog($"FAIL path — dialogResult={dialogResult}, AccessToken empty={string.IsNullOrEmpty(gogLoginWindow.AccessToken)}");
                    ShowNotificationText(LocalizationManager.Tr("GOG login failed or was cancelled."));
                }
            }
            catch (Exception ex)
            {
                GogDebugLog($"GogLogin_Click EXCEPTION: {ex}");
                // FriendlyError.For turns the exception into the text inserted into the localized
                // message.
                ShowNotificationText(string.Format(LocalizationManager.Tr("Error authenticating with GOG: {0}. Please try again."), FriendlyError.For(ex)));
            }
        }

        public async void DiscordLogin_Click(object sender, RoutedEventArgs e)
        {
            // The false argument is passed through unchanged, and any exception from the link
            // becomes a localized notification.
            try { await LinkDiscordFromCareerAsync(false); }
            catch (Exception ex) { ShowNotificationText(string.Format(LocalizationManager.Tr("Error connecting Discord: {0}. Please try again."), FriendlyError.For(ex))); }
        }

        /// <summary>
        /// Toggles the add session between paused and running. The click's only effect on the
        /// import itself is flipping _gameAddingPaused; the rest of each branch updates the
        /// display.
        /// </summary>
        private void PauseAdding_Click(object sender, RoutedEventArgs e)
        {
            if (!_gameAddingPaused)
            {
                // Pause: the import suspends cooperatively; the label shows PAUSED,
                // the equalizer pauses and the search placeholder starts flashing.
                _gameAddingPaused = true;
                PauseAddingButton.ToolTip = LocalizationManager.Tr("Resume adding");
                // The icon is looked up inside the button's template. If the template has no
                // PauseIcon TextBlock, only the glyph change is skipped.
                if (PauseAddingButton.Template.FindName("PauseIcon", PauseAddingButton) is TextBlock pi) pi.Text = "▶";
                ViewModel.StatusLabelText = LocalizationManager.Tr("PAUSED");
                SplitDetailSearchEqualizer?.Pause();
                // The flash starts after the label is set, so the amber placeholder and the PAUSED
                // status appear together.
                StartPausedFlash();
                ShowNotificationText(LocalizationManager.Tr("ADDING GAMES PAUSED"), false);
            }
            else
            {
                // Resume: release the pause gate so the import continues where it left off.
                _gameAddingPaused = false;
                // Resume mirrors the pause branch step by step, and StopPausedFlash restores the
                // resting placeholder colour and text.
                PauseAddingButton.ToolTip = LocalizationManager.Tr("Pause adding");
                if (PauseAddingButton.Template.FindName("PauseIcon", PauseAddingButton) is TextBlock pr) pr.Text = "⏸";
                ViewModel.StatusLabelText = LocalizationManager.Tr("ADDING GAMES...");
                SplitDetailSearchEqualizer?.Resume();
                StopPausedFlash();
                ShowNotificationText(LocalizationManager.Tr("ADDING GAMES RESUMED"), false);
            }
        }

        /// <summary>
        /// Re-applies the status label and pause-button tooltip for the current pause
        /// state while "Add new games" is running. Display-only.
        /// </summary>
        private void RefreshAddGamesStatusText()
        {
            try
            {
                // Returns early outside an add session, so the PAUSED label can never overwrite
                // the normal status text.
                if (ViewModel == null || !ViewModel.IsAddingGames) return;
                // The label depends only on _gameAddingPaused, so calling this again after a
                // language change re-translates the current state.
                ViewModel.StatusLabelText = _gameAddingPaused ? LocalizationManager.Tr("PAUSED") : LocalizationManager.Tr("ADDING GAMES...");
                if (PauseAddingButton != null)
                    PauseAddingButton.ToolTip = _gameAddingPaused ? LocalizationManager.Tr("Resume adding") : LocalizationManager.Tr("Pause adding");
            }
            catch { /* best-effort UI label only — never interrupt the add flow */ }
        }

        /// <summary>
        /// Uses the theme's MetallicGrayBrush when the resource exists and falls back to a fixed
        /// gray otherwise, so the placeholder always gets a brush.
        /// </summary>
        private Brush RestingPlaceholderBrush() =>
            TryFindResource("MetallicGrayBrush") as Brush
            ?? new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA));

        /// <summary>
        /// While paused, the search placeholder flashes an amber "PAUSED",
        /// alternating with its normal text, via PausedAddDisplayLabel.
        /// </summary>
        private void StartPausedFlash()
        {
            // Starts in the "showing PAUSED" phase, so the first tick flips to the resting look.
            _pausedFlashShowingPaused = true;
            // Immediate amber feedback.
            SplitDetailSearchPlaceholder.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xB7, 0x4D));
            ViewModel.PausedAddDisplayLabel = LocalizationManager.Tr("PAUSED");
            UpdateSearchPlaceholders();
            // With a 1.6 second interval, amber PAUSED shows for 0 to 1.6 s, normal text for 1.6
            // to 3.2 s, and the cycle repeats every 3.2 s.
            _pausedFlashTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
            // DispatcherTimer ticks run on the UI thread, so the handler can change the
            // placeholder control and ViewModel directly.
            _pausedFlashTimer.Tick += (s, e) =>
            {
                _pausedFlashShowingPaused = !_pausedFlashShowingPaused;
                if (_pausedFlashShowingPaused)
                {
                    SplitDetailSearchPlaceholder.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xB7, 0x4D));
                    ViewModel.PausedAddDisplayLabel = LocalizationManager.Tr("PAUSED");
                }
                else
                {
                    SplitDetailSearchPlaceholder.Foreground = RestingPlaceholderBrush();
                    // Clearing the label to null ends the PAUSED text for this phase, and
                    // UpdateSearchPlaceholders then redraws the placeholder.
                    ViewModel.PausedAddDisplayLabel = null;
                }
                UpdateSearchPlaceholders();
            };
            // The timer keeps ticking until StopPausedFlash stops it and drops the reference.
            _pausedFlashTimer.Start();
        }

        private void StopPausedFlash()
        {
            // The reference is nulled after stopping, so a second Stop call is harmless and a
            // later Start builds a fresh timer.
            _pausedFlashTimer?.Stop();
            _pausedFlashTimer = null;
            // The colour and label are reset even if no timer was running, so this also serves as
            // a plain reset.
            SplitDetailSearchPlaceholder.Foreground = RestingPlaceholderBrush();
            ViewModel.PausedAddDisplayLabel = null;
            UpdateSearchPlaceholders();
        }

        /// <summary>
        /// Ends the add session: the flash stops first, then the cancellation token is signalled,
        /// the pause flag is cleared and the controls are hidden.
        /// </summary>
        private void StopAdding_Click(object sender, RoutedEventArgs e)
        {
            // Request a graceful stop of the running add session.
            StopPausedFlash();
            // With no running session the token is null and nothing is cancelled.
            _gameAddingCts?.Cancel();
            // The pause flag is cleared along with the cancel, so the state no longer reads as
            // paused after a stop.
            _gameAddingPaused = false;
            GameAddingControlsPanel.Visibility = Visibility.Collapsed;
            // The toast reports GamesAddedCount as it stands at the moment of the click.
            AchievementToast.ShowAchievementToast(
                MainContentGrid,
                "❌",
                LocalizationManager.Tr("ADDING GAMES STOPPED"),
                string.Format(LocalizationManager.Tr("{0} games were added to your library."), ViewModel.GamesAddedCount),
                "#CC3333", 0, 0, LocalizationManager.Tr("STOPPED"));
        }

        /// <summary>
        /// Finalizes the unified main-window add session: resets the add-session state,
        /// fills blank metadata from sibling rows (saving when anything was filled) and
        /// restores the search box.
        /// </summary>
        public void FinalizeUnifiedAddSession()
        {
            try
            {
                // Dispatcher.Invoke runs the work synchronously on the UI thread, so this method
                // can be called from a background thread and returns only after the reset is done.
                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // The four session counters and flags are reset together, so the UI no
                        // longer reports an add in progress.
                        ViewModel.UnifiedAddInProgress = false;
                        ViewModel.IsAddingGames = false;
                        ViewModel.GamesAddedCount = 0;
                        ViewModel.TotalGamesToAdd = 0;

                        // The filler returns how many blanks it filled, and the games are saved
                        // only when at least one changed. For example, 0 skips the save.
                        var siblingsFilled = EvmeRen.Services.Data.SiblingMetadataFiller.FillBlanksFromSiblings(ViewModel.Games);
                        if (siblingsFilled > 0)
                        {
                            // Persist the filled metadata once.
                            _ = SaveGamesAsync();
                        }

                        if (SplitDetailSearchEqualizer != null) SplitDetailSearchEqualizer.Visibility = Visibility.Collapsed;
                        UpdateSearchBoxStateBasedOnAddingGames();
                        // A null library counts as 0, giving "SEARCH 0 GAMES...".
                        int finalTotal = ViewModel.Games?.Count ?? 0;
                        ViewModel.SearchPlaceholderText = string.Format(LocalizationManager.Tr("SEARCH {0} GAMES..."), finalTotal);
                        UpdateSearchPlaceholders();
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Delegates the whole Steam library add to _steamManager and passes in callbacks for
        /// notifications, button state, progress windows, saving and stopping, then reconciles
        /// duplicates.
        /// </summary>
        private async void AddSteamLibraries_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ViewModel.CareerStats.TotalMouseClicks += 1;

                // Any exception from the add, including one raised inside a callback, reaches the
                // catch below and is shown as one generic message.
                await _steamManager.AddSteamLibrariesAsync(
                ViewModel,
                                (msg) => ShowNotificationText(msg),
                Dispatcher,
                (enabled) =>
                {
                    // The Steam and GOG buttons are enabled and disabled together, so a GOG login
                    // cannot start while a Steam add has them disabled.
                    AddSteamLibrariesButton.IsEnabled = enabled;
                    LoginToGogButton.IsEnabled = enabled;
                },
                (progressWindow, owner, offsets) =>
                {
                    // The owner is set before Show, which ties the progress window to the main
                    // window from the moment it appears.
                    progressWindow.Owner = owner;

                    // Show the window first
                    progressWindow.Show();

                    // A window the user has dragged keeps its position and is never registered for
                    // offset tracking.
                    if (progressWindow?.HasBeenManuallyDragged == true)
                    {
                        // User manually positioned this window - don't override
                        return;
                    }

                    // Register auto-tracking only for non-manually-positioned windows
                    progressWindow.Closed += (s, args) =>
                    {
                        // Removing the entry on close stops the offsets dictionary from holding
                        // closed windows.
                        offsets.Remove(progressWindow);
                    };

                    // Record the offset relative to the owner once loaded
                    progressWindow.Loaded += (s, args) =>
                    {
                        // The offset is measured once the window has loaded. For example, an owner
                        // at Left 100 and a window at Left 350 give X = 250.
                        var calculatedOffset = new Point(
                            progressWindow.Left - owner.Left,
                            progressWindow.Top - owner.Top
                        );
                        // The indexer overwrites any earlier offset for the same window instead of
                        // throwing.
                        offsets[progressWindow] = calculatedOffset;
                    };
                },
                (progressWindow) => progressWindow.Close(),
                () => Installed_Click(null, null),
                GenerateGameId,
                AddToTitleArray,
                () => DetailPlatformLogo.Source = _cachedSteamSmallLogo.Value,           // ← Steam icon
                SaveGamesAsync,            // Save method
                shouldStopAdding,
                _expectedTotalGames,
                _isDownloadingAdditionalImages,
                _childWindowOffsets,
                selectedTimezone,
                _metadataService,
                this
            );

                // Safety net: collapse any duplicate pairs this Steam add just created.
                await ReconcileLibraryDuplicatesAsync();
            }
            catch (Exception ex)
            {
                // The error is recorded as a breadcrumb, and the notification call has its own try
                // so a failure there cannot escape this async void handler.
                CrashLogger.Breadcrumb("AddSteamLibraries_Click (suppressed): " + ex.Message);
                                try { ShowNotificationText(LocalizationManager.Tr("Couldn't add Steam libraries. Please try again.")); } catch { }
            }
        }

        /// <summary>
        /// Starts Steam sign-in with a non-modal window. All work after sign-in runs in its Closed
        /// handler, so this method returns right after Show.
        /// </summary>
        private async void LoginToSteam_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.CareerStats.TotalMouseClicks += 1;
            Sfx.Navigation();

            // If already authenticated, show account popup instead of re-login
            if (AuthViewModel.IsSteamAuthenticated && AuthViewModel.SteamCredentials != null)
            {
                HandlePlatformAccountPopup("Steam", AuthViewModel.SteamCredentials, AddSteamLibrariesButton, AddSteamLibrariesButtonBorder, () =>
                {
                    AuthViewModel.IsSteamAuthenticated = false;
                    AuthViewModel.SteamCredentials = null;
                });
                return;
            }

            // One sign-in window per platform at a time (see GogLogin_Click).
            if (!PlatformSignInGate.TryStartSignIn("steam", "Steam", this)) return;
            try
            {
                // Refresh stays disabled and dimmed while the login window is open, and the Closed
                // handler turns it back on first, whatever the outcome.
                RefreshLibraryButton.IsEnabled = false;
                RefreshLibraryButton.Opacity = .3;

                // Same read-and-reset as the GOG flag, so a clear-session request covers one
                // window only.
                bool clearSession = _clearSteamSession;
                _clearSteamSession = false;

                var steamLoginWindow = new SteamLoginWindow(clearSession);     // Uses new OpenID login
                steamLoginWindow.Owner = this;

                // The handler is an async lambda with no caller to catch its errors, so it wraps
                // all of its work in its own try.
                steamLoginWindow.Closed += async (s, args) =>
                {
                    try
                    {
                        RefreshLibraryButton.IsEnabled = true;
                        RefreshLibraryButton.Opacity = 1;

                        // A null SteamId means the login failed or was cancelled and takes the
                        // notification branch.
                        if (steamLoginWindow.SteamId != null)
                        {
                            ViewModel.Steam64Id = steamLoginWindow.SteamId;
                            // The id is stored on ViewModel and in settings before the profile
                            // fetch, so it is kept even if the fetch fails.
                            SettingsService.SaveSteam64IdToSettings(steamLoginWindow.SteamId);

                            // Get complete profile data
                            var playerData = await _steamManager.FetchSteamPlayerSummaryAsync(ViewModel.Steam64Id);

                            // Missing profile data turns into empty trimmed strings, so the checks
                            // below only test for blank values.
                            string fetchedName = playerData?.ProfileName?.Trim() ?? "";
                            string fetchedAvatar = playerData?.AvatarUrl?.Trim() ?? "";

                            // Only seed the resolved cache when the live fetch produced a
                            // real name; otherwise fall back to the cache.
                            bool haveLive = !string.IsNullOrWhiteSpace(fetchedName);
                            // The cache is seeded only with a real live name, so a failed fetch
                            // never overwrites a good cached name with an empty one.
                            if (haveLive) SteamAccountNameCache.SeedFetched(steamLoginWindow.SteamId, fetchedName, fetchedAvatar);
                            // When the live name is blank, the cached name is used, and "" when
                            // there is none.
                            string steamName = haveLive ? fetchedName : (SteamAccountNameCache.TryGet(steamLoginWindow.SteamId) ?? "");
                            // The avatar is chosen on its own: a non-blank live avatar is used
                            // even when the live name was blank.
                            string steamAvatar = string.IsNullOrWhiteSpace(fetchedAvatar)
                                ? (SteamAccountNameCache.TryGetAvatar(steamLoginWindow.SteamId) ?? "")
                                : fetchedAvatar;
                            // The ViewModel profile fields are replaced only when the fetch
                            // returned data, so a failed fetch keeps the earlier values.
                            if (playerData != null)
                            {
                                ViewModel.SteamProfileName = playerData.ProfileName;
                                ViewModel.SteamProfileUrl = playerData.ProfileUrl;
                                ViewModel.SteamCountryCode = playerData.CountryCode;
                                ViewModel.SteamCountryFlagUrl = playerData.CountryFlagUrl;
                                ViewModel.SteamMemberSince = playerData.MemberSince;
                                ViewModel.SteamAvatarUrl = playerData.AvatarUrl;
                            }

                            // The credentials take steamName, which may come from the cache,
                            // rather than playerData.ProfileName.
                            AuthViewModel.SteamCredentials = new PlatformCredentials
                            {
                                Platform    = "Steam",
                                UserId      = steamLoginWindow.SteamId,
                                ProfileName = steamName,
                                CountryCode = playerData?.CountryCode ?? "",
                                CountryFlagUrl = playerData?.CountryFlagUrl ?? "",
                                MemberSince = playerData?.MemberSince ?? "",
                                AvatarUrl   = steamAvatar
                            };

                            AuthViewModel.IsSteamAuthenticated = true;
                            // The credentials are persisted before the privacy check, which is why
                            // the private-profile branch below saves again after clearing them.
                            PlatformCredentialStore.Save(AuthViewModel);

                            // Heal already-imported Steam games for this account, but only
                            // when the live fetch actually resolved the name.
                            if (haveLive) HealSteamGamesForAccount(steamLoginWindow.SteamId, fetchedName, fetchedAvatar);
                            // This runs whether or not the live fetch succeeded, unlike the heal
                            // call just before it.
                            WarmSteamAccountNames();
                            // Link the Steam account on the server using the OpenID query
                            // from the login window, reporting the library size when known.
                            var steamLinkClient = App.Services?.GetService<EvmeRen.Services.Server.PlatformLinkClient>();
                            // Linking needs the OpenID query captured by the login window. Without
                            // it, no link is attempted and no reward is tracked.
                            if (steamLinkClient != null && !string.IsNullOrWhiteSpace(steamLoginWindow.OpenIdQuery))
                            {
                                // Up to two link attempts.
                                bool linked = false;
                                int linkAttempts = 0;
                                // At most two attempts are made. For example, a first attempt that
                                // throws leaves linked false and triggers one retry, while a first
                                // success stops the loop.
                                while (!linked && linkAttempts < 2)
                                {
                                    linkAttempts++;
                                    try
                                    {
                                        // The library size is sent as a string, and a Steam total
                                        // of 0 becomes null so no size is reported.
                                        int? librarySize = ViewModel.TotalGamesFromSteam > 0 ? (int?)ViewModel.TotalGamesFromSteam : null;
                                        linked = await steamLinkClient.LinkSteamAsync(
                                            openIdQuery: steamLoginWindow.OpenIdQuery,
                                            librarySize: librarySize?.ToString());
                                    }
                                    catch { linked = false; }
                                }
                                // The reward is recorded only if one of the attempts returned
                                // true.
                                await TrackPlatformConnectedIfLinkedAsync("Steam", linked);
                            }

                            // Privacy gate: a private Steam profile fails the login,
                            // so roll back the just-saved credentials and stop before importing.
                            if (!await SteamPrivacyGate.EnsurePublicAsync(this, steamLoginWindow.SteamId))
                            {
                                // Clearing and saving again removes the Steam session from disk,
                                // so a restart does not bring back the rejected login.
                                AuthViewModel.IsSteamAuthenticated = false;
                                AuthViewModel.SteamCredentials = null;
                                PlatformCredentialStore.Save(AuthViewModel);
                                return;
                            }

                            // Reached only for a public profile, so the connected look and the
                            // import never happen for a private one.
                            MarkLoginButtonAsAuthenticated(AddSteamLibrariesButton, AddSteamLibrariesButtonBorder, LocalizationManager.Tr("STEAM CONNECTED"));
                            // When nothing new was imported, kick off the background prefetch.
                            bool steamImportedNow = await ShowContinueButton("steam");
                            // Same rule as GOG: when nothing new was imported now, the prefetch
                            // runs in the background.
                            if (!steamImportedNow)
                                BeginPlatformPrefetch("Steam");
                        }
                        else
                        {
                            ShowNotificationText(LocalizationManager.Tr("Steam login failed or was cancelled."));
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error is only recorded and followed by a generic notice, since there
                        // is no caller to rethrow to.
                        CrashLogger.Breadcrumb("Steam login Closed handler (suppressed): " + ex.Message);
                        try { ShowNotificationText(LocalizationManager.Tr("Steam sign-in finished with an error.")); } catch { }
                    }
                };

                // Show does not block, so the outer catch only covers setup errors. Errors after
                // sign-in are handled inside the Closed handler.
                steamLoginWindow.Show();
            }
            catch (Exception ex)
            {
                // FriendlyError.For supplies the text inserted into the localized setup-error
                // message.
                ShowNotificationText(string.Format(LocalizationManager.Tr("Error authenticating with Steam: {0}. Please try again."), FriendlyError.For(ex)));
            }
        }

        // =============================================
        // EPIC GAMES LOGIN / ACCOUNT POPUP
        // =============================================
        // The home platform logo/heading update runs on MouseEnter so the library
        // prompt follows the pointer across the launcher buttons.
        private void EpicLoginButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Swaps the home hero logo to the Epic image, with no try around it, unlike the Xbox
            // hover.
            EvmeRen.Helpers.Imaging.HomeHeroLogo.Apply(
                HomePlatformLogoViewbox,
                HomePlatformLogo,
                "pack://application:,,,/img/epicgameslogo2.png");
            // The last hovered platform is remembered, so later code can tell which library prompt
            // was showing.
            _lastHoveredHomeLibraryPlatform = "Epic";
            ViewModel.HomeLibraryHeading = LocalizationManager.Tr("ADD YOUR EPIC GAMES LIBRARY");
            ViewModel.HomeLibraryDescription = LocalizationManager.Tr("Automatically detect and add all games from your EPIC Games library");
        }

        private void XboxLoginButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                // Shows the two Xbox console images as a stacked pair, passing the trailing number
                // through as given.
                EvmeRen.Helpers.Imaging.HomeHeroLogo.ApplyStackedPair(
                    HomePlatformLogoViewbox,
                    HomePlatformLogo,
                    "pack://application:,,,/img/console_xbox.png",
                    "pack://application:,,,/img/console_xbox360.png",
                    0.639);
            }
            catch { /* decorative — never interrupt hover */ }
            // These lines sit after the try, so the heading and the last-hovered platform update
            // even when the logo fails to load.
            _lastHoveredHomeLibraryPlatform = "Xbox";
            ViewModel.HomeLibraryHeading = LocalizationManager.Tr("ADD YOUR XBOX AND XBOX 360 LIBRARIES");
            ViewModel.HomeLibraryDescription = LocalizationManager.Tr("Automatically detect and add all the games from your Xbox and Xbox 360 libraries");
        }

        // Apply the current accent edge brush to the launcher-button borders when they load.
        private void LoginToEpicButton_Loaded(object sender, RoutedEventArgs e) => LoginToEpicButtonBorder.BorderBrush = ChromeEdgeBrush();
        /// <summary>
        /// Both launcher borders take ChromeEdgeBrush when they load, so each picks up the brush in
        /// effect at that moment.
        /// </summary>
        private void LoginToXboxButton_Loaded(object sender, RoutedEventArgs e) => LoginToXboxButtonBorder.BorderBrush = ChromeEdgeBrush();

    }
}
