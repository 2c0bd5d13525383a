using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace EvmeRen.Services.Server;

/// <summary>
/// Client for the per-achievement live counter and the "friends who also
/// unlocked this" list.
///
/// Returns:
///   • UnlockedCount      — number of users who unlocked this key.
///   • TotalUsers         — population. Drives the % value.
///   • Percent            — computed by the server.
///   • AvgMinuteOfDayUtc  — UTC-anchored minute-of-day.
///   • Sealed             — when set, the server sends no counts;
///                          friends list and avgMinute stay empty.
///   • Friends            — friends who also unlocked this, with their
///                          unlock timestamps.
///
/// Auth: Bearer (the user's logged-in access token). A missing token
/// returns null without a request.
/// </summary>
public sealed class AchievementStatsClient
{
    /// <summary>
    /// Shared across instances so repeated fetches reuse connections; the 12 s timeout surfaces as
    /// an exception and therefore as null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    private readonly ServerAuthBridge _auth;

    public AchievementStatsClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }

    /// <summary>One fetch — null on any failure so the caller can skip
    /// the stat row when offline / signed-out / server error.</summary>
    public async Task<AchievementStats?> FetchAsync(string key, CancellationToken ct = default)
    {
        // Blank keys return null before any request is built.
        if (string.IsNullOrWhiteSpace(key)) return null;

        try
        {
            var token = _auth.AccessToken;
            // Read per call so a sign-in or sign-out after construction takes effect on the next
            // fetch.
            if (string.IsNullOrEmpty(token)) return null;

            var req = new HttpRequestMessage(
                HttpMethod.Get,
                "https://api.server.example/api/achievements/" + Uri.EscapeDataString(key) + "/stats");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return null;

            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // The "ok" flag is optional: only an explicit false rejects the body, so a response
            // without it is parsed as stats.
            if (root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.False)
                return null;

            // A sealed response short-circuits: any counts or friends in the body are ignored and
            // the zero/empty record is returned.
            bool sealedFlag = root.TryGetProperty("sealed", out var sEl) && sEl.ValueKind == JsonValueKind.True;
            if (sealedFlag)
            {
                return new AchievementStats(
                    Sealed: true,
                    UnlockedCount: 0,
                    TotalUsers: 0,
                    Percent: 0,
                    AvgMinuteOfDayUtc: null,
                    Friends: Array.Empty<AchievementStatsFriend>());
            }

            // Each field falls back on its own when absent or not a number, so a partial body
            // still yields stats with zeros. A number too large for Int64 throws and the outer
            // catch turns the whole fetch into null.
            long unlocked = root.TryGetProperty("unlockedCount", out var ucEl) && ucEl.ValueKind == JsonValueKind.Number ? ucEl.GetInt64() : 0;
            long total    = root.TryGetProperty("totalUsers", out var tuEl) && tuEl.ValueKind == JsonValueKind.Number ? tuEl.GetInt64() : 0;
            double percent = root.TryGetProperty("percent", out var pEl) && pEl.ValueKind == JsonValueKind.Number ? pEl.GetDouble() : 0;
            // Null, not zero, marks a missing average, since zero is a real minute of day
            // (midnight UTC).
            int? avgMin   = root.TryGetProperty("avgMinuteOfDayUtc", out var amEl) && amEl.ValueKind == JsonValueKind.Number
                            ? amEl.GetInt32() : (int?)null;

            var friendsList = new List<AchievementStatsFriend>();
            if (root.TryGetProperty("friends", out var frArr) && frArr.ValueKind == JsonValueKind.Array)
            {
                foreach (var f in frArr.EnumerateArray())
                {
                    var pid = f.TryGetProperty("publicId", out var pidEl) && pidEl.ValueKind == JsonValueKind.String
                              ? pidEl.GetString() ?? "" : "";
                    // A missing or non-string display name falls back to the public id, which
                    // itself falls back to an empty string.
                    var name = f.TryGetProperty("displayName", out var dnEl) && dnEl.ValueKind == JsonValueKind.String
                              ? dnEl.GetString() ?? pid : pid;
                    string? avatar = f.TryGetProperty("avatarPath", out var avEl) && avEl.ValueKind == JsonValueKind.String
                              ? avEl.GetString() : null;
                    // DateTime.TryParse applies the local zone to strings without an offset, so
                    // those are shifted to UTC here as if they were local time; unparsable or
                    // missing values leave the unlock time null rather than failing the whole
                    // fetch.
                    DateTime? when = f.TryGetProperty("unlockedUtc", out var wEl)
                                     && wEl.ValueKind == JsonValueKind.String
                                     && DateTime.TryParse(wEl.GetString(), out var wv)
                                     ? wv.ToUniversalTime() : null;
                    friendsList.Add(new AchievementStatsFriend(pid, name, avatar, when));
                }
            }

            return new AchievementStats(
                Sealed: false,
                UnlockedCount: unlocked,
                TotalUsers: total,
                Percent: percent,
                AvgMinuteOfDayUtc: avgMin,
                Friends: friendsList);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Snapshot of the per-achievement global counter.</summary>
    public sealed record AchievementStats(
        bool Sealed,
        long UnlockedCount,
        long TotalUsers,
        double Percent,
        int? AvgMinuteOfDayUtc,
        IReadOnlyList<AchievementStatsFriend> Friends);

    /// <summary>One friend who already holds the achievement.</summary>
    public sealed record AchievementStatsFriend(
        string PublicId,
        string DisplayName,
        string? AvatarPath,
        DateTime? UnlockedUtc);
}
