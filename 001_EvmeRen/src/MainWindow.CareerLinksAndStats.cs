/*
 * Links the user's game-platform accounts from the Career page, imports one platform's library,
 * keeps the career statistics loaded and saved, and runs first-run page tours. Each window-based
 * link method follows the same path. It returns early when the account is already linked, unless
 * another account is being added. It then passes a sign-in gate, opens a login window without
 * blocking, and waits on a TaskCompletionSource that the window's Closed handler completes.
 * Credentials are stored on AuthViewModel and sent to the server on a best-effort basis. The
 * statistics code must load first, then subscribe to changes and launch events, and only then
 * raise the launch total, so that the raised value goes through the save handler.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ValveKeyValue;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Platform;
using Microsoft.Data.Sqlite;
using Microsoft.Toolkit.Uwp.Notifications;
using EvmeRen.Services.Social;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Epic;
using EvmeRen.Services.Platform.Steam;
using EvmeRen.Services.Overlay;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;
using EvmeRen.Services.Data;
using EvmeRen.Services.Security;
using EvmeRen.Services.Career;
using EvmeRen.Services.GameAdding;
using EvmeRen.Views.Dialogs;
using EvmeRen.Views.Windows;
using EvmeRen.Controls;
using EvmeRen.Controls.Onboarding;
using EvmeRen.Models;
using EvmeRen.Models.Playtime;
using EvmeRen.ViewModels;
using WpfAp = System.Windows.Application;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfGrid = System.Windows.Controls.Grid;
using WpfButton = System.Windows.Controls.Button;
using WpfClipboard = System.Windows.Clipboard;
using WpfPoint = System.Windows.Point;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfUserControl = System.Windows.Controls.UserControl;
using WpfWindow = System.Windows.Window;

namespace EvmeRen;

public partial class MainWindow : Window
{
    /// <summary>
    /// Resolves to true only once Steam is linked, or immediately when it is already linked and
    /// addAnother is false. The login window is shown without blocking, so the await finishes only
    /// when that window closes. The Closed handler catches its own errors and turns them into
    /// false, with no notification.
    /// </summary>
    private async Task<bool> LinkSteamFromCareerAsync(bool addAnother = false)
    {
        if (!addAnother && AuthViewModel.IsSteamAuthenticated && AuthViewModel.SteamCredentials != null)
            return true;
        // A refused gate returns false before any window opens or any flag is cleared.
        if (!PlatformSignInGate.TryStartSignIn("steam", "Steam", this)) return false;
        // Re-adding Steam must always show the bridge: clear the stale game flag
        // so Career's gate re-opens instead of short-circuiting as already added.
        if (addAnother)
            AuthViewModel.ClearGamesAdded("Steam");
        try
        {
            // Turns the window's Closed event into an awaitable result. TrySetResult makes a
            // second completion harmless.
            var tcs = new TaskCompletionSource<bool>();
            var win = new SteamLoginWindow(addAnother) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            win.Closed += async (s, args) =>
            {
                try
                {
                    // A null SteamId means the window closed without a completed sign-in, so the
                    // link fails and nothing is stored.
                    if (win.SteamId == null)
                    {
                        tcs.TrySetResult(false);
                        return;
                    }
                    // These two writes happen before any network call, so they stay in place even
                    // if a later step throws and the result becomes false.
                    ViewModel.Steam64Id = win.SteamId;
                    SettingsService.SaveSteam64IdToSettings(win.SteamId);
                    var playerData = await _steamManager.FetchSteamPlayerSummaryAsync(win.SteamId);
                    // Raw, trimmed live values for the post-link heal. The resolved
                    // locals below fall back to the cache, so an avatar-only refresh
                    // wears a stale name; only overwrite when Steam actually supplied one.
                    var fetchedName = playerData?.ProfileName?.Trim() ?? "";
                    var fetchedAvatar = playerData?.AvatarUrl?.Trim() ?? "";
                    // Example: the fetch returns an empty name and the avatar "a.jpg". haveLive is
                    // false, the cache is not seeded, the name comes from the cache (or "" if
                    // none), and the avatar is the fetched "a.jpg".
                    var haveLive = !string.IsNullOrWhiteSpace(fetchedName);
                    if (haveLive)
                        SteamAccountNameCache.SeedFetched(win.SteamId, fetchedName, fetchedAvatar);
                    var steamName = haveLive ? fetchedName : (SteamAccountNameCache.TryGet(win.SteamId) ?? "");
                    var steamAvatar = string.IsNullOrWhiteSpace(fetchedAvatar) ? (SteamAccountNameCache.TryGetAvatar(win.SteamId) ?? "") : fetchedAvatar;
                    // The country and member-since fields fall back to "" when the summary fetch
                    // returned null.
                    AuthViewModel.SteamCredentials = new PlatformCredentials
                    {
                        Platform = "Steam",
                        UserId = win.SteamId,  // Use win.SteamId directly (already extracted from OpenID)
                        ProfileName = steamName,
                        AvatarUrl = steamAvatar,
                        CountryCode = playerData?.CountryCode ?? "",
                        CountryFlagUrl = playerData?.CountryFlagUrl ?? "",
                        MemberSince = playerData?.MemberSince ?? ""
                    };
                    AuthViewModel.IsSteamAuthenticated = true;

                    // Credentials are persisted before the heal and the server link, so a failure
                    // in those steps cannot lose the local link.
                    PlatformCredentialStore.Save(AuthViewModel);
                    // Bind the freshly opened library to this account BEFORE anything
                    // reads the owned-titles cache, so a re-link heals the stale
                    // ownership set instead of resurrecting it for the new SteamId.
                    if (haveLive)
                        HealSteamGamesForAccount(win.SteamId, fetchedName, fetchedAvatar);
                    WarmSteamAccountNames();

                    // Server link (passes the OpenID callback)
                    var client = ResolvePlatformLinkClient();
                    // The server link needs both a client and the OpenID query captured by the
                    // window. Server errors are ignored, so they never fail the local link.
                    if (client != null && !string.IsNullOrWhiteSpace(win.OpenIdQuery))
                    {
                        try { await client.LinkSteamAsync(win.OpenIdQuery); } catch { }
                    }

                    // The privacy check is the only part that can undo the link.
                    if (!await SteamPrivacyGate.EnsurePublicAsync(this, win.SteamId))
                    {
                        // Undoes the local link and persists the cleared state. Steam64Id in the
                        // view model and settings is left as set above.
                        AuthViewModel.IsSteamAuthenticated = false;
                        AuthViewModel.SteamCredentials = null;
                        PlatformCredentialStore.Save(AuthViewModel);
                        tcs.TrySetResult(false);
                        return;
                    }

                    tcs.TrySetResult(true);
                }
                catch
                {
                    tcs.TrySetResult(false);
                }
            };
            win.Show();
            return await tcs.Task;
        }
        catch (Exception ex)
        {
            ShowNotificationText(string.Format(LocalizationManager.Tr("Error linking Steam: {0}."), FriendlyError.For(ex)));
            return false;
        }
    }

    /// <summary>
    /// Same flow as the Steam link, but success needs both AuthSuccess and a non-empty access
    /// token. This method does not call PlatformCredentialStore.Save.
    /// </summary>
    private async Task<bool> LinkEpicFromCareerAsync(bool addAnother = false)
    {
        if (!addAnother && AuthViewModel.IsEpicAuthenticated && AuthViewModel.EpicCredentials != null)
            return true;
        if (!PlatformSignInGate.TryStartSignIn("epic", "Epic Games", this)) return false;
        // Re-adding Epic must always show the bridge: clear the stale game flag
        // so Career's gate re-opens instead of short-circuiting as already added.
        if (addAnother)
            AuthViewModel.ClearGamesAdded("Epic");
        try
        {
            var tcs = new TaskCompletionSource<bool>();
            var win = new EpicLoginWindow(addAnother) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            win.Closed += async (s, args) =>
            {
                try
                {
                    // Closing the window without a completed sign-in, or with no token, gives
                    // false and leaves the existing Epic credentials unchanged.
                    if (!win.AuthSuccess || string.IsNullOrEmpty(win.AccessToken))
                    {
                        tcs.TrySetResult(false);
                        return;
                    }

                    AuthViewModel.EpicCredentials = new PlatformCredentials
                    {
                        Platform = "Epic",
                        AccessToken = win.AccessToken,
                        RefreshToken = win.RefreshToken ?? "",
                        AccountId = win.AccountId ?? "",
                        ProfileName = win.EpicDisplayName ?? "",
                        CountryCode = win.EpicCountryCode ?? "",
                        CountryFlagUrl = win.EpicCountryFlagUrl ?? ""
                    };
                    AuthViewModel.IsEpicAuthenticated = true;

                    var client = ResolvePlatformLinkClient();
                    // The server link is skipped when no AccountId came back. Its errors are
                    // ignored.
                    if (client != null && !string.IsNullOrEmpty(win.AccountId))
                    {
                        try { await client.LinkEpicAsync(win.AccountId, win.AccessToken, win.RefreshToken ?? ""); } catch { }
                    }

                    tcs.TrySetResult(true);
                }
                catch
                {
                    tcs.TrySetResult(false);
                }
            };
            win.Show();
            return await tcs.Task;
        }
        catch (Exception ex)
        {
            ShowNotificationText(string.Format(LocalizationManager.Tr("Error linking Epic Games: {0}."), FriendlyError.For(ex)));
            return false;
        }
    }

    /// <summary>
    /// Same flow as the Epic link, except that the credentials are persisted right after
    /// authentication succeeds.
    /// </summary>
    private async Task<bool> LinkEaFromCareerAsync(bool addAnother = false)
    {
        if (!addAnother && AuthViewModel.IsEaAuthenticated && AuthViewModel.EaCredentials != null)
            return true;
        if (!PlatformSignInGate.TryStartSignIn("ea", "EA", this)) return false;
        if (addAnother)
            AuthViewModel.ClearGamesAdded("EA");
        try
        {
            var tcs = new TaskCompletionSource<bool>();
            // _clearEaSession is a one-shot request. For example, if it is true and addAnother is
            // false, this window clears the session and the flag resets. The next call clears only
            // if addAnother is true.
            bool clearSession = _clearEaSession || addAnother;
            _clearEaSession = false;
            var win = new EaLoginWindow(clearSession) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            win.Closed += async (s, args) =>
            {
                try
                {
                    if (!win.AuthSuccess || string.IsNullOrEmpty(win.AccessToken))
                    {
                        tcs.TrySetResult(false);
                        return;
                    }

                    // The EA user id fills both UserId and AccountId.
                    AuthViewModel.EaCredentials = new PlatformCredentials
                    {
                        Platform = "EA",
                        AccessToken = win.AccessToken,
                        RefreshToken = win.RefreshToken ?? "",
                        UserId = win.UserId ?? "",
                        AccountId = win.UserId ?? "",
                        PersonaId = win.PersonaId ?? "",
                        ProfileName = win.EaDisplayName ?? "",
                        CountryCode = win.EaCountryCode ?? "",
                        CountryFlagUrl = win.EaCountryFlagUrl ?? ""
                    };
                    AuthViewModel.IsEaAuthenticated = true;

                    // Persist the session so it survives restarts.
                    PlatformCredentialStore.Save(AuthViewModel);

                    var client = ResolvePlatformLinkClient();
                    // The server link is skipped without a user id. Its errors are ignored.
                    if (client != null && !string.IsNullOrEmpty(win.UserId))
                    {
                        try { await client.LinkEaAsync(win.UserId, win.AccessToken, refreshToken: win.RefreshToken); } catch { }
                    }

                    tcs.TrySetResult(true);
                }
                catch
                {
                    tcs.TrySetResult(false);
                }
            };
            win.Show();
            return await tcs.Task;
        }
        catch (Exception ex)
        {
            ShowNotificationText(string.Format(LocalizationManager.Tr("Error linking EA: {0}."), FriendlyError.For(ex)));
            return false;
        }
    }

    /// <summary>
    /// Success depends on an authorization code rather than a token. The code and state go only to
    /// the server. Locally, only the BattleTag is kept as the profile name.
    /// </summary>
    private async Task<bool> LinkBattlenetFromCareerAsync(bool addAnother = false)
    {
        if (!addAnother && AuthViewModel.IsBattlenetAuthenticated && AuthViewModel.BattlenetCredentials != null)
            return true;
        if (!PlatformSignInGate.TryStartSignIn("battlenet", "Battle.net", this)) return false;
        // Re-adding Battle.net must always show the bridge: clear the stale game
        // flag so Career's gate re-opens instead of short-circuiting as already added.
        if (addAnother)
            AuthViewModel.ClearGamesAdded("Battlenet");
        try
        {
            var tcs = new TaskCompletionSource<bool>();
            var win = new BattleNetLoginWindow(addAnother) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            win.Closed += async (s, args) =>
            {
                try
                {
                    if (!win.AuthSuccess || string.IsNullOrEmpty(win.Code))
                    {
                        tcs.TrySetResult(false);
                        return;
                    }

                    AuthViewModel.BattlenetCredentials = new PlatformCredentials
                    {
                        Platform = "Battlenet",
                        ProfileName = win.BattleTag ?? string.Empty
                    };
                    AuthViewModel.IsBattlenetAuthenticated = true;

                    PlatformCredentialStore.Save(AuthViewModel);

                    var client = ResolvePlatformLinkClient();
                    // Unlike the other platforms, the server link here runs whenever a client
                    // exists, with no account-id check. Its errors are ignored.
                    if (client != null)
                    {
                        try { await client.LinkBattlenetAsync(win.Code, win.State ?? ""); } catch { }
                    }

                    tcs.TrySetResult(true);
                }
                catch
                {
                    tcs.TrySetResult(false);
                }
            };
            win.Show();
            return await tcs.Task;
        }
        catch (Exception ex)
        {
            ShowNotificationText(string.Format(LocalizationManager.Tr("Error linking Battle.net: {0}."), FriendlyError.For(ex)));
            return false;
        }
    }

    /// <summary>
    /// Success requires an XSTS token. These credentials are not persisted by this method.
    /// </summary>
    private async Task<bool> LinkXboxFromCareerAsync(bool addAnother = false)
    {
        if (!addAnother && AuthViewModel.IsXboxAuthenticated && AuthViewModel.XboxCredentials != null)
            return true;
        if (!PlatformSignInGate.TryStartSignIn("xbox", "Xbox", this)) return false;
        if (addAnother)
            AuthViewModel.ClearGamesAdded("Xbox");
        try
        {
            var tcs = new TaskCompletionSource<bool>();
            var win = new XboxLoginWindow(addAnother) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            win.Closed += async (s, args) =>
            {
                try
                {
                    if (!win.AuthSuccess || string.IsNullOrEmpty(win.XstsToken))
                    {
                        tcs.TrySetResult(false);
                        return;
                    }

                    // MemberSince holds the gamerscore formatted with group separators under the
                    // current culture. For example, 12345 becomes "12,345" under en-US.
                    AuthViewModel.XboxCredentials = new PlatformCredentials
                    {
                        Platform = "Xbox",
                        AccessToken = win.AccessToken ?? "",
                        RefreshToken = win.RefreshToken ?? "",
                        UserId = win.Xuid ?? "",
                        AccountId = win.Xuid ?? "",
                        ProfileName = win.Gamertag ?? "",
                        MemberSince = win.Gamerscore.ToString("N0"),
                        XblUserHash = win.XblUserHash ?? "",
                        XstsToken = win.XstsToken ?? ""
                    };
                    AuthViewModel.IsXboxAuthenticated = true;

                    var client = ResolvePlatformLinkClient();
                    // The server link is skipped without an Xuid. Missing tokens are sent as "".
                    if (client != null && !string.IsNullOrEmpty(win.Xuid))
                    {
                        try { await client.LinkXboxAsync(win.Xuid, win.RefreshToken ?? "", win.XstsToken ?? "", win.XblUserHash ?? ""); } catch { }
                    }

                    tcs.TrySetResult(true);
                }
                catch
                {
                    tcs.TrySetResult(false);
                }
            };
            win.Show();
            return await tcs.Task;
        }
        catch (Exception ex)
        {
            ShowNotificationText(string.Format(LocalizationManager.Tr("Error linking Xbox: {0}."), FriendlyError.For(ex)));
            return false;
        }
    }

    /// <summary>
    /// Opens no login window and has no add-another mode. It links based on the local library cache
    /// and the installed titles, which are read on the thread pool to keep the UI responsive.
    /// </summary>
    private async Task<bool> LinkValdemexFromCareerAsync()
    {
        if (AuthViewModel.IsValdemexAuthenticated && AuthViewModel.ValdemexCredentials != null)
            return true;
        if (!PlatformSignInGate.TryStartSignIn("valdemex", "Valdemex", this)) return false;
        try
        {
            var owned = await Task.Run(() => ValdemexLibraryCacheReader.GetOwnedGames());
            var installed = await Task.Run(() => ValdemexHelper.GetInstalledGames());
            int ownedCount = owned?.Count ?? 0;
            int installedCount = installed?.Count ?? 0;
            // Prefer the verified owned titles; fall back to the installed ones.
            int reportedCount = ownedCount > 0 ? ownedCount : installedCount;
            if (ownedCount == 0 && installedCount == 0)
            {
                ShowNotificationText(LocalizationManager.Tr("Valdemex_SignInToConnectApp"));
                return false;
            }

            // Keep a full connector ticket (Ticket/UserId/SessionId) from a prior
            // Connect instead of clobbering it here.
            var existingVallaraCreds = AuthViewModel.ValdemexCredentials;
            // Only a non-blank Ticket counts as a full credential. Without one, a minimal record
            // is written that keeps any earlier profile name, or uses "Valdemex" when that name is
            // blank.
            bool hasRealVallaraCredential = existingVallaraCreds != null
                && !string.IsNullOrWhiteSpace(existingVallaraCreds.Ticket);
            if (!hasRealVallaraCredential)
            {
                AuthViewModel.ValdemexCredentials = new PlatformCredentials
                {
                    Platform = "Valdemex",
                    ProfileName = string.IsNullOrWhiteSpace(existingVallaraCreds?.ProfileName) ? "Valdemex" : existingVallaraCreds!.ProfileName
                };
            }
            AuthViewModel.IsValdemexAuthenticated = true;

            PlatformCredentialStore.Save(AuthViewModel);

            var client = ResolvePlatformLinkClient();
            if (client != null)
            {
                try
                {
                    var vallaraCreds = AuthViewModel.ValdemexCredentials;
                    // The ticket fields may be null when no connector ticket exists. The returned
                    // flag decides whether the connection is tracked. Errors here are ignored, and
                    // the method still returns true.
                    bool linked = await client.LinkValdemexAsync(reportedCount,
                        vallaraCreds?.Ticket, vallaraCreds?.SessionId, vallaraCreds?.UserId, vallaraCreds?.AccountId,
                        vallaraCreds?.RememberMeTicket, vallaraCreds?.TicketExpiryUtc);
                    await TrackPlatformConnectedIfLinkedAsync("Valdemex", linked);
                }
                catch { }
            }

            return true;
        }
        catch (Exception ex)
        {
            ShowNotificationText(string.Format(LocalizationManager.Tr("Error linking Valdemex: {0}."), FriendlyError.For(ex)));
            return false;
        }
    }

    /// <summary>
    /// Opens no login window. It checks the local install first and explains each failure in a
    /// message box before returning false.
    /// </summary>
    private async Task<bool> LinkRiotFromCareerAsync()
    {
        if (AuthViewModel.IsRiotAuthenticated && AuthViewModel.RiotCredentials != null) return true;
        if (!PlatformSignInGate.TryStartSignIn("riot", "Riot Games", this)) return false;

        try
        {
            var clientInstalled = await Task.Run(() => Services.Platform.Riot.RiotLocalLibraryReader.IsRiotClientInstalled());
            var installed = await Task.Run(() => Services.Platform.Riot.RiotLocalLibraryReader.GetGames());
            var installedCount = installed?.Count ?? 0;

            if (!clientInstalled)
            {
                var choice = DarkMessageBox.Show(
                    LocalizationManager.Tr("The Riot Client was not found on this PC. Install the Riot Client and at least one Riot game, then connect again."),
                    LocalizationManager.Tr("RIOT GAMES"),
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.None,
                    owner: this,
                    yesButtonText: "DOWNLOAD RIOT CLIENT");
                // Even after the download page opens, the result is false, so the user has to
                // connect again once the install is done.
                if (choice == MessageBoxResult.OK)
                    AppLinkRouter.Open("https://www.riotgames.com/en/download");
                return false;
            }

            // An installed client with no Riot games is also treated as a failed link.
            if (installedCount == 0)
            {
                DarkMessageBox.Show(
                    LocalizationManager.Tr("The Riot Client is installed, but no Riot games were found on this PC. Install a Riot game, then connect again."),
                    LocalizationManager.Tr("RIOT GAMES"),
                    MessageBoxButton.OK,
                    MessageBoxImage.None,
                    owner: this);
                return false;
            }

            // ConfigureAwait(true) keeps the rest of this method on the UI thread, which the
            // credential and button updates below need.
            var riotAccount = await Services.Platform.Riot.RiotAccountIdentity.ResolveAsync().ConfigureAwait(true);

            AuthViewModel.RiotCredentials = new PlatformCredentials
            {
                Platform = "Riot",
                ProfileName = Services.Platform.Riot.RiotAccountIdentity.ResolveDisplayName(),
                CountryCode = riotAccount.CountryCode ?? "",
                MemberSince = riotAccount.MemberSince ?? ""
            };
            AuthViewModel.IsRiotAuthenticated = true;
            PlatformCredentialStore.Save(AuthViewModel);

            // These UI refreshes are best-effort. A failure in them does not turn a saved link
            // into false.
            try { MarkLoginButtonAsAuthenticated(ConnectRiotButton, ConnectRiotButtonBorder, LocalizationManager.Tr("RIOT GAMES CONNECTED")); } catch { }
            try { RebuildPlatformFilterToggles(); } catch { }
            return true;
        }
        catch (Exception ex)
        {
            ShowNotificationText(string.Format(LocalizationManager.Tr("Error linking Riot Games: {0}."), FriendlyError.For(ex)));
            return false;
        }
    }

    // Imports the given platform's library and lands on the Results view.
    public async Task ImportPlatformLibraryFromCareerAsync(string providerKey)
    {
        // The key is trimmed and lower-cased, so " Steam " selects the "steam" case.
        if (string.IsNullOrWhiteSpace(providerKey)) return;
        var key = providerKey.Trim().ToLowerInvariant();

        IPlatformGameProvider? provider = null;
        string platformName = "";

        // Each case picks a provider only when the platform is authenticated, its games are not
        // yet marked as added, and credentials exist. Any other case, including an unknown key,
        // leaves provider null and the method returns silently.
        switch (key)
        {
            case "steam":
                if (AuthViewModel.IsSteamAuthenticated && !AuthViewModel.SteamGamesAdded && AuthViewModel.SteamCredentials != null)
                {
                    provider = new SteamGameProvider(this, AuthViewModel.SteamCredentials);
                    platformName = "Steam";
                }
                break;
            case "epic":
                if (AuthViewModel.IsEpicAuthenticated && !AuthViewModel.EpicGamesAdded && AuthViewModel.EpicCredentials != null)
                {
                    provider = new EpicGameProvider(this, AuthViewModel.EpicCredentials);
                    platformName = "Epic";
                }
                break;
            case "gog":
                if (AuthViewModel.IsGogAuthenticated && !AuthViewModel.GogGamesAdded && AuthViewModel.GogCredentials != null)
                {
                    provider = new GogGameProvider(this, AuthViewModel.GogCredentials);
                    platformName = "GOG";
                }
                break;
            case "xbox":
                if (AuthViewModel.IsXboxAuthenticated && !AuthViewModel.XboxGamesAdded && AuthViewModel.XboxCredentials != null)
                {
                    provider = new XboxGameProvider(this, AuthViewModel.XboxCredentials);
                    platformName = "Xbox";
                }
                break;
            case "ea":
                if (AuthViewModel.IsEaAuthenticated && !AuthViewModel.EaGamesAdded && AuthViewModel.EaCredentials != null)
                {
                    provider = new EaGameProvider(this, AuthViewModel.EaCredentials);
                    platformName = "EA";
                }
                break;
            case "itch":
                if (AuthViewModel.IsItchAuthenticated && !AuthViewModel.ItchGamesAdded && AuthViewModel.ItchCredentials != null)
                {
                    provider = new ItchGameProvider(this, AuthViewModel.ItchCredentials);
                    platformName = "Itch";
                }
                break;
            case "valdemex":
                if (AuthViewModel.IsValdemexAuthenticated && !AuthViewModel.ValdemexGamesAdded && AuthViewModel.ValdemexCredentials != null)
                {
                    provider = new ValdemexGameProvider(this, AuthViewModel.ValdemexCredentials);
                    platformName = "Valdemex";
                }
                break;
            case "battlenet":
                if (AuthViewModel.IsBattlenetAuthenticated && !AuthViewModel.BattlenetGamesAdded && AuthViewModel.BattlenetCredentials != null)
                {
                    provider = new BattlenetGameProvider(this, AuthViewModel.BattlenetCredentials);
                    platformName = "Battlenet";
                }
                break;
            case "riot":
                if (AuthViewModel.IsRiotAuthenticated && !AuthViewModel.RiotGamesAdded && AuthViewModel.RiotCredentials != null)
                {
                    provider = new RiotGameProvider(this, AuthViewModel.RiotCredentials);
                    platformName = "Riot";
                }
                break;
            case "psn":
                if (AuthViewModel.IsPsnAuthenticated && !AuthViewModel.PsnGamesAdded && AuthViewModel.PsnCredentials != null)
                {
                    provider = new PsnGameProvider(this, AuthViewModel.PsnCredentials);
                    platformName = "PSN";
                }
                break;
        }

        if (provider == null) return;

        try
        {
            // The steps run in order: prepare the view, run the import off the UI thread, mark the
            // platform as added, and then do the follow-ups. The added flag is set only if
            // RunAsync finished without throwing. Any exception skips the remaining steps and
            // shows a notification.
            GameAddingInitiated = true;
            SettingsService.SaveDefaultWindowToSettings("PCGAMES");
            ViewModel.CurrentDisplayMode = "SplitDetail";
            // Nothing here cancels this source. Its token only satisfies RunAsync's signature.
            using var cts = new CancellationTokenSource();
            var orchestrator = new EvmeRen.Services.GameAdding.GameAddingOrchestrator(this);
            // Holding back the results window lets the bookkeeping below finish before
            // ShowResultsWithCustomGamesAsync displays them.
            orchestrator.DeferResultsWindow = true;
            var providers = new List<IPlatformGameProvider> { provider };
            BeginLocalGamePreparation();
            await Task.Run(() => orchestrator.RunAsync(providers, cts.Token));
            AuthViewModel.MarkGamesAdded(platformName);
            // Duplicate reconciliation and the inventory refresh are best-effort. Their failures
            // do not stop the results from showing.
            try { await ReconcileLibraryDuplicatesAsync(); } catch { }

            // Republish the offline inventory now that the import added new entries.
            try { await System.Threading.Tasks.Task.Run(() =>
                      EvmeRen.Services.Core.OfflineInventorySync
                             .RefreshWithRetryAsync(System.Threading.CancellationToken.None)); }
            catch { }

            ReportLeaderboardDataAfterLink(new[] { platformName });

            // Show the results for the selected games.
            await orchestrator.ShowResultsWithCustomGamesAsync(null);
            await OfferLocalGamesAfterStoreLinkAsync(new[] { platformName });

            // Receives the same one-provider list that was imported.
            await EvaluateSteamProfileVisibilityAsync(providers);
        }
        catch (Exception ex)
        {
            ShowNotificationText(string.Format(LocalizationManager.Tr("Error importing {0} library: {1}"), PlatformDisplayNameConverter.ToDisplayName(platformName), FriendlyError.For(ex)));
        }
    }

    /// <summary>
    /// Loads the stored stats into the existing CareerStats object, then hooks persistence, then
    /// heals the launch total. A load error is ignored and the object keeps whatever values it had.
    /// Property changes made while loading reach no save handler, because the hook comes
    /// afterwards.
    /// </summary>
    internal async Task LoadAndHookCareerStatsAsync()
    {
        try
        {
            await SettingsService.LoadCareerStatsAsync(ViewModel.CareerStats, EvmeRen.Services.Career.CareerStatsService.CareerStatsFilePath, EncryptionService.DecryptString);
        }
        catch { }
        HookCareerStatsPersistence();
        await HealLaunchedTotalFromPlaytimeStoreAsync();
    }

    /// <summary>
    /// Raises CareerStats.GamesLaunched to at least the launch count recorded
    /// in the playtime store. Higher-or-equal only, never destructive.
    /// </summary>
    private async Task HealLaunchedTotalFromPlaytimeStoreAsync()
    {
        try
        {
            // Returns quietly when the playtime service is not registered.
            var playtime = App.Services?.GetService<EvmeRen.Services.Career.GamePlaytimeService>();
            if (playtime == null) return;
            await playtime.LoadAsync();
            long tracked = 0;
            // Example: records with launch counts 3, 0 and 5 give tracked = 8. A stored total of 6
            // is raised to 8, and a total of 10 stays as it is.
            foreach (var record in playtime.GetAllRecords())
                if (record != null && record.LaunchCount > 0) tracked += record.LaunchCount;
            // A sum above int.MaxValue is skipped rather than truncated by the cast below.
            if (tracked <= 0 || tracked > int.MaxValue) return;

            // The comparison and the write run on the UI thread, where the bound CareerStats is
            // changed. A raised value then reaches the save handler through PropertyChanged.
            await Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    var stats = ViewModel?.CareerStats;
                    if (stats == null) return;
                    if (stats.GamesLaunched < tracked) stats.GamesLaunched = (int)tracked;
                }
                catch { }
            });
        }
        catch { }
    }

    /// <summary>
    /// The flag stops a second subscription, which would count each launch twice and request
    /// duplicate saves. It is set only once stats exist, so a call made while stats are null can
    /// try again later.
    /// </summary>
    private void HookCareerStatsPersistence()
    {
        try
        {
            if (_careerStatsPersistenceHooked) return;
            var stats = ViewModel?.CareerStats;
            if (stats == null) return;
            _careerStatsPersistenceHooked = true;
            stats.PropertyChanged += OnCareerStatsChangedPersist;
            // Count each recorded launch toward the persisted "Launched" total.
            EvmeRen.Services.Career.GameLaunchRecorder.LaunchRecorded += OnGameLaunchRecorded;
        }
        catch { }
    }

    /// <summary>
    /// The launch event may be raised on any thread, so the increment is posted to the dispatcher
    /// without waiting. The increment itself then triggers a save through
    /// OnCareerStatsChangedPersist.
    /// </summary>
    private void OnGameLaunchRecorded(string gameId, string title, string platform)
    {
        try
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                // Errors in the increment are swallowed, so a failure drops that one launch from
                // the count rather than breaking the dispatcher.
                try { ViewModel.CareerStats.GamesLaunched++; } catch { }
            });
        }
        catch { }
    }

    /// <summary>
    /// A null property name, meaning that all properties changed, is not in the no-save set, so it
    /// always requests a save.
    /// </summary>
    private void OnCareerStatsChangedPersist(object? sender, PropertyChangedEventArgs e)
    {
        try
        {
            // Display-only counters carry no user intent and must not trigger a save.
            if (e.PropertyName != null && _careerStatsNoSaveProps.Contains(e.PropertyName)) return;

            // Coalesced onto the shared debounce so only one write reaches disk.
            _saveCoalescer.RequestSave(
                EvmeRen.Services.Career.CareerStatsService.CareerStatsFilePath,
                () => EvmeRen.Services.Career.CareerStatsService.SaveCareerStatsAsync(
                    ViewModel.CareerStats,
                    EvmeRen.Services.Career.CareerStatsService.CareerStatsFilePath,
                    _saveLock,
                    _pendingSaveOperations));
        }
        catch { }
    }

    /// <summary>
    /// Consumes the one-shot flag and also clears the pressed state. The mouse-up is marked handled
    /// only when no element holds mouse capture, so a control that captured the mouse still gets
    /// its release.
    /// </summary>
    private void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Swallow the mouse-up that follows a chrome toggle, unless something holds capture.
        if (e is null) return;

        if (_swallowMouseUpAfterChromeToggle)
        {
            _swallowMouseUpAfterChromeToggle = false;
            _accountBarPressed = false;
            
            if (Mouse.Captured == null)
            {
                e.Handled = true;
            }
        }
        else if (_accountBarPressed)
        {
            // Clearing at Input priority waits until the current input is processed, so handlers
            // of this same mouse-up still see the bar as pressed.
            Dispatcher.BeginInvoke(() => _accountBarPressed = false, DispatcherPriority.Input);
        }
    }

    /// <summary>Marks the account bar as pressed.</summary>
    private void AccountDisplayContainer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _accountBarPressed = true;
    }

    /// <summary>Clears the pressed state when the pointer leaves the account bar.</summary>
    private void AccountDisplayContainer_MouseLeave(object sender, MouseEventArgs e)
    {
        _accountBarPressed = false;
    }

    /// <summary>
    /// PCGAMES coach-mark tour. A thin wrapper over ShowPageTourIfNeeded.
    /// </summary>
    internal void ShowCoachMarksIfNeeded()
        => ShowPageTourIfNeeded("PCGAMES", BuildPcGamesSteps);

    /// <summary>True while the Onboarding Essentials gate is active — no
    /// first-run tours may start until it closes.</summary>
    private bool IsOnboardingLocked()
    {
        // A missing service or any exception counts as unlocked, so tours are not blocked by a
        // lookup failure.
        try { return App.Services?.GetService<EvmeRen.Services.Core.OnboardingLockService>()?.IsLocked ?? false; }
        catch { return false; }
    }

    /// <summary>
    /// Generic first-run tour launcher. Paywalled pages are skipped; a page's
    /// tour starts at most once per session and only until it is completed.
    /// </summary>
    internal void ShowPageTourIfNeeded(string pageKey, Func<List<CoachMarkStep>> stepsFactory)
    {
        // Checks run in order: lock, paywall, the upgrade celebration, the session set, and the
        // stored completion. So the celebration is attempted even when the tour itself is skipped
        // as already shown or completed.
        if (string.IsNullOrEmpty(pageKey) || stepsFactory == null) return;
        // Essentials-track onboarding has the floor — no side tours until it closes.
        if (IsOnboardingLocked()) return;
        if (IsPageTourPaywalled(pageKey)) return;
        TryShowPageUpgradeCelebration(pageKey);
        if (_pageToursShownThisSession.Contains(pageKey)) return;

        // If reading the completion store fails, no tour is started, which treats the error as
        // completed.
        try { if (EvmeRen.Helpers.CoachMarkStore.IsPageTourCompleted(pageKey)) return; } catch { return; }

        // The key is recorded before the deferred start, so repeated calls while waiting for
        // activation do not queue a second tour.
        _pageToursShownThisSession.Add(pageKey);
        // The tour waits until the window is active and not minimized, and then starts at Loaded
        // priority so the page's layout is done first.
        DeferUntilActiveAndRestored(() =>
        {
            Dispatcher.BeginInvoke(() => StartPageTour(pageKey, stepsFactory), DispatcherPriority.Loaded);
        });
    }
}
