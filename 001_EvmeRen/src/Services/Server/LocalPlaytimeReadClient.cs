using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace EvmeRen.Services.Server;

/// <summary>
/// Pulls the signed-in user's server-side playtime rows for the local
/// pseudo-provider so playtime tracks across machines. This class only
/// reads; it returns the raw server map and merges nothing.
///
/// Response shape: '<c>{ provider, games:[ { gameId, playtimeMinutes } ] }</c>'.
/// </summary>
public sealed class LocalPlaytimeReadClient
{
    /// <summary>
    /// Shared across instances. Timeouts and network errors throw, and FetchAsync maps those to
    /// null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

    /// <summary>
    /// The server 'provider' value for locally tracked games.
    /// </summary>
    public const string LocalProvider = "evmeren";

    /// <summary>
    /// Server game ids carry this prefix. The client key is the id WITHOUT it.
    /// </summary>
    private const string LocalIdPrefix = "evmeren:";

    private readonly ServerAuthBridge _auth;

    /// <param name="auth">
    /// The shared auth bridge holding the access token and refresh logic.
    /// </param>
    public LocalPlaytimeReadClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }

    /// <summary>
    /// One READ. Returns account-side playtime minutes keyed by the local
    /// client id, or null on ANY inability to get a full answer (not signed
    /// in, refresh still failing, HTTP/parse error) — null means "leave local
    /// playtime untouched", never "assume server zero".
    /// </summary>
    public async Task<Dictionary<string, int>?> FetchAsync(CancellationToken ct = default)
    {
        try
        {
            if (string.IsNullOrEmpty(_auth?.AccessToken)) return null;
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            // result is only returned when the whole response was read. A partial or failed read
            // yields null, never a half-filled map.
            return await FetchIntoAsync(result, allowRefresh: true, ct).ConfigureAwait(false)
                ? result
                : null;
        }
        catch
        {
            return null;
        }
    }

    private async Task<bool> FetchIntoAsync(Dictionary<string, int> into, bool allowRefresh, CancellationToken ct)
    {
        string? token = _auth?.AccessToken;
        if (string.IsNullOrEmpty(token)) return false;

        string url = "https://server.example/api/platform/playtime/client?provider=" + LocalProvider;
        // A new request is built on every call, including the post-refresh recursion, because a
        // sent message cannot be reused.
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);

        // ONE refresh-retry on 401: allowRefresh caps the retry at exactly ONE
        // so an un-fixable 401 can't loop. Other non-200 = no answer = fetch-null.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && allowRefresh)
        {
            // The retry passes allowRefresh false, so a second 401 falls through to the
            // non-success check and returns false.
            if (await _auth.RefreshAsync(ct).ConfigureAwait(false))
                return await FetchIntoAsync(into, allowRefresh: false, ct).ConfigureAwait(false);
            return false;
        }
        if (!resp.IsSuccessStatusCode) return false;

        string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // An empty body counts as no answer (null), unlike an empty games array, which counts as
        // success.
        if (string.IsNullOrWhiteSpace(body)) return false;

        using var doc = JsonDocument.Parse(body);
        if (!doc.RootElement.TryGetProperty("games", out var games) || games.ValueKind != JsonValueKind.Array)
            return false;

        // games:[] => empty SUCCESS (callers treat it as "apply nothing")
        foreach (var row in games.EnumerateArray())
        {
            try
            {
                if (!row.TryGetProperty("gameId", out var idEl)) continue;
                // GetString throws on a non-string gameId. The per-row catch then drops only that
                // row.
                string id = idEl.GetString() ?? string.Empty;
                if (id.Length == 0) continue;

                // the client key is the id WITHOUT the fixed prefix
                if (id.StartsWith(LocalIdPrefix, StringComparison.OrdinalIgnoreCase))
                    id = id[LocalIdPrefix.Length..];
                // An id equal to the bare prefix is empty after stripping and is skipped.
                if (id.Length == 0) continue;

                // tolerant: Int32 or numeric string; non-positive rows are skipped
                int minutes = 0;
                if (row.TryGetProperty("playtimeMinutes", out var mEl))
                {
                    // Numbers that don't fit Int32, and fractional numbers, leave minutes at 0, so
                    // the row is skipped.
                    if (mEl.ValueKind == JsonValueKind.Number) mEl.TryGetInt32(out minutes);
                    else if (mEl.ValueKind == JsonValueKind.String) int.TryParse(mEl.GetString(), out minutes);
                }
                if (minutes <= 0) continue;

                // duplicate provider rows for one game: never downward
                if (into.TryGetValue(id, out int have) && have >= minutes) continue;
                into[id] = minutes;
            }
            catch
            {
                // unexpected row shape: SKIP THE ROW only — never fail the
                // whole read.
            }
        }
        return true;
    }

    /// <summary>
    /// The signed-in account id, decoded from the stored access token: JWT
    /// middle segment, base64url unpadded, the first of the 'sub', 'nameid'
    /// or 'uid' claims. Empty string = no readable account (not signed in /
    /// unparseable token) — the caller treats that as "cannot check".
    /// </summary>
    public string CurrentAccountId()
    {
        try
        {
            string? token = _auth?.AccessToken;
            if (string.IsNullOrEmpty(token)) return string.Empty;
            // A JWT has three dot-separated segments. Only the payload, at index 1, is needed, and
            // the signature is not checked here.
            var parts = token.Split('.');
            if (parts.Length < 2) return string.Empty;

            string b64 = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores base64 padding. A length of 22 has remainder 2 and gets "==". A remainder
            // of 1 cannot occur in valid base64url, and FromBase64String throws on it.
            switch (b64.Length % 4)
            {
                case 2: b64 += "=="; break;
                case 3: b64 += "="; break;
            }
            string json = Encoding.UTF8.GetString(Convert.FromBase64String(b64));

            using var doc = JsonDocument.Parse(json);
            // Check `sub` first, then nameid/uid; numeric claims are read as raw text.
            foreach (string claim in new[] { "sub", "nameid", "uid" })
            {
                if (doc.RootElement.TryGetProperty(claim, out var s))
                {
                    // A numeric claim is read as raw text, so 123 becomes "123". A claim of any
                    // other non-string kind throws, which leads to the empty-string result.
                    string? acct = s.ValueKind == JsonValueKind.Number ? s.GetRawText() : s.GetString();
                    if (!string.IsNullOrWhiteSpace(acct)) return acct;
                }
            }
        }
        catch
        {
            // undecodable token shape: "cannot check" is the safe answer
        }
        return string.Empty;
    }
}
