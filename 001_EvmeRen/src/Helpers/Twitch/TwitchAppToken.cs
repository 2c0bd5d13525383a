/*
 * Obtains and caches an app access token from the Twitch OAuth client-credentials endpoint using
 * the stored client id and secret. A quick unlocked check returns a token that is still valid.
 * Otherwise callers queue on a one-slot semaphore and check again, so concurrent callers trigger a
 * single request. Once the lock is held, missing credentials, a non-success status, a missing
 * token or any exception yield an empty string instead of a throw.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading;

namespace EvmeRen.Helpers.Twitch
{
    public static class TwitchAppToken
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private static readonly SemaphoreSlim TokenLock = new SemaphoreSlim(1, 1);
        private static string _token = "";
        private static DateTime _tokenExpiresUtc = DateTime.MinValue;

        public static async Task<string> GetAsync(CancellationToken ct)
        {
            if (!string.IsNullOrEmpty(_token) && DateTime.UtcNow < _tokenExpiresUtc) return _token;

            await TokenLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (!string.IsNullOrEmpty(_token) && DateTime.UtcNow < _tokenExpiresUtc) return _token;

                string clientId = ApiKeyStore.IgdbClientId;
                string clientSecret = ApiKeyStore.IgdbClientSecret;
                if (!ApiKeyStore.Has(clientId) || !ApiKeyStore.Has(clientSecret)) return "";

                string url = $"https://id.twitch.tv/oauth2/token?client_id={clientId}&client_secret={clientSecret}&grant_type=client_credentials";
                using (var req = new HttpRequestMessage(HttpMethod.Post, url))
                using (var resp = await Http.SendAsync(req, ct).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return "";
                    string json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    using (var doc = JsonDocument.Parse(json))
                    {
                        string token = doc.RootElement.TryGetProperty("access_token", out var v) ? (v.GetString() ?? "") : "";
                        if (string.IsNullOrEmpty(token)) return "";
                        long seconds = 3600L;
                        if (doc.RootElement.TryGetProperty("expires_in", out var ev) && ev.ValueKind == JsonValueKind.Number) seconds = ev.GetInt64();
                        _token = token;
                        // Expiry is set 60 seconds early but never less than 60 seconds ahead:
                        // expires_in 3600 gives 3540 and 90 gives 60, and a missing or non-numeric
                        // expires_in is treated as 3600.
                        _tokenExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(60L, seconds - 60L));
                        return _token;
                    }
                }
            }
            catch { return ""; }
            finally { try { TokenLock.Release(); } catch { } }
        }
    }
}
