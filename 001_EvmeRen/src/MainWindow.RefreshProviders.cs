/*
 * Collects the game providers that a library refresh will query, going through the stores in a
 * fixed order: Steam, Epic, GOG, Xbox, Itch, EA, Valdemex, Battle.net, Riot and PSN. Before each
 * store it updates the refresh status, then decides from stored credentials and from whether the
 * library already holds that store's games whether to add a provider. Tokens are refreshed when
 * needed and saved back through PlatformCredentialStore. When a store cannot be linked, a login
 * window is shown if the refresh is interactive; otherwise the store's name is added to the
 * caller's relinkNeeded list. Timestamp and flag fields on the window throttle token refreshes,
 * the silent Epic login and PSN reads across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform;
using EvmeRen.Services.GameAdding;
using EvmeRen.Views.Windows;

namespace EvmeRen;

public partial class MainWindow
{
    /// <summary>
    /// Returns providers in the same order the stores are checked. relinkNeeded belongs to the
    /// caller and is only appended to, so it can already hold entries. interactive controls whether
    /// login windows may open. The whole body sits inside a catch-all, so an exception partway
    /// through returns only the providers gathered up to that point, and nothing is rethrown to the
    /// caller.
    /// </summary>
    private async Task<List<IPlatformGameProvider>> BuildProvidersForRefreshAsync(List<string> relinkNeeded, bool interactive)
    {
        var providers = new List<IPlatformGameProvider>();
        // Reset at the start of every build. This method does not change it again.
        _providerBuildStep = 0;
        try
        {
            // Steam: fall back to the locally known account id when no credentials are stored.
            SetRefreshPlatformStatus("Steam");
            // This local variable can be replaced by the fallback below. The later check at 51
            // tests this variable rather than AuthViewModel.
            var steamCredentials = AuthViewModel.SteamCredentials;
            // The fallback runs only when no user id is stored and the library already contains
            // Steam games.
            if ((steamCredentials == null || string.IsNullOrEmpty(steamCredentials.UserId)) && LibraryHasPlatform("Steam"))
            {
                var steamAccountId = "";
                // Any exception while reading the setting leaves the id empty, so the fallback is
                // skipped rather than failing the refresh.
                try
                {
                    steamAccountId = SettingsService.GetSteamAccountId() ?? "";
                }
                catch
                {
                }

                if (!string.IsNullOrEmpty(steamAccountId))
                {
                    // The profile name is kept only if IsRealPlatformName accepts it. Missing
                    // view-model fields become empty strings.
                    steamCredentials = new PlatformCredentials
                    {
                        Platform = "Steam",
                        UserId = steamAccountId,
                        ProfileName = IsRealPlatformName(ViewModel.SteamProfileName, "Steam") ? ViewModel.SteamProfileName : "",
                        CountryCode = ViewModel.SteamCountryCode ?? "",
                        CountryFlagUrl = ViewModel.SteamCountryFlagUrl ?? "",
                        AvatarUrl = ViewModel.SteamAvatarUrl ?? ""
                    };
                    // Saving the rebuilt credentials means the next refresh finds a stored user id
                    // and skips this fallback.
                    AuthViewModel.SteamCredentials = steamCredentials;
                    PlatformCredentialStore.Save(AuthViewModel);
                }
            }

            // Steam is never added to relinkNeeded. Without a user id it simply gets no provider.
            if (steamCredentials != null && !string.IsNullOrEmpty(steamCredentials.UserId))
                providers.Add(new SteamGameProvider(this, steamCredentials));

            // Epic
            SetRefreshPlatformStatus("Epic");
            // Either token counts as linked. An account with only a refresh token can still be
            // refreshed below.
            var hasEpic = AuthViewModel.EpicCredentials != null &&
                (!string.IsNullOrEmpty(AuthViewModel.EpicCredentials.AccessToken) || !string.IsNullOrEmpty(AuthViewModel.EpicCredentials.RefreshToken));
            if (hasEpic || LibraryHasPlatform("Epic"))
            {
                var epicAdded = false;
                // The refresh-token path comes first. Each later step runs only while epicAdded is
                // still false.
                if (AuthViewModel.EpicCredentials != null && !string.IsNullOrEmpty(AuthViewModel.EpicCredentials.RefreshToken))
                {
                    // A refresh is needed when the access token is empty or when more than
                    // TokenRefreshInterval has passed since the last refresh. For example, with a
                    // 30-minute interval, a token refreshed 45 minutes ago is refreshed again,
                    // while one refreshed 10 minutes ago is used as it is.
                    var needsRefresh = string.IsNullOrEmpty(AuthViewModel.EpicCredentials.AccessToken) ||
                        DateTime.UtcNow - _epicTokenRefreshedAt > TokenRefreshInterval;
                    if (needsRefresh)
                    {
                        var refreshed = await PlatformTokenRefresher.RefreshEpicAsync(AuthViewModel.EpicCredentials);
                        // A null result leaves epicAdded false, so control falls through to the
                        // access-token fallback at 84.
                        if (refreshed != null)
                        {
                            AuthViewModel.EpicCredentials = refreshed;
                            // The timestamp moves only after a successful refresh, so a failed
                            // refresh is tried again on the next build.
                            _epicTokenRefreshedAt = DateTime.UtcNow;
                            PlatformCredentialStore.Save(AuthViewModel);
                            providers.Add(new EpicGameProvider(this, AuthViewModel.EpicCredentials));
                            epicAdded = true;
                        }
                    }
                    else
                    {
                        providers.Add(new EpicGameProvider(this, AuthViewModel.EpicCredentials));
                        epicAdded = true;
                    }
                }

                // Uses the existing access token even when the refresh failed or no refresh token
                // exists.
                if (!epicAdded && AuthViewModel.EpicCredentials != null && !string.IsNullOrEmpty(AuthViewModel.EpicCredentials.AccessToken))
                {
                    providers.Add(new EpicGameProvider(this, AuthViewModel.EpicCredentials));
                    epicAdded = true;
                }

                // The flag is set before the call and is not cleared in this method, so the silent
                // re-login is tried at most once, even if it fails.
                if (!epicAdded && !_epicSilentTried)
                {
                    _epicSilentTried = true;
                    var silentLogin = await EpicLoginWindow.TrySilentReauthAsync(this, 15);
                    if (silentLogin != null && !string.IsNullOrEmpty(silentLogin.AccessToken))
                    {
                        ApplyEpicReauth(silentLogin);
                        providers.Add(new EpicGameProvider(this, AuthViewModel.EpicCredentials));
                        epicAdded = true;
                    }
                }

                // An interactive login that is cancelled or returns no access token marks Epic for
                // relinking. A non-interactive refresh marks it at once.
                if (!epicAdded && interactive)
                {
                    var epicLogin = ShowInteractiveEpicLogin();
                    if (epicLogin != null && !string.IsNullOrEmpty(epicLogin.AccessToken))
                    {
                        ApplyEpicReauth(epicLogin);
                        providers.Add(new EpicGameProvider(this, AuthViewModel.EpicCredentials));
                        epicAdded = true;
                    }
                    else
                    {
                        relinkNeeded.Add("Epic");
                    }
                }
                else if (!epicAdded)
                {
                    relinkNeeded.Add("Epic");
                }
            }

            // Additional Epic accounts run whether or not the primary block above ran. The shared
            // helper receives a check for a usable token, a refresh function, the last-refresh
            // time, the interval and a provider factory.
            await AddExtraAccountProvidersAsync("Epic", providers,
                c => !string.IsNullOrEmpty(c.AccessToken),
                c => PlatformTokenRefresher.RefreshEpicAsync(c),
                _epicAcctRefreshedAt, TokenRefreshInterval,
                c => new EpicGameProvider(this, c));

            // GOG
            SetRefreshPlatformStatus("GOG");
            // Follows the Epic pattern but has no silent re-login step.
            var hasGog = AuthViewModel.GogCredentials != null &&
                (!string.IsNullOrEmpty(AuthViewModel.GogCredentials.AccessToken) || !string.IsNullOrEmpty(AuthViewModel.GogCredentials.RefreshToken));
            if (hasGog || LibraryHasPlatform("GOG"))
            {
                var gogAdded = false;
                // Unlike Epic, the access-token fallback is an else-if. When a refresh token
                // exists but the refresh fails, GOG gets no provider here and goes on to login or
                // relink.
                if (AuthViewModel.GogCredentials != null && !string.IsNullOrEmpty(AuthViewModel.GogCredentials.RefreshToken))
                {
                    var needsRefresh = string.IsNullOrEmpty(AuthViewModel.GogCredentials.AccessToken) ||
                        DateTime.UtcNow - _gogTokenRefreshedAt > TokenRefreshInterval;
                    if (needsRefresh)
                    {
                        var refreshed = await PlatformTokenRefresher.RefreshGogAsync(AuthViewModel.GogCredentials);
                        if (refreshed != null)
                        {
                            AuthViewModel.GogCredentials = refreshed;
                            _gogTokenRefreshedAt = DateTime.UtcNow;
                            PlatformCredentialStore.Save(AuthViewModel);
                            providers.Add(new GogGameProvider(this, AuthViewModel.GogCredentials));
                            gogAdded = true;
                        }
                    }
                    else
                    {
                        providers.Add(new GogGameProvider(this, AuthViewModel.GogCredentials));
                        gogAdded = true;
                    }
                }
                else if (AuthViewModel.GogCredentials != null && !string.IsNullOrEmpty(AuthViewModel.GogCredentials.AccessToken))
                {
                    providers.Add(new GogGameProvider(this, AuthViewModel.GogCredentials));
                    gogAdded = true;
                }

                if (!gogAdded && interactive)
                {
                    var gogLogin = ShowInteractiveGogLogin();
                    if (gogLogin != null && !string.IsNullOrEmpty(gogLogin.AccessToken))
                    {
                        ApplyGogReauth(gogLogin);
                        providers.Add(new GogGameProvider(this, AuthViewModel.GogCredentials));
                        gogAdded = true;
                    }
                    else
                    {
                        relinkNeeded.Add("GOG");
                    }
                }
                else if (!gogAdded)
                {
                    relinkNeeded.Add("GOG");
                }
            }

            await AddExtraAccountProvidersAsync("GOG", providers,
                c => !string.IsNullOrEmpty(c.AccessToken),
                c => PlatformTokenRefresher.RefreshGogAsync(c),
                _gogAcctRefreshedAt, TokenRefreshInterval,
                c => new GogGameProvider(this, c));

            // Xbox
            SetRefreshPlatformStatus("Xbox");
            // Xbox checks the XSTS token instead of an access token and uses its own
            // XboxTokenRefreshInterval.
            var hasXbox = AuthViewModel.XboxCredentials != null &&
                (!string.IsNullOrEmpty(AuthViewModel.XboxCredentials.XstsToken) || !string.IsNullOrEmpty(AuthViewModel.XboxCredentials.RefreshToken));
            if (hasXbox || LibraryHasPlatform("Xbox"))
            {
                var xboxAdded = false;
                // Same structure as GOG: a failed refresh with a refresh token does not fall back
                // to the stored XSTS token.
                if (AuthViewModel.XboxCredentials != null && !string.IsNullOrEmpty(AuthViewModel.XboxCredentials.RefreshToken))
                {
                    var needsRefresh = string.IsNullOrEmpty(AuthViewModel.XboxCredentials.XstsToken) ||
                        DateTime.UtcNow - _xboxTokenRefreshedAt > XboxTokenRefreshInterval;
                    if (needsRefresh)
                    {
                        var refreshed = await PlatformTokenRefresher.RefreshXboxAsync(AuthViewModel.XboxCredentials);
                        if (refreshed != null)
                        {
                            AuthViewModel.XboxCredentials = refreshed;
                            _xboxTokenRefreshedAt = DateTime.UtcNow;
                            PlatformCredentialStore.Save(AuthViewModel);
                            providers.Add(new XboxGameProvider(this, AuthViewModel.XboxCredentials));
                            xboxAdded = true;
                        }
                    }
                    else
                    {
                        providers.Add(new XboxGameProvider(this, AuthViewModel.XboxCredentials));
                        xboxAdded = true;
                    }
                }
                else if (AuthViewModel.XboxCredentials != null && !string.IsNullOrEmpty(AuthViewModel.XboxCredentials.XstsToken))
                {
                    providers.Add(new XboxGameProvider(this, AuthViewModel.XboxCredentials));
                    xboxAdded = true;
                }

                if (!xboxAdded && interactive)
                {
                    var xboxLogin = ShowInteractiveXboxLogin();
                    // The login result must report AuthSuccess and also carry an XSTS token.
                    if (xboxLogin != null && xboxLogin.AuthSuccess && !string.IsNullOrEmpty(xboxLogin.XstsToken))
                    {
                        ApplyXboxReauth(xboxLogin);
                        // Recording the time here stops the next build from immediately refreshing
                        // a token that was just issued.
                        _xboxTokenRefreshedAt = DateTime.UtcNow;
                        providers.Add(new XboxGameProvider(this, AuthViewModel.XboxCredentials));
                        xboxAdded = true;
                    }
                    else
                    {
                        relinkNeeded.Add("Xbox");
                    }
                }
                else if (!xboxAdded)
                {
                    relinkNeeded.Add("Xbox");
                }
            }

            await AddExtraAccountProvidersAsync("Xbox", providers,
                c => !string.IsNullOrEmpty(c.XstsToken),
                c => PlatformTokenRefresher.RefreshXboxAsync(c),
                _xboxAcctRefreshedAt, XboxTokenRefreshInterval,
                c => new XboxGameProvider(this, c));

            // Itch
            SetRefreshPlatformStatus("Itch");
            // Itch adds one provider per account that has an access token. It has no library check
            // and never asks for relinking.
            foreach (var account in AuthViewModel.GetAccounts("Itch"))
            {
                if (!string.IsNullOrEmpty(account.AccessToken))
                    providers.Add(new ItchGameProvider(this, account));
            }

            // EA
            SetRefreshPlatformStatus("EA");
            // An EA account counts as linked when it holds either token.
            var hasEa = AuthViewModel.GetAccounts("EA")
                .Any(a => !string.IsNullOrEmpty(a.AccessToken) || !string.IsNullOrEmpty(a.RefreshToken));
            if (hasEa || LibraryHasPlatform("EA"))
            {
                var eaCount = 0;
                // Every qualifying account gets a provider, including accounts that hold only a
                // refresh token.
                foreach (var account in AuthViewModel.GetAccounts("EA"))
                {
                    if (!string.IsNullOrEmpty(account.AccessToken) || !string.IsNullOrEmpty(account.RefreshToken))
                    {
                        providers.Add(new EaGameProvider(this, account));
                        eaCount++;
                    }
                }

                // The login window opens only when no account qualified at all.
                if (eaCount == 0 && interactive)
                {
                    var eaLogin = ShowInteractiveEaLogin();
                    if (eaLogin != null && !string.IsNullOrEmpty(eaLogin.AccessToken))
                    {
                        ApplyEaReauth(eaLogin);
                        // The provider is built from AuthViewModel.EaCredentials as it stands
                        // after ApplyEaReauth.
                        providers.Add(new EaGameProvider(this, AuthViewModel.EaCredentials));
                    }
                    else
                    {
                        relinkNeeded.Add("EA");
                    }
                }
                else if (eaCount == 0)
                {
                    relinkNeeded.Add("EA");
                }
            }

            // Valdemex
            SetRefreshPlatformStatus("Valdemex");
            // Valdemex, Battle.net and Riot are added whenever they are linked or present in the
            // library. When no credentials are stored, placeholder credentials carrying only the
            // platform and profile name are used, so these stores are never added to relinkNeeded.
            if (AuthViewModel.ValdemexCredentials != null || LibraryHasPlatform("Valdemex"))
            {
                // The fallback credentials hold only the platform and profile name, with no
                // tokens.
                var valdemexCredentials = AuthViewModel.ValdemexCredentials ??
                    new PlatformCredentials { Platform = "Valdemex", ProfileName = "Valdemex" };
                providers.Add(new ValdemexGameProvider(this, valdemexCredentials));
            }

            // Battle.net
            SetRefreshPlatformStatus("Battlenet");
            if (AuthViewModel.BattlenetCredentials != null || LibraryHasPlatform("Battlenet"))
            {
                var battlenetCredentials = AuthViewModel.BattlenetCredentials ??
                    new PlatformCredentials { Platform = "Battlenet", ProfileName = "Battlenet" };
                providers.Add(new BattlenetGameProvider(this, battlenetCredentials));
            }

            // Riot
            SetRefreshPlatformStatus("Riot");
            if (AuthViewModel.RiotCredentials != null || LibraryHasPlatform("Riot"))
            {
                var riotCredentials = AuthViewModel.RiotCredentials ??
                    new PlatformCredentials { Platform = "Riot", ProfileName = "Riot Games" };
                providers.Add(new RiotGameProvider(this, riotCredentials));
            }

            // PlayStation Network
            SetRefreshPlatformStatus("PSN");
            // The primary PSN credentials must have a non-blank access token; otherwise the block
            // is entered only if the library already holds PSN games.
            if ((AuthViewModel.PsnCredentials != null && !string.IsNullOrWhiteSpace(AuthViewModel.PsnCredentials.AccessToken)) ||
                LibraryHasPlatform("PSN"))
            {
                // Every stored PSN account with a non-blank token is used, not only the primary
                // one.
                var psnAccounts = AuthViewModel.GetAccounts("PSN")
                    .Where(c => c != null && !string.IsNullOrWhiteSpace(c.AccessToken))
                    .ToList();
                if (psnAccounts.Count > 0)
                {
                    // An interactive refresh always reads PSN. Otherwise PSN is read only after
                    // PsnLibraryReadInterval has passed since the last read, and a skipped read
                    // adds neither providers nor a relink entry.
                    var shouldRead = interactive || DateTime.UtcNow - _psnLibraryReadAt > PsnLibraryReadInterval;
                    if (shouldRead)
                    {
                        // The read time is recorded before the providers are added, so this build
                        // counts as a read however the later fetch turns out.
                        _psnLibraryReadAt = DateTime.UtcNow;
                        foreach (var account in psnAccounts)
                            providers.Add(new PsnGameProvider(this, account));
                    }
                }
                else if (!_serverOwnsPsnToken)
                {
                    // Relinking is requested only when _serverOwnsPsnToken is false. The entry
                    // uses the display name "PlayStation Network" rather than "PSN".
                    relinkNeeded.Add("PlayStation Network");
                }
            }
        }
        catch
        {
        }

        // Also reached after an exception, and then holds only the providers added before it
        // occurred.
        return providers;
    }
}
