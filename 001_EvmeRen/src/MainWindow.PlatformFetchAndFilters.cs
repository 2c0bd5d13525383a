/*
 * Keeps the main window's platform controls in step with the stored account state. At startup,
 * restored credentials mark each platform signed in and turn its login button to the connected
 * state, after which library rows are backfilled with their account and the platform filter menu
 * is rebuilt. The per-platform menu stores the chosen key in _fetchNowPlatformKey through
 * PreparePlatformFetchNow. Its click handlers read that key to start FetchPlatformNowAsync or
 * AddPlatformAccountAsync, and both report each step through PlatformFetchNowLabel until
 * HideFetchStatusSoonAsync clears it. Filter toggles are rebuilt from _platformFilterCatalog, and
 * any change to their selection reapplies the games filter.
 */
using EvmeRen.Services.Data;
using EvmeRen.Services.GameAdding;
using EvmeRen.Models;
using EvmeRen.Models.Platform;

using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WpfPoint = System.Windows.Point;

using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;

namespace EvmeRen
{
    /// <summary>
    /// Login buttons carry their label inside a content panel (an icon plus a TextBlock),
    /// so the label is the first TextBlock found walking back from the panel's end.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sets the visible label text of a login button and does nothing when the button is null
        /// or its content is not a Panel.
        /// </summary>
        private static void SetLoginButtonLabelText(Button button, string text)
        {
            try
            {
                if (button?.Content is not Panel panel) return;

                // Walks backwards so the label, which sits after the icon, is the first TextBlock
                // found; a TextBlock placed earlier in the panel is left untouched.
                for (var i = panel.Children.Count - 1; i >= 0; i--)
                {
                    if (panel.Children[i] is TextBlock label)
                    {
                        label.Text = text;
                        return;
                    }
                }
            }
            catch
            {
                // Cosmetic only: a missing label just keeps its old text.
            }
        }

        private void RepaintLoginButtonLabels()
        {
            // Each entry pairs a button with a localization key, and the key is translated again
            // on every call so labels follow a language switch.
            foreach (var entry in _loginButtonLabelKeys)
                SetLoginButtonLabelText(entry.Key, LocalizationManager.Tr(entry.Value));
        }

