using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Server;

/// <summary>
/// Lets the user verify what the server says they earned. The server's ledger is the
/// source of truth; this client reads the last N entries so the UI can show why a
/// balance changed.
/// </summary>
public sealed class LedgerClient
{
    /// <summary>
    /// One client shared by every instance; the 15-second timeout ends a hung request with an
    /// exception, and the catch in FetchAsync turns that into an empty list.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly ServerAuthBridge _auth;

    /// <summary>
    /// A ledger row as shown in the UI. BalanceAfter is the balance once Amount was applied, as
    /// reported by the server.
    /// </summary>
    public sealed record Entry(
        long Id,
        string Type,
        long Amount,
        long BalanceAfter,
        string Reason,
        string? ReasonDetail,
        DateTime CreatedUtc);

    public LedgerClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }

    /// <summary>
    /// Fetch recent ledger entries. Empty list on network error / not signed in so
    /// callers don't need to special-case those modes.
    /// </summary>
    public async Task<IReadOnlyList<Entry>> FetchAsync(int limit = 50, CancellationToken ct = default)
    {
        // Passing null for since and category leaves those filters out of the query, so this
        // returns the most recent entries up to limit.
        return await FetchAsync(null, null, limit, ct);
    }

    /// <summary>
    /// Fetch ledger entries with optional time-range and category filters.
    /// </summary>
    public async Task<IReadOnlyList<Entry>> FetchAsync(string? sinceUtc, string? category = null, int limit = 50, CancellationToken ct = default)
    {
        string? token = _auth.AccessToken;
        // Returning early when there is no token avoids a network round trip. SendWithAuthAsync
        // checks the token again before every attempt.
        if (string.IsNullOrEmpty(token)) return Array.Empty<Entry>();
        try
        {
            string url = $"https://server.example/api/me/ledger?limit={limit}";
            if (!string.IsNullOrEmpty(sinceUtc))
                url += $"&since={Uri.EscapeDataString(sinceUtc)}";
            // "all", in any letter case, means no category filter, so the parameter is left out of
            // the URL.
            if (!string.IsNullOrEmpty(category) && !string.Equals(category, "all", StringComparison.OrdinalIgnoreCase))
                url += $"&category={Uri.EscapeDataString(category)}";
            // A lambda is passed rather than a request because a retry after a 401 needs a new
            // HttpRequestMessage.
            using var resp = await SendWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Get, url), ct);
            // A null response means there is no session or the refresh failed. It is treated the
            // same as any non-2xx status.
            if (resp == null || !resp.IsSuccessStatusCode)
                return Array.Empty<Entry>();
            string json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("entries", out var entriesEl) || entriesEl.ValueKind != JsonValueKind.Array)
                return Array.Empty<Entry>();

            var list = new List<Entry>();
            foreach (var e in entriesEl.EnumerateArray())
            {
                // A missing id becomes 0. An id that is present but not numeric makes GetInt64
                // throw, and the outer catch then returns an empty list for the whole page.
                long id = e.TryGetProperty("id", out var idEl) ? idEl.GetInt64() : 0;
                string type = e.TryGetProperty("type", out var tEl) && tEl.ValueKind == JsonValueKind.String ? tEl.GetString() ?? "" : "";
                long amount = e.TryGetProperty("amount", out var aEl) ? aEl.GetInt64() : 0;
                long bal = e.TryGetProperty("balanceAfter", out var bEl) ? bEl.GetInt64() : 0;
                string reason = e.TryGetProperty("reason", out var rEl) && rEl.ValueKind == JsonValueKind.String ? rEl.GetString() ?? "" : "";
                string? detail = e.TryGetProperty("reasonDetail", out var dEl) && dEl.ValueKind == JsonValueKind.String ? dEl.GetString() : null;
                // A missing or unparseable timestamp falls back to the time of reading. Every
                // entry therefore has a value, but that value is not the server's time.
                DateTime created = DateTime.UtcNow;
                if (e.TryGetProperty("createdUtc", out var cEl) && cEl.ValueKind == JsonValueKind.String &&
                    DateTime.TryParse(cEl.GetString(), out var dt))
                    created = dt.ToUniversalTime();
                list.Add(new Entry(id, type, amount, bal, reason, detail, created));
            }
            return list;
        }
        catch { return Array.Empty<Entry>(); }
    }

    /// <summary>
    /// Send an auth-required request with the current access token; on a single 401, attempt a
    /// token refresh and retry ONCE. Returns null when there's no usable session, so callers
    /// render the empty state.
    ///
    /// `build` must construct a FRESH HttpRequestMessage each call (an HttpRequestMessage is
    /// single-use and can't be resent after SendAsync).
    /// </summary>
    private async Task<HttpResponseMessage?> SendWithAuthAsync(
        Func<HttpRequestMessage> build, CancellationToken ct)
    {
        // At most two sends: the first one, plus one after a successful refresh. Attempt 1 never
        // refreshes again, so a persistent 401 cannot loop.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            string? token = _auth.AccessToken;
            if (string.IsNullOrEmpty(token)) return null;
            var req = build();
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && attempt == 0)
            {
                // The 401 response is disposed here because it is never handed back to the caller.
                resp.Dispose();
                if (await _auth.RefreshAsync(ct)) continue;     // refreshed — one more attempt
                return null;
            }
            return resp;                                        // success, or a genuine second 401
        }
        return null;
    }
}
