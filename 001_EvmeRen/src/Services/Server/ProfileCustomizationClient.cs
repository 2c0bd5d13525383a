/*
 * Writes the user's cosmetic settings as a JSON body to the profile customization endpoint and
 * reads the server copy back as a string. Both calls take the bearer token from the auth bridge
 * and give up without a request when none is present. Failures come back as false or null rather
 * than being thrown or queued, and only the publish retries after a 401, refreshing the token
 * once.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Server
{
    /// <summary>
    /// Publiziert die oeffentlichen Kosmetik-Einstellungen an den eigenen
    /// Konto-Datensatz. Bewusst OHNE ActionQueue-Enqueue: ohne Login oder bei
    /// Netz-/Server-Fehlern wird nichts gesendet.
    /// </summary>
    public sealed class ProfileCustomizationClient
    {
        /// <summary>
        /// One client is shared by all instances with a 15 s timeout, and a timeout becomes an
        /// exception that both methods catch.
        /// </summary>
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        private readonly ServerAuthBridge _auth;

        public ProfileCustomizationClient(ServerAuthBridge auth)
        {
            _auth = auth;
        }

        /// <summary>
        /// The public entry always allows one refresh, and the private overload switches it off for
        /// the retry so a second 401 returns false instead of recursing again.
        /// </summary>
        public Task<bool> PublishAsync(string json, CancellationToken ct = default) => PublishAsync(json, allowRefresh: true, ct);

        private async Task<bool> PublishAsync(string json, bool allowRefresh, CancellationToken ct)
        {
            // Blank JSON is rejected before the token check, and the JSON text itself is not
            // validated here.
            if (string.IsNullOrWhiteSpace(json)) return false;
            var token = _auth.AccessToken;
            if (string.IsNullOrEmpty(token)) return false;
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Put, "https://playvault.example/api/profile/customization")
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await Http.SendAsync(req, ct);
                if (resp.StatusCode == HttpStatusCode.Unauthorized && allowRefresh)
                {
                    // The retry re-reads AccessToken at its start, so it sends the refreshed
                    // token. If that token is empty, the retry returns false at the token check.
                    if (await _auth.RefreshAsync(ct))
                        return await PublishAsync(json, allowRefresh: false, ct);
                    return false;
                }
                // Any non-2xx status, including a second 401, yields false.
                return resp.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Liest den SERVER-Stand des eigenen Kosmetik-Blobs, um den lokalen
        ///   Cache zu aktualisieren.
        ///   null = nicht eingeloggt / Netz- oder Server-Fehler (der bisherige Cache bleibt
        ///   dann aktuell).</summary>
        public async Task<string?> FetchOwnAsync(CancellationToken ct = default)
        {
            var token = _auth.AccessToken;
            if (string.IsNullOrEmpty(token)) return null; // nicht eingeloggt → nichts wiederherstellen
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Get,
                    "https://playvault.example/api/profile/customization");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await Http.SendAsync(req, ct);
                // A 401 is treated like any other failure here: there is no refresh, just null.
                if (!resp.IsSuccessStatusCode) return null;
                var body = await resp.Content.ReadAsStringAsync(ct);
                using var doc = JsonDocument.Parse(body);
                // The server's blob is expected as a string inside "customization". A missing
                // field or a non-string value, e.g. an object or null, returns null so the caller
                // keeps its cache.
                if (!doc.RootElement.TryGetProperty("customization", out var cust)) return null;
                if (cust.ValueKind != JsonValueKind.String) return null; // kein String → nichts wiederherzustellen
                return cust.GetString();
            }
            catch
            {
                return null; // Netz-/Parse-Fehler: bisheriger Cache bleibt
            }
        }
    }
}
