using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Services.GameAdding;

namespace EvmeRen.Services.Platform.Xbox
{
    /// <summary>
    /// Holds the Xbox Live authorization (user hash and XSTS token) the Xbox services take, and
    /// provisions a new one from the linked account: the stored Microsoft access token, renewed
    /// with its refresh token when it no longer passes, then the user token and the XSTS token.
    /// Renewed tokens are handed back through the save callback.
    /// </summary>
    public sealed class XboxLiveAchievementsClient
    {
        public sealed record XboxAuth(string Uhs, string XstsToken, string Xuid);

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        private static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan QueueWait = TimeSpan.FromSeconds(30);

        private readonly Func<PlatformCredentials?> _readCredentials;
        private readonly Action<PlatformCredentials>? _saveCredentials;
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private XboxAuth? _auth;
        private DateTime _lastAttemptUtc = DateTime.MinValue;

        /// <summary>True when the last provisioning gave up waiting behind another one.</summary>
        public bool LastProvisionQueueFullTimeoutStopped { get; private set; }

        public XboxLiveAchievementsClient(Func<PlatformCredentials?> readCredentials, Action<PlatformCredentials>? saveCredentials = null)
        {
            _readCredentials = readCredentials ?? throw new ArgumentNullException(nameof(readCredentials));
            _saveCredentials = saveCredentials;
        }

        /// <summary>The authorization in hand (provisioned, else the linked account's stored one); null when there is none.</summary>
        public XboxAuth? PeekAuth()
        {
            if (_auth != null) return _auth;
            var c = _readCredentials();
            return c != null && !string.IsNullOrWhiteSpace(c.XblUserHash) && !string.IsNullOrWhiteSpace(c.XstsToken)
                ? new XboxAuth(c.XblUserHash, c.XstsToken, c.UserId ?? "")
                : null;
        }

        /// <summary>
        /// Provisions a fresh authorization. Within the cooldown after an attempt the held one is
        /// reported instead, unless forced. False when there is no linked account, its tokens are
        /// refused, or another provisioning held the queue too long.
        /// </summary>
        public async Task<bool> ProvisionAuthAsync(bool forceOnCooldown = false)
        {
            LastProvisionQueueFullTimeoutStopped = false;
            if (!await _gate.WaitAsync(QueueWait).ConfigureAwait(false))
            {
                LastProvisionQueueFullTimeoutStopped = true;
                return false;
            }
            try
            {
                if (!forceOnCooldown && DateTime.UtcNow - _lastAttemptUtc < Cooldown) return _auth != null;
                _lastAttemptUtc = DateTime.UtcNow;
                var creds = _readCredentials();
                if (creds == null) return false;

                string accessToken = creds.AccessToken ?? "";
                string refreshToken = creds.RefreshToken ?? "";
                (string userToken, string uhs)? user = await TryUserTokenAsync(accessToken).ConfigureAwait(false);
                if (user == null && refreshToken.Length > 0)
                {
                    var renewed = await RefreshAsync(refreshToken).ConfigureAwait(false);
                    if (renewed != null)
                    {
                        (accessToken, refreshToken) = renewed.Value;
                        user = await TryUserTokenAsync(accessToken).ConfigureAwait(false);
                    }
                }
                if (user == null) return false;

                var (xsts, xuid) = await XboxAuthHelper.GetXstsTokenAsync(user.Value.userToken).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(xsts)) return false;
                _auth = new XboxAuth(user.Value.uhs, xsts, string.IsNullOrWhiteSpace(xuid) ? creds.UserId ?? "" : xuid);
                try
                {
                    _saveCredentials?.Invoke(new PlatformCredentials
                    {
                        Platform = "Xbox",
                        AccessToken = accessToken,
                        RefreshToken = refreshToken,
                        UserId = _auth.Xuid,
                        XblUserHash = _auth.Uhs,
                        XstsToken = _auth.XstsToken,
                        AccountId = creds.AccountId,
                        ProfileName = creds.ProfileName,
                        AvatarUrl = creds.AvatarUrl,
                        CountryCode = creds.CountryCode,
                        CountryFlagUrl = creds.CountryFlagUrl,
                        MemberSince = creds.MemberSince,
                    });
                }
                catch { }
                return true;
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("XboxLiveAchievementsClient.ProvisionAuthAsync: " + ex.Message);
                return false;
            }
            finally { _gate.Release(); }
        }

        private static async Task<(string, string)?> TryUserTokenAsync(string accessToken)
        {
            if (string.IsNullOrWhiteSpace(accessToken)) return null;
            try
            {
                var (token, uhs) = await XboxAuthHelper.GetXblUserTokenAsync(accessToken).ConfigureAwait(false);
                return string.IsNullOrWhiteSpace(token) ? null : (token, uhs);
            }
            catch (HttpRequestException) { return null; }
        }

        /// <summary>The Microsoft account token renewed with the refresh token, as the sign-in window obtained it.</summary>
        private static async Task<(string AccessToken, string RefreshToken)?> RefreshAsync(string refreshToken)
        {
            try
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["client_id"] = LoginConfig.Get("platform.xbox.client_id", Views.Windows.XboxLoginWindow.XBOX_CLIENT_ID),
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = refreshToken,
                    ["scope"] = "service::user.auth.xboxlive.com::MBI_SSL",
                });
                using var resp = await Http.PostAsync(LoginConfig.Get("platform.xbox.token_url", "https://login.live.com/oauth20_token.srf"), form).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                string access = doc.RootElement.TryGetProperty("access_token", out var a) ? a.GetString() ?? "" : "";
                if (access.Length == 0) return null;
                string refresh = doc.RootElement.TryGetProperty("refresh_token", out var r) ? r.GetString() ?? refreshToken : refreshToken;
                return (access, refresh);
            }
            catch { return null; }
        }
    }
}
