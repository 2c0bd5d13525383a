/*
 * Queries a remote lookup service for candidate save-folder templates for a game and turns its
 * JSON reply into records. LookupAsync builds a query string from whichever of the Steam app id,
 * title and install folder are present. It sends one GET through a shared client and reads the
 * "locations" array. A non-success status, an unexpected JSON shape, a network error or a
 * cancellation all yield an empty list instead of an exception.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace EvmeRen.Services.Server;

public sealed class SaveLocationClient
{
    /// <summary>
    /// One client is shared by every instance and call, and its eight-second timeout caps each
    /// lookup.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    public sealed record ServerSaveLocation(string PathTemplate, string Kind, string? RegistryKey, int Confidence);

    public async Task<IReadOnlyList<ServerSaveLocation>> LookupAsync(int? steamAppId, string normalizedTitle, string? installDir, CancellationToken ct = default)
    {
        // With nothing to identify the game, no request is made; a non-positive app id still
        // passes this check but adds no query parameter, so the URL may carry no query string.
        if (!steamAppId.HasValue && string.IsNullOrWhiteSpace(normalizedTitle) && string.IsNullOrWhiteSpace(installDir))
            return Array.Empty<ServerSaveLocation>();
        try
        {
            var query = new List<string>();
            if (steamAppId.HasValue && steamAppId.Value > 0) query.Add("steam=" + Uri.EscapeDataString(steamAppId.Value.ToString()));
            if (!string.IsNullOrWhiteSpace(normalizedTitle)) query.Add("title=" + Uri.EscapeDataString(normalizedTitle.Trim()));
            if (!string.IsNullOrWhiteSpace(installDir)) query.Add("installdir=" + Uri.EscapeDataString(installDir.Trim()));
            var url = "https://lookup.example/api/save-locations";
            if (query.Count > 0) url += "?" + string.Join("&", query);

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            using var resp = await Http.SendAsync(req, ct);
            // Error statuses are treated the same as no known locations.
            if (!resp.IsSuccessStatusCode) return Array.Empty<ServerSaveLocation>();

            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("locations", out var arr)
                || arr.ValueKind != JsonValueKind.Array)
                return Array.Empty<ServerSaveLocation>();

            var list = new List<ServerSaveLocation>();
            foreach (var e in arr.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object) continue;
                // Entries without a non-blank string pathTemplate are dropped; a missing kind
                // becomes empty, a missing registryKey null, and a missing confidence 1.
                var template = e.TryGetProperty("pathTemplate", out var pt) && pt.ValueKind == JsonValueKind.String ? pt.GetString() ?? "" : "";
                if (string.IsNullOrWhiteSpace(template)) continue;
                var kind = e.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() ?? "" : "";
                string? registryKey = e.TryGetProperty("registryKey", out var rk) && rk.ValueKind == JsonValueKind.String ? rk.GetString() : null;
                // GetInt32 throws for a number that is not a 32-bit integer, and the catch below
                // then discards the whole reply as an empty list.
                var confidence = e.TryGetProperty("confidence", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 1;
                list.Add(new ServerSaveLocation(template, kind, registryKey, confidence));
            }
            return list;
        }
        catch
        {
            // Network failure shouldn't surface as a UI error.
            return Array.Empty<ServerSaveLocation>();
        }
    }
}
