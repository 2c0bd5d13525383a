/*
 * Looks up and contributes crowd game metadata over HTTP, authenticating each request with the
 * current access token from ServerAuthBridge. A lookup drops pairs with a blank platform or appId,
 * trims and de-duplicates the rest, and posts them in chunks of 500. Entries returned under
 * "games" pass through ParseRecord and are keyed with MakeKey. A failing chunk only clears the
 * completion flag, and later chunks still run. Contributions are filtered and posted in chunks of
 * 100 with responses ignored. Both paths rethrow cancellation and swallow every other exception.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using EvmeRen.Models.Server;

namespace EvmeRen.Services.Server;

/// <summary>
/// Crowd-sourced game metadata catalog client. Lookups are sent to the
/// server in chunks; the server returns whatever records it currently has.
///
/// Lookup body shape: <c>[{"platform":"ps5","appId":"..."}, ...]</c>
/// Lookup response: <c>{"games":[{...GameMetaRecord fields...}, ...]}</c>
/// </summary>
public sealed class GameMetaCatalogClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly ServerAuthBridge _auth;

    public GameMetaCatalogClient(ServerAuthBridge auth)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
    }

    /// <summary>
    /// Only the platform is lowercased; the appId keeps its case. For example, (" PS5 ", "Abc ")
    /// gives "ps5|Abc". The result dictionary compares ordinally, so callers must build lookup keys
    /// with this same method.
    /// </summary>
    public static string MakeKey(string platform, string appId)
        => (platform ?? string.Empty).Trim().ToLowerInvariant() + "|" + (appId ?? string.Empty).Trim();

    /// <summary>
    /// Lookup the crowd catalog for the given (platform, appId) pairs. Empty
    /// inputs return immediately. Network failures return what we got so far
    /// (or empty); cancellation is rethrown.
    /// Convenience overload that drops the success flag — call
    /// <see cref="LookupDetailedAsync"/> when callers need to distinguish "no
    /// records" from "lookup failed".
    /// </summary>
    public async Task<IReadOnlyDictionary<string, GameMetaRecord>> LookupAsync(
        IReadOnlyList<(string platform, string appId)> keys,
        CancellationToken ct = default)
    {
        var (result, _) = await LookupDetailedAsync(keys, ct).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Lookup the crowd catalog and report whether every chunk succeeded.
    /// Returning <c>false</c> means there was no access token or at least one
    /// chunk failed (network, non-success HTTP status, parse error).
    /// Cancellation is rethrown.
    /// </summary>
    public async Task<(IReadOnlyDictionary<string, GameMetaRecord> Result, bool Completed)> LookupDetailedAsync(
        IReadOnlyList<(string platform, string appId)> keys,
        CancellationToken ct = default)
    {
        var result = new Dictionary<string, GameMetaRecord>(StringComparer.Ordinal);
        // An empty request counts as completed, while a missing token below counts as not
        // completed even though nothing was sent.
        if (keys == null || keys.Count == 0) return (result, true);

        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return (result, false);

        var completed = true;
        // Pairs with a blank member are dropped without marking the lookup incomplete. Distinct
        // compares case-sensitively, so ("PS5","x") and ("ps5","x") are both sent, even though
        // MakeKey later merges their results.
        var distinct = keys.Where(k => !string.IsNullOrWhiteSpace(k.platform) && !string.IsNullOrWhiteSpace(k.appId))
                           .Select(k => (platform: k.platform.Trim(), appId: k.appId.Trim()))
                           .Distinct()
                           .ToList();
        if (distinct.Count == 0) return (result, true);

        const int LookupChunkSize = 500;
        // For example, 1200 distinct pairs give offsets 0, 500 and 1000, and chunks of 500, 500
        // and 200.
        for (var offset = 0; offset < distinct.Count; offset += LookupChunkSize)
        {
            var chunk = distinct.Skip(offset).Take(LookupChunkSize).ToList();
            try
            {
                var body = chunk.Select(k => new { platform = k.platform, appId = k.appId }).ToList();
                var payload = JsonSerializer.Serialize(body);
                using var req = new HttpRequestMessage(HttpMethod.Post, "https://portal.example/api/gamemeta/lookup");
                req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
                // Continuing keeps records gathered from earlier chunks, and later chunks are
                // still requested.
                if (!resp.IsSuccessStatusCode) { completed = false; continue; }
                var respBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(respBody);
                if (!doc.RootElement.TryGetProperty("games", out var arr) || arr.ValueKind != JsonValueKind.Array)
                {
                    completed = false;
                    continue;
                }
                foreach (var g in arr.EnumerateArray())
                {
                    var record = ParseRecord(g);
                    if (record is null) continue;
                    // The key comes from the returned record rather than the requested pair, and a
                    // later record with the same key overwrites an earlier one.
                    result[MakeKey(record.Platform, record.AppId)] = record;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { completed = false; }
        }
        return (result, completed);
    }

    /// <summary>
    /// Fire-and-forget contribution of records to the community catalog.
    /// The outcome of each request is ignored.
    /// </summary>
    public async Task ContributeAsync(IReadOnlyList<GameMetaRecord> records, CancellationToken ct = default)
    {
        if (records is null || records.Count == 0) return;
        var token = _auth.AccessToken;
        // Without a token the records are neither sent nor kept for later.
        if (string.IsNullOrEmpty(token)) return;

        // Records without a Platform or AppId are dropped before sending.
        var valid = records.Where(r => r is not null
            && !string.IsNullOrWhiteSpace(r.Platform)
            && !string.IsNullOrWhiteSpace(r.AppId)).ToList();
        if (valid.Count == 0) return;

        // For example, 250 valid records give requests of 100, 100 and 50 records.
        const int ContributeChunkSize = 100;
        for (var offset = 0; offset < valid.Count; offset += ContributeChunkSize)
        {
            var chunk = valid.Skip(offset).Take(ContributeChunkSize).ToList();
            try
            {
                // Name and Source are sent as empty strings when null; the other optional fields
                // serialise as JSON null.
                var body = chunk.Select(r => new
                {
                    platform = r.Platform,
                    appId = r.AppId,
                    name = r.Name ?? string.Empty,
                    description = r.Description,
                    genres = r.Genres,
                    developer = r.Developer,
                    publisher = r.Publisher,
                    releaseDateUtc = r.ReleaseDateUtc,
                    portraitUrl = r.PortraitUrl,
                    wideUrl = r.WideUrl,
                    heroUrl = r.HeroUrl,
                    logoUrl = r.LogoUrl,
                    source = r.Source ?? string.Empty,
                }).ToList();

                var payload = JsonSerializer.Serialize(body);
                using var req = new HttpRequestMessage(HttpMethod.Post, "https://portal.example/api/gamemeta/contribute");
                req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
                // The status code is never inspected, so a rejected contribution looks the same to
                // callers as an accepted one.
                _ = resp; // we don't depend on the contribute outcome
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }
    }

    /// <summary>
    /// Returns null when platform or appId is missing or blank, or when reading throws, so the
    /// lookup skips that entry instead of failing the chunk.
    /// </summary>
    private static GameMetaRecord? ParseRecord(JsonElement g)
    {
        try
        {
            // A missing, non-string or JSON null property yields the fallback, or an empty string
            // when the fallback is null.
            string Str(string prop, string? fallback) =>
                g.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String
                    ? v.GetString() ?? fallback ?? string.Empty
                    : (fallback ?? string.Empty);
            string? StrNullable(string prop) =>
                g.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            DateTime? DtNullable(string prop)
            {
                if (!g.TryGetProperty(prop, out var v) || v.ValueKind != JsonValueKind.String) return null;
                // A timestamp without an offset is taken as UTC, and one with an offset is
                // converted to UTC. An unparseable value yields null.
                if (DateTime.TryParse(v.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt))
                    return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                return null;
            }

            var platform = Str("platform", "");
            var appId = Str("appId", "");
            if (string.IsNullOrWhiteSpace(platform) || string.IsNullOrWhiteSpace(appId)) return null;

            return new GameMetaRecord
            {
                Platform = platform,
                AppId = appId,
                Name = Str("name", "") ?? string.Empty,
                Description = StrNullable("description"),
                Genres = StrNullable("genres"),
                Developer = StrNullable("developer"),
                Publisher = StrNullable("publisher"),
                ReleaseDateUtc = DtNullable("releaseDateUtc"),
                PortraitUrl = StrNullable("portraitUrl"),
                WideUrl = StrNullable("wideUrl"),
                HeroUrl = StrNullable("heroUrl"),
                LogoUrl = StrNullable("logoUrl"),
                Source = Str("source", "") ?? string.Empty,
                UpdatedUtc = DtNullable("updatedUtc") ?? DateTime.UtcNow,
            };
        }
        catch { return null; }
    }
}
