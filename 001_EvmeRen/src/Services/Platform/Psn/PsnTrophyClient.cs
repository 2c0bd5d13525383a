/*
 * Fetches trophy summaries and per-trophy lists from a remote trophy web API using a bearer token,
 * and passes caching and hidden-trophy bookkeeping to PsnTrophyDetailStore.
 * GetSummariesDetailedAsync cleans the requested title IDs and sends them in batches. It merges
 * each batch's JSON into one case-insensitive dictionary, stops at the first failed request and
 * classifies that failure by HTTP status. GetTrophiesAsync makes two requests in a fixed order:
 * trophy definitions first, then the user's earned state, merged by trophy ID. All HTTP work goes
 * through GetJsonWithStatusAsync. The JSON readers return empty, zero or false instead of throwing
 * on absent or mistyped fields.
 */
using System.Net.Http;
using System.Text.Json;
using EvmeRen.Models.Platform;

namespace EvmeRen.Services.Platform.Psn;

public sealed class PsnTrophyClient
{
    /// <summary>
    /// Holds one title's result, taken from the local trophy set with the most earned trophies; any
    /// count missing in the JSON stays 0.
    /// </summary>
    public sealed class PsnTrophySummary
    {
        public string NpTitleId { get; init; } = string.Empty;
        public string NpCommunicationId { get; init; } = string.Empty;
        public string NpServiceName { get; init; } = "trophy";
        public string TitleName { get; init; } = string.Empty;
        public string TitleIconUrl { get; init; } = string.Empty;
        public int EarnedBronze { get; init; }
        public int EarnedSilver { get; init; }
        public int EarnedGold { get; init; }
        public int EarnedPlatinum { get; init; }
        public int DefinedBronze { get; init; }
        public int DefinedSilver { get; init; }
        public int DefinedGold { get; init; }
        public int DefinedPlatinum { get; init; }

        /// <summary>
        /// Example: 10 bronze, 3 silver, 1 gold and 0 platinum give 14. The store compares this
        /// total to decide whether the trophy detail must be fetched again.
        /// </summary>
        public int EarnedTotal => EarnedBronze + EarnedSilver + EarnedGold + EarnedPlatinum;
        public int DefinedTotal => DefinedBronze + DefinedSilver + DefinedGold + DefinedPlatinum;
        public bool HasPlatinum => EarnedPlatinum > 0;
    }

    /// <summary>
    /// One client is shared by all instances. A timeout throws inside GetJsonWithStatusAsync, so it
    /// is reported there as status 0.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private const string TrophyBase = "https://m.np.playstation.com/api/trophy/v1";
    /// <summary>
    /// Example: 12 title IDs become three requests of 5, 5 and 2 IDs.
    /// </summary>
    private const int TitleBatchSize = 5;

    /// <summary>
    /// Returns only the dictionary and drops the outcome, so an empty result looks the same whether
    /// nothing was found or the request failed.
    /// </summary>
    public async Task<Dictionary<string, PsnTrophySummary>> GetSummariesAsync(
        string accessToken,
        IReadOnlyList<string> npTitleIds,
        CancellationToken ct)
    {
        var lookup = await GetSummariesDetailedAsync(accessToken, npTitleIds, ct).ConfigureAwait(false);
        return lookup.Summaries;
    }

    public enum PsnLookupOutcome { NotAttempted, Answered, Forbidden, RateLimited, Failed }

    public sealed class PsnSummaryLookup
    {
        /// <summary>
        /// Keys are compared case-insensitively, so a lookup by npTitleId works with any casing.
        /// </summary>
        public Dictionary<string, PsnTrophySummary> Summaries { get; init; } =
            new(StringComparer.OrdinalIgnoreCase);
        public PsnLookupOutcome Outcome { get; init; } = PsnLookupOutcome.NotAttempted;
        /// <summary>
        /// Stays 0 for NotAttempted and for transport exceptions. It is set to 200 on success.
        /// </summary>
        public int HttpStatus { get; init; }
    }

