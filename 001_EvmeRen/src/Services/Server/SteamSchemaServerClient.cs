using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace EvmeRen.Services.Server;

/// <summary>
/// Fetches the canonical Steam achievement schema (which achievements are hidden)
/// for a given App ID via the EvmeRen server's /api/steam/achievement-schema proxy.
/// The key api.steampowered.com never appears on the client. Caches results in-memory.
/// </summary>
public sealed class SteamSchemaServerClient
{
    /// <summary>
    /// The client and the cache are static, so every instance shares them for the life of the
    /// process.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = System.TimeSpan.FromSeconds(15) };
    private static readonly ConcurrentDictionary<string, IReadOnlyList<string>> Cache
        = new(System.StringComparer.Ordinal);

    private readonly ServerAuthBridge _auth;

    public SteamSchemaServerClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }

    /// <summary>
    /// Returns the list of hidden achievement API names for the given App ID.
    /// Returns an empty array for games with no hidden achievements (valid empty result).
    /// Returns null on any error / unauthenticated state.
    /// </summary>
    public async Task<IReadOnlyList<string>?> FetchHiddenAsync(string appId, CancellationToken ct = default)
    {
        // A blank app id returns an empty list instead of null, so callers see it as "no hidden
        // achievements" rather than an error.
        if (string.IsNullOrWhiteSpace(appId)) return System.Array.Empty<string>();

        // In-memory cache — the achievement schema is static per-app, no reason to re-fetch.
        if (Cache.TryGetValue(appId, out var cached)) return cached;

        var token = _auth.AccessToken;
        // Checked after the cache, so cached answers are still served while signed out.
        if (string.IsNullOrEmpty(token)) return null;

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                "https://server.example/api/steam/achievement-schema"
                + "?appid=" + System.Uri.EscapeDataString(appId));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;

            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            var ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            // Any reply without a literal true "ok" is treated as an error and is not cached, so a
            // later call retries.
            if (!ok) return null;

            var list = new List<string>();
            if (root.TryGetProperty("hidden", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in arr.EnumerateArray())
                {
                    if (e.ValueKind == JsonValueKind.String)
                    {
                        var s = e.GetString();
                        // Null or empty names are skipped, so the cached list holds only non-empty
                        // strings.
                        if (!string.IsNullOrEmpty(s)) list.Add(s);
                    }
                }
            }

            IReadOnlyList<string> result = list;
            // Concurrent first calls for the same app may both fetch; the last write wins, which
            // is harmless since both store the same kind of answer.
            Cache[appId] = result; // cache empty arrays too — valid "no hidden achievements" result is still a cacheable answer
            return result;
        }
        catch { return null; }
    }
}