        /// <summary>
        /// Reflects restored platform-account data onto the home button cards and the auth
        /// view model at startup: every platform whose stored credentials are present is
        /// marked signed in and its login button shows the connected state.
        /// </summary>
        internal void ReflectRestoredPlatformLinksOnHome()
        {
            try
            {
                // A null view model means there is nothing to reflect yet, and the method exits
                // before touching buttons or the library.
                var auth = AuthViewModel;
                if (auth == null) return;

                // Each platform block first checks the Is…Authenticated flag, so a second call
                // leaves platforms that are already marked alone. Only a missing flag combined
                // with usable stored credentials flips the state.
                if (!auth.IsSteamAuthenticated
                    && auth.SteamCredentials != null
                    && !string.IsNullOrWhiteSpace(auth.SteamCredentials.UserId))
                {
                    auth.IsSteamAuthenticated = true;
                    // The games-added flag comes from what the library already holds, not from any
                    // new import.
                    auth.SteamGamesAdded = LibraryHasGamesFromPlatform("Steam");
                    MarkLoginButtonAsAuthenticated(
                        AddSteamLibrariesButton,
                        AddSteamLibrariesButtonBorder,
                        LocalizationManager.Tr("STEAM CONNECTED"));
                }

                if (!auth.IsEpicAuthenticated
                    && auth.EpicCredentials != null
                    && !string.IsNullOrWhiteSpace(auth.EpicCredentials.AccessToken))
                {
                    auth.IsEpicAuthenticated = true;
                    auth.EpicGamesAdded = LibraryHasGamesFromPlatform("Epic");
                    MarkLoginButtonAsAuthenticated(
                        LoginToEpicButton,
                        LoginToEpicButtonBorder,
                        LocalizationManager.Tr("EPIC CONNECTED"));
                }

                // Either token is enough for GOG, because a refresh token alone still counts as a
                // restorable session.
                if (!auth.IsGogAuthenticated
                    && auth.GogCredentials != null
                    && (!string.IsNullOrWhiteSpace(auth.GogCredentials.AccessToken)
                        || !string.IsNullOrWhiteSpace(auth.GogCredentials.RefreshToken)))
                {
                    auth.IsGogAuthenticated = true;
                    auth.GogGamesAdded = LibraryHasGamesFromPlatform("GOG");
                    MarkLoginButtonAsAuthenticated(
                        LoginToGogButton,
                        LoginToGogButtonBorder,
                        LocalizationManager.Tr("GOG CONNECTED"));
                }

                // For Xbox, an XSTS token or a user id alone counts as connected.
                if (!auth.IsXboxAuthenticated
                    && auth.XboxCredentials != null
                    && (!string.IsNullOrWhiteSpace(auth.XboxCredentials.XstsToken)
                        || !string.IsNullOrWhiteSpace(auth.XboxCredentials.UserId)))
                {
                    auth.IsXboxAuthenticated = true;
                    auth.XboxGamesAdded = LibraryHasGamesFromPlatform("Xbox");
                    MarkLoginButtonAsAuthenticated(
                        LoginToXboxButton,
                        LoginToXboxButtonBorder,
                        LocalizationManager.Tr("XBOX CONNECTED"));
                }

                if (!auth.IsItchAuthenticated
                    && auth.ItchCredentials != null
                    && !string.IsNullOrWhiteSpace(auth.ItchCredentials.AccessToken))
                {
                    auth.IsItchAuthenticated = true;
                    auth.ItchGamesAdded = LibraryHasGamesFromPlatform("itch");
                    MarkLoginButtonAsAuthenticated(
                        LoginToItchButton,
                        LoginToItchButtonBorder,
                        LocalizationManager.Tr("ITCH CONNECTED"));
                }

                if (!auth.IsEaAuthenticated
                    && auth.EaCredentials != null
                    && (!string.IsNullOrWhiteSpace(auth.EaCredentials.AccessToken)
                        || !string.IsNullOrWhiteSpace(auth.EaCredentials.RefreshToken)))
                {
                    auth.IsEaAuthenticated = true;
                    auth.EaGamesAdded = LibraryHasGamesFromPlatform("EA");
                    MarkLoginButtonAsAuthenticated(
                        LoginToEaButton,
                        LoginToEaButtonBorder,
                        LocalizationManager.Tr("EA CONNECTED"));
                }

                // For Valdemex, Battlenet and Riot, the stored credentials object being present is
                // the whole connection test; no token field is checked.
                if (!auth.IsValdemexAuthenticated && auth.ValdemexCredentials != null)
                {
                    auth.IsValdemexAuthenticated = true;
                    auth.ValdemexGamesAdded = LibraryHasGamesFromPlatform("Valdemex");
                    MarkLoginButtonAsAuthenticated(
                        ScanValdemexButton,
                        ScanValdemexButtonBorder,
                        LocalizationManager.Tr("Valdemex_Connected"));
                }

                if (!auth.IsBattlenetAuthenticated && auth.BattlenetCredentials != null)
                {
                    auth.IsBattlenetAuthenticated = true;
                    auth.BattlenetGamesAdded = LibraryHasGamesFromPlatform("Battlenet");
                    MarkLoginButtonAsAuthenticated(
                        LoginToBattlenetButton,
                        LoginToBattlenetButtonBorder,
                        LocalizationManager.Tr("BATTLE.NET CONNECTED"));
                }

                if (!auth.IsRiotAuthenticated && auth.RiotCredentials != null)
                {
                    auth.IsRiotAuthenticated = true;
                    auth.RiotGamesAdded = LibraryHasGamesFromPlatform("Riot");
                    MarkLoginButtonAsAuthenticated(
                        ConnectRiotButton,
                        ConnectRiotButtonBorder,
                        LocalizationManager.Tr("RIOT GAMES CONNECTED"));
                }

                if (!auth.IsPsnAuthenticated
                    && auth.PsnCredentials != null
                    && !string.IsNullOrWhiteSpace(auth.PsnCredentials.AccessToken))
                {
                    auth.IsPsnAuthenticated = true;
                    auth.PsnGamesAdded = LibraryHasGamesFromPlatform("PSN");
                    MarkLoginButtonAsAuthenticated(
                        ConnectPsnButton,
                        ConnectPsnButtonBorder,
                        LocalizationManager.Tr("PLAYSTATION CONNECTED"));

                    // Repair the restored PSN account identity now rather than waiting on a
                    // logout/re-login cycle.
                    HealPsnAccountIdentityAsync();
                }

                // Library rows with no account stamp are stamped with their owning account.
                var stamped = AccountTagBackfill.Apply(
                    auth,
                    ViewModel?.Games,
                    ViewModel?.HistoricalGames);
                // Saving and rebuilding happen only when at least one row was stamped, so a
                // startup with nothing to backfill writes nothing to disk. Both saves start
                // without being awaited.
                if (stamped > 0)
                {
                    CrashLogger.Breadcrumb(
                        $"AccountTagBackfill: stamped the owning account onto {stamped} library row(s).");
                    _ = SaveGamesAsync();
                    _ = SaveHistoricalGamesAsync();

                    // Rebuild the platform filter menu once the assignments above have landed.
                    try { RebuildPlatformFilterToggles(); } catch { }
                }

                // Runs only when no earlier step threw. An exception in any platform block skips
                // the remaining platforms, the backfill and this call, and leaves only a
                // breadcrumb.
                UpdateContinueButtonState();
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"ReflectRestoredPlatformLinksOnHome (suppressed): {ex.Message}");
            }
        }

        private bool LibraryHasGamesFromPlatform(string platform)
        {
            try
            {
                // Returns false when there is no view model, its Games is null, or the query
                // throws. The comparison ignores case, so the key "itch" matches a row whose
                // Platform is "Itch".
                return ViewModel?.Games != null
                    && ViewModel.LibraryGames.Any(g =>
                        string.Equals(g.Platform, platform, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Animated wave shown after a store login succeeds: each label slides down into
        /// place and fades in, one after another. Once the library has games the view moves
        /// on to the library; otherwise the wave plays again.
        /// </summary>
        internal void StartAuthenticatingWave()
        {
            // Stays true across replays and is cleared only when the wave hands off to the library
            // view.
            _waveNavigationActive = true;

            // The two arrays are paired by index, so the label at index i moves through the
            // transform at the same index. Both arrays must keep the same length.
            var translates = new[] { AT01, AT02, AT03, AT04, AT05, AT06, AT07, AT08, AT09, AT10, AT11, AT12, AT13, AT14 };
            var labels = new[] { AL01, AL02, AL03, AL04, AL05, AL06, AL07, AL08, AL09, AL10, AL11, AL12, AL13, AL14 };

            for (var i = 0; i < labels.Length; i++)
            {
                // Base values are set to the start pose because during each label's BeginTime
                // delay the property shows its base value. Without this reset, later labels would
                // sit visible in their final place until their turn came.
                translates[i].Y = -14;
                labels[i].Opacity = 0;
            }
            var storyboard = new Storyboard();
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            for (var i = 0; i < labels.Length; i++)
            {
                // Staggered 80 ms apart: the 14th label (i = 13) starts at 1040 ms and its 300 ms
                // slide ends at 1340 ms, which is when Completed fires.
                var delay = TimeSpan.FromMilliseconds(i * 80);
                var slide = new DoubleAnimation { From = -14, To = 0, Duration = new Duration(TimeSpan.FromMilliseconds(300)), BeginTime = delay, EasingFunction = ease };
                Storyboard.SetTarget(slide, labels[i]);
                // Animates the Y of the label's RenderTransform, which has to be a
                // TranslateTransform for this property path to resolve.
                Storyboard.SetTargetProperty(slide, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.Y)"));
                storyboard.Children.Add(slide);
                var fade = new DoubleAnimation { From = 0, To = 1, Duration = new Duration(TimeSpan.FromMilliseconds(200)), BeginTime = delay };
                Storyboard.SetTarget(fade, labels[i]);
                Storyboard.SetTargetProperty(fade, new PropertyPath("Opacity"));
                storyboard.Children.Add(fade);
            }
            // The check runs only at the end of each full pass, so navigation waits up to one pass
            // (about 1.3 s) after games arrive.
            storyboard.Completed += (_, _) =>
            {
                // As soon as the library has games, navigate without waiting for other scans.
                if (ViewModel.LibraryGameCount > 0)
                {
                    _waveNavigationActive = false;
                    AuthenticatingLabel.Visibility = Visibility.Collapsed;
                    Installed_Click(null, null);

                    // Shows at most one success message, checking GOG, then Steam, then Epic in
                    // that order. When none of the three names is set, no message appears.
                    if (!string.IsNullOrEmpty(ViewModel.GogProfileName))
                        ShowNotificationText(LocalizationManager.Tr("AUTHENTICATED WITH GOG SUCCESSFULLY"));
                    else if (!string.IsNullOrEmpty(ViewModel.SteamProfileName))
                        ShowNotificationText(LocalizationManager.Tr("AUTHENTICATED WITH STEAM SUCCESSFULLY"), false, -40);
                    else if (!string.IsNullOrEmpty(ViewModel.EpicDisplayName))
                        ShowNotificationText(LocalizationManager.Tr("AUTHENTICATED WITH EPIC GAMES SUCCESSFULLY"));
                }
                else
                {
                    // No games yet — play the wave again.
                    StartAuthenticatingWave();
                }
            };
            storyboard.Begin(this);
        }
        /// <summary>
        /// Prepares the per-platform menu for the given key before it opens; the stored key is what
        /// the fetch and add-account click handlers act on later.
        /// </summary>
        private void PreparePlatformFetchNow(string platformKey)
        {
            try
            {
                if (ViewModel == null) return;
                // A null key is stored as an empty string, which both click handlers treat as
                // nothing to do.
                _fetchNowPlatformKey = platformKey ?? string.Empty;
                var display = PlatformDisplayName(_fetchNowPlatformKey);
                ViewModel.PlatformFetchLogoPack = LogoPackForPlatform(_fetchNowPlatformKey);
                ViewModel.CanAddPlatformAccount = SupportsMultipleAccounts(_fetchNowPlatformKey);
                ViewModel.PlatformAddAccountLabel = string.Format(
                    Tr("Add {0} account"), display);
                // While a fetch is running, the label is holding its progress text, so only the
                // add-account fields are refreshed.
                if (ViewModel.IsPlatformFetching) return;
                ViewModel.PlatformFetchNowLabel = string.Format(
                    Tr("Fetch {0} now"), display);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"PreparePlatformFetchNow suppressed: {ex.Message}");
            }
        }

        /// <summary>
        /// Catalog image pack of a filter-catalog platform key ("" when unknown).
        /// </summary>
        private static string LogoPackForPlatform(string platformKey)
        {
            try
            {
                // Linear scan over the catalog; the first entry whose key matches regardless of
                // case wins, and a null pack comes back as an empty string.
                foreach (var entry in _platformFilterCatalog)
                {
                    var (key, _, pack) = entry;
                    if (string.Equals(key, platformKey, StringComparison.OrdinalIgnoreCase))
                        return pack ?? string.Empty;
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Platforms that can accept an additional account.
        /// </summary>
        private static bool SupportsMultipleAccounts(string platformKey) =>
            (platformKey ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "steam" or "epic" or "gog" or "xbox" or "ea" or "itch" or "psn" => true,
                _ => false
            };

        private void PlatformAddAccount_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Closes the popup first so it does not stay open over the login flow that
                // follows.
                if (PlatformAccountFilterPopup != null) PlatformAccountFilterPopup.IsOpen = false;
                var key = _fetchNowPlatformKey;
                if (string.IsNullOrWhiteSpace(key)) return;
                // Checked again here because the stored key may belong to a platform that cannot
                // add accounts, even though the menu item was prepared for it.
                if (!SupportsMultipleAccounts(key)) return;
                // Runs without being awaited; AddPlatformAccountAsync catches and logs its own
                // failures.
                _ = AddPlatformAccountAsync(key);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"PlatformAddAccount_Click suppressed: {ex.Message}");
            }
        }

        /// <summary>
        /// Starts the platform's interactive login flow and imports the new account's
        /// library, showing import progress and then "Account added".
        /// </summary>
        private async Task AddPlatformAccountAsync(string platformKey)
        {
            var display = PlatformDisplayName(platformKey);
            try
            {
                // Provider keys are trimmed and lower-cased before they reach the link and import
                // calls.
                var providerKey = (platformKey ?? string.Empty).Trim().ToLowerInvariant();
                var linked = await LinkPlatformFromCareerAsync(providerKey, true)
                    .ConfigureAwait(true);
                // A cancelled or failed link returns false, and then no status text or progress
                // ring appears.
                if (!linked) return;

                // When another run already owns the refresh plate, ring is null, every ring?.Phase
                // call does nothing, and only the owner completes the progress.
                var ownsRing = !IsRefreshPlateOwnedByRun;
                var ring = ownsRing
                    ? ViewModel?.BeginRefreshProgress(new[] { 0.9, 0.1 })
                    : null;
                ShowFetchStatus(platformKey, Tr("Checking for new games"));
                try { ring?.Phase(0, 0.0); } catch { }
                // Import failures are swallowed, so "Account added" is still shown once the link
                // itself succeeded. ConfigureAwait(true) brings execution back to the UI thread
                // for the status and filter updates that follow.
                try { await ImportPlatformLibraryFromCareerAsync(providerKey) .ConfigureAwait(true); } catch { }
                try { ring?.Phase(1, 0.0); } catch { }
                // Rebuilt so the new account's platform appears in the filter menu.
                try { RebuildPlatformFilterToggles(); } catch { }
                ShowFetchStatus(platformKey, Tr("Account added"));
                if (ownsRing) { try { ViewModel?.CompleteRefreshProgress(); } catch { } }
                _ = HideFetchStatusSoonAsync();
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"AddPlatformAccountAsync suppressed: {ex.Message}");
            }
        }

        private void PlatformFetchNow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (PlatformAccountFilterPopup != null) PlatformAccountFilterPopup.IsOpen = false;
                var key = _fetchNowPlatformKey;
                // Uses the key stored by PreparePlatformFetchNow rather than anything taken from
                // the clicked element.
                if (string.IsNullOrWhiteSpace(key)) return;
                _ = FetchPlatformNowAsync(key);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"PlatformFetchNow_Click suppressed: {ex.Message}");
            }
        }

        /// <summary>
        /// The platform's own Sync: pulls its owned-games list, then fires the platform's
        /// achievement and playtime sweeps right away. The label shows each part as it runs,
        /// then the result.
        /// </summary>
        internal async Task FetchPlatformNowAsync(string platformKey)
        {
            if (string.IsNullOrWhiteSpace(platformKey)) return;
            // Atomically moves _fetchNowRunning from 0 to 1. A second call made while a run is
            // active returns at once without any status text, and the finally block puts the flag
            // back to 0.
            if (Interlocked.CompareExchange(ref _fetchNowRunning, 1, 0) != 0) return; // one run only

            var display = PlatformDisplayName(platformKey);
            var ownsRing = !IsRefreshPlateOwnedByRun;
            // Three weights, one for each Phase index 0 to 2 that follows.
            var ring = ownsRing
                ? ViewModel?.BeginRefreshProgress(new[]
                    { RatingPreviewOpacity, 0.22, 0.23 })
                : null;
            try
            {
                if (ViewModel != null)
                {
                    ViewModel.IsPlatformFetching = true;
                    ViewModel.PlatformFetchNowLabel = string.Format(Tr("Fetching {0}..."), display);
                }

                // 1) new games
                ShowFetchStatus(platformKey, Tr("Checking for new games"));
                try { ring?.Phase(0, 0.0); } catch { }
                // Stays 0 when the sync throws, so a failed fetch ends with "Up to date".
                var added = 0;
                try
                {
                    added = await SyncOwnedGamesFromLinkedPlatformsAsync(
                        true, false, platformKey, false, true, true);
                }
                catch { }

                // 2) achievements and playtime sweeps
                ShowFetchStatus(platformKey, Tr("Checking achievements"));
                try { ring?.Phase(1, 0.0); } catch { }
                // The sweeps are started without being awaited; the two delays below only pace the
                // status text and do not wait for the sweeps to finish.
                try { TriggerPlatformSweeps(platformKey); } catch { }
                await Task.Delay(UserActiveWindowMs).ConfigureAwait(true);

                // 3) playtime
                ShowFetchStatus(platformKey, Tr("Checking playtime"));
                try { ring?.Phase(2, 0.0); } catch { }
                await Task.Delay(UserActiveWindowMs).ConfigureAwait(true);

                // Picks singular or plural wording from the count: 1 gives "1 new game added", and
                // 3 gives "3 new games added".
                ShowFetchStatus(platformKey, added > 0
                    ? string.Format(Tr(added == 1 ? "{0} new game added" : "{0} new games added"), added)
                    : Tr("Up to date"));
                if (ownsRing) { try { ViewModel?.CompleteRefreshProgress(); } catch { } }
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"FetchPlatformNowAsync suppressed: {ex.Message}");
            }
            finally
            {
                // Released before the UI reset so a new fetch can start even if that reset throws.
                Interlocked.Exchange(ref _fetchNowRunning, 0);
                try
                {
                    if (ViewModel != null)
                    {
                        ViewModel.IsPlatformFetching = false;
                        ViewModel.PlatformFetchNowLabel = string.Format(Tr("Fetch {0} now"), display);
                    }
                }
                catch { }
                // Clears the label after a pause unless another fetch has started by then.
                _ = HideFetchStatusSoonAsync();
            }
        }

        /// <summary>
        /// Shows the run status in the platform menu, from any thread.
        /// </summary>
        private void ShowFetchStatus(string platformToken, string detail)
        {
            try
            {
                if (ViewModel == null) return;
                // Sets the label directly on the UI thread and otherwise marshals the change with
                // a blocking Invoke. A null detail shows as empty text.
                if (Dispatcher.CheckAccess())
                    ViewModel.PlatformFetchNowLabel = detail ?? string.Empty;
                else
                    Dispatcher.Invoke(() => ViewModel.PlatformFetchNowLabel = detail ?? string.Empty);
            }
            catch { }
        }

        /// <summary>
        /// Shows one message, unprefixed.
        /// </summary>
        private void ShowFetchStatus(string message)
        {
            try
            {
                if (ViewModel == null) return;
                // Same thread handling as the two-argument overload; a null message shows as empty
                // text.
                if (Dispatcher.CheckAccess())
                    ViewModel.PlatformFetchNowLabel = message ?? string.Empty;
                else
                    Dispatcher.Invoke(() => ViewModel.PlatformFetchNowLabel = message ?? string.Empty);
            }
            catch { }
        }

        private async Task HideFetchStatusSoonAsync()
        {
            try
            {
                // Resumes on the UI thread after the 3.5 s pause.
                await Task.Delay(3500).ConfigureAwait(true);
                // Skipped when a fetch began during the pause, so that run's progress text is not
                // wiped.
                if (ViewModel == null || ViewModel.IsPlatformFetching) return;
                if (Dispatcher.CheckAccess()) ViewModel.PlatformFetchNowLabel = string.Empty;
                else Dispatcher.Invoke(() => ViewModel.PlatformFetchNowLabel = string.Empty);
            }
            catch { }
        }

        private void TriggerPlatformSweeps(string platformKey)
        {
            if (ViewModel == null) return;

            // The sweeps get a copy of the game list taken now; games added after this call are
            // not visible to them, and the games delegate returns this same copy every time.
            var snapshot = ViewModel.Games != null
                ? new System.Collections.Generic.List<GameData>(ViewModel.Games)
                : new System.Collections.Generic.List<GameData>();
            System.Func<System.Collections.Generic.IReadOnlyList<GameData>> games = () => snapshot;
            // Each sweep receives this delegate to persist its changes through SaveGamesAsync.
            System.Func<Task> save = () => SaveGamesAsync();

            // Keys are trimmed and upper-cased first, so "steam", " Steam " and "STEAM" all reach
            // the same branch. A platform without a branch here, such as itch, Valdemex, Battlenet
            // or Riot, starts no sweep at all.
            switch ((platformKey ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "STEAM":
                    // Each service call sits in its own Guarded block, so a failing lookup or
                    // trigger for one sweep does not stop the other. A service that is not
                    // registered is skipped through the null-conditional call.
                    Guarded(() =>
                    {
                        var sync = App.Services?.GetService<Services.Completion.SteamAchievementSyncService>();
                        sync?.TriggerAsync(games, save, ViewModel.Steam64Id, 0, false);
                    });
                    Guarded(() =>
                    {
                        var sync = App.Services?.GetService<Services.Completion.SteamPlaytimeSyncService>();
                        sync?.TriggerAsync(games, save, 0, false);
                    });
                    break;
                case "GOG":
                    Guarded(() =>
                    {
                        var sync = App.Services?.GetService<Services.Completion.GogAchievementSyncService>();
                        sync?.TriggerAsync(games, save, () => GetFreshGogGalaxyCredsAsync(), 0, false);
                    });
                    Guarded(() =>
                    {
                        var sync = App.Services?.GetService<Services.Completion.GogPlaytimeSyncService>();
                        sync?.TriggerAsync(games, save, () => GetFreshGogGalaxyCredsAsync(), 0, false);
                    });
                    break;
                case "EPIC":
                    Guarded(() =>
                    {
                        var sync = App.Services?.GetService<Services.Completion.EpicPlaytimeSyncService>();
                        // The credential delegate reads AuthViewModel on the UI thread each time
                        // it is called, so the sweep receives the credentials current at that
                        // moment rather than those present at trigger time.
                        sync?.TriggerAsync(games, save, () => Dispatcher.Invoke(() =>
                        {
                            var c = AuthViewModel.EpicCredentials;
                            return Task.FromResult((c?.AccountId ?? string.Empty, c?.AccessToken ?? string.Empty));
                        }), 0, false);
                    });
                    break;
                case "XBOX":
                    Guarded(() =>
                    {
                        var sync = App.Services?.GetService<Services.Completion.XboxAchievementSyncService>();
                        sync?.TriggerAsync(games, save, XboxAuthForSweep, 0);
                    });
                    Guarded(() =>
                    {
                        var sync = App.Services?.GetService<Services.Completion.XboxPlaytimeSyncService>();
                        sync?.TriggerAsync(games, save, XboxAuthForSweep, 0);
                    });
                    break;
                case "EA":
                    Guarded(() =>
                    {
                        var achSvc = App.Services?.GetService<Services.Completion.EaAchievementSyncService>();
                        var playSvc = App.Services?.GetService<Services.Completion.EaPlaytimeSyncService>();
                        // One achievement sweep and one playtime sweep start for each stored
                        // account of this key, and no account means no sweep. Each pair of lambdas
                        // captures its own account.
                        foreach (var account in AuthViewModel.GetAccounts("EA"))
                        {
                            var acct = account;
                            achSvc?.TriggerAsync(games, save, () => (acct.AccessToken ?? string.Empty, acct.PersonaId ?? string.Empty), 0);
                            playSvc?.TriggerAsync(games, save, () => acct.AccessToken ?? string.Empty, 0);
                        }
                    });
                    break;
                case "PSN":
                    Guarded(() =>
                    {
                        // The trophy service is reached through a static Instance instead of the
                        // service container, and its token is read on the UI thread each time the
                        // delegate is called.
                        Services.Completion.PsnTrophySyncService.Instance.TriggerAsync(
                            games, save,
                            () => Dispatcher.Invoke(() => AuthViewModel.PsnCredentials?.AccessToken ?? string.Empty),
                            0, false);
                    });
                    break;
            }
        }

        /// <summary>
        /// Reads the Xbox credentials on the UI thread. It returns an empty user id when there are
        /// no credentials, and an empty header unless both the user hash and the XSTS token are
        /// present.
        /// </summary>
        private (string? accountId, string? authHeader) XboxAuthForSweep() => Dispatcher.Invoke(() =>
        {
            var c = AuthViewModel.XboxCredentials;
            var uid = c?.UserId ?? string.Empty;
            var hdr = (c != null && !string.IsNullOrEmpty(c.XblUserHash) && !string.IsNullOrEmpty(c.XstsToken))
                ? Helpers.XboxAuthHelper.BuildAuthHeader(c.XblUserHash, c.XstsToken)
                : string.Empty;
            return (uid, hdr);
        });

        private static void Guarded(System.Action action)
        {
            // Swallows every exception from the action, so callers cannot tell whether it ran to
            // the end.
            try { action(); } catch { }
        }

        private bool IsPlatformConnectedForFilter(string platformKey)
        {
            try
            {
                var auth = AuthViewModel;
                if (auth != null)
                {
                    // Keys are matched exactly and with case, so "steam" reaches no case and goes
                    // straight to the library fallback.
                    switch (platformKey)
                    {
                        case "Steam":
                            if (auth.SteamCredentials != null &&
                                !string.IsNullOrWhiteSpace(auth.SteamCredentials.UserId)) return true;
                            break;
                        case "Epic":
                            if (auth.EpicCredentials != null &&
                                !string.IsNullOrWhiteSpace(auth.EpicCredentials.AccessToken)) return true;
                            break;
                        case "GOG":
                            if (auth.GogCredentials != null &&
                                (!string.IsNullOrWhiteSpace(auth.GogCredentials.AccessToken) ||
                                 !string.IsNullOrWhiteSpace(auth.GogCredentials.RefreshToken))) return true;
                            break;
                        case "Xbox":
                            // Because && binds tighter than ||, this reads as (credentials and
                            // token) or (credentials and user id), so either field is enough.
                            if (auth.XboxCredentials != null &&
                                !string.IsNullOrWhiteSpace(auth.XboxCredentials.XstsToken) ||
                                (auth.XboxCredentials != null && !string.IsNullOrWhiteSpace(auth.XboxCredentials.UserId))) return true;
                            break;
                        case "EA":
                            // For this filter, an EA access token or user id counts as connected.
                            if (auth.EaCredentials != null &&
                                (!string.IsNullOrWhiteSpace(auth.EaCredentials.AccessToken) ||
                                 !string.IsNullOrWhiteSpace(auth.EaCredentials.UserId))) return true;
                            break;
                        case "Valdemex":
                            if (auth.ValdemexCredentials != null) return true; // presence is the connection
                            break;
                        case "Battlenet":
                            if (auth.BattlenetCredentials != null) return true; // presence is the connection
                            break;
                        case "itch":
                            if (auth.ItchCredentials != null &&
                                !string.IsNullOrWhiteSpace(auth.ItchCredentials.AccessToken)) return true;
                            break;
                        case "PSN":
                            if (auth.PsnCredentials != null &&
                                !string.IsNullOrWhiteSpace(auth.PsnCredentials.AccessToken)) return true;
                            break;
                        case "Riot":
                            if (auth.RiotCredentials != null) return true; // presence is the connection
                            break;
                    }
                }
            }
            catch
            {
                // Ignore — fall through to library-presence check so an item
                // never disappears solely because of an exception here.
            }

            // Fallback: visible if the library already has games from this platform.
            return LibraryHasPlatform(platformKey);
        }

        internal void RebuildPlatformFilterToggles()
        {
            try
            {
                // Without a view model there is no filter collection to rebuild.
                if (ViewModel == null) return;
                // Capture which toggles the user currently had on so we can
                // carry that state across the rebuild.
                var previouslyChecked = ViewModel.PlatformFilters
                    .Where(t => t.IsSelected)
                    .Select(t => t.PlatformKey)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Unsubscribe from existing toggles before clearing
                foreach (var toggle in ViewModel.PlatformFilters)
                    toggle.PropertyChanged -= PlatformFilterToggle_PropertyChanged;

                // The handlers were detached above, so old toggles dropped here can no longer
                // trigger filtering. Without the detach, a toggle reused elsewhere would be
                // handled twice.
                ViewModel.PlatformFilters.Clear();
                foreach (var (key, label, logoPack) in _platformFilterCatalog)
                {
                    // Toggles are added in catalog order, and only for platforms that pass the
                    // connection-or-library test.
                    if (!IsPlatformConnectedForFilter(key)) continue;
                    // IsSelected is set inside the initializer before the handler is attached, so
                    // restoring the earlier selection does not fire ApplyGamesFilter once for each
                    // toggle.
                    var toggle = new PlatformFilterToggle(key, label, logoPack)
                    {
                        IsSelected = previouslyChecked.Contains(key)
                    };
                    toggle.PropertyChanged += PlatformFilterToggle_PropertyChanged;
                    ViewModel.PlatformFilters.Add(toggle);
                }
                // Mirrors whether the collection ended up non-empty.
                ViewModel.HasPlatformFilters = ViewModel.PlatformFilters.Count > 0;
                // Warm the names backing the per-platform account submenus.
                WarmSteamAccountNames();
                // Account options belonging to a platform that no longer offers an
                // account selector are dropped; a pick inside a currently offered
                // platform survives the rebuild.
                var accountGone = _activeAccountOption != null
                    && !ViewModel.PlatformFilters.Any(t => string.Equals(t.PlatformKey,
                        _activeAccountOption.PlatformKey, StringComparison.OrdinalIgnoreCase));
                // A console option with a blank PlatformKey is treated as belonging to "PSN" for
                // this check.
                var consoleGone = _activeConsoleOption != null
                    && !ViewModel.PlatformFilters.Any(t => string.Equals(t.PlatformKey,
                        string.IsNullOrWhiteSpace(_activeConsoleOption.PlatformKey)
                            ? "PSN" : _activeConsoleOption.PlatformKey,
                        StringComparison.OrdinalIgnoreCase));
                // The pick is cleared without applying, because ApplyGamesFilter below runs once
                // for the whole rebuild.
                if (accountGone || consoleGone)
                    ClearAccountFilter(applyChange: false);
                ApplyGamesFilter();
                UpdatePcGamesFilterBarLayout();
            }
            catch { }
        }

        private void PlatformFilterToggle_PropertyChanged(object? sender,
                                                           PropertyChangedEventArgs e)
        {
            // Only IsSelected changes matter; every other property change on a toggle is ignored.
            if (e.PropertyName == nameof(PlatformFilterToggle.IsSelected))
            {
                // While the suppress flag is set, the handler returns before clearing the account
                // pick and before reapplying the filter.
                if (SuppressAccountClearOnToggle) return;
                // Narrowing a platform clears the account pick first.
                if (sender is PlatformFilterToggle changed && IsNarrowedPlatform(changed.PlatformKey))
                    ClearAccountFilter(applyChange: false);
                // Failures here leave the earlier filter result showing rather than propagating
                // out of the property-change notification.
                try { ApplyGamesFilter(); } catch { }
            }
        }
    }
}