    public async Task<PsnSummaryLookup> GetSummariesDetailedAsync(
        string accessToken,
        IReadOnlyList<string> npTitleIds,
        CancellationToken ct)
    {
        var result = new Dictionary<string, PsnTrophySummary>(StringComparer.OrdinalIgnoreCase);
        // No token or no IDs means no request is sent, and HttpStatus stays 0.
        if (string.IsNullOrWhiteSpace(accessToken) || npTitleIds is null || npTitleIds.Count == 0)
            return new PsnSummaryLookup { Summaries = result, Outcome = PsnLookupOutcome.NotAttempted };

        // Drops blank IDs and removes case-insensitive duplicates, keeping the first spelling. If
        // every ID was blank, the loop below never runs and the result is Answered with an empty
        // dictionary.
        var ids = npTitleIds
            .Where(static id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        for (var i = 0; i < ids.Count; i += TitleBatchSize)
        {
            var batch = ids.Skip(i).Take(TitleBatchSize).ToList();
            // Each ID is escaped on its own, so the commas that join them stay literal separators
            // in the query.
            var joined = string.Join(",", batch.Select(Uri.EscapeDataString));
            var url = $"{TrophyBase}/users/me/titles/trophyTitles?npTitleIds={joined}";

            var (body, status) = await GetJsonWithStatusAsync(url, accessToken, ct).ConfigureAwait(false);
            // The first failed batch ends the whole lookup. Summaries parsed from earlier batches
            // are still returned.
            if (body is null)
            {
                // 401 and 403 map to Forbidden and 429 to RateLimited. Every other status,
                // including 0 from an exception, maps to Failed.
                return new PsnSummaryLookup
                {
                    Summaries = result,
                    HttpStatus = status,
                    Outcome = status is 401 or 403
                        ? PsnLookupOutcome.Forbidden
                        : status == 429
                            ? PsnLookupOutcome.RateLimited
                            : PsnLookupOutcome.Failed,
                };
            }

            // A body that cannot be parsed adds nothing but does not fail the lookup, because
            // ParseSummaryBatch swallows its own errors.
            ParseSummaryBatch(body, result);
        }

        return new PsnSummaryLookup
        {
            Summaries = result,
            Outcome = PsnLookupOutcome.Answered,
            HttpStatus = 200,
        };
    }

    /// <summary>
    /// The static helpers each reject a null summary or a blank NpCommunicationId, then hand off to
    /// the store keyed by NpCommunicationId.
    /// </summary>
    public static bool NeedsDetailRefresh(PsnTrophySummary summary)
    {
        if (summary is null || string.IsNullOrWhiteSpace(summary.NpCommunicationId)) return false;
        return PsnTrophyDetailStore.NeedsDetailRefresh(summary.NpCommunicationId, summary.EarnedTotal);
    }

    public static void MarkDetailRead(PsnTrophySummary summary)
    {
        if (summary is null || string.IsNullOrWhiteSpace(summary.NpCommunicationId)) return;
        // Records the current earned total, so NeedsDetailRefresh returns false until that total
        // changes.
        PsnTrophyDetailStore.MarkDetailRead(summary.NpCommunicationId, summary.EarnedTotal);
    }

    public static void CacheDetail(PsnTrophySummary summary, List<PsnTrophy> trophies)
    {
        if (summary is null || string.IsNullOrWhiteSpace(summary.NpCommunicationId)) return;
        PsnTrophyDetailStore.CacheDetail(summary.NpCommunicationId, trophies);
    }

    public static List<PsnTrophy>? GetCachedDetail(PsnTrophySummary summary)
    {
        if (summary is null || string.IsNullOrWhiteSpace(summary.NpCommunicationId)) return null;
        return PsnTrophyDetailStore.GetCachedDetail(summary.NpCommunicationId);
    }

    public static bool IsHiddenTrophy(string npCommunicationId, int trophyId)
    {
        if (string.IsNullOrWhiteSpace(npCommunicationId)) return false;
        return PsnTrophyDetailStore.IsHidden(npCommunicationId, trophyId);
    }

    public async Task<List<PsnTrophy>?> GetTrophiesAsync(
        string accessToken,
        string npCommunicationId,
        string npServiceName,
        CancellationToken ct)
    {
        // Returns null when an input is missing, when either request fails, when no definitions
        // parse, or when the earned body has no trophies array.
        if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(npCommunicationId))
            return null;

        // A blank service name falls back to "trophy", the same default the summaries use.
        var service = string.IsNullOrWhiteSpace(npServiceName) ? "trophy" : npServiceName;
        var id = Uri.EscapeDataString(npCommunicationId);

        var defUrl = $"{TrophyBase}/npCommunicationIds/{id}/trophyGroups/all/trophies?npServiceName={service}";
        var defBody = await GetJsonAsync(defUrl, accessToken, ct).ConfigureAwait(false);
        if (defBody is null)
        {
            return null;
        }

        // Fills hiddenIds while building the list from the definitions response.
        var trophies = ParseDefinitions(defBody, out var hiddenIds);
        if (trophies.Count == 0)
        {
            return null;
        }

        // Hidden IDs are recorded before the earned-state request, so they persist even if that
        // request then fails.
        PsnTrophyDetailStore.RecordHidden(npCommunicationId, hiddenIds);

        var earnedUrl = $"{TrophyBase}/users/me/npCommunicationIds/{id}/trophyGroups/all/trophies?npServiceName={service}";
        var (earnedBody, earnedStatus) = await GetJsonWithStatusAsync(earnedUrl, accessToken, ct).ConfigureAwait(false);
        if (earnedBody is null)
        {
            return null;
        }

        if (!ApplyEarnedState(earnedBody, trophies))
        {
            return null;
        }

        // Neither parse sets the communication ID, so it is stamped onto every trophy here.
        foreach (var t in trophies) t.NpCommunicationId = npCommunicationId;
        return trophies;
    }

