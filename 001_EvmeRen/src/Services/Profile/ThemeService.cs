/*
 * Lists the user's profile themes and equips one through an HTTP profile server, authenticating
 * with a bearer token read from ServerAuthBridge. Both calls follow the same path: they stop early
 * without a token, send the request, refresh the token and repeat the whole call on a 401, then
 * parse a JSON body whose "ok" field must be true. GetThemesAsync reports any failure as null,
 * while EquipAsync returns a result carrying an error code. The Str, Num and Bool helpers read
 * typed fields and fall back to null, 0 or false when a field is missing or of another kind.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Profile;

/// <summary>
/// Server-backed equipped profile themes. Thin client over /api/profile/themes and
/// /api/profile/theme. Returns null on any failure (offline, not signed in) so the launcher
/// falls back to its built-in theme.
/// </summary>
public sealed class ThemeService
{
    /// <summary>
    /// One static client is shared by all instances; a request running past 15 seconds throws, and
    /// the catch blocks turn that into a failure result.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly ServerAuthBridge _auth;

    public ThemeService(ServerAuthBridge auth) => _auth = auth;

    public sealed record ThemeItem(string Key, string DisplayName, string Accent,
        int RequiredPrestige, bool IsUnlocked, bool IsEquipped);

    public sealed record ThemeList(IReadOnlyList<ThemeItem> Themes, string? EquippedKey);

    public sealed record ThemeEquipResult(bool Ok, string? Error, string? EquippedKey);

    public async Task<ThemeList?> GetThemesAsync(CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return null;

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://profile-server.example/api/profile/themes");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                if (!await _auth.RefreshAsync(ct)) return null;
                // Repeating the whole method reads AccessToken again, so the retry carries the
                // refreshed token.
                return await GetThemesAsync(ct);
            }
            if (!resp.IsSuccessStatusCode) return null;

            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A success status is not enough; the body must also hold "ok": true, otherwise the
            // result is null.
            if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True) return null;

            var themes = new List<ThemeItem>();
            if (root.TryGetProperty("themes", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in arr.EnumerateArray())
                {
                    var key = Str(e, "key") ?? "";
                    // Entries without a string key are dropped; a missing displayName falls back
                    // to the key, accent to a fixed default colour, prestige to 0 and both flags
                    // to false.
                    if (key.Length == 0) continue;
                    themes.Add(new ThemeItem(
                        key,
                        Str(e, "displayName") ?? key,
                        Str(e, "accent") ?? "#00C853",
                        (int)Num(e, "requiredPrestige"),
                        Bool(e, "isUnlocked"),
                        Bool(e, "isEquipped")));
                }
            }

            // EquippedKey is null when the field is absent or not a string.
            return new ThemeList(themes, Str(root, "equippedThemeKey"));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Equip by key ("" to unequip). The server enforces the prestige gate - we let
    /// its answer stand, no client-side unlock assumption.</summary>
    public async Task<ThemeEquipResult> EquipAsync(string themeKey, CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return new ThemeEquipResult(false, "not_signed_in", null);

        try
        {
            using var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["themeKey"] = themeKey ?? "",
            });

            using var req = new HttpRequestMessage(HttpMethod.Post, "https://profile-server.example/api/profile/theme") { Content = form };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                if (!await _auth.RefreshAsync(ct)) return new ThemeEquipResult(false, "not_signed_in", null);
                return await EquipAsync(themeKey, ct);
            }

            // Unlike GetThemesAsync, a non-success status is not rejected here; the body is parsed
            // anyway so the server's "error" code can be passed back, and a body that is not JSON
            // throws and ends as "network".
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            if (!ok) return new ThemeEquipResult(false, Str(root, "error") ?? "equip_failed", null);

            return new ThemeEquipResult(true, null, Str(root, "equippedThemeKey"));
        }
        catch
        {
            return new ThemeEquipResult(false, "network", null);
        }
    }

    private static string? Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// GetInt64 throws for a fractional or out-of-range number; inside GetThemesAsync that throw is
    /// caught and the whole list becomes null.
    /// </summary>
    private static long Num(JsonElement el, string name) =>
        el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt64() : 0;

    /// <summary>
    /// Only a JSON true counts; false, a missing field or a string such as "true" all give false.
    /// </summary>
    private static bool Bool(JsonElement el, string name) =>
        el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.True;
}
