/*
 * Fetches the signed-in user's owned Steam games from the server with the bearer token held by
 * ServerAuthBridge, and turns the JSON reply into a SteamOwnedResult. Every failure becomes a
 * failed result with a reason instead of an exception: a missing token, a non-success status, an
 * "ok" that is not true, bad JSON or cancellation. Entries without a positive app id or a
 * non-blank name are dropped. Numeric fields are accepted either as JSON numbers or as numeric
 * strings.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;

namespace EvmeRen.Services.Server;

public sealed class SteamOwnedGamesClient
{
    /// <summary>
    /// PlaytimeMinutes is 0 when "playtime_forever" is missing or can't be read as a number.
    /// </summary>
    public sealed record SteamOwnedGame(int AppId, string Name, double PlaytimeMinutes);

    /// <summary>
    /// Ok with an empty Games list is still a success, and Reason may carry server text on success
    /// too, or an empty string when the server sent none.
    /// </summary>
    public sealed record SteamOwnedResult(bool Ok, IReadOnlyList<SteamOwnedGame> Games, string? Reason)
    {
        public static SteamOwnedResult Failed(string reason)
            => new(false, Array.Empty<SteamOwnedGame>(), reason);
    }

    /// <summary>
    /// One HttpClient shared by every instance; hitting the 30-second timeout throws a cancellation
    /// that the catch below turns into "error".
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    private readonly ServerAuthBridge _auth;

    public SteamOwnedGamesClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }

    public async Task<SteamOwnedResult> GetOwnedGamesAsync(CancellationToken ct = default)
    {
        // The token is read once, and a 401 is not retried: it falls into the non-success branch
        // as "error".
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token))
            return SteamOwnedResult.Failed("unauthorized");

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://server.example/api/platform/steam/owned-games");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            // Any non-2xx status gives the generic "error" without reading the body.
            if (!resp.IsSuccessStatusCode)
                return SteamOwnedResult.Failed("error");
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Only the JSON literal true counts, so "ok": "true" or "ok": 1 are treated as
            // failure.
            var ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            // A reason that is not a JSON string becomes "", and the failure branch below then
            // reports "error".
            var reason = root.TryGetProperty("reason", out var rEl) && rEl.ValueKind == JsonValueKind.String ? (rEl.GetString() ?? "") : "";
            if (!ok)
                return SteamOwnedResult.Failed(string.IsNullOrEmpty(reason) ? "error" : reason);

            var games = new List<SteamOwnedGame>();
            if (root.TryGetProperty("games", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var g in arr.EnumerateArray())
                {
                    var appId = TryGetInt(g, "appid");
                    // TryGetInt yields 0 for a missing, fractional or out-of-range id, so such
                    // entries are skipped; for example "appid": "440" parses to 440, while
                    // "appid": 4.5 fails TryGetInt32, gives 0 and is dropped.
                    if (appId <= 0) continue;
                    var name = TryGetString(g, "name") ?? "";
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // playtime_forever arrives in minutes (steam's native unit)
                    var playtime = TryGetDouble(g, "playtime_forever");
                    games.Add(new SteamOwnedGame(appId, name, playtime));
                }
            }
            return new SteamOwnedResult(true, games, reason);
        }
        catch (OperationCanceledException) { return SteamOwnedResult.Failed("error"); }
        catch { return SteamOwnedResult.Failed("error"); }
    }

    private static string? TryGetString(JsonElement el, string name)
        => el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Accepts a JSON number that fits in Int32 or a string that int.TryParse accepts; anything
    /// else, including a missing property, returns 0.
    /// </summary>
    private static int TryGetInt(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p)) return 0;
        if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var i)) return i;
        if (p.ValueKind == JsonValueKind.String && int.TryParse(p.GetString(), out var si)) return si;
        return 0;
    }

    /// <summary>
    /// Same fallback pattern as TryGetInt, but for doubles, so fractional playtimes are kept;
    /// missing or unparseable gives 0.
    /// </summary>
    private static double TryGetDouble(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p)) return 0;
        if (p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var d)) return d;
        if (p.ValueKind == JsonValueKind.String && double.TryParse(p.GetString(), out var sd)) return sd;
        return 0;
    }
}
