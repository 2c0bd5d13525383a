/*
 * Queries the catalog service's bulk-items endpoint for one catalog item and reduces the JSON
 * reply to an EpicMetadata record of developer, publisher, description and release date.
 * FetchAsync is the only entry point. It needs a namespace, an item id and a bearer token. Every
 * kind of failure comes back as null rather than an exception, from blank input through a
 * non-success status to malformed JSON.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// Pulls developer + publisher from Epic's catalog API given a namespace + catalogItemId.
    /// The catalog endpoint requires an OAuth bearer token.
    /// Endpoint: https://catalog-public-service-prod06.ol.epicgames.com/catalog/api/shared/namespace/{ns}/bulk/items
    /// </summary>
    public static class EpicCatalogMetadataFetcher
    {
        private const string CatalogUrl = "https://catalog-public-service-prod06.ol.epicgames.com/catalog/api/shared/namespace/";

        /// <summary>
        /// One client is shared by every call so connections are reused. A request running past 15
        /// seconds is cancelled, and the catch below turns the resulting exception into null.
        /// </summary>
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        public sealed record EpicMetadata(
            string Developer,
            string Publisher,
            string Description,
            string ReleaseDate,
            string ReleaseYear);

        public static async Task<EpicMetadata?> FetchAsync(
            string epicNamespace,
            string catalogItemId,
            string accessToken)
        {
            if (string.IsNullOrWhiteSpace(epicNamespace) ||
                string.IsNullOrWhiteSpace(catalogItemId) ||
                string.IsNullOrWhiteSpace(accessToken))
                return null;

            try
            {
                // The reply is an object keyed by item id, so the same catalogItemId is used again
                // below to find the item.
                var url = $"{CatalogUrl}{epicNamespace}/bulk/items?id={catalogItemId}&country=US&locale=en-US&includeMainGameDetails=true";
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.TryAddWithoutValidation("Authorization", "bearer " + accessToken);

                using var resp = await Http.SendAsync(req).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;

                var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);

                if (!doc.RootElement.TryGetProperty(catalogItemId, out var item))
                    return null;

                var developer = item.TryGetProperty("developer", out var d) ? (d.GetString() ?? "") : "";
                var publisher = item.TryGetProperty("publisher", out var p) ? (p.GetString() ?? "") : "";

                var description = "";
                // longDescription wins. The short description is read only when the long one is
                // missing, not a string, or blank.
                if (item.TryGetProperty("longDescription", out var ld) && ld.ValueKind == JsonValueKind.String)
                    description = ld.GetString() ?? "";
                if (string.IsNullOrWhiteSpace(description) && item.TryGetProperty("description", out var de) && de.ValueKind == JsonValueKind.String)
                    description = de.GetString() ?? "";

                var releaseDate = "";
                var releaseYear = "";
                if (item.TryGetProperty("releaseDate", out var rdEl) && rdEl.ValueKind == JsonValueKind.String)
                {
                    var rdStr = rdEl.GetString();
                    // Assuming and adjusting to UTC keeps the stored UTC calendar day. For
                    // example, "2020-03-05T16:00:00Z" gives ReleaseDate "03/05/2020" and
                    // ReleaseYear "2020". An unparsable string leaves both empty.
                    if (!string.IsNullOrWhiteSpace(rdStr) && DateTime.TryParse(rdStr, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var rd))
                    {
                        releaseDate = rd.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                        releaseYear = rd.Year.ToString(CultureInfo.InvariantCulture);
                    }
                }

                // An item with none of the four fields counts as no metadata. ReleaseYear needs no
                // separate test because it is only set together with ReleaseDate.
                if (string.IsNullOrWhiteSpace(developer) && string.IsNullOrWhiteSpace(publisher) && string.IsNullOrWhiteSpace(description) && string.IsNullOrWhiteSpace(releaseDate))
                    return null;

                return new EpicMetadata(developer, publisher, description, releaseDate, releaseYear);
            }
            catch
            {
                return null;
            }
        }
    }
}
