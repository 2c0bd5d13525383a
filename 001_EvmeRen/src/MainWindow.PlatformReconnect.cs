/*
 * Reconnects one storefront account chosen by a lowercase key. Each case opens that platform's
 * login, stores the returned credentials on AuthViewModel and then, when a PlatformLinkClient is
 * available, forwards them to it. Errors from that link call are swallowed, so the result reflects
 * only whether the local login succeeded. Steam differs: its window is modeless, and the saved
 * profile is assembled from a fresh player summary, a name cache, or the previous credentials of
 * the same account.
 */
using EvmeRen.Helpers;
using EvmeRen.Helpers.Platform;
using EvmeRen.Services;
using EvmeRen.Services.Platform;
using EvmeRen.ViewModels;
using EvmeRen.Views.Pages;
using EvmeRen.Views.Windows;
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WF = System.Windows.Forms;
using Clipboard = System.Windows.Clipboard;

namespace EvmeRen;

public partial class MainWindow : Window
{





    /// <summary>
    /// Returns true once new credentials are applied locally, and false when the user cancels, no
    /// usable credentials come back, or the key is unknown.
    /// </summary>
    private async Task<bool> ReconnectPlatformAsync(string key)
    {
        // When App.Services is null or no link client is registered, client is null and every
        // branch skips linking but still succeeds.
        var client = App.Services?.GetService<Services.Server.PlatformLinkClient>();
        switch (key)
        {
            case "epic":
                var epic = ShowInteractiveEpicLogin();
                if (epic == null) return false;
                ApplyEpicReauth(epic);
                // Linking needs credentials with a non-empty account id after reauth; the empty
                // catch keeps a failed link from turning a completed login into false.
                if (client != null && AuthViewModel.EpicCredentials is { } e
                    && !string.IsNullOrEmpty(e.AccountId))
                    try { await client.LinkEpicAsync(e.AccountId, e.AccessToken, e.RefreshToken, null); }
                    catch { }
                return true;
            case "gog":
                var gog = ShowInteractiveGogLogin();
                if (gog == null) return false;
                ApplyGogReauth(gog);
                if (client != null && AuthViewModel.GogCredentials is { } g
                    && !string.IsNullOrEmpty(g.UserId))
                    try { await client.LinkGogAsync(g.UserId, g.AccessToken, g.RefreshToken, null); }
                    catch { }
                return true;
            case "xbox":
                var xbox = ShowInteractiveXboxLogin();
                if (xbox == null) return false;
                ApplyXboxReauth(xbox);
                if (client != null && AuthViewModel.XboxCredentials is { } x
                    && !string.IsNullOrEmpty(x.UserId))
                    try { await client.LinkXboxAsync(x.UserId, x.RefreshToken, x.XstsToken, x.XblUserHash, null); }
                    catch { }
                return true;
            case "ea":
                var ea = ShowInteractiveEaLogin();
                if (ea == null) return false;
                ApplyEaReauth(ea);
                // Unlike the other link calls, the null argument here comes before the refresh
                // token.
                if (client != null && AuthViewModel.EaCredentials is { } a
                    && !string.IsNullOrEmpty(a.UserId))
                    try { await client.LinkEaAsync(a.UserId, a.AccessToken, null, a.RefreshToken); }
                    catch { }
                return true;
            case "itch":
                var itch = new Views.Windows.ItchLoginWindow(_isDarkTheme)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                itch.ShowDialog();
                var it = itch.Credentials;
                // A missing credential object or an empty access token is treated as a cancel, and
                // nothing is stored or saved.
                if (it == null || string.IsNullOrEmpty(it.AccessToken)) return false;
                AuthViewModel.ItchCredentials = it;
                AuthViewModel.IsItchAuthenticated = true;
                // Credentials are persisted before linking, so they are kept whatever the link
                // call does.
                PlatformCredentialStore.Save(AuthViewModel);
                if (client != null)
                    try { await client.LinkItchAsync(it.UserId, it.AccessToken, null); }
                    catch { }
                return true;
            case "psn":
                // PSN is handled entirely by ConnectPsnAsync, whose result is returned unchanged.
                return await ConnectPsnAsync(false);
            case "steam":
                var steam = new Views.Windows.SteamLoginWindow(true) { Owner = this };
                // The Steam window is shown modelessly, so this source turns its Closed event into
                // an awaitable result that is true only if a non-empty SteamId was set.
                var steamTcs = new TaskCompletionSource<bool>();
                steam.Closed += (_, _) => steamTcs.TrySetResult(!string.IsNullOrEmpty(steam.SteamId));
                steam.Show();
                if (!await steamTcs.Task) return false;
                var prevSteam = AuthViewModel.SteamCredentials;
                // Falls back to the previous UserId, then to an empty string.
                var steamId = steam.SteamId ?? prevSteam?.UserId ?? "";
                // Ids are compared trimmed and case-insensitively, so "Abc " and "abc" count as
                // the same account.
                var isSameSteamAccount = prevSteam != null
                    && !string.IsNullOrWhiteSpace(prevSteam.UserId)
                    && string.Equals(prevSteam.UserId.Trim(), steamId.Trim(), StringComparison.OrdinalIgnoreCase);
                // A blank id skips the player-summary fetch entirely.
                var fetchedSteam = string.IsNullOrWhiteSpace(steamId)
                    ? null
                    : await _steamManager.FetchSteamPlayerSummaryAsync(steamId);
                var steamProfileName = fetchedSteam?.ProfileName?.Trim() ?? "";
                var steamAvatarUrl = fetchedSteam?.AvatarUrl?.Trim() ?? "";
                // A fetch counts as fresh only if it yielded a non-blank profile name; only then
                // are the cache seeded and the games healed.
                var freshSteam = !string.IsNullOrWhiteSpace(steamProfileName);
                if (freshSteam)
                    Helpers.Platform.SteamAccountNameCache.SeedFetched(steamId, steamProfileName, steamAvatarUrl);
                // Name order: the fresh fetch, then the cache, then the old name if the account is
                // unchanged, else empty, so a different account never inherits the old name.
                var resolvedSteamName = freshSteam
                    ? steamProfileName
                    : Helpers.Platform.SteamAccountNameCache.TryGet(steamId)
                      ?? (isSameSteamAccount ? prevSteam?.ProfileName : null)
                      ?? "";
                var resolvedSteamAvatar = !string.IsNullOrWhiteSpace(steamAvatarUrl)
                    ? steamAvatarUrl
                    : Helpers.Platform.SteamAccountNameCache.TryGetAvatar(steamId)
                      ?? (isSameSteamAccount ? prevSteam?.AvatarUrl : null)
                      ?? "";
                // Country, flag and member-since use the same order but skip the cache.
                AuthViewModel.SteamCredentials = new EvmeRen.Services.GameAdding.PlatformCredentials
                {
                    Platform = "Steam",
                    UserId = steamId,
                    ProfileName = resolvedSteamName,
                    AvatarUrl = resolvedSteamAvatar,
                    CountryCode = fetchedSteam?.CountryCode ?? (isSameSteamAccount ? prevSteam?.CountryCode : null) ?? "",
                    CountryFlagUrl = fetchedSteam?.CountryFlagUrl ?? (isSameSteamAccount ? prevSteam?.CountryFlagUrl : null) ?? "",
                    MemberSince = fetchedSteam?.MemberSince ?? (isSameSteamAccount ? prevSteam?.MemberSince : null) ?? ""
                };
                AuthViewModel.IsSteamAuthenticated = true;
                PlatformCredentialStore.Save(AuthViewModel);
                // Healing runs only with freshly fetched name and avatar, never with cached or
                // inherited values.
                if (freshSteam) HealSteamGamesForAccount(steamId, steamProfileName, steamAvatarUrl);
                WarmSteamAccountNames();
                // Steam linking sends the OpenID query, not a token, and is skipped when that
                // query is blank.
                if (client != null && !string.IsNullOrWhiteSpace(steam.OpenIdQuery))
                    try { await client.LinkSteamAsync(steam.OpenIdQuery); }
                    catch { }
                return true;
            default:
                // An unrecognised key changes no state.
                return false;
        }
    }





}
