using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.Server
{
    /// <summary>
    /// Publishes the minimal "what can I give this person" set to the server so the website's
    /// game-invite builder can offer actual titles instead of a bare platform dropdown.
    /// (POST /api/library/invite-games).
    ///
    /// The distinct (Platform, AppId-or-Name) pool is pushed only when it differs from the
    /// last successfully published pool.
    /// </summary>
    public sealed class InviteGamesPublisher
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// A control character as separator, so keys built from names that contain ordinary
        /// punctuation stay distinct.
        /// </summary>
        private const char Sep = '\u0001';

        // Platforms whose entries are offered whether or not they are installed.
        private static readonly HashSet<string> AlwaysOfferablePlatforms = new(StringComparer.OrdinalIgnoreCase)
        {
            "PSN",
        };

        private readonly ServerAuthBridge _auth;

        /// <summary>
        /// Empty until the first successful push, so the first non-empty pool is always sent.
        /// </summary>
        private string _lastSignature = string.Empty;

        // Serialise pushes: rebuild triggers can race (bootstrap + later rebuild). Without this a
        // late-finishing stale sync could overwrite a newer pool.
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        public InviteGamesPublisher(ServerAuthBridge auth)
        {
            _auth = auth;
        }

        /// <summary>
        /// Builds the distinct (platform, appId-or-name) pool and posts it if it differs from the
        /// last successfully published pool. Silent no-op when unauthenticated or unchanged;
        /// never throws.
        /// </summary>
        public async Task PublishAsync(IEnumerable<GameData> library, CancellationToken ct = default)
        {
            try
            {
                if (library == null) return;
                var token = _auth.AccessToken;
                if (string.IsNullOrEmpty(token)) return;

                // Rows and signature are built before waiting on the gate, so the wait protects
                // only the compare, send and store.
                var rows = BuildRows(library);
                var signature = BuildSignature(rows);

                await _gate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // Compared inside the gate so two racing calls with the same pool do not both
                    // post it.
                    if (signature == _lastSignature) return;

                    var json = JsonSerializer.Serialize(new { games = rows });
                    using var resp = await SendOnceAsync(token, json, ct).ConfigureAwait(false);

                    if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        if (!await _auth.RefreshAsync(ct).ConfigureAwait(false)) return;
                        var fresh = _auth.AccessToken;
                        if (string.IsNullOrEmpty(fresh)) return;
                        using var retry = await SendOnceAsync(fresh, json, ct).ConfigureAwait(false);
                        // The signature is kept only after a successful post, so a failed push is
                        // retried on the next call.
                        if (retry.IsSuccessStatusCode) _lastSignature = signature;
                        return;
                    }

                    if (resp.IsSuccessStatusCode) _lastSignature = signature;
                }
                finally
                {
                    _gate.Release();
                }
            }
            catch { }
        }

        // Distinct (platform, appId-or-name). Name is the fallback key when no store id is available.
        private static List<Row> BuildRows(IEnumerable<GameData> library)
        {
            var rows = new List<Row>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var g in library)
            {
                if (g == null) continue;

                var name = (g.Name ?? string.Empty).Trim();
                if (name.Length == 0) continue;

                var platform = (g.Platform ?? string.Empty).Trim();
                if (platform.Length == 0) continue;

                // Offering filter: include if the platform is always-offerable or the entry is INSTALLED.
                bool alwaysOfferable = AlwaysOfferablePlatforms.Contains(platform);
                bool productionInstalled = string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase);
                if (!alwaysOfferable && !productionInstalled) continue;

                var appId = (g.AppId ?? string.Empty).Trim();
                // Without a store id the trimmed name becomes the key, e.g. "name:Foo", so titles
                // without an id are still unique per platform.
                if (appId.Length == 0) appId = "name:" + name;

                // Keys compare case-insensitively, so two entries differing only in case collapse
                // to the first one seen.
                if (!seen.Add(platform + Sep + appId)) continue;

                rows.Add(new Row { name = name, platform = platform, appId = appId });
            }

            return rows;
        }

        // Order-stable signature so a reordered-but-identical library doesn't spam the endpoint.
        private static string BuildSignature(List<Row> rows)
        {
            var sb = new StringBuilder(rows.Count * 24);
            // Sorted so the same set in any order gives the same signature, with name as a
            // tiebreaker so a rename is still sent.
            foreach (var row in rows
                         .OrderBy(r => r.platform, StringComparer.OrdinalIgnoreCase)
                         .ThenBy(r => r.appId, StringComparer.OrdinalIgnoreCase)
                         .ThenBy(r => r.name, StringComparer.OrdinalIgnoreCase))
            {
                sb.Append(row.platform).Append(Sep)
                  .Append(row.appId).Append(Sep)
                  .Append(row.name).Append(Sep);
            }
            return sb.ToString();
        }

        private static async Task<HttpResponseMessage> SendOnceAsync(string token, string json, CancellationToken ct)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.example/api/library/invite-games")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The caller owns and disposes the returned response.
            return await Http.SendAsync(req, ct).ConfigureAwait(false);
        }

        private sealed class Row
        {
            public string name { get; set; } = string.Empty;
            public string platform { get; set; } = string.Empty;
            public string appId { get; set; } = string.Empty;
        }
    }
}
