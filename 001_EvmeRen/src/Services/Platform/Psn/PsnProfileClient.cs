/*
 * Fetches the signed-in user's profile over HTTP with a bearer token and maps the JSON into a
 * PsnProfile. When no account id is supplied, ResolveAccountIdAsync tries two endpoints in order
 * until one yields an accountId, and ReadProfileAsync then requests the profile for that id. If
 * the profile request fails, the caller still gets a profile holding just the account id. Network
 * and JSON errors are caught and turned into null or empty values, and all requests share one
 * static HttpClient.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace EvmeRen.Services.Platform.Psn;

public sealed class PsnProfileClient
{
    /// <summary>
    /// ReadProfileAsync escapes the account id and puts it into {0}.
    /// </summary>
    private const string ProfileUrlFormat = "https://m.np.playstation.com/api/userProfile/v1/internal/users/{0}/profiles";

    /// <summary>
    /// These are tried in this order, and the first response that carries an accountId wins.
    /// </summary>
    private static readonly string[] AccountIdUrls = new[]
    {
        "https://m.np.playstation.com/api/trophy/v1/users/me/trophySummary",
        "https://dms.api.playstation.com/api/v1/devices/accounts/me",
    };

    /// <summary>
    /// One client is shared by every instance and call. A timeout surfaces as
    /// OperationCanceledException, so in ResolveAccountIdAsync it ends the search instead of moving
    /// on to the next URL.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20),
    };

    public Task<PsnProfile?> GetMyProfileAsync(string accessToken, CancellationToken ct)
    {
        // This behaves like passing no known id, so the id is always looked up over the network.
        return GetMyProfileAsync(accessToken, null, ct);
    }

    public async Task<PsnProfile?> GetMyProfileAsync(string accessToken, string? knownAccountId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
            return null;

        // A supplied id skips the lookup and is only trimmed, so " 123 " becomes "123".
        var accountId = string.IsNullOrWhiteSpace(knownAccountId)
            ? await ResolveAccountIdAsync(accessToken, ct).ConfigureAwait(false)
            : knownAccountId.Trim();
        // Both lookup endpoints failed, or the lookup was cancelled, so there is no id to request
        // a profile for.
        if (string.IsNullOrWhiteSpace(accountId))
            return null;

        var profile = await ReadProfileAsync(accessToken, accountId, ct).ConfigureAwait(false);
        if (profile is not null)
            return profile;

        // The profile read failed, so the caller gets the id with every other field empty instead
        // of null.
        return new PsnProfile { AccountId = accountId };
    }

    private static async Task<string> ResolveAccountIdAsync(string accessToken, CancellationToken ct)
    {
        foreach (var url in AccountIdUrls)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
                // A non-success status, an empty body, a non-object root or a missing id each fall
                // through to the next URL.
                if (!res.IsSuccessStatusCode)
                    continue;

                var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(body))
                    continue;

                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    continue;

                // accountId may arrive as a string or as a JSON number. A number such as 123
                // becomes "123" through the invariant culture, and a number too large for Int64
                // leaves id empty.
                var id = ReadString(doc.RootElement, "accountId");
                if (string.IsNullOrWhiteSpace(id) &&
                    doc.RootElement.TryGetProperty("accountId", out var nid) &&
                    nid.ValueKind == JsonValueKind.Number &&
                    nid.TryGetInt64(out var asNum))
                {
                    id = asNum.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }

                if (!string.IsNullOrWhiteSpace(id))
                    return id.Trim();
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns at once instead of trying the remaining URLs.
                return string.Empty;
            }
            catch
            {
            }
        }

        return string.Empty;
    }

    private static async Task<PsnProfile?> ReadProfileAsync(
        string accessToken, string accountId, CancellationToken ct)
    {
        try
        {
            // Escaping keeps characters such as '/' in the id from changing the request path.
            var url = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                ProfileUrlFormat,
                Uri.EscapeDataString(accountId));

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
                return null;

            var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(body))
                return null;

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            // Fields may be nested under "profile". Otherwise they are read from the root object.
            if (root.TryGetProperty("profile", out var wrapped) &&
                wrapped.ValueKind == JsonValueKind.Object)
                root = wrapped;

            // Any missing or mistyped field becomes an empty string or false through the helpers.
            return new PsnProfile
            {
                OnlineId = ReadString(root, "onlineId"),
                AccountId = accountId,
                AvatarUrl = LargestAvatarUrl(root),
                CountryCode = ReadString(root, "country"),
                IsPlus = ReadBool(root, "isPlus"),
            };
        }
        catch
        {
            // Any failure, including cancellation or invalid JSON, returns null so the caller
            // falls back to an id-only profile.
            return null;
        }
    }

    private static string LargestAvatarUrl(JsonElement root)
    {
        try
        {
            if (root.TryGetProperty("avatars", out var avatars) &&
                avatars.ValueKind == JsonValueKind.Array)
            {
                var bestUrl = string.Empty;
                // The rank starts at -1, so an entry of unknown size (rank 0) is still picked when
                // it is the only one with a url.
                var bestRank = -1;
                foreach (var a in avatars.EnumerateArray())
                {
                    if (a.ValueKind != JsonValueKind.Object)
                        continue;
                    var u = ReadString(a, "url");
                    if (string.IsNullOrWhiteSpace(u))
                        continue;

                    var sizeText = ReadString(a, "size").Trim().ToLowerInvariant();
                    int rank = sizeText switch
                    {
                        "xl" => 4,
                        "l" => 3,
                        "m" => 2,
                        "s" => 1,
                        _ => 0,
                    };
                    // The strict comparison keeps the first entry among equal ranks: for sizes s,
                    // xl, xl the first xl wins.
                    if (rank > bestRank)
                    {
                        bestRank = rank;
                        bestUrl = u;
                    }
                }

                if (!string.IsNullOrWhiteSpace(bestUrl))
                    return bestUrl;
            }

            // This is used when there is no avatars array or no entry has a url.
            return ReadString(root, "avatarUrl");
        }
        catch
        {
        }

        return string.Empty;
    }

    private static string ReadString(JsonElement obj, string name)
    {
        try
        {
            // Numbers, null and other non-string values give an empty string and are never
            // converted.
            return obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? string.Empty
                : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static bool ReadBool(JsonElement obj, string name)
    {
        try
        {
            // Only a literal JSON true counts, so the string "true" or the number 1 reads as
            // false.
            return obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Each string defaults to empty, never null, so callers can read fields without null checks.
    /// </summary>
    public sealed class PsnProfile
    {
        public string OnlineId { get; init; } = string.Empty;
        public string AccountId { get; init; } = string.Empty;
        public string AvatarUrl { get; init; } = string.Empty;
        public string CountryCode { get; init; } = string.Empty;
        public bool IsPlus { get; init; }
    }
}
