using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
namespace EvmeRen.Services.Server;
/// <summary>
/// Read-only client for the server's combined achievement catalog.
///
/// Calls GET /api/achievements/catalog which returns the server catalog
/// with per-user unlock/claim state already joined in.
///
/// Returns an empty list on any error / non-200 response.
/// </summary>
public sealed class AchievementCatalogClient
{
    /// <summary>
    /// One shared HttpClient for all instances, so connections are reused; the 15 s timeout applies
    /// to every call.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    private readonly ServerAuthBridge _auth;

    public AchievementCatalogClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }

    /// <summary>
    /// Fetch the catalog. Returns empty on failure.
    /// </summary>
    public async Task<IReadOnlyList<CatalogItem>> FetchAsync(CancellationToken ct = default)
    {
        // Without a token no request is made, so a signed-out player gets an empty catalog.
        string? token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token))
            return Array.Empty<CatalogItem>();

        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get,
                "https://portal.example/api/achievements/catalog");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
                return Array.Empty<CatalogItem>();

            string body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A body without an "items" array gives an empty list rather than an error.
            if (!root.TryGetProperty("items", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return Array.Empty<CatalogItem>();

            // Two-tier description source: name + desc come from the
            // server, but the server's raw values are sometimes the
            // catalog KEY (e.g. "UPGRADE_2_SLOTS") instead of curated
            // prose. The local AchievementEngine catalog has names +
            // descriptions, so we overlay those whenever the server
            // gives us a key-shaped string. Server values still win
            // when they're real prose.
            var localCatalog = App.Services?.GetService<Career.AchievementEngine>();

            var list = new List<CatalogItem>();
            foreach (var it in arr.EnumerateArray())
            {
                string key = it.TryGetProperty("key", out var kEl) && kEl.ValueKind == JsonValueKind.String
                    ? kEl.GetString() ?? "" : "";
                // A missing or non-string name falls back to the key, which the overlay below then
                // treats as unresolved.
                string name = it.TryGetProperty("name", out var nEl) && nEl.ValueKind == JsonValueKind.String
                    ? nEl.GetString() ?? key : key;
                string desc = it.TryGetProperty("description", out var dEl) && dEl.ValueKind == JsonValueKind.String
                    ? dEl.GetString() ?? "" : "";
                string icon = it.TryGetProperty("icon", out var iEl) && iEl.ValueKind == JsonValueKind.String
                    ? iEl.GetString() ?? "trophy" : "trophy";
                // GetInt64 throws on a fractional or out-of-range number; the outer catch then
                // discards the whole list, not just this item.
                long cr = it.TryGetProperty("rewardCr", out var crEl) && crEl.ValueKind == JsonValueKind.Number ? crEl.GetInt64() : 0;
                long xp = it.TryGetProperty("rewardXp", out var xpEl) && xpEl.ValueKind == JsonValueKind.Number ? xpEl.GetInt64() : 0;
                long gs = it.TryGetProperty("rewardGs", out var gsEl) && gsEl.ValueKind == JsonValueKind.Number ? gsEl.GetInt64() : 0;
                string state = it.TryGetProperty("state", out var sEl) && sEl.ValueKind == JsonValueKind.String
                    ? sEl.GetString() ?? "locked" : "locked";
                // TryParse uses the current culture; a value with no offset is read as local time
                // before ToUniversalTime shifts it.
                DateTime? unlocked = it.TryGetProperty("unlockedUtc", out var uEl)
                    && uEl.ValueKind == JsonValueKind.String && DateTime.TryParse(uEl.GetString(), out var uv)
                    ? uv.ToUniversalTime() : null;
                DateTime? claimed = it.TryGetProperty("claimedUtc", out var cEl)
                    && cEl.ValueKind == JsonValueKind.String && DateTime.TryParse(cEl.GetString(), out var cv)
                    ? cv.ToUniversalTime() : null;
                long? uaId = it.TryGetProperty("userAchievementId", out var uaEl) && uaEl.ValueKind == JsonValueKind.Number
                    ? uaEl.GetInt64() : null;
                double? gpct = it.TryGetProperty("globalUnlockPercent", out var gpEl) && gpEl.ValueKind == JsonValueKind.Number
                    ? gpEl.GetDouble() : null;

                // Overlay curated name + description from the local
                // catalog if the server returned a key-shaped string.
                // LooksLikeInternalCode catches UPPER_SNAKE
                // ("UPGRADE_2_SLOTS") forms.
                var localMeta = localCatalog?.GetAchievementById(key);
                // A name equal to the key, in any case, counts as unresolved even when it is
                // lowercase or mixed case, which LooksLikeInternalCode would let through.
                if (string.IsNullOrWhiteSpace(name) || LooksLikeInternalCode(name)
                    || string.Equals(name, key, StringComparison.OrdinalIgnoreCase))
                {
                    // Local name wins over the humanized key; with no local entry,
                    // "UPGRADE_2_SLOTS" shows as "Upgrade 2 Slots".
                    name = !string.IsNullOrWhiteSpace(localMeta?.Name)
                        ? localMeta.Name
                        : HumanizeKey(key);
                }
                if (string.IsNullOrWhiteSpace(desc) || LooksLikeInternalCode(desc))
                {
                    // There is no humanized fallback for descriptions, so a key-shaped description
                    // stays as the server sent it when the local catalog lacks one.
                    desc = !string.IsNullOrWhiteSpace(localMeta?.Description)
                        ? localMeta.Description
                        : desc ?? "";
                }

                list.Add(new CatalogItem(key, name, desc, icon, cr, xp, gs, state, unlocked, claimed, uaId, gpct));
            }
            return list;
        }
        catch
        {
            // Network, parse and cancellation errors all end here, so callers cannot tell a
            // failure, a cancel and an empty catalog apart.
            return Array.Empty<CatalogItem>();
        }
    }

    /// <summary>
    /// Detect catalog-key strings that leaked through where a name
    /// or description was expected, in UPPER_SNAKE form
    /// ("UPGRADE_2_SLOTS"). Heuristic: contains underscore + has
    /// at least one capital + all chars are uppercase letters,
    /// digits or underscores.
    /// </summary>
    private static bool LooksLikeInternalCode(string s)
    {
        // Empty or whitespace counts as a code, so an empty description still takes the
        // local-catalog overlay. Only ASCII capitals, digits and underscores pass; any other char
        // means real text. "UPGRADE_2_SLOTS" is a code, "Upgrade slots" and "2_3" are not (the
        // latter has no capital).
        if (string.IsNullOrWhiteSpace(s)) return true;
        bool hasUnderscore = false;
        bool hasCapital = false;
        foreach (var ch in s)
        {
            if (ch == '_') hasUnderscore = true;
            else if (ch >= 'A' && ch <= 'Z') hasCapital = true;
            else if (!(ch >= '0' && ch <= '9')) return false; // space, lowercase, punctuation → real text
        }
        // Both are required: "LEVEL" alone has no underscore and is kept as a name.
        return hasUnderscore && hasCapital;
    }

    /// <summary>
    /// Convert UPPER_SNAKE keys to Title Case form as a last-resort
    /// fallback when the local catalog has no name.
    /// "UPGRADE_2_SLOTS" → "Upgrade 2 Slots".
    /// </summary>
    private static string HumanizeKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return "Achievement";
        // RemoveEmptyEntries keeps p[0] below in range, since "A__B" or a trailing underscore
        // yields no empty part.
        var parts = key.Split('_', StringSplitOptions.RemoveEmptyEntries);
        var sb = new System.Text.StringBuilder();
        foreach (var p in parts)
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(char.ToUpperInvariant(p[0]));
            if (p.Length > 1) sb.Append(p.Substring(1).ToLowerInvariant());
        }
        // A key of only underscores leaves no parts, hence the same default as a blank key.
        return sb.Length > 0 ? sb.ToString() : "Achievement";
    }

    /// <summary>
    /// Timestamps are UTC or null; State defaults to "locked" and Icon to "trophy" when absent.
    /// </summary>
    public sealed record CatalogItem(
        string Key,
        string Name,
        string Description,
        string Icon,
        long RewardCr,
        long RewardXp,
        long RewardGs,
        string State,
        DateTime? UnlockedUtc,
        DateTime? ClaimedUtc,
        long? UserAchievementId,
        double? GlobalUnlockPercent);
}
