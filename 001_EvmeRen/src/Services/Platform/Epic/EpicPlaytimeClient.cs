using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace EvmeRen.Services.Platform.Epic;

/// <summary>
/// Fetches Epic's per-account playtime map (artifact id -> total minutes) from the authenticated
/// library-service endpoint. An access token is mandatory.
/// </summary>
public sealed class EpicPlaytimeClient
{
    /// <summary>
    /// Outcome of a playtime fetch. Ok=false means "indeterminate" (network/auth/unreachable):
    /// callers must fall back to local sources and must NOT zero any stored value or flag the
    /// data as verified.
    /// </summary>
    public sealed record EpicPlaytimeResult(
        bool Ok,
        IReadOnlyDictionary<string, int> MinutesByArtifact,
        string Reason)
    {
        /// <summary>
        /// Uses the same case-insensitive comparer as successful maps so callers can look up ids
        /// uniformly.
        /// </summary>
        public static EpicPlaytimeResult Failed(string reason) => new(false, new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase), reason);
    }

    // One shared HttpClient per process (construction is expensive).
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // Applies to every request on the shared client; a timeout surfaces as a cancellation and
        // is reported as "canceled".
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        return c;
    }

    // Epic playtime-read route. Auth header: `Authorization: bearer {accessToken}`.
    private const string PlaytimeUrlTemplate =
        "https://library-service.live.use1a.on.epicgames.com/library/api/public/playtime/account/{0}/all";

    /// <summary>
    /// GET the full playtime list for an account and resolve each entry to minutes.
    /// Returns Ok=false on any non-200, network error, unparseable JSON, or unexpected body shape.
    /// </summary>
    public async Task<EpicPlaytimeResult> FetchAllMinutesAsync(string accountId, string accessToken, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accessToken))
            return EpicPlaytimeResult.Failed("missing_id_or_token");

        try
        {
            // The account id is escaped so any reserved characters cannot change the route.
            var url = string.Format(PlaytimeUrlTemplate, Uri.EscapeDataString(accountId));
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // Added without validation so the lowercase "bearer" scheme is sent exactly as
            // written.
            req.Headers.TryAddWithoutValidation("Authorization", $"bearer {accessToken}");

            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return EpicPlaytimeResult.Failed($"http_{(int)resp.StatusCode}");

            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // An empty body counts as success with no entries, unlike a failure, so callers may
            // treat it as a real empty library.
            if (string.IsNullOrWhiteSpace(body)) return new EpicPlaytimeResult(true, new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase), "empty");

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // Shape 1: root is a bare JSON array of objects.
            if (root.ValueKind == JsonValueKind.Array)
            {
                HarvestEntries(root, map);
                return new EpicPlaytimeResult(true, map, "ok");
            }

            // Shape 2: root object containing an array under a known key.
            if (root.ValueKind == JsonValueKind.Object)
            {
                // Keys are tried in this order and only the first one holding an array is read.
                foreach (var key in new[] { "playtime", "items", "records", "data" })
                {
                    if (root.TryGetProperty(key, out var arr) && arr.ValueKind == JsonValueKind.Array)
                    {
                        HarvestEntries(arr, map);
                        return new EpicPlaytimeResult(true, map, "ok");
                    }
                }
                // Shape 3: single object => list with that one entry (defensive).
                if (TryReadEntry(root, out var oneId, out var oneMin))
                {
                    map[oneId] = oneMin;
                    return new EpicPlaytimeResult(true, map, "ok");
                }
                // An object with no recognized array or entry is still Ok with an empty map,
                // reason "none".
                return new EpicPlaytimeResult(true, map, "none");
            }

            // Unrecognized shape.
            return EpicPlaytimeResult.Failed("unexpected_shape");
        }
        catch (OperationCanceledException)
        {
            return EpicPlaytimeResult.Failed("canceled");
        }
        catch (Exception ex)
        {
            return EpicPlaytimeResult.Failed(ex.GetType().Name);
        }
    }

    private static void HarvestEntries(JsonElement arr, Dictionary<string, int> map)
    {
        foreach (var entry in arr.EnumerateArray())
        {
            if (TryReadEntry(entry, out var id, out var min) && !string.IsNullOrEmpty(id))
            {
                // Duplicate ids keep the largest minute value, so repeated records never lower a
                // total.
                if (!map.TryGetValue(id, out var existing) || min > existing) map[id] = min;
            }
        }
    }

    private static bool TryReadEntry(JsonElement e, out string artifactId, out int minutes)
    {
        artifactId = "";
        minutes = 0;
        if (e.ValueKind != JsonValueKind.Object) return false;

        foreach (var key in new[] { "artifactId", "artifactID", "appName", "artifact_id" })
        {
            if (e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
            {
                artifactId = v.GetString() ?? "";
                // An empty string under one key does not stop the search; the next key is tried.
                if (!string.IsNullOrEmpty(artifactId)) break;
            }
        }
        if (string.IsNullOrEmpty(artifactId)) return false;

        // -1 marks "no usable time field"; a number that is not a whole 64-bit value is skipped as
        // missing.
        long seconds = -1;
        foreach (var key in new[] { "totalTime", "totalPlaytime", "total_time", "time" })
        {
            if (e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n))
            {
                seconds = n;
                break;
            }
        }
        if (seconds < 0) return false;
        // Seconds are truncated to minutes, e.g. 3599 gives 59; the result is clamped to int range
        // and to zero.
        var minValue = seconds / 60;
        if (minValue > int.MaxValue) minValue = int.MaxValue;
        minutes = (int)Math.Max(0, minValue);
        return true;
    }
}
