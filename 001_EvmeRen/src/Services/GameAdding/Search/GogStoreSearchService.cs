using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using EvmeRen.Models;

namespace EvmeRen.Services.GameAdding.Search;

/// <summary>
/// Live GOG.com lookups via the public catalog API — no auth required.
/// Search hits <c>catalog.gog.com</c> (catalog v1) and the per-id
/// <c>api.gog.com/v2/games</c> endpoint supplies rich metadata.
/// Mirrors the Steam service shape so the detail view can dispatch
/// by storefront without special-casing each branch.
/// </summary>
public class GogStoreSearchService
{
    private readonly HttpClient _http;

    public GogStoreSearchService(HttpClient http)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    /// <summary>
    /// Catalog API returns both games and add-ons; we filter to product
    /// types the user can actually add to a library (games + packs).
    /// </summary>
    public async Task<IReadOnlyList<GameSearchHit>> SearchAsync(string query, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(query)) return Array.Empty<GameSearchHit>();

        string url = "https://catalog.gog.com/v1/catalog?limit=20"
                   + "&query=like:" + Uri.EscapeDataString(query)
                   + "&locale=en-US&order=desc:score&productType=in:game,pack";

        using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
        // Unlike the Epic service, a failed status throws here, so GOG outages surface through the
        // aggregator's GogError.
        resp.EnsureSuccessStatusCode();
        string json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        var hits = new List<GameSearchHit>();
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("products", out var products)) return hits;

        foreach (var item in products.EnumerateArray())
        {
            // ID may be numeric or a string — handle both.
            if (!item.TryGetProperty("id", out var idEl)) continue;
            if (!item.TryGetProperty("title", out var nameEl)) continue;

            // GetInt64 throws on a non-integer number; the aggregator catches that as a GOG error
            // for the whole search.
            string id = idEl.ValueKind == JsonValueKind.Number
                ? idEl.GetInt64().ToString(CultureInfo.InvariantCulture)
                : idEl.GetString() ?? string.Empty;
            string name = nameEl.GetString() ?? string.Empty;
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(name)) continue;

            // Prefer the wide coverHorizontal; fall back to coverVertical
            // when it is missing.
            string? thumb = null;
            // The fallback runs only when coverHorizontal is absent. A present but null
            // coverHorizontal leaves thumb null without trying coverVertical.
            if (item.TryGetProperty("coverHorizontal", out var ch)) thumb = ch.GetString();
            else if (item.TryGetProperty("coverVertical", out var cv)) thumb = cv.GetString();

            hits.Add(new GameSearchHit
            {
                Storefront = GameStorefront.Gog,
                ExternalId = id,
                Name = name,
                ThumbnailUrl = thumb,
            });
        }
        return hits;
    }

    public async Task<GameMetadataResult?> FetchMetadataAsync(string gameId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(gameId)) return null;

        string url = "https://api.gog.com/v2/games/" + Uri.EscapeDataString(gameId) + "?locale=en-US";
        using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
        // A failed status returns null here, while SearchAsync throws on the same kind of failure.
        if (!resp.IsSuccessStatusCode) return null;

        string json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var result = new GameMetadataResult();

        if (root.TryGetProperty("title", out var title)) result.Name = title.GetString() ?? string.Empty;

        // GOG ships descriptions with HTML markup baked in (paragraph
        // breaks, links). Strip tags so the detail view shows plain text
        // and not raw angle-bracket noise.
        if (root.TryGetProperty("description", out var descEl))
        {
            string raw = descEl.GetString() ?? string.Empty;
            result.Description = StripHtml(raw);
        }

        // Take the earliest of globalReleaseDate and gogReleaseDate. GOG's
        // own date is often a later re-release, and the detail UI labels
        // this field "Released", so the original date is what's correct.
        DateTime? gogBest = null;
        // Only string-valued, parseable dates count. With just one of them valid, that one is
        // used; with neither, ReleaseDate is left unset.
        foreach (var field in new[] { "globalReleaseDate", "gogReleaseDate" })
        {
            if (!root.TryGetProperty(field, out var rd) || rd.ValueKind != JsonValueKind.String) continue;
            if (!DateTime.TryParse(rd.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var parsed)) continue;
            if (gogBest is null || parsed < gogBest.Value) gogBest = parsed;
        }
        if (gogBest is not null) result.ReleaseDate = gogBest;

        if (root.TryGetProperty("_embedded", out var embedded))
        {
            if (embedded.TryGetProperty("developers", out var devs) && devs.ValueKind == JsonValueKind.Array)
            {
                var names = devs.EnumerateArray()
                    .Select(d => d.TryGetProperty("name", out var n) ? n.GetString() : null)
                    .Where(s => !string.IsNullOrEmpty(s));
                result.Developer = string.Join(", ", names);
            }

            if (embedded.TryGetProperty("publisher", out var pubObj)
                && pubObj.TryGetProperty("name", out var pubName))
                result.Publisher = pubName.GetString() ?? string.Empty;

            if (embedded.TryGetProperty("genres", out var genres) && genres.ValueKind == JsonValueKind.Array)
            {
                var names = genres.EnumerateArray()
                    .Select(g => g.TryGetProperty("name", out var n) ? n.GetString() : null)
                    .Where(s => !string.IsNullOrEmpty(s));
                result.Genre = string.Join(", ", names);
            }

            if (embedded.TryGetProperty("product", out var product)
                && product.TryGetProperty("image", out var img))
            {
                string? imgUrl = img.GetString();
                if (!string.IsNullOrEmpty(imgUrl))
                    result.CoverImageUrl = imgUrl.StartsWith("//") ? "https:" + imgUrl : imgUrl;
            }
        }

        return result;
    }

    // Cheap regex tag stripper for the simple markup in GOG descriptions.
    private static string StripHtml(string s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // The non-greedy match removes each tag separately but keeps the text between tags.
        // Entities such as &amp; are not decoded, and a stray "<" with no closing ">" is left as
        // is.
        return System.Text.RegularExpressions.Regex.Replace(s, "<.*?>", string.Empty);
    }
}
