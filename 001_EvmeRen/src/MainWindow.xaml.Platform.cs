/*
 * Handles the PlayStation connect flow, Pulse menu and notice entry points, and personal-rating
 * sync for this window. A connect click runs ConnectPsnAsync, which opens the sign-in window and
 * waits for it to close. CompletePsnSignInAsync then exchanges the NPSSO for tokens, saves
 * credentials and tries the server link. It records the link result in _psnServerLinkFailed,
 * _psnServerLinkError and _serverOwnsPsnToken, which callers read once the await returns. Ratings
 * flow both ways: a star click, the rating dialog or a history event pushes to twins and the
 * completed record, and a completed record pushes back into the collection.
 */
using EvmeRen.Models;
using EvmeRen.Controls;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Text.Json;

namespace EvmeRen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Click handler for the PlayStation button. It is async void, so every exception is caught
        /// and logged here; nothing may escape to the dispatcher.
        /// </summary>
        private async void ConnectPsn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Counts the click in career stats and plays the navigation sound before any
                // branch runs, so both the signed-in and the connect paths count it.
                ViewModel.CareerStats.TotalMouseClicks++;
                Helpers.Sfx.Navigation();

                // Already signed in: clicking shows the account popup with its sign-out action.
                if (AuthViewModel.IsPsnAuthenticated && AuthViewModel.PsnCredentials != null)
                {
                    // The lambda is the sign-out action. It clears the in-memory credentials and
                    // this platform's games-added marker, sets _clearPsnSession so the next
                    // sign-in window starts with a fresh session, and removes the stored
                    // credentials.
                    HandlePlatformAccountPopup("PSN", AuthViewModel.PsnCredentials, ConnectPsnButton, ConnectPsnButtonBorder, () =>
                    {
                        AuthViewModel.IsPsnAuthenticated = false;
                        AuthViewModel.PsnCredentials = null;
                        AuthViewModel.ClearGamesAdded("PSN");
                        _clearPsnSession = true;
                        EvmeRen.Services.Platform.PlatformCredentialStore.Remove("PSN");
                    });
                    return;
                }

                // false means a single-account connect, so ConnectPsnAsync only clears the browser
                // session when a sign-out requested it.
                bool connected = await ConnectPsnAsync(false);
                if (connected)
                {
                    // _psnServerLinkFailed was set by CompletePsnSignInAsync during the await
                    // above. The label becomes "signed in on this PC only" when the server link
                    // failed and "connected" otherwise. The translated text and the untranslated
                    // key are passed side by side.
                    MarkLoginButtonAsAuthenticated(ConnectPsnButton, ConnectPsnButtonBorder, _psnServerLinkFailed ? Helpers.Localization.LocalizationManager.Tr("PLAYSTATION SIGNED IN ON THIS PC ONLY") : Helpers.Localization.LocalizationManager.Tr("PLAYSTATION CONNECTED"), _psnServerLinkFailed ? "PLAYSTATION SIGNED IN ON THIS PC ONLY" : "PLAYSTATION CONNECTED");
                    if (_psnServerLinkFailed) ShowPsnServerLinkFailedMessage();
                    // Fetch games right away; start the prefetch when the continue step did not import them.
                    bool psnImportedNow = await ShowContinueButton("psn");
                    // ShowContinueButton reports whether it imported the games. The prefetch only
                    // starts when it did not, so the library is not fetched twice.
                    if (!psnImportedNow) BeginPlatformPrefetch("PSN");
                    // Refresh the platform filter so PlayStation shows up in it.
                    try { RebuildPlatformFilterToggles(); } catch { }
                }
            }
            catch (Exception ex)
            {
                // Logs the exception type and message to the PlayStation trace and a crash
                // breadcrumb. The user sees nothing from this handler.
                PsnTrace("ConnectPsn_Click: EXCEPTION " + ex.GetType().Name + ": " + ex.Message);
                try { Helpers.CrashLogger.Breadcrumb("ConnectPsn_Click (suppressed): " + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Tells the user that PlayStation is signed in on this PC but could not be linked with their
        /// online account yet.
        /// </summary>
        private void ShowPsnServerLinkFailedMessage()
        {
            try
            {
                Views.Dialogs.DarkMessageBox.Show(
                    Helpers.Localization.LocalizationManager.Tr("Your PlayStation account is signed in on this PC, so your games and playtime will show up here. EvmeRen could not register it with your account online yet, so PlayStation trophies, rewards and leaderboards will not count until it does. EvmeRen keeps retrying on its own — if it is still showing this in a day, disconnect PlayStation and connect it again."),
                    Helpers.Localization.LocalizationManager.Tr("PLAYSTATION IS ONLY HALF CONNECTED"),
                    MessageBoxButton.OK, MessageBoxImage.None, this);
            }
            catch { }
        }

        /// <summary>
        /// Career-page flavour of <see cref="ConnectPsnAsync"/>: links PlayStation using the same
        /// sign-in window as the games page.
        /// </summary>
        private async Task<bool> LinkPsnFromCareerAsync(bool addAnother=false)
        {
            // When adding ANOTHER account, an existing sign-in must not short-circuit the flow.
            if(!addAnother && AuthViewModel.IsPsnAuthenticated && AuthViewModel.PsnCredentials!=null){return true;}
            // A second account must not inherit the first account's games-added marker, so the
            // marker is cleared before the sign-in window opens.
            if(addAnother)AuthViewModel.ClearGamesAdded("PSN");
            // The server-link flag is read only after this await, because CompletePsnSignInAsync
            // sets it during the call.
            bool result=await ConnectPsnAsync(addAnother);
            // A false result shows no half-connected message, even if the flag is set from an
            // earlier attempt.
            if(result&&_psnServerLinkFailed)ShowPsnServerLinkFailedMessage();
            return result;
        }

        /// <summary>
        /// Returns true only when the sign-in window reported success with an NPSSO and
        /// CompletePsnSignInAsync also returned true. A refused gate, a cancelled window or any
        /// exception yields false.
        /// </summary>
        private async Task<bool> ConnectPsnAsync(bool addAnother)
        {
            // When the sign-in gate refuses, no window opens and the method returns false before
            // the try block, so no error notification is shown.
            if (!Helpers.PlatformSignInGate.TryStartSignIn("psn", "PlayStation", this)) return false;
            try
            {
                // Adding another account needs a clean session, otherwise the second account
                // signs in silently as the first.
                bool clearSession=_clearPsnSession || addAnother;

                // The login window is shown modelessly, so this TaskCompletionSource carries the
                // result of its Closed event back to the awaiting code.
                var tcs = new TaskCompletionSource<bool>();
                var win = new Views.Windows.PsnLoginWindow(clearSession) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };

                // Every path through this async handler calls TrySetResult. If an exception
                // skipped that call, the await on tcs.Task further down would never finish.
                win.Closed += async (_, __) =>
                {
                    try
                    {
                        // Closing the window without success, or with a blank NPSSO, counts as a
                        // cancel and yields false.
                        if (!win.AuthSuccess || string.IsNullOrWhiteSpace(win.Npsso))
                        {
                            tcs.TrySetResult(false);
                            return;
                        }

                        // The task completes only after the whole token exchange and server link
                        // have finished, so the caller sees the final outcome and not just the
                        // window result.
                        bool ok = await CompletePsnSignInAsync(win.Npsso);
                        tcs.TrySetResult(ok);
                    }
                    catch (Exception ex)
                    {
                        PsnTrace("ConnectPsnAsync: window-closed handler EXCEPTION " + ex.GetType().Name + ": " + ex.Message);
                        tcs.TrySetResult(false);
                    }
                };

                // Show is used instead of ShowDialog; the window is owned by and centred on this
                // one.
                win.Show();

                var result = await tcs.Task;
                if (result)
                {
                    // _clearPsnSession is only reset on success. A failed or cancelled attempt
                    // leaves it set, so the next try still starts with a fresh session.
                    _clearPsnSession = false;   // connected successfully — retire for this session
                }
                return result;
            }
            catch (Exception ex)
            {
                PsnTrace("ConnectPsnAsync: EXCEPTION " + ex.GetType().Name + ": " + ex.Message);
                // The notification uses the friendly form of the error, not the raw exception
                // message.
                ShowNotificationText(string.Format(Helpers.Localization.LocalizationManager.Tr(
                    "Error linking PlayStation: {0}."), Helpers.FriendlyError.For(ex)));
                return false;
            }
        }

        /// <summary>
        /// The rest of a PlayStation sign-in once an NPSSO is known: exchange it for tokens, save the
        /// credentials, link the account with the server and record the connection. Returns whether
        /// it connected.
        /// </summary>
        private async Task<bool> CompletePsnSignInAsync(string npsso)
        {
            // A new auth client is created for each sign-in. No client state carries over between
            // attempts.
            var client = new Services.Platform.Psn.PsnAuthClient();
            // When the exchange yields no access token, the user is told to sign in again and
            // false is returned. Nothing is saved in that case.
            var tokens = await client.ExchangeNpssoAsync(npsso);
            if (tokens == null || string.IsNullOrWhiteSpace(tokens.AccessToken))
            {
                Views.Dialogs.DarkMessageBox.Show(Helpers.Localization.LocalizationManager.Tr(
                    "PlayStation sign-in could not be completed. Sign in to PlayStation again, and if it keeps happening try again in a few minutes."), Helpers.Localization.LocalizationManager.Tr("PLAYSTATION"), MessageBoxButton.OK, MessageBoxImage.None, this);
                return false;
            }

            // The server link below keys on the account id.
            var profile = await new Services.Platform.Psn.PsnProfileClient().GetMyProfileAsync(tokens.AccessToken, System.Threading.CancellationToken.None);
            // The profile's account id wins; then the token's account id; then an empty string.
            // For example, a profile without an id but tokens carrying one use the token id. An
            // empty result later records NoAccountIdFromSony instead of calling the server.
            var accountId = string.IsNullOrWhiteSpace(profile?.AccountId) ? (tokens.AccountId ?? "") : profile.AccountId;

            // The same account id fills both UserId and AccountId. Any missing profile value or
            // refresh token is stored as an empty string, never null.
            AuthViewModel.PsnCredentials = new Services.GameAdding.PlatformCredentials
            {
                Platform = "PSN",
                AccessToken = tokens.AccessToken,
                RefreshToken = tokens.RefreshToken ?? "",
                UserId = accountId,
                AccountId = accountId,
                ProfileName = profile?.OnlineId ?? "",
                AvatarUrl = profile?.AvatarUrl ?? "",
                CountryCode = profile?.CountryCode ?? "",
            };
            AuthViewModel.IsPsnAuthenticated = true;
            // Credentials are saved before the server link is tried. A failed link still leaves a
            // working local sign-in, which is the "signed in on this PC only" state.
            Services.Platform.PlatformCredentialStore.Save(AuthViewModel);

            // Counted before the link call so the link can carry the library size.
            var knownLibrarySize = CountPlayStationGamesInLibrary();

            // Both fields are reset on each attempt, so a failure left from an earlier sign-in
            // does not survive a later successful link.
            _psnServerLinkFailed = false;
            _psnServerLinkError = null;
            try
            {
                // Failure causes are recorded as short codes in _psnServerLinkError: a missing
                // link client, a missing account id, the server's own error (or "Refused" when it
                // gives none), or the exception type name.
                var link = ResolvePlatformLinkClient();
                if (link == null) { _psnServerLinkFailed = true; _psnServerLinkError = "LinkClientUnavailable"; }
                else if (string.IsNullOrWhiteSpace(accountId)) { _psnServerLinkFailed = true; _psnServerLinkError = "NoAccountIdFromSony"; }
                else
                {
                    // The library size is only sent when positive. For example, 0 PlayStation
                    // games becomes null, while 37 is sent as 37.
                    var outcome = await link.LinkPsnDetailedAsync(accountId, tokens.AccessToken, tokens.RefreshToken,
                        knownLibrarySize > 0 ? knownLibrarySize : (int?)null);
                    if (!outcome.Ok) { _psnServerLinkFailed = true; _psnServerLinkError = outcome.Error ?? "Refused"; }
                }
            }
            catch (Exception ex)
            {
                _psnServerLinkFailed = true;
                _psnServerLinkError = ex.GetType().Name;
                PsnTrace("CompletePsnSignInAsync: server link EXCEPTION " + ex.GetType().Name + ": " + ex.Message);
            }

            // The server owns the refresh token only when the link succeeded.
            _serverOwnsPsnToken = !_psnServerLinkFailed;
            PsnTrace($"CompletePsnSignInAsync: refresh-token owner = {(_psnServerLinkFailed ? "THIS PC (server refused the link)" : "SERVER")}");

            // Report the library size when the link could not carry one.
            if ((knownLibrarySize <= 0 || _psnServerLinkFailed) && !string.IsNullOrWhiteSpace(accountId))
                BeginPsnLibrarySizeReport(accountId, tokens.AccessToken, tokens.RefreshToken);

            // The connection is tracked either way; the flag tells the tracker whether the server
            // link succeeded.
            await TrackPlatformConnectedIfLinkedAsync("PSN", !_psnServerLinkFailed);

            // Returns true even when the server link failed, because the local sign-in still
            // counts. Callers check _psnServerLinkFailed to tell the two cases apart.
            return true;
        }

        /// <summary>PlayStation games currently in the collection (any state). Cheap; never null.</summary>
        private int CountPlayStationGamesInLibrary()
        {
            // Platform is compared case-insensitively with "PSN", so "psn" also counts. Null
            // entries are skipped. A null collection, or any exception while enumerating, gives 0.
            try
            {
                var items = ViewModel?.Games;
                if (items == null) return 0;
                int n = 0;
                foreach (var g in items)
                    if (g != null && string.Equals(g.Platform, "PSN", StringComparison.OrdinalIgnoreCase)) n++;
                return n;
            }
            catch { return 0; }
        }

        /// <summary>
        /// The number to report. Prefers the titles the PlayStation fetch returned and falls back to
        /// the PlayStation games in the collection.
        /// </summary>
        private async Task<int> TryReadPsnLibrarySizeAsync()
        {
            // The prefetch map is read under _platformPrefetchLock. The entry pairs a provider
            // with the task that fetches its games.
            try
            {
                (Services.GameAdding.IPlatformGameProvider, Task<bool>) entry = default;
                bool have;
                lock (_platformPrefetchLock)
                {
                    have = _platformPrefetch.TryGetValue("PSN", out entry);
                }

                // Only a PlayStation provider exposes FetchedIdentities, so any other provider
                // type stored under "PSN" falls through to the collection count.
                if (have && entry.Item1 is Services.GameAdding.PsnGameProvider psn)
                {
                    bool ok = false;
                    // ConfigureAwait(false) lets the rest of this method run off the UI thread. A
                    // faulted fetch is treated like a failed one.
                    try { ok = await entry.Item2.ConfigureAwait(false); } catch { ok = false; }
                    if (ok)
                    {
                        var identities = psn.FetchedIdentities;
                        // An empty or null identity list is not reported as 0; the code falls
                        // through to the collection count instead.
                        if (identities != null && identities.Count > 0) return identities.Count;
                    }
                }
            }
            catch { }

            try
            {
                // The collection belongs to the UI thread, and the code here may be on a pool
                // thread after the ConfigureAwait(false) above, so the count is marshalled through
                // the dispatcher.
                return await Dispatcher.InvokeAsync(() => CountPlayStationGamesInLibrary());
            }
            catch { return 0; }
        }

        /// <summary>
        /// Fills in the console edition of PlayStation games from the fetched library titles and saves
        /// the collections when anything changed.
        /// </summary>
        internal void BackfillPsnEditionsFromLibrary(IReadOnlyList<Services.Platform.Psn.PsnLibraryClient.PsnTitle> titles)
        {
            // Returns at once for null or empty titles, without touching the dispatcher.
            if (titles == null || titles.Count == 0) return;
            try
            {
                // BeginInvoke queues the work on the UI thread and returns immediately, so this
                // method can be called from a background fetch.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        int filled = Services.Data.PsnEditionBackfill.Apply(
                            titles, ViewModel?.Games, ViewModel?.HistoricalGames);
                        // Both collections are saved only when at least one row gained a console
                        // edition. A zero count skips the save.
                        if (filled <= 0) return;

                        Helpers.CrashLogger.Breadcrumb(
                            $"PsnEditionBackfill: named the console on {filled} PlayStation row(s).");
                        SaveGamesAsync();
                        SaveHistoricalGamesAsync();
                    }
                    catch (Exception ex)
                    {
                        Helpers.CrashLogger.Breadcrumb("BackfillPsnEditionsFromLibrary (suppressed): " + ex.Message);
                    }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Chooses one of three messages from the counts. With imported 0 the "nothing added"
        /// message is shown. With imported 40 and reportedTotal 120 the user reads "only 40 of your
        /// 120 games". With imported 40 and a total of 0 or 40, the generic "some games are still
        /// missing" text is used.
        /// </summary>
        internal void ShowPartialPlayStationLibraryToast(
            int imported,
            int reportedTotal)
        {
            try
            {
                // Nothing imported, a known shortfall against the reported total, or an
                // unknown shortfall each get their own message.
                bool empty = imported <= 0;
                // A total at or below the imported count gives no usable shortfall, so it falls to
                // the generic message.
                bool truncated = imported > 0 && reportedTotal > imported;

                string message = empty
                    ? Helpers.Localization.LocalizationManager.Tr(
                        "EvmeRen could not read your PlayStation library, so none of your games were added. Connect PlayStation again to sign back in, then import your library.")
                    : truncated
                        ? string.Format(
                            Helpers.Localization.LocalizationManager.Tr(
                                "PlayStation limited how much EvmeRen could read, so only {0} of your {1} games arrived. Press the refresh button in a few minutes to bring in the rest."),
                            imported,
                            reportedTotal)
                        : Helpers.Localization.LocalizationManager.Tr(
                            "PlayStation limited how much EvmeRen could read, so some of your games are still missing. Press the refresh button in a few minutes to bring in the rest.");

                // The title follows the same empty-or-partial split as the message. The toast is
                // placed on MainContentGrid.
                Controls.AchievementToast.ShowAchievementToast(
                    this.MainContentGrid,
                    "",
                    empty
                        ? Helpers.Localization.LocalizationManager.Tr("NO PLAYSTATION GAMES ADDED")
                        : Helpers.Localization.LocalizationManager.Tr("PARTIAL PLAYSTATION LIBRARY"),
                    message,
                    "#C9A84C",
                    0,
                    0,
                    Helpers.Localization.LocalizationManager.Tr("IMPORT INCOMPLETE"),
                    0,
                    "",
                    "PSN",
                    "");
            }
            catch { }
        }
        /// <summary>
        /// Shorthand for translating Pulse menu text.
        /// </summary>
        private static string TrPulse(string s) => EvmeRen.Helpers.Localization.LocalizationManager.Tr(s);

        /// <summary>
        /// Resolves the game a List / Tiles overflow or context menu is acting on. The right-click
        /// menu carries no DataContext (it is opened as a popup), so its handlers have to recover the
        /// game from the context menu's placement target.
        /// </summary>
        private GameData ResolveMenuGame(object sender)
        {
            try
            {
                // Elements whose own DataContext is the game.
                if (sender is FrameworkElement fe && fe.DataContext is GameData g0) return g0;

                // Context menu item: look at the owner ItemsControl's DataContext.
                if (sender is MenuItem mi)
                {
                    // For an item placed directly in the menu, the owning ItemsControl is the
                    // ContextMenu. For a submenu item, it is the parent MenuItem.
                    var owner = ItemsControl.ItemsControlFromItemContainer(mi);
                    if (owner?.DataContext is GameData g1) return g1;

                    // Alternative: the context menu itself.
                    var cm = (mi.Parent as ContextMenu) ?? (owner?.Parent as ContextMenu);
                    if (cm?.DataContext is GameData g2) return g2;

                    // The element the menu was opened on carries the game.
                    var target = cm?.PlacementTarget as FrameworkElement;
                    if (target?.DataContext is GameData g3) return g3;
                }
            }
            catch { }

            // Final fallback: the detail panel's current game.
            return ResolveDetailPanelGame();
        }

        private GameData? ResolveDetailPanelGame()
        {
            // Last detail-panel game first, then the list selection, then the selected game.
            return _lastDetailPanelGame
                ?? (GamesListControl.SelectedItem as GameData)
                ?? _lastSelectedGameInListView
                ?? ViewModel.Games?.FirstOrDefault(g => g.IsSelected);
        }

        /// <summary>
        /// A null game does nothing. Otherwise the page is loaded first, Pulse is navigated to, and
        /// then the sheet is asked to show the game.
        /// </summary>
        private void OpenPulseSheetFor(GameData? game)
        {
            if (game == null) return;
            try
            {
                EnsurePulsePageLoaded();
                Pulse_Click(this, null);   // navigates to Pulse
                // Null-checked in case the Pulse page content was not created.
                PulsePageContent?.ShowGameSheetFor(game);
            }
            catch { }
        }

        /// <summary>
        /// News, prices and cheaper items all open the same game sheet; in this code none of them
        /// selects a different section.
        /// </summary>
        private void PulseNews_Click(object sender, RoutedEventArgs e) => OpenPulseSheetFor(ResolveMenuGame(sender));
        private void PulsePrices_Click(object sender, RoutedEventArgs e) => OpenPulseSheetFor(ResolveMenuGame(sender));
        private void PulseCheaper_Click(object sender, RoutedEventArgs e) => OpenPulseSheetFor(ResolveMenuGame(sender));

        /// <summary>
        /// Toggles the game on the wishlist by title. A game with a blank name, or a missing
        /// wishlist service, does nothing.
        /// </summary>
        private void PulseWishlist_Click(object sender, RoutedEventArgs e)
        {
            var game = ResolveMenuGame(sender);
            if (game == null || string.IsNullOrWhiteSpace(game.Name)) return;
            try
            {
                var svc = App.Services?.GetService<Services.Data.WishlistService>();
                if (svc == null) return;
                // The add and remove tasks are discarded, so their outcome is not awaited or
                // observed here.
                if (svc.Contains(game.Name)) _ = svc.RemoveByTitleAsync(game.Name);
                else _ = svc.AddIfNewAsync(new Models.WishlistGame
                {
                    Title = game.Name,
                    NormalizedTitle = Helpers.Pulse.PulseTitleKey.Normalize(game.Name),
                });
            }
            catch { }
        }

        // The detail panel's Pulse link.
        private void DetailPulseLink_Click(object sender, RoutedEventArgs e) => OpenPulseSheetFor(ResolveDetailPanelGame());

        /// <summary>
        /// Entry points for the games-card overflow's Pulse items.
        /// </summary>
        internal void OpenPulseSheetForGame(GameData game) => OpenPulseSheetFor(game);
        /// <summary>
        /// Internal wrapper so the games-card overflow can set up the same Pulse menu state as the
        /// context menu.
        /// </summary>
        internal void ApplyPulseMenuStateFor(ContextMenu menu, GameData game) => ApplyPulseMenuState(menu, game);

        /// <summary>
        /// Shows the Pulse submenu only when Pulse is on, and sets the wishlist item's header to add or
        /// remove for the given game.
        /// </summary>
        private void ApplyPulseMenuState(ContextMenu menu, GameData game)
        {
            if (menu == null) return;
            try
            {
                // The search covers nested submenus, so the Pulse submenu can sit at any depth.
                var pulseItem = FindMenuItemByTag(menu, "PulseSubmenu");
                if (pulseItem == null) return;

                // With the "feature.pulse" setting off, the submenu is collapsed and the wishlist
                // header is left untouched.
                bool pulseOn = Helpers.Pulse.PulseConfig.IsOn("feature.pulse");
                pulseItem.Visibility = pulseOn ? Visibility.Visible : Visibility.Collapsed;
                if (!pulseOn) return;

                var wishlistItem = FindMenuItemByTag(menu, "PulseWishlistItem");
                // Without a game there is nothing to look up, so the header keeps whatever text it
                // had.
                if (wishlistItem == null || game == null) return;

                bool onWishlist = false;
                try
                {
                    var svc = App.Services?.GetService<Services.Data.WishlistService>();
                    // A missing service or a failed lookup counts as not on the wishlist, so the
                    // header offers to add.
                    onWishlist = svc != null && svc.Contains(game.Name);
                }
                catch { }

                wishlistItem.Header = onWishlist
                    ? "★  " + TrPulse("REMOVE FROM WISHLIST")
                    : "☆  " + TrPulse("ADD TO WISHLIST");
            }
            catch { }
        }

        /// <summary>Finds a menu item by its Tag anywhere below the given items control.</summary>
        private static MenuItem FindMenuItemByTag(ItemsControl parent, string tag)
        {
            // Depth-first, in menu order: an item's own Tag is checked before its children, and
            // the first match wins. Separators and other non-MenuItem entries are skipped. Tags
            // compare ordinally, so case must match.
            if (parent == null) return null;
            foreach (object item in parent.Items)
            {
                if (item is not MenuItem menuItem) continue;
                if (menuItem.Tag is string itemTag && string.Equals(itemTag, tag, StringComparison.Ordinal)) return menuItem;
                var found = FindMenuItemByTag(menuItem, tag);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Opens a link in the Pulse browser. Returns false when the URL is empty or opening it failed.
        /// </summary>
        internal bool TryOpenLinkInPulseBrowser(string url)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url)) return false;
                // Opens the URL with an empty second argument. Any exception turns into false.
                OpenInPulseBrowser(url, "");
                return true;
            }
            catch { return false; }
        }

        // ---------------------------------------------------------------------
        // Pulse notifications
        // ---------------------------------------------------------------------

        public void ShowPulseFreeGamesNotice(int count)
        {
            try
            {
                // Each notice is gated by its own setting and needs a positive count. A count of 0
                // shows nothing, even with the setting on.
                if (!Services.Core.SettingsService.GetPulseNotifyFreeGames()) return;
                if (count <= 0) return;
                ShowPulseOffersNotice("freegames", string.Format(Tr("{0} new free games - claim them"), count));
            }
            catch { }
        }

        public void ShowPulseDealsNotice(int count)
        {
            try
            {
                if (!Services.Core.SettingsService.GetPulseNotifyDeals()) return;
                if (count <= 0) return;
                ShowPulseOffersNotice("deals", string.Format(Tr("{0} new deals for your library"), count));
            }
            catch { }
        }

        /// <summary>
        /// Stores the target so a click can jump to the matching Pulse section. Returns quietly if
        /// the notice elements are missing.
        /// </summary>
        private void ShowPulseOffersNotice(string target, string text)
        {
            try
            {
                if (PulseOffersNotification == null || PulseOffersNotificationText == null) return;
                _pulseOffersTarget = target;
                PulseOffersNotificationText.Text = text;
                PulseOffersNotification.Visibility = Visibility.Visible;
            }
            catch { }
        }

        /// <summary>
        /// Clears the target along with hiding, so a later click carries no stale section.
        /// </summary>
        public void HidePulseOffersNotice()
        {
            try
            {
                if (PulseOffersNotification != null) PulseOffersNotification.Visibility = Visibility.Collapsed;
                _pulseOffersTarget = string.Empty;
            }
            catch { }
        }

        private void PulseOffersNotification_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The target is copied before HidePulseOffersNotice clears the field.
                string target = _pulseOffersTarget;
                HidePulseOffersNotice();
                Pulse_Click(null, null);
                // With no target, the click only navigates to Pulse.
                if (string.IsNullOrEmpty(target)) return;

                // Once the page has loaded, jump to the section the notice was about.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        PulsePageContent?.ShowFrontPageFromOutside();
                        PulsePageContent?.AcknowledgeOfferNoticeFromOutside(target);
                        PulsePageContent?.SelectFilterFromOutside(target);
                        // Only "deals" and "freegames" get a focused container. Other targets
                        // still select their filter.
                        if (target == "deals") PulsePageContent?.FocusDealsContainer();
                        else if (target == "freegames") PulsePageContent?.FocusFreeGamesContainer();
                    }
                    catch { }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch { }
        }

        // ---------------------------------------------------------------------
        // Personal ratings
        // ---------------------------------------------------------------------

        /// <summary>
        /// Copies a game's personal rating to its twins, saves, updates the matching completed record
        /// and refreshes the detail panel when it shows the game.
        /// </summary>
        public void SyncRatingEverywhere(GameData ratedGame)
        {
            // Marshals to the UI thread with a synchronous Invoke, then re-enters itself there. A
            // null game does nothing.
            try
            {
                if (ratedGame == null) return;
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(new Action(() => SyncRatingEverywhere(ratedGame)));
                    return;
                }

                // Copies the rating to the game's twins in the collection before saving, so the
                // save includes them.
                Helpers.GameRatingMirror.ApplyToTwins(ratedGame.PersonalRating, ratedGame, ViewModel?.Games);
                SaveGamesAsync();
                // The completed-record update is fire-and-forget; its failures are logged inside
                // it.
                _ = SyncRatingToCompletedRecordAsync(ratedGame);
                // The detail panel is refreshed only when it shows this exact object, not just an
                // equal one.
                if (ReferenceEquals(CurrentDetailGame, ratedGame)) PopulateDetailMetadata(ratedGame);
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb("SyncRatingEverywhere (suppressed): " + ex.Message);
            }
        }

        private async Task SyncRatingToCompletedRecordAsync(GameData ratedGame)
        {
            try
            {
                var svc = App.Services?.GetService<Services.Completion.CompletedGameService>();
                if (svc == null) return;

                // The game's ID is used when present, otherwise its AppId.
                string sourceId = ratedGame.ID ?? ratedGame.AppId;
                var record = await svc.FindBySourceGameIdAsync(sourceId);
                if (record == null) return;

                double? newRating = Helpers.GameRatingMirror.ToCompletedRating(ratedGame.PersonalRating);
                // When the converted rating already matches, no update is written.
                if (record.Rating == newRating) return;

                record.Rating = newRating;
                await svc.UpdateAsync(record);
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb("SyncRatingToCompletedRecordAsync (suppressed): " + ex.Message);
            }
        }

        /// <summary>Applies a completed record's rating to the matching games in the collection.</summary>
        public void SyncRatingFromCompleted(CompletedGame record)
        {
            // Marshals to the UI thread like SyncRatingEverywhere. Both collections are saved only
            // when some game's rating actually changed.
            try
            {
                if (record == null) return;
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(new Action(() => SyncRatingFromCompleted(record)));
                    return;
                }

                // The record's rating is converted to the personal-rating string once, then
                // compared with each matching game.
                string rating = Helpers.GameRatingMirror.ToPersonalRating(record.Rating);
                bool changed = false;
                changed |= ApplyRatingFromCompletedToCollection(ViewModel?.Games, record, rating);
                if (changed)
                {
                    SaveGamesAsync();
                    SaveHistoricalGamesAsync();
                    if (CurrentDetailGame != null && IsSourceGameMatch(CurrentDetailGame, record))
                        PopulateDetailMetadata(CurrentDetailGame);
                }
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb("SyncRatingFromCompleted (suppressed): " + ex.Message);
            }
        }

        private static bool ApplyRatingFromCompletedToCollection(ObservableCollection<GameData> collection, CompletedGame record, string rating)
        {
            // A null PersonalRating compares as empty, so converting to an empty rating does not
            // count as a change.
            if (collection == null) return false;
            bool changed = false;
            foreach (var game in collection)
            {
                if (game == null || !IsSourceGameMatch(game, record)) continue;
                if (!string.Equals(game.PersonalRating ?? string.Empty, rating, StringComparison.Ordinal))
                {
                    game.PersonalRating = rating;
                    changed = true;
                }
            }
            return changed;
        }

        // Matches on the source game id when the record has one, otherwise on the title.
        private static bool IsSourceGameMatch(GameData g, CompletedGame record)
        {
            // A source id matches either the ID or the AppId, ignoring case. The title is used
            // only when the record has no source id. With neither, nothing matches.
            if (!string.IsNullOrEmpty(record.SourceGameId))
            {
                return string.Equals(g.ID, record.SourceGameId, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(g.AppId, record.SourceGameId, StringComparison.OrdinalIgnoreCase);
            }
            return !string.IsNullOrEmpty(record.GameTitle)
                && string.Equals(g.Name, record.GameTitle, StringComparison.OrdinalIgnoreCase);
        }

        private void PcGamesRateGame_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The game comes from the context-menu resolver, not from the sender. Only a
                // dialog that returns true triggers the sync.
                var game = ResolveContextMenuGame();
                if (game == null) return;
                var dialog = new Views.Dialogs.HistoryRatingDialog(game) { Owner = this };
                if (dialog.ShowDialog() == true) SyncRatingEverywhere(game);
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb("PcGamesRateGame_Click (suppressed): " + ex.Message);
            }
        }

        // Maps a horizontal position on the star strip to a rating from 1 to 10.
        private int RatingValueFromStripX(double x)
        {
            // Uses the strip's rendered width, or a fixed total width when it has not been laid
            // out yet. The position is clamped to the strip, so a negative x gives 1.
            double width = DetailRatingStarStripPanel?.ActualWidth ?? 0d;
            if (width <= 0d) width = RatingStarStripTotalWidth;
            double fraction = Math.Clamp(x / width, 0d, 1d);
            // Each tenth of the width is one star. For example, width 200 and x 45 give 0.225,
            // which floors to 2, plus 1 is 3. The right edge gives 11, which is clamped to 10.
            int value = (int)Math.Floor(fraction * 10d) + 1;
            return Math.Clamp(value, 1, 10);
        }

        private void DetailRatingRow_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                if (CurrentDetailGame == null || DetailRatingStarStripPanel == null) return;
                var point = e.GetPosition(DetailRatingStarStripPanel);
                int value = RatingValueFromStripX(point.X);
                // true draws a hover preview. The saved rating does not change.
                SetRatingStars(value, true);
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb("DetailRatingRow_MouseMove (suppressed): " + ex.Message);
            }
        }

        private void DetailRatingRow_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                // Restores the stored rating, or 0 stars when no view model is available.
                SetRatingStars(ViewModel?.DetailYourRatingValue ?? 0, false);
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb("DetailRatingRow_MouseLeave (suppressed): " + ex.Message);
            }
        }

        // Handled events included, so clicks on the stars still reach the row.
        private void HookDetailRatingRowClick()
        {
            // Passing true for handledEventsToo makes the row still get clicks that the star
            // elements already marked handled.
            DetailRatingRowBorder?.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(DetailRatingRow_Click), true);
        }

        private void HookDetailRatingStarTooltips()
        {
            var fills = new TextBlock[]
            {
                DetailRatingStar1Fill, DetailRatingStar2Fill, DetailRatingStar3Fill, DetailRatingStar4Fill, DetailRatingStar5Fill,
                DetailRatingStar6Fill, DetailRatingStar7Fill, DetailRatingStar8Fill, DetailRatingStar9Fill, DetailRatingStar10Fill,
            };
            for (int i = 0; i < fills.Length; i++)
            {
                // Cells whose fill is not inside a Grid get no tooltip.
                if (fills[i]?.Parent is not Grid cell) continue;
                int value = i + 1;
                // A Transparent background makes the whole cell hit-testable, so hovering anywhere
                // in it shows the tooltip.
                cell.Background = System.Windows.Media.Brushes.Transparent;
                cell.ToolTip = string.Format(Helpers.Localization.LocalizationManager.Tr("Rate this game {0}/10"), value);
            }
        }

        private void DetailRatingRow_Click(object sender, MouseButtonEventArgs e)
        {
            // Marked handled first, so the click stops here even if the rest fails.
            e.Handled = true;
            try
            {
                var game = CurrentDetailGame;
                if (game == null || DetailRatingStarStripPanel == null) return;
                var point = e.GetPosition(DetailRatingStarStripPanel);
                int value = RatingValueFromStripX(point.X);
                // The rating is stored as an invariant-culture string, for example "7".
                game.PersonalRating = value.ToString(CultureInfo.InvariantCulture);
                SyncRatingEverywhere(game);
                SetRatingStars(value, false);
                // The economy hook runs after the rating has been synced and the stars redrawn.
                Services.Economy.EconomyHooks.GameRated(game);
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb("DetailRatingRow_Click (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// Event adapters that route ratings from the completed list and the history view into the
        /// matching sync method.
        /// </summary>
        private void OnCompletedGameRated(object sender, CompletedGame record) => SyncRatingFromCompleted(record);
        private void OnHistoryGameRated(object sender, GameData game) => SyncRatingEverywhere(game);

        /// <summary>
        /// True once the library refresh has been stopped (or was never started). Refresh paths that
        /// keep running after the window closes check this instead of touching the closed UI.
        /// </summary>
        internal bool IsLibraryRefreshStopped
        {
            get
            {
                try
                {
                    // The token source may be replaced from another thread, so it is read with
                    // Volatile.Read. A missing or cancelled token means stopped. A failure while
                    // reading reports "not stopped".
                    var cts = System.Threading.Volatile.Read(ref _libraryRefreshCts);
                    return cts == null || cts.IsCancellationRequested;
                }
                catch { return false; }
            }
        }
    }
}
