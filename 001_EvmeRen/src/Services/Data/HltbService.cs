using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// Thin How Long To Beat client. Searches the site by title and returns the best match's
    /// main-story and completionist lengths in HOURS (the site reports seconds); null when a
    /// length is unknown or the lookup fails.
    /// </summary>
    public class HltbService
    {
        private const string SearchUrl = "https://howlongtobeat.com/api/search";

        /// <summary>
        /// One process-wide client, so repeated lookups reuse connections instead of opening a
        /// socket per call.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        public async Task<(double? main, double? completionist)> FetchHoursAsync(string title, CancellationToken ct = default)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(title)) return (null, null);
                var body = JsonSerializer.Serialize(new
                {
                    searchType = "games",
                    searchTerms = title.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries),
                    searchPage = 1,
                    size = 20,
                });
                using var req = new HttpRequestMessage(HttpMethod.Post, SearchUrl)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json"),
                };
                // The site refuses requests without a browser-like agent and its own referer.
                req.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0");
                req.Headers.TryAddWithoutValidation("Referer", "https://howlongtobeat.com/");
                using var resp = await _httpClient.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode) return (null, null);

                string json = await resp.Content.ReadAsStringAsync(ct);
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                    return (null, null);

                // An exact (case-insensitive) title match wins; otherwise the site's first hit.
                var hits = data.EnumerateArray().ToList();
                if (hits.Count == 0) return (null, null);
                var best = hits.FirstOrDefault(h => h.TryGetProperty("game_name", out var n)
                    && string.Equals(n.GetString()?.Trim(), title.Trim(), StringComparison.OrdinalIgnoreCase));
                if (best.ValueKind == JsonValueKind.Undefined) best = hits[0];

                return (SecondsToHours(best, "comp_main"), SecondsToHours(best, "comp_100"));
            }
            catch
            {
                // Any failure, cancellation included, yields unknown lengths rather than an exception.
                return (null, null);
            }
        }

        private static double? SecondsToHours(JsonElement hit, string prop)
        {
            if (!hit.TryGetProperty(prop, out var el) || el.ValueKind != JsonValueKind.Number) return null;
            double seconds = el.GetDouble();
            // Zero means the site has no submitted times for that category.
            return seconds > 0 ? Math.Round(seconds / 3600.0, 1) : null;
        }
    }
}
