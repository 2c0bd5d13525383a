using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Models.Platform;

namespace EvmeRen.Services.Platform.Psn;

/// <summary>
/// Turns the NPSSO cookie of a PlayStation sign-in into OAuth tokens: the authorize call, sent with
/// the cookie, answers with a redirect that carries a code, and the code is exchanged for the
/// access and refresh tokens. Every failure yields null.
/// </summary>
public sealed class PsnAuthClient
{
    private const string ClientId = "YOUR_PSN_CLIENT_ID";
    private const string ClientCredentials = "YOUR_PSN_CLIENT_CREDENTIALS_BASE64";
    private const string AuthorizeUrl = "https://ca.account.sony.com/api/authz/v3/oauth/authorize";
    private const string TokenUrl = "https://ca.account.sony.com/api/authz/v3/oauth/token";
    private const string RedirectUri = "com.scee.psxandroid.scecompcall://redirect";
    private const string Scope = "psn:mobile.v2.core psn:clientapp";

    // Redirects are read, not followed: the code is in the Location of the authorize answer.
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        Timeout = TimeSpan.FromSeconds(20),
    };

    public async Task<PsnTokens?> ExchangeNpssoAsync(string npsso, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(npsso)) return null;
        try
        {
            string redirect = LoginConfig.Get("platform.psn.redirect_uri", RedirectUri);
            string code = await RequestCodeAsync(npsso.Trim(), redirect, ct).ConfigureAwait(false);
            if (code.Length == 0) return null;

            using var req = new HttpRequestMessage(HttpMethod.Post, LoginConfig.Get("platform.psn.token_url", TokenUrl))
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["code"] = code,
                    ["redirect_uri"] = redirect,
                    ["grant_type"] = "authorization_code",
                    ["token_format"] = "jwt",
                })
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", LoginConfig.Get("platform.psn.client_credentials", ClientCredentials));
            using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) return null;

            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var root = doc.RootElement;
            string access = ReadString(root, "access_token");
            if (access.Length == 0) return null;
            var now = DateTime.UtcNow;
            long refreshSeconds = ReadLong(root, "refresh_token_expires_in");
            return new PsnTokens
            {
                AccessToken = access,
                RefreshToken = ReadString(root, "refresh_token"),
                ExpiresUtc = now.AddSeconds(ReadLong(root, "expires_in")),
                RefreshExpiresUtc = refreshSeconds > 0 ? now.AddSeconds(refreshSeconds) : default,
                AccountId = ReadString(root, "account_id"),
            };
        }
        catch
        {
            return null;
        }
    }

    private static async Task<string> RequestCodeAsync(string npsso, string redirect, CancellationToken ct)
    {
        string url = LoginConfig.Get("platform.psn.authorize_url", AuthorizeUrl)
            + "?access_type=offline&response_type=code"
            + "&client_id=" + Uri.EscapeDataString(LoginConfig.Get("platform.psn.client_id", ClientId))
            + "&redirect_uri=" + Uri.EscapeDataString(redirect)
            + "&scope=" + Uri.EscapeDataString(LoginConfig.Get("platform.psn.scope", Scope));
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.TryAddWithoutValidation("Cookie", "npsso=" + npsso);
        using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
        string location = res.Headers.Location?.OriginalString ?? string.Empty;
        int q = location.IndexOf('?');
        if (q < 0) return string.Empty;
        foreach (var pair in location[(q + 1)..].Split('&'))
        {
            if (pair.StartsWith("code=", StringComparison.Ordinal))
                return Uri.UnescapeDataString(pair[5..]);
        }
        return string.Empty;
    }

    private static string ReadString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : "";

    private static long ReadLong(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var v) ? v : 0;
}
