/*
 * Fetches the signed-in user's per-platform credential records from the server with the bearer
 * access token and parses the JSON by hand into ProviderCredential records. A missing token, a
 * non-success status, a body without a providers array, or any exception all give an empty list,
 * so callers need no error handling of their own. Field then reads one value per key, with "" for
 * absent keys.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace EvmeRen.Services.Server;

/// Per-platform session fields (Epic, Valdemex), fetched from
/// <c>GET /api/platform/credentials</c> under the user's access token
/// ({ providers:[{ provider, providerUserId, needsRelink, fields }] }).
/// Returns an empty list on any failure.
public sealed class PlatformCredentialsClient
{
    /// <summary>
    /// A timeout here surfaces as an exception, which the catch below turns into an empty list.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly ServerAuthBridge _auth;

    public PlatformCredentialsClient(ServerAuthBridge auth) => _auth = auth;

    public async Task<IReadOnlyList<ProviderCredential>> FetchAsync(CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        // With no token no request is sent at all.
        if (string.IsNullOrEmpty(token)) return Array.Empty<ProviderCredential>();

        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get, "https://server.example/api/platform/credentials");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return Array.Empty<ProviderCredential>();
            var body = await resp.Content.ReadAsStringAsync(ct);

            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("providers", out var arr) ||
                arr.ValueKind != JsonValueKind.Array) return Array.Empty<ProviderCredential>();

            var list = new List<ProviderCredential>();
            foreach (var p in arr.EnumerateArray())
            {
                var provider = p.TryGetProperty("provider", out var pv) && pv.ValueKind == JsonValueKind.String
                    ? pv.GetString() ?? "" : "";
                // Entries whose provider is missing, not a string, or empty are dropped.
                if (string.IsNullOrEmpty(provider)) continue;
                // Only the JSON literal true counts; a string "true" gives false.
                var needsRelink = p.TryGetProperty("needsRelink", out var nr)
                    && nr.ValueKind == JsonValueKind.True;
                var providerUserId = p.TryGetProperty("providerUserId", out var pu)
                    && pu.ValueKind == JsonValueKind.String ? pu.GetString() ?? "" : "";

                var fields = new Dictionary<string, string>(StringComparer.Ordinal);
                // Only non-empty string values are kept, so numbers, nulls and nested objects are
                // dropped; a repeated name keeps its last value.
                if (p.TryGetProperty("fields", out var fo) && fo.ValueKind == JsonValueKind.Object)
                    foreach (var f in fo.EnumerateObject())
                        if (f.Value.ValueKind == JsonValueKind.String)
                        {
                            var s = f.Value.GetString();
                            if (!string.IsNullOrEmpty(s)) fields[f.Name] = s;
                        }

                list.Add(new ProviderCredential(provider, providerUserId, needsRelink, fields));
            }
            return list;
        }
        catch
        {
            // Cancellation through ct is also caught here, so a cancelled fetch returns empty
            // instead of throwing.
            return Array.Empty<ProviderCredential>();
        }
    }

    public sealed record ProviderCredential(
        string Provider, string ProviderUserId, bool NeedsRelink,
        IReadOnlyDictionary<string, string> Fields)
    {
        /// Case-sensitive field lookup, "" when absent.
        public string Field(string key)
            => Fields.TryGetValue(key, out var v) ? v : "";
    }
}
