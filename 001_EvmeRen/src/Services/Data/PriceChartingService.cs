using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// v0.7.3: Thin PriceCharting API client. Fetches loose, complete-in-box and
    /// new prices for a game by title or UPC, using one configured token.
    /// PriceCharting reports cents; values are returned in DOLLARS.
    ///
    /// Returns (loose, cib, newInBox) in dollars, nullable when a tier is unknown/unavailable.
    /// </summary>
    public class PriceChartingService
    {
        /// <summary>
        /// One process-wide client, so repeated lookups reuse connections instead of opening a
        /// socket per call.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        public async Task<(decimal? loose, decimal? cib, decimal? sealed_)> FetchPricesAsync(
            string title, string upc = null, CancellationToken ct = default)
        {
            try
            {
                // With no token configured, every tier comes back unknown and no request is sent.
                string token = ThemeSettings.GetPriceChartingToken();
                if (string.IsNullOrWhiteSpace(token))
                    return (null, null, null);

                // A non-blank UPC takes priority and the title is ignored; a null title becomes an
                // empty query rather than throwing.
                string query = !string.IsNullOrWhiteSpace(upc)
                    ? "upc=" + Uri.EscapeDataString(upc)
                    : "q=" + Uri.EscapeDataString(title ?? string.Empty);

                string url = "https://www.pricecharting.com/api/product?t="
                             + Uri.EscapeDataString(token) + "&" + query;

                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                // PriceCharting API is a no-auth-header (token in query) JSON endpoint.
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    return (null, null, null);

                string json = await resp.Content.ReadAsStringAsync(ct);
                // Non-JSON bodies throw here and fall through to the catch, which reports all
                // tiers as unknown.
                using var doc = JsonDocument.Parse(json);
                JsonElement root = doc.RootElement;

                // PriceCharting returns {"status":"success","product-name":...,
                //  "loose-price":1234,"cib-price":2345,"new-price":3456, ...} in PENNIES.
                if (root.TryGetProperty("status", out var status) &&
                    !string.Equals(status.GetString(), "success", StringComparison.OrdinalIgnoreCase))
                    return (null, null, null);

                decimal? loose     = PenniesToDollars(root, "loose-price");
                decimal? cib       = PenniesToDollars(root, "cib-price");
                decimal? sealed_   = PenniesToDollars(root, "new-price");

                return (loose, cib, sealed_);
            }
            catch
            {
                // Any failure, including cancellation through ct, yields three nulls rather than
                // an exception.
                return (null, null, null);
            }
        }

        private static decimal? PenniesToDollars(JsonElement root, string prop)
        {
            try
            {
                if (!root.TryGetProperty(prop, out var el)) return null;
                // Accepts the price as a JSON number or a numeric string; anything else counts as
                // unknown.
                long cents;
                if (el.ValueKind == JsonValueKind.Number) cents = el.GetInt64();
                else if (el.ValueKind == JsonValueKind.String && long.TryParse(el.GetString(), out var c)) cents = c;
                else return null;
                // Zero or negative cents mean no price for that tier, not a free copy.
                if (cents <= 0) return null;
                // Decimal division keeps exact cents, e.g. 1234 becomes 12.34 dollars.
                return cents / 100m;
            }
            catch { return null; }
        }
    }
}
