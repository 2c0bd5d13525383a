/*
 * Looks up games in a public GraphQL catalog in two steps, each a JSON POST to one endpoint.
 * SearchAsync sends a keyword query, keeps every element that has a title, and packs its namespace
 * and id into one "namespace:id" external id. FetchMetadataAsync splits that id back apart to
 * query a single offer and fills a GameMetadataResult from it. Both methods share the injected
 * HttpClient and use the static PickImage to choose an image URL. A non-success HTTP status gives
 * an empty list or null instead of results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.GameAdding.Search;

/// <summary>
/// Live Epic Games Store catalog lookups via the public GraphQL endpoint —
/// no auth required for read. Two calls: a search query that finds candidate
/// offers, and a separate per-id query that pulls description / release /
/// seller metadata. Search results carry a <c>namespace:id</c> external id
/// so the detail call has everything it needs.
/// </summary>
public class EpicStoreSearchService
{
    /// <summary>
    /// Both the search query and the offer query are posted here. Only the request body tells them
    /// apart.
    /// </summary>
    private const string GraphQlEndpoint = "https://www.epicgames.com/graphql";
    private readonly HttpClient _http;

    public EpicStoreSearchService(HttpClient http)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    public async Task<IReadOnlyList<GameSearchHit>> SearchAsync(string query, CancellationToken ct)
    {
        // A blank query returns before any network call is made.
        if (string.IsNullOrWhiteSpace(query)) return Array.Empty<GameSearchHit>();

        // The catalog.searchStore variant accepts a free-text keywords clause
        // and returns a thumbnail + name list. We pull a small page (20).
        const string graphQuery =
            "query searchStoreQuery($keywords: String, $country: String!, $locale: String, $count: Int) {" +
            " Catalog {" +
            " searchStore(keywords: $keywords, country: $country, locale: $locale, count: $count) {" +
            " elements { id title namespace keyImages { type url } }" +
            " }" +
            " }" +
            " }";

        // The anonymous object serializes to the GraphQL shape {query, variables}. Country and
        // locale are fixed, and count caps the page at 20 elements.
        var body = new
        {
            query = graphQuery,
            variables = new
            {
                keywords = query,
                country = "US",
                locale = "en-US",
                count = 20,
            },
        };

        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var resp = await _http.PostAsync(GraphQlEndpoint, content, ct).ConfigureAwait(false);
        // A failed status gives an empty result, so callers never see the HTTP error.
        if (!resp.IsSuccessStatusCode) return Array.Empty<GameSearchHit>();
        string json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        var hits = new List<GameSearchHit>();
        using var doc = JsonDocument.Parse(json);
        // Each missing level of data.Catalog.searchStore.elements returns the empty list built
        // just above.
        if (!doc.RootElement.TryGetProperty("data", out var dataEl)) return hits;
        if (!dataEl.TryGetProperty("Catalog", out var catalogEl)) return hits;
        if (!catalogEl.TryGetProperty("searchStore", out var storeEl)) return hits;
        if (!storeEl.TryGetProperty("elements", out var elements)) return hits;

        foreach (var el in elements.EnumerateArray())
        {
            if (!el.TryGetProperty("title", out var titleEl)) continue;
            string name = titleEl.GetString() ?? string.Empty;
            // Elements with a missing, null or empty title are skipped and never reach the hit
            // list.
            if (string.IsNullOrEmpty(name)) continue;

            string id = el.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? string.Empty : string.Empty;
            string ns = el.TryGetProperty("namespace", out var nsEl) ? nsEl.GetString() ?? string.Empty : string.Empty;
            // For namespace "abc" and id "123" this gives "abc:123". With no namespace it is just
            // "123", and FetchMetadataAsync then queries with an empty namespace.
            string composite = string.IsNullOrEmpty(ns) ? id : ns + ":" + id;
            if (string.IsNullOrEmpty(composite)) continue;

            // The hit may have no thumbnail. PickImage returns null when the element has no usable
            // image.
            string? thumb = PickImage(el);

            hits.Add(new GameSearchHit
            {
                Storefront = GameStorefront.Epic,
                ExternalId = composite,
                Name = name,
                ThumbnailUrl = thumb,
            });
        }
        return hits;
    }

    public async Task<GameMetadataResult?> FetchMetadataAsync(string compositeId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(compositeId)) return null;

        string ns = string.Empty;
        string id = compositeId;
        // The id is split at the first colon only, so "abc:1:2" gives namespace "abc" and id
        // "1:2". Because sep must be greater than 0, a leading colon or no colon keeps the whole
        // string as the id.
        int sep = compositeId.IndexOf(':');
        if (sep > 0)
        {
            ns = compositeId.Substring(0, sep);
            id = compositeId.Substring(sep + 1);
        }

        // Query the catalog offer directly by (namespace, id).
        const string graphQuery =
            "query catalogOffer($id: String!, $namespace: String!, $locale: String, $country: String!) {" +
            " Catalog {" +
            " catalogOffer(id: $id, namespace: $namespace, locale: $locale) {" +
            " title description longDescription effectiveDate seller { name }" +
            " developerDisplayName publisherDisplayName keyImages { type url }" +
            " tags { name groupName }" +
            " }" +
            " }" +
            " }";

        var body = new
        {
            query = graphQuery,
            variables = new { id, @namespace = ns, locale = "en-US", country = "US" },
        };

        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var resp = await _http.PostAsync(GraphQlEndpoint, content, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) return null;
        string json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("data", out var dataEl)) return null;
        if (!dataEl.TryGetProperty("Catalog", out var catalogEl)) return null;
        // The offer can be present but JSON null, for example when nothing matches the id. Both
        // cases give null.
        if (!catalogEl.TryGetProperty("catalogOffer", out var offer) || offer.ValueKind == JsonValueKind.Null) return null;

        var result = new GameMetadataResult();
        if (offer.TryGetProperty("title", out var t)) result.Name = t.GetString() ?? string.Empty;
        if (offer.TryGetProperty("description", out var d)) result.Description = d.GetString() ?? string.Empty;
        // longDescription is used only when description is missing, null or empty.
        if (string.IsNullOrEmpty(result.Description) && offer.TryGetProperty("longDescription", out var ld))
            result.Description = ld.GetString() ?? string.Empty;

        if (offer.TryGetProperty("developerDisplayName", out var devEl)) result.Developer = devEl.GetString() ?? string.Empty;
        if (offer.TryGetProperty("publisherDisplayName", out var pubEl)) result.Publisher = pubEl.GetString() ?? string.Empty;
        // The seller name fills Publisher only when publisherDisplayName is absent or empty.
        if (string.IsNullOrEmpty(result.Publisher) && offer.TryGetProperty("seller", out var seller)
            && seller.TryGetProperty("name", out var sn)) result.Publisher = sn.GetString() ?? string.Empty;

        if (offer.TryGetProperty("effectiveDate", out var ed))
        {
            string? dateText = ed.GetString();
            // An absent, null or unparseable date leaves ReleaseDate at its default.
            if (DateTime.TryParse(dateText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                result.ReleaseDate = parsed;
        }

        // Tags [{Action, genre}, {Indie, Genre}, {Single, feature}] give "Action, Indie", because
        // the group is compared without regard to case. An array with no genre tags sets Genre to
        // an empty string.
        if (offer.TryGetProperty("tags", out var tags) && tags.ValueKind == JsonValueKind.Array)
        {
            // Epic's tags array is a flat list with groupName metadata — pick
            // any tag whose group is "genre".
            var genres = tags.EnumerateArray()
                .Where(x => x.TryGetProperty("groupName", out var g)
                            && string.Equals(g.GetString(), "genre", StringComparison.OrdinalIgnoreCase))
                .Select(x => x.TryGetProperty("name", out var n) ? n.GetString() : null)
                .Where(s => !string.IsNullOrEmpty(s));
            result.Genre = string.Join(", ", genres);
        }

        // The offer uses the same image priority as the search hits.
        result.CoverImageUrl = PickImage(offer);
        return result;
    }

    // Epic key images are typed by purpose. Prefer the wide variants, then
    // thumbnail, then tall ones, in priority order. The same logic is
    // used in both search results (per-hit) and metadata fetch (per-game).
    private static string? PickImage(JsonElement el)
    {
        // A missing or non-array keyImages returns null before any matching is tried.
        if (!el.TryGetProperty("keyImages", out var images)) return null;
        if (images.ValueKind != JsonValueKind.Array) return null;

        string[] preferred =
        {
            "OfferImageWide", "DieselStoreFrontWide", "Thumbnail",
            "OfferImageTall", "DieselStoreFrontTall",
        };

        // The array is scanned once for each preferred type, so priority beats array order. For
        // [Thumbnail, OfferImageWide], OfferImageWide is returned.
        foreach (var p in preferred)
        {
            foreach (var img in images.EnumerateArray())
            {
                if (img.TryGetProperty("type", out var tEl)
                    && string.Equals(tEl.GetString(), p, StringComparison.OrdinalIgnoreCase)
                    && img.TryGetProperty("url", out var uEl))
                {
                    string? u = uEl.GetString();
                    // An entry of the right type with an empty URL does not end the search.
                    // Scanning goes on to later entries and then to lower-priority types.
                    if (!string.IsNullOrEmpty(u)) return u;
                }
            }
        }

        // Final fallback: any image with a URL.
        foreach (var img in images.EnumerateArray())
        {
            // Any type, including ones not in the preferred list, is accepted here. The first
            // non-empty URL in array order wins.
            if (img.TryGetProperty("url", out var uEl))
            {
                string? u = uEl.GetString();
                if (!string.IsNullOrEmpty(u)) return u;
            }
        }

        // The result is null only when no entry has a non-empty URL.
        return null;
    }
}
