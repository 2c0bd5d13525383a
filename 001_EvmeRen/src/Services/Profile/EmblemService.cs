using System.Net.Http;
using System.Text;
using System.Text.Json;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Profile;

/// <summary>
/// Talks to the community site's emblem API with the bearer token ServerAuthBridge
/// holds. Both calls refresh the token and retry on 401.
/// </summary>
public sealed class EmblemService
{
    /// <summary>One emblem in the catalog, as the community site reports it for this
    /// account. UnlockedUtc is null while still locked.</summary>
    public sealed record EmblemItem(string Key, string DisplayName, DateTime? UnlockedUtc, bool IsEquipped);

    /// <summary>The catalog plus which key is equipped.</summary>
    public sealed record EmblemList(IReadOnlyList<EmblemItem> Emblems, string? EquippedKey);

    /// <summary>Result of an equip call. The site echoes the equipped key.</summary>
    public sealed record EquipResult(bool Ok, string? Error, string? EquippedKey);

    // Shared client for every instance.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly ServerAuthBridge _auth;

    public EmblemService(ServerAuthBridge auth) => _auth = auth;

    /// <summary>GET /api/profile/emblems — the full catalog with unlock state.
    /// Null when signed out, on network failure, or when the site does not
    /// report ok.</summary>
    public async Task<EmblemList?> GetEmblemsAsync(CancellationToken ct = default)
    {
        // No token means signed out; the call returns null without touching the network.
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return null;

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://community.example/api/profile/emblems");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                if (!await _auth.RefreshAsync(ct)) return null;
                // The retry recurses with the refreshed token. Recursion stops only once
                // RefreshAsync returns false or the site stops answering 401.
                return await GetEmblemsAsync(ct);
            }
            if (!resp.IsSuccessStatusCode) return null;

            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A success status alone is not enough; the body must carry "ok": true, otherwise the
            // whole catalog is treated as unavailable.
            if (!root.TryGetProperty("ok", out var okEl) || okEl.ValueKind != JsonValueKind.True) return null;

            var list = new List<EmblemItem>();
            if (root.TryGetProperty("emblems", out var emblems) && emblems.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in emblems.EnumerateArray())
                {
                    var key = Str(e, "key") ?? "";
                    // Entries without a key are dropped, since nothing could equip them.
                    if (string.IsNullOrEmpty(key)) continue;
                    // A missing display name falls back to the key so the list never shows a blank
                    // label.
                    var displayName = Str(e, "displayName") ?? key;

                    DateTime? unlocked = null;
                    if (e.TryGetProperty("unlockedUtc", out var u) && u.ValueKind == JsonValueKind.String
                        && DateTime.TryParse(u.GetString(), out var dt))
                        unlocked = dt.ToUniversalTime();

                    bool eq = e.TryGetProperty("isEquipped", out var ie) && ie.ValueKind == JsonValueKind.True;

                    list.Add(new EmblemItem(key, displayName, unlocked, eq));
                }
            }

            // The equipped key comes from the root and can disagree with the per-item IsEquipped
            // flags; both are passed on as reported.
            var equippedKey = Str(root, "equippedEmblemKey");
            return new EmblemList(list, equippedKey);
        }
        catch { return null; }
    }

    /// <summary>POST /api/profile/emblems/equip with form field emblemKey
    /// (a null key is sent as empty). 401 → refresh + retry.</summary>
    public async Task<EquipResult> EquipAsync(string emblemKey, CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return new EquipResult(false, "not_signed_in", null);

        try
        {
            var form = new Dictionary<string, string>
            {
                ["emblemKey"] = emblemKey ?? ""
            };
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://community.example/api/profile/emblems/equip")
            {
                Content = new FormUrlEncodedContent(form)
            };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                if (!await _auth.RefreshAsync(ct))
                    return new EquipResult(false, "not_signed_in", null);
                // Retries with the same key after a successful refresh; a second 401 refreshes
                // again.
                return await EquipAsync(emblemKey, ct);
            }

            // Non-success statuses are not checked; the outcome rests only on the body's "ok"
            // flag, and a non-JSON body lands in the catch as "network".
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            bool ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;

            if (!ok)
                return new EquipResult(false, Str(root, "error") ?? "equip_failed", null);

            return new EquipResult(true, null, Str(root, "equippedEmblemKey"));
        }
        catch
        {
            return new EquipResult(false, "network", null);
        }
    }

    /// <summary>
    /// Returns null for a missing property or any non-string value, so numbers or nulls in the JSON
    /// never throw here.
    /// </summary>
    private static string? Str(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