    /// <summary>
    /// Reads a body shaped as {"titles":[{"npTitleId", "trophyTitles":[...]}]}. A title ID already
    /// in the dictionary is overwritten by a later batch.
    /// </summary>
    private static void ParseSummaryBatch(string body, Dictionary<string, PsnTrophySummary> into)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("titles", out var titles)
                || titles.ValueKind != JsonValueKind.Array)
                return;

            foreach (var title in titles.EnumerateArray())
            {
                var npTitleId = ReadString(title, "npTitleId");
                if (string.IsNullOrWhiteSpace(npTitleId)) continue;

                if (!title.TryGetProperty("trophyTitles", out var localTitles)
                    || localTitles.ValueKind != JsonValueKind.Array)
                    continue;

                // Keeps the local set with the highest EarnedTotal; on a tie the first one wins.
                // Example: sets with 5 and 12 earned keep the one with 12.
                PsnTrophySummary? best = null;
                foreach (var lt in localTitles.EnumerateArray())
                {
                    // A default JsonElement has ValueKind Undefined, so ReadInt returns 0 for
                    // every count when the object is missing.
                    if (!lt.TryGetProperty("earnedTrophies", out var earned)) earned = default;
                    if (!lt.TryGetProperty("definedTrophies", out var defined)) defined = default;

                    var summary = new PsnTrophySummary
                    {
                        NpTitleId = npTitleId,
                        NpCommunicationId = ReadString(lt, "npCommunicationId"),
                        NpServiceName = ReadString(lt, "npServiceName") is { Length: > 0 } svc ? svc : "trophy",
                        TitleName = ReadString(lt, "trophyTitleName"),
                        TitleIconUrl = ReadString(lt, "trophyTitleIconUrl"),
                        EarnedBronze = ReadInt(earned, "bronze"),
                        EarnedSilver = ReadInt(earned, "silver"),
                        EarnedGold = ReadInt(earned, "gold"),
                        EarnedPlatinum = ReadInt(earned, "platinum"),
                        DefinedBronze = ReadInt(defined, "bronze"),
                        DefinedSilver = ReadInt(defined, "silver"),
                        DefinedGold = ReadInt(defined, "gold"),
                        DefinedPlatinum = ReadInt(defined, "platinum"),
                    };

                    // A set without a communication ID is skipped, because the store and the
                    // detail requests key on it.
                    if (string.IsNullOrWhiteSpace(summary.NpCommunicationId)) continue;
                    if (best is null || summary.EarnedTotal > best.EarnedTotal)
                        best = summary;
                }

                // A title whose sets all lacked a communication ID is left out of the result.
                if (best is not null)
                    into[npTitleId] = best;
            }
        }
        catch
        {
        }
    }

    private static List<PsnTrophy> ParseDefinitions(string body, out List<int> hiddenIds)
    {
        var trophies = new List<PsnTrophy>();
        hiddenIds = new List<int>();
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("trophies", out var arr)
                || arr.ValueKind != JsonValueKind.Array)
                return trophies;

            foreach (var t in arr.EnumerateArray())
            {
                if (t.ValueKind != JsonValueKind.Object) continue;
                var group = ReadString(t, "trophyGroupId");
                var id = ReadInt(t, "trophyId");
                // A trophy counts as hidden when it is flagged, or when its name comes back blank.
                // A missing trophyId reads as 0.
                var hidden = ReadBool(t, "trophyHidden") || string.IsNullOrWhiteSpace(ReadString(t, "trophyName"));
                if (hidden) hiddenIds.Add(id);
                trophies.Add(new PsnTrophy
                {
                    TrophyId = id,
                    Name = ReadString(t, "trophyName"),
                    Detail = ReadString(t, "trophyDetail"),
                    Grade = ParseGrade(ReadString(t, "trophyType")),
                    IconUrl = ReadString(t, "trophyIconUrl"),
                    IsBaseGame = string.IsNullOrWhiteSpace(group)
                        || string.Equals(group, "default", StringComparison.OrdinalIgnoreCase),
                });
            }
        }
        catch
        {
        }

        // If parsing throws partway, the trophies and hidden IDs read so far are still returned.
        return trophies;
    }

    /// <summary>
    /// Updates the definition objects in place. Returns false only when the body is not JSON or has
    /// no trophies array.
    /// </summary>
    private static bool ApplyEarnedState(string body, List<PsnTrophy> trophies)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("trophies", out var arr)
                || arr.ValueKind != JsonValueKind.Array)
                return false;

            // If two definitions share an ID, the later one takes the earned state.
            var byId = new Dictionary<int, PsnTrophy>();
            foreach (var t in trophies)
                byId[t.TrophyId] = t;

            foreach (var t in arr.EnumerateArray())
            {
                if (t.ValueKind != JsonValueKind.Object) continue;
                var id = ReadInt(t, "trophyId");
                // Earned entries with no matching definition are ignored. Definitions with no
                // earned entry are left unchanged.
                if (!byId.TryGetValue(id, out var trophy)) continue;

                // Only a JSON true literal counts as earned; the string "true" gives false.
                trophy.Earned = t.TryGetProperty("earned", out var earned)
                    && earned.ValueKind == JsonValueKind.True;

                var earnedAt = ReadString(t, "earnedDateTime");
                // Parsed with the invariant culture. A time without an offset is taken as UTC, and
                // one with an offset is converted to UTC. An unparsable time leaves
                // EarnedDateTimeUtc untouched.
                if (trophy.Earned && !string.IsNullOrWhiteSpace(earnedAt)
                    && DateTime.TryParse(earnedAt, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal
                        | System.Globalization.DateTimeStyles.AdjustToUniversal,
                        out var dt))
                {
                    trophy.EarnedDateTimeUtc = dt;
                }
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Case and surrounding spaces are ignored, so " Gold " gives Gold. Null, empty and unknown
    /// values all become Bronze.
    /// </summary>
    private static PsnTrophyGrade ParseGrade(string sonyType)
    {
        return (sonyType ?? "").Trim().ToLowerInvariant() switch
        {
            "platinum" => PsnTrophyGrade.Platinum,
            "gold" => PsnTrophyGrade.Gold,
            "silver" => PsnTrophyGrade.Silver,
            _ => PsnTrophyGrade.Bronze,
        };
    }

    private static async Task<string?> GetJsonAsync(string url, string accessToken, CancellationToken ct)
    {
        var (body, _) = await GetJsonWithStatusAsync(url, accessToken, ct).ConfigureAwait(false);
        return body;
    }

    /// <summary>
    /// A non-success response gives (null, status). Any exception, including timeout and
    /// cancellation, gives (null, 0).
    /// </summary>
    private static async Task<(string? body, int status)> GetJsonWithStatusAsync(
        string url,
        string accessToken,
        CancellationToken ct)
    {

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var status = (int)res.StatusCode;
            if (!res.IsSuccessStatusCode)
            {
                return (null, status);
            }

            // Returns the raw text, and callers parse it themselves.
            var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return (text, status);
        }
        catch
        {
            return (null, 0);
        }
    }

    /// <summary>
    /// Returns an empty string when the element is not an object, or when the property is missing
    /// or not a string.
    /// </summary>
    private static string ReadString(JsonElement obj, string name)
    {
        try
        {
            return obj.ValueKind == JsonValueKind.Object
                && obj.TryGetProperty(name, out var v)
                && v.ValueKind == JsonValueKind.String
                ? (v.GetString() ?? string.Empty)
                : string.Empty;
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Returns 0 for a missing or non-number property, and for numbers that do not fit Int32, such
    /// as 3.5 or 3000000000.
    /// </summary>
    private static int ReadInt(JsonElement obj, string name)
    {
        try
        {
            return obj.ValueKind == JsonValueKind.Object
                && obj.TryGetProperty(name, out var v)
                && v.ValueKind == JsonValueKind.Number
                && v.TryGetInt32(out var n)
                ? n
                : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Returns true only for the JSON true literal.
    /// </summary>
    private static bool ReadBool(JsonElement obj, string name)
    {
        try
        {
            return obj.ValueKind == JsonValueKind.Object
                && obj.TryGetProperty(name, out var v)
                && v.ValueKind == JsonValueKind.True;
        }
        catch { return false; }
    }
}
