/*
 * Sends POST queries to IGDB v4 endpoints, authorising each one with a Twitch client-credentials
 * token. The token is cached in static fields and minted by only one caller at a time. Requests go
 * through a one-slot gate and are spaced at least 300 ms apart. Failures come back as null or an
 * empty string rather than exceptions, and Escape prepares string values for use inside quoted
 * query text.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;

namespace EvmeRen.Services.Platform
{
    public static class IgdbClient
    {
        private static readonly System.Net.Http.HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        /// <summary>
        /// Lets one request through at a time. _lastCallUtc is read and written only while this
        /// gate is held.
        /// </summary>
        private static readonly SemaphoreSlim CallGate = new(1, 1);

        private static readonly TimeSpan MinCallSpacing = TimeSpan.FromMilliseconds(300.0);

        private static DateTime _lastCallUtc = DateTime.MinValue;

        /// <summary>
        /// Guards every read and write of _token and _tokenExpiresUtc. TokenGate, by contrast, is
        /// held across the async token request.
        /// </summary>
        private static readonly object TokenLock = new object();

        private static readonly SemaphoreSlim TokenGate = new(1, 1);

        private static string _token = "";

        private static DateTime _tokenExpiresUtc = DateTime.MinValue;

        public static bool IsConfigured
        {
            get
            {
                if (ApiKeyStore.Has(ApiKeyStore.IgdbClientId))
                {
                    return ApiKeyStore.Has(ApiKeyStore.IgdbClientSecret);
                }

                return false;
            }
        }

        /// <summary>
        /// Returns the raw response body, or null when no client id is stored, no token can be
        /// obtained, the status is not success, or anything throws, cancellation included. The gate
        /// is released only if WaitAsync actually acquired it.
        /// </summary>
        public static async Task<string> PostAsync(string endpoint, string body, CancellationToken ct = default)
        {
            string idValue = ApiKeyStore.IgdbClientId;
            if (!ApiKeyStore.Has(idValue))
            {
                return null;
            }

            string text = await GetTokenAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            bool acquired = false;
            try
            {
                await CallGate.WaitAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
                acquired = true;
                // For example, if the last call started 100 ms ago, the method waits 200 ms. The
                // timestamp is taken before the request is sent, so spacing is measured between
                // request starts.
                TimeSpan timeSpan = DateTime.UtcNow - _lastCallUtc;
                if (timeSpan < MinCallSpacing)
                {
                    await Task.Delay(MinCallSpacing - timeSpan, ct).ConfigureAwait(continueOnCapturedContext: false);
                }

                _lastCallUtc = DateTime.UtcNow;
                using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, "https://api.igdb.com/v4/" + endpoint);
                req.Headers.TryAddWithoutValidation("Client-ID", idValue);
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + text);
                req.Headers.TryAddWithoutValidation("Accept", "application/json");
                req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using HttpResponseMessage resp = await Http.SendAsync(req, ct).ConfigureAwait(continueOnCapturedContext: false);
                if (!resp.IsSuccessStatusCode)
                {
                    return null;
                }

                return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch
            {
                return null;
            }
            finally
            {
                if (acquired)
                {
                    CallGate.Release();
                }
            }
        }

        /// <summary>
        /// Returns the cached token while it is unexpired. Otherwise it mints a new token under
        /// TokenGate and checks again after getting the gate, because another caller may have
        /// stored a token while this one waited. Any failure returns an empty string, which
        /// PostAsync treats as "no token".
        /// </summary>
        private static async Task<string> GetTokenAsync(CancellationToken ct)
        {
            lock (TokenLock)
            {
                if (!string.IsNullOrEmpty(_token) && DateTime.UtcNow < _tokenExpiresUtc)
                {
                    return _token;
                }
            }

            string id = ApiKeyStore.IgdbClientId;
            string secret = ApiKeyStore.IgdbClientSecret;
            if (!ApiKeyStore.Has(id) || !ApiKeyStore.Has(secret))
            {
                return "";
            }

            bool minting = false;
            try
            {
                await TokenGate.WaitAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
                minting = true;
                lock (TokenLock)
                {
                    if (!string.IsNullOrEmpty(_token) && DateTime.UtcNow < _tokenExpiresUtc)
                    {
                        return _token;
                    }
                }

                string requestUri = "https://id.twitch.tv/oauth2/token?client_id=" + Uri.EscapeDataString(id) + "&client_secret=" + Uri.EscapeDataString(secret) + "&grant_type=client_credentials";
                using HttpResponseMessage resp = await Http.PostAsync(requestUri, null, ct).ConfigureAwait(continueOnCapturedContext: false);
                if (!resp.IsSuccessStatusCode)
                {
                    return "";
                }

                string json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
                using JsonDocument jsonDocument = JsonDocument.Parse(json);
                if (!jsonDocument.RootElement.TryGetProperty("access_token", out var tokEl))
                {
                    return "";
                }

                string value = tokEl.GetString() ?? "";
                if (string.IsNullOrEmpty(value))
                {
                    return "";
                }

                JsonElement expEl;
                // A missing or non-numeric expires_in counts as 3600 seconds.
                int num = ((!jsonDocument.RootElement.TryGetProperty("expires_in", out expEl) || expEl.ValueKind != JsonValueKind.Number) ? 3600 : expEl.GetInt32());
                lock (TokenLock)
                {
                    _token = value;
                    // The cache keeps the token for expires_in minus 3600 seconds, but never less
                    // than 60. So a lifetime of 5,000,000 seconds is cached for 4,996,400 seconds,
                    // while 3600 seconds is cached for only 60.
                    _tokenExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, num - 3600));
                }

                return value;
            }
            catch
            {
                return "";
            }
            finally
            {
                if (minting)
                {
                    TokenGate.Release();
                }
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again. For example, a"b\ becomes a\"b\\, and null becomes an empty
        /// string.
        /// </summary>
        public static string Escape(string s)
        {
            return (s ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
