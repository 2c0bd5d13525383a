/*
 * Looks up games on the Steam store web API through the injected HttpClient. SearchAsync turns a
 * text query into a list of search hits, and FetchMetadataAsync turns one app id into a filled
 * metadata record. Both parse the body with JsonDocument and tolerate absent fields, but they fail
 * differently: search throws on an error status, while the metadata fetch returns null. Awaits use
 * ConfigureAwait(false), so continuations don't return to the caller's synchronization context.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.GameAdding.Search;

public class SteamStoreSearchService
{
    /// <summary>
    /// Supplied by the caller and never disposed here; the using declarations dispose only each
    /// response.
    /// </summary>
    private readonly HttpClient _http;
    public SteamStoreSearchService(HttpClient http)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }
    public async Task<IReadOnlyList<GameSearchHit>> SearchAsync(string query, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(query))
            return Array.Empty<GameSearchHit>();
        // The query is percent-escaped, so "half life 2" is sent as half%20life%202. The language
        // and country parameters are fixed in the string.
        string url = "https://store.steampowered.com/api/storesearch/?term=" + Uri.EscapeDataString(query) + "&l=english&cc=US";
        using HttpResponseMessage resp = await _http.GetAsync(url, ct).ConfigureAwait(continueOnCapturedContext: false);
        // Throws HttpRequestException on a non-success status instead of returning an empty list.
        resp.EnsureSuccessStatusCode();
        string json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
        var hits = new List<GameSearchHit>();
        using var doc = JsonDocument.Parse(json);
        // A body without items yields the empty list. If items is present, it must be an array, or
        // EnumerateArray throws.
        if (!doc.RootElement.TryGetProperty("items", out var items))
            return hits;
        foreach (JsonElement item in items.EnumerateArray())
        {
            if (!item.TryGetProperty("id", out var idEl) || !item.TryGetProperty("name", out var nameEl))
                continue;
            // The id may arrive as a number or a string. A number is written with invariant
            // culture, so 620 becomes "620" in every locale.
            string id = ((idEl.ValueKind != JsonValueKind.Number) ? (idEl.GetString() ?? string.Empty) : idEl.GetInt64().ToString(CultureInfo.InvariantCulture));
            string name = nameEl.GetString() ?? string.Empty;
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(name))
                continue;
            // A missing tiny_image leaves the thumbnail null rather than skipping the hit.
            string thumb = ((!item.TryGetProperty("tiny_image", out var t)) ? null : t.GetString());
            hits.Add(new GameSearchHit
            {
                Storefront = GameStorefront.Steam,
                ExternalId = id,
                Name = name,
                ThumbnailUrl = thumb
            });
        }
        return hits;
    }
    public async Task<GameMetadataResult> FetchMetadataAsync(string appId, CancellationToken ct)
    {
        // A blank id, a failed status, a missing entry, a false success flag or a missing data
        // object each give null instead of throwing.
        if (string.IsNullOrWhiteSpace(appId))
            return null;
        string url = "https://store.steampowered.com/api/appdetails?appids=" + Uri.EscapeDataString(appId) + "&l=english&cc=us";
        using HttpResponseMessage resp = await _http.GetAsync(url, ct).ConfigureAwait(continueOnCapturedContext: false);
        if (!resp.IsSuccessStatusCode)
            return null;
        string json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
        using var doc = JsonDocument.Parse(json);
        // The response object is keyed by the app id exactly as passed, unescaped, so the lookup
        // must use the same text the request was built from.
        if (!doc.RootElement.TryGetProperty(appId, out JsonElement entry))
            return null;
        if (!entry.TryGetProperty("success", out JsonElement ok) || !ok.GetBoolean())
            return null;
        if (!entry.TryGetProperty("data", out JsonElement data))
            return null;
        var result = new GameMetadataResult();
        if (data.TryGetProperty("type", out JsonElement typeEl))
            result.Type = typeEl.GetString() ?? string.Empty;
        if (data.TryGetProperty("name", out JsonElement name))
            result.Name = name.GetString() ?? string.Empty;
        // Null or empty names are dropped before joining: ["A", "", "B"] becomes "A, B".
        if (data.TryGetProperty("developers", out JsonElement devs) && devs.ValueKind == JsonValueKind.Array)
            result.Developer = string.Join(", ", devs.EnumerateArray().Select((JsonElement x) => x.GetString()).Where((string s) => !string.IsNullOrEmpty(s)));
        if (data.TryGetProperty("publishers", out JsonElement pubs) && pubs.ValueKind == JsonValueKind.Array)
            result.Publisher = string.Join(", ", pubs.EnumerateArray().Select((JsonElement x) => x.GetString()).Where((string s) => !string.IsNullOrEmpty(s)));
        if (data.TryGetProperty("genres", out JsonElement genres) && genres.ValueKind == JsonValueKind.Array)
        {
            // Genres are objects; only their description text is kept, and entries without one are
            // skipped.
            IEnumerable<string> g = from s in genres.EnumerateArray().Select(delegate (JsonElement x)
                {
                    JsonElement j;
                    return x.TryGetProperty("description", out j) ? j.GetString() : null;
                })
                where !string.IsNullOrEmpty(s)
                select s;
            result.Genre = string.Join(", ", g);
        }
        if (data.TryGetProperty("categories", out JsonElement cats) && cats.ValueKind == JsonValueKind.Array)
            foreach (JsonElement item in cats.EnumerateArray())
            {
                if (item.TryGetProperty("description", out JsonElement cd))
                {
                    string cs = cd.GetString();
                    if (!string.IsNullOrWhiteSpace(cs))
                        result.Categories.Add(cs);
                }
            }
        if (data.TryGetProperty("release_date", out JsonElement rd) && rd.TryGetProperty("date", out JsonElement dateStr))
        {
            string dateText = dateStr.GetString();
            // Parsed with invariant culture. Text that doesn't parse, such as a placeholder in
            // place of a date, leaves ReleaseDate untouched.
            if (DateTime.TryParse(dateText, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
                result.ReleaseDate = parsed;
        }
        if (data.TryGetProperty("short_description", out JsonElement sd))
            result.Description = sd.GetString() ?? string.Empty;
        // capsule_image is used only when header_image is absent. A header_image present as null
        // sets a null cover with no fallback.
        if (data.TryGetProperty("header_image", out JsonElement hdr))
            result.CoverImageUrl = hdr.GetString();
        else if (data.TryGetProperty("capsule_image", out JsonElement cap))
            result.CoverImageUrl = cap.GetString();
        return result;
    }
}
