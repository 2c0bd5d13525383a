/*
 * Fetches the signed-in caller's referral state with a bearer token and maps the JSON reply into a
 * ReferralSnapshot holding a list of ReferralFriend records. GetAsync runs at most two passes and
 * re-reads the access token at the top of each, so a refresh after a first-pass 401 takes effect
 * on the second. Missing or wrongly typed fields fall back to an empty string, zero or false
 * through the three small readers instead of failing the whole reply.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Referrals;
namespace EvmeRen.Services.Server;
/// <summary>
/// Reads the caller's referral state from <c>GET /api/referrals/me</c>.
/// Backs the Referrals page: the share link, the reward earnings, and the friends list.
/// <para>
/// On a 401 the token is refreshed once and the request retried. Returns null on
/// any failure (signed out, network, malformed JSON).
/// </para>
/// </summary>
public sealed class ReferralClient
{
    /// <summary>
    /// One client shared by every instance so connections are reused; hitting the 15-second timeout
    /// throws a cancellation exception, which GetAsync turns into null.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(15),
    };
    private readonly ServerAuthBridge _auth;
    public ReferralClient(ServerAuthBridge? auth = null)
    {
        _auth = auth ?? new ServerAuthBridge();
    }
    /// <summary>Fetch the snapshot. Null when signed out or on any transient failure.</summary>
    public async Task<ReferralSnapshot?> GetAsync(CancellationToken ct = default)
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var token = _auth.AccessToken;
            if (string.IsNullOrEmpty(token)) return null;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, "https://server.example/api/referrals/me");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await Http.SendAsync(req, ct);
                // Only the first 401 triggers a refresh; a 401 on the second pass falls through to
                // parsing, where a body without ok set to true yields null.
                if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                {
                    var ok = await _auth.RefreshAsync(ct);
                    if (!ok) return null;
                    continue;
                }
                // Statuses other than the first-pass 401 are not checked; the ok flag in the body,
                // not the status code, decides success.
                var body = await resp.Content.ReadAsStringAsync(ct);
                if (string.IsNullOrWhiteSpace(body)) return null;
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (!root.TryGetProperty("ok", out var okEl) || okEl.ValueKind != JsonValueKind.True) return null;
                var friends = new List<ReferralFriend>();
                if (root.TryGetProperty("friends", out var frarr) && frarr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var f in frarr.EnumerateArray())
                    {
                        friends.Add(new ReferralFriend(
                            Str(f, "name"),
                            Int(f, "platformsLinked"),
                            Int(f, "gamesAdded"),
                            Str(f, "status"),
                            Bool(f, "isRewarded"),
                            Bool(f, "gotPro"),
                            Int(f, "proMonths")));
                    }
                }
                // Arguments are positional, so their order must match the ReferralSnapshot
                // constructor; an absent field becomes 0 or an empty string.
                return new ReferralSnapshot(
                    Str(root, "shareUrl"),
                    Int(root, "rewardPerInvite"),
                    Int(root, "gsPer"),
                    Int(root, "xpPer"),
                    Int(root, "maxInvites"),
                    Int(root, "crCap"),
                    Int(root, "invitesRewarded"),
                    Int(root, "crEarned"),
                    Int(root, "gsEarned"),
                    Int(root, "xpEarned"),
                    Int(root, "proMonthsStacked"),
                    friends);
            }
            catch (OperationCanceledException) { return null; }
            catch { return null; }
        }
        // Every second-pass path returns inside the loop, so this line only gives the method a
        // return on all paths.
        return null;
    }
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
    private static int Int(JsonElement e, string name)
    {
        // Read as 64-bit then clamped, so 5000000000 becomes 2147483647 instead of 0; a fractional
        // number such as 2.5 fails TryGetInt64 and gives 0.
        if (e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n))
            return (int)Math.Clamp(n, int.MinValue, int.MaxValue);
        return 0;
    }
    private static bool Bool(JsonElement e, string name)
    {
        // Only a JSON true counts; the string "true", the number 1 or a missing field all give
        // false.
        return e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    }
}
