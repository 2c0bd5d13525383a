/*
 * Fetches the signed-in user's friends' game completions with the bearer token from
 * ServerAuthBridge and maps each item of the JSON "items" array into a FriendCompletion. Every
 * failure path yields an empty list, so callers cannot tell "no completions" from a failed
 * request. The failure paths are a missing token, a non-success status, a missing or non-array
 * "items" property, and any exception, cancellation included.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace EvmeRen.Services.Server;

public sealed class FriendsCompletionsClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    private readonly ServerAuthBridge _auth;

    public FriendsCompletionsClient(ServerAuthBridge auth) { _auth = auth; }

    public sealed record FriendCompletion(
        string FriendName,
        string? FriendPublicId,
        string GameTitle,
        string System,
        bool HundredPercent,
        DateTime? CompletedUtc,
        string CompletedDate);

    public async Task<IReadOnlyList<FriendCompletion>> FetchAsync(CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return Array.Empty<FriendCompletion>();
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get, "https://portal.example/api/friends/completions");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return Array.Empty<FriendCompletion>();
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("items", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return Array.Empty<FriendCompletion>();
            var list = new List<FriendCompletion>();
            foreach (var it in arr.EnumerateArray())
            {
                // A missing, non-string or JSON null friendName becomes "A friend"; the other text
                // fields fall back to an empty string instead.
                var name = Str(it, "friendName", "A friend");
                string? pub = it.TryGetProperty("friendPublicId", out var pEl) && pEl.ValueKind == JsonValueKind.String
                    ? pEl.GetString() : null;
                var title = Str(it, "gameTitle", "");
                var sys = Str(it, "system", "");
                // Only a literal JSON true counts, so a missing value, false or the string "true"
                // all give false.
                var hp = it.TryGetProperty("hundredPercent", out var hEl) && hEl.ValueKind == JsonValueKind.True;
                // Parsing uses the current culture. A timestamp without an offset parses as
                // unspecified kind, and ToUniversalTime then treats it as local time. An
                // unparseable or non-string value leaves CompletedUtc null.
                DateTime? cu = it.TryGetProperty("completedUtc", out var cEl) && cEl.ValueKind == JsonValueKind.String
                    && DateTime.TryParse(cEl.GetString(), out var cv) ? cv.ToUniversalTime() : (DateTime?)null;
                var cd = Str(it, "completedDate", "");
                list.Add(new FriendCompletion(name, pub, title, sys, hp, cu, cd));
            }
            return list;
        }
        catch { return Array.Empty<FriendCompletion>(); }
    }

    /// <summary>
    /// Returns the fallback whenever the property is absent or not a JSON string, including JSON
    /// null.
    /// </summary>
    private static string Str(JsonElement el, string prop, string fallback)
        => el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? fallback) : fallback;
}
