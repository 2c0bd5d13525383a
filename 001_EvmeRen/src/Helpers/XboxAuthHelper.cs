using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Xbox Live sign-in steps after the Microsoft account OAuth: the user token (and user hash)
    /// from the access token, the XSTS token (and xuid) from the user token, and the XBL3.0
    /// Authorization header the Xbox services take. A failed step throws HttpRequestException.
    /// </summary>
    public static class XboxAuthHelper
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        public static string BuildAuthHeader(string userHash, string xstsToken) => $"XBL3.0 x={userHash};{xstsToken}";

        public static async Task<(string UserToken, string UserHash)> GetXblUserTokenAsync(string accessToken)
        {
            var body = new
            {
                Properties = new { AuthMethod = "RPS", SiteName = "user.auth.xboxlive.com", RpsTicket = "d=" + accessToken },
                RelyingParty = "http://auth.xboxlive.com",
                TokenType = "JWT",
            };
            using var doc = await PostAsync("https://user.auth.xboxlive.com/user/authenticate", body).ConfigureAwait(false);
            return (doc.RootElement.GetProperty("Token").GetString() ?? string.Empty, Claim(doc.RootElement, "uhs"));
        }

        public static async Task<(string XstsToken, string Xuid)> GetXstsTokenAsync(string userToken)
        {
            var body = new
            {
                Properties = new { SandboxId = "RETAIL", UserTokens = new[] { userToken } },
                RelyingParty = "http://xboxlive.com",
                TokenType = "JWT",
            };
            using var doc = await PostAsync("https://xsts.auth.xboxlive.com/xsts/authorize", body).ConfigureAwait(false);
            return (doc.RootElement.GetProperty("Token").GetString() ?? string.Empty, Claim(doc.RootElement, "xid"));
        }

        private static async Task<JsonDocument> PostAsync(string url, object body)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
            };
            req.Headers.TryAddWithoutValidation("x-xbl-contract-version", "1");
            using var resp = await Http.SendAsync(req).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            return JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>A claim of the first DisplayClaims.xui entry; empty when absent.</summary>
        private static string Claim(JsonElement root, string name)
        {
            if (root.TryGetProperty("DisplayClaims", out var claims) && claims.TryGetProperty("xui", out var xui)
                && xui.ValueKind == JsonValueKind.Array && xui.GetArrayLength() > 0
                && xui[0].TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String)
                return v.GetString() ?? string.Empty;
            return string.Empty;
        }
    }
}
