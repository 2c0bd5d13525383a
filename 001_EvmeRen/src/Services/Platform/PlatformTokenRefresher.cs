using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Services.Core;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform.Xbox;
using EvmeRen.Views.Windows;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// Renews a linked store account's tokens with its refresh token and hands back new
    /// credentials (null on failure). Callers store the result in the view model and persist it
    /// through PlatformCredentialStore.
    /// </summary>
    public static class PlatformTokenRefresher
    {
        /// <summary>Epic: the refresh_token grant on the token endpoint the sign-in window uses.</summary>
        public static async Task<PlatformCredentials?> RefreshEpicAsync(PlatformCredentials creds)
        {
            if (creds == null || string.IsNullOrEmpty(creds.RefreshToken)) return null;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, LoginConfig.Get("platform.epic.token_url", EpicLoginWindow.OAuthTokenUrl))
                {
                    Content = new StringContent("grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(creds.RefreshToken) + "&token_type=eg1",
                        Encoding.UTF8, "application/x-www-form-urlencoded")
                };
                request.Headers.TryAddWithoutValidation("Authorization", "basic " + EpicLoginWindow.AuthEncodedString);
                using var response = await HttpClientService.Client.SendAsync(request).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return null;
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                var root = doc.RootElement;
                string access = Read(root, "access_token");
                if (access.Length == 0) return null;
                string accountId = Read(root, "account_id");
                return Renewed(creds, access, Read(root, "refresh_token"), accountId.Length > 0 ? accountId : creds.AccountId, creds.UserId, creds.XblUserHash, creds.XstsToken);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>GOG: the refresh_token grant with the client id and secret the GOG provider uses.</summary>
        public static async Task<PlatformCredentials?> RefreshGogAsync(PlatformCredentials creds)
        {
            if (creds == null || string.IsNullOrEmpty(creds.RefreshToken)) return null;
            try
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["client_id"] = ApiKeyStore.GogClientId,
                    ["client_secret"] = ApiKeyStore.GogClientSecret,
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = creds.RefreshToken
                });
                using var response = await HttpClientService.Client.PostAsync(LoginConfig.Get("platform.gog.token_url", "https://auth.gog.com/token"), form).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return null;
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                var root = doc.RootElement;
                string access = Read(root, "access_token");
                if (access.Length == 0) return null;
                string userId = Read(root, "user_id");
                return Renewed(creds, access, Read(root, "refresh_token"), creds.AccountId, userId.Length > 0 ? userId : creds.UserId, creds.XblUserHash, creds.XstsToken);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Xbox: the Microsoft token, user token and XSTS chain of XboxLiveAchievementsClient.</summary>
        public static async Task<PlatformCredentials?> RefreshXboxAsync(PlatformCredentials creds)
        {
            var (fresh, _) = await TryRefreshXboxAsync(creds).ConfigureAwait(false);
            return fresh;
        }

        public static async Task<(PlatformCredentials? Fresh, TokenRenewalOutcome Outcome)> TryRefreshXboxAsync(PlatformCredentials creds)
        {
            if (creds == null) return (null, TokenRenewalOutcome.Deferred);
            PlatformCredentials? saved = null;
            var client = new XboxLiveAchievementsClient(() => creds, c => saved = c);
            bool ok = await client.ProvisionAuthAsync(forceOnCooldown: true).ConfigureAwait(false);
            if (!ok || saved == null) return (null, TokenRenewalOutcome.TemporaryFailure);
            return (Renewed(creds, saved.AccessToken, saved.RefreshToken, creds.AccountId, saved.UserId, saved.XblUserHash, saved.XstsToken), TokenRenewalOutcome.Renewed);
        }

        /// <summary>
        /// PSN: the project holds no client-side PSN token exchange, so nothing is renewed here and
        /// the stored token stays (TemporaryFailure keeps the prior state).
        /// </summary>
        public static Task<(PlatformCredentials? Fresh, TokenRenewalOutcome Outcome)> TryRefreshPsnAsync(PlatformCredentials creds, CancellationToken ct)
        {
            if (creds == null) return Task.FromResult<(PlatformCredentials?, TokenRenewalOutcome)>((null, TokenRenewalOutcome.Deferred));
            return Task.FromResult<(PlatformCredentials?, TokenRenewalOutcome)>((null, TokenRenewalOutcome.TemporaryFailure));
        }

        private static string Read(JsonElement root, string name) =>
            root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : "";

        /// <summary>The old credentials with new tokens; a missing refresh token keeps the old one.</summary>
        private static PlatformCredentials Renewed(PlatformCredentials old, string access, string refresh, string accountId, string userId, string xblUserHash, string xstsToken) => new PlatformCredentials
        {
            Platform = old.Platform,
            AccessToken = access,
            RefreshToken = string.IsNullOrEmpty(refresh) ? old.RefreshToken : refresh,
            AccountId = accountId ?? "",
            UserId = userId ?? "",
            PersonaId = old.PersonaId,
            Ticket = old.Ticket,
            SessionId = old.SessionId,
            RememberMeTicket = old.RememberMeTicket,
            TicketExpiryUtc = old.TicketExpiryUtc,
            ProfileName = old.ProfileName,
            CountryCode = old.CountryCode,
            CountryFlagUrl = old.CountryFlagUrl,
            MemberSince = old.MemberSince,
            AvatarUrl = old.AvatarUrl,
            XblUserHash = xblUserHash ?? "",
            XstsToken = xstsToken ?? "",
            DiscordUserId = old.DiscordUserId,
            DiscordUsername = old.DiscordUsername,
            DiscordAvatarUrl = old.DiscordAvatarUrl,
        };
    }
}
