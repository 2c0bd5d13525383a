/*
 * Fetches the signed-in user's per-game playtime list from the server and turns it into entries.
 * FetchAsync sends a bearer-token GET. The body may be a bare JSON array or an object that wraps
 * the array under one of several keys. Each array element becomes an entry with defaulted fields.
 * The method returns an empty list when there is no token, on a non-success status, on an unusable
 * body or on any exception, so an empty result does not tell a caller whether the fetch failed or
 * there was no data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Server;

namespace EvmeRen.Services.Server;

public sealed class PlatformPlaytimeMineClient
{
    private const string PlaytimeMineUrl = "https://platform.example/api/platform/playtime/mine";

    /// <summary>
    /// One static client is shared by every instance; the 15-second timeout applies to each
    /// request.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>
    /// Keys are tried in this order and the first whose value is an array wins. For example, with
    /// "games" holding an object and "items" holding an array, "items" is used.
    /// </summary>
    private static readonly string[] WrapperKeys = { "games", "playtimes", "items", "entries" };

    private readonly ServerAuthBridge _auth;

    public PlatformPlaytimeMineClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }

    public async Task<IReadOnlyList<PlatformPlaytimeMineEntry>> FetchAsync(CancellationToken ct = default)
    {
        string? token = _auth?.AccessToken;
        // Without a token no request is sent at all.
        if (string.IsNullOrEmpty(token)) return Array.Empty<PlatformPlaytimeMineEntry>();
        try
        {
            using HttpRequestMessage req = new(HttpMethod.Get, PlaytimeMineUrl);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            // Any non-success status, including 401, yields an empty list; this client does not
            // refresh the token or retry.
            if (!resp.IsSuccessStatusCode) return Array.Empty<PlatformPlaytimeMineEntry>();
            string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;

            // The found flag keeps EnumerateArray from running on the default, undefined element
            // when neither shape matched.
            JsonElement arr = default;
            bool found = false;
            if (root.ValueKind == JsonValueKind.Array)
            {
                arr = root;
                found = true;
            }
            else if (root.ValueKind == JsonValueKind.Object)
            {
                foreach (string key in WrapperKeys)
                {
                    if (root.TryGetProperty(key, out JsonElement candidate) &&
                        candidate.ValueKind == JsonValueKind.Array)
                    {
                        arr = candidate;
                        found = true;
                        break;
                    }
                }
            }
            if (!found) return Array.Empty<PlatformPlaytimeMineEntry>();

            List<PlatformPlaytimeMineEntry> list = new();
            // Each element is read as an object: TryGetProperty throws on any other kind, and the
            // outer catch then returns an empty list for the whole response.
            foreach (JsonElement g in arr.EnumerateArray())
            {
                string provider = g.TryGetProperty("provider", out JsonElement pv) && pv.ValueKind == JsonValueKind.String
                    ? pv.GetString() ?? ""
                    : "";
                string gameId = g.TryGetProperty("providerGameId", out JsonElement iv) && iv.ValueKind == JsonValueKind.String
                    ? iv.GetString() ?? ""
                    : "";
                // A provider or game id that is absent, non-string or blank drops that element,
                // while a missing name only leaves the name empty.
                if (string.IsNullOrWhiteSpace(provider) || string.IsNullOrWhiteSpace(gameId)) continue;
                string name = g.TryGetProperty("name", out JsonElement nv) && nv.ValueKind == JsonValueKind.String
                    ? nv.GetString() ?? ""
                    : "";
                // Minutes stay 0 unless the value is a JSON number, and fractional values are kept
                // as they are.
                double minutes = 0;
                if (g.TryGetProperty("playtimeMinutes", out JsonElement mv) && mv.ValueKind == JsonValueKind.Number)
                    minutes = mv.GetDouble();
                // When reportedUtc is absent or unparseable, the time of parsing stands in for it.
                DateTime reportedUtc = DateTime.UtcNow;
                if (g.TryGetProperty("reportedUtc", out JsonElement rv) &&
                    rv.ValueKind == JsonValueKind.String &&
                    DateTime.TryParse(rv.GetString(), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime parsed))
                {
                    // AssumeUniversal plus AdjustToUniversal reads a string without an offset as
                    // UTC; the kind is forced to Utc so callers always see UTC.
                    reportedUtc = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
                }
                list.Add(new PlatformPlaytimeMineEntry
                {
                    Provider = provider,
                    ProviderGameId = gameId,
                    Name = name,
                    PlaytimeMinutes = minutes,
                    ReportedUtc = reportedUtc,
                });
            }
            return list;
        }
        catch
        {
            // Every exception ends up here, cancellation and timeouts included.
            return Array.Empty<PlatformPlaytimeMineEntry>();
        }
    }
}
