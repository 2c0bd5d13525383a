using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Server;

/// <summary>Talks to /api/stats/* on the server — aggregates that aren't tied
/// to a single player. Read-only; falls back silently when the server is
/// unreachable.</summary>
public sealed class ServerStatsClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Count is read separately so callers can tell a real mean of 0 from averages over no
    /// accounts.
    /// </summary>
    public sealed record GlobalAverages(
        int Count,
        double AvgLevel,
        double AvgCr,
        double AvgGameScore,
        double AvgCompleted);

    // Optional auth bridge; supplies the Bearer token and refreshes it
    // once when a request comes back 401.
    private readonly ServerAuthBridge? _auth;

    /// <summary>Parameterless ctor — requests go out without Bearer.</summary>
    public ServerStatsClient() : this(null) { }

    /// <summary>Extended ctor — pass the running ServerAuthBridge so each
    /// request carries a current desktop Bearer.</summary>
    public ServerStatsClient(ServerAuthBridge? auth) { _auth = auth; }

    /// <summary>Mean stats across accounts, as reported by the server.
    /// Returns null when the request or the response fails.</summary>
    public async Task<GlobalAverages?> GetGlobalAveragesAsync(CancellationToken ct = default)
    {
        try
        {
            // A factory, not a request, is passed because a retry needs a new message.
            using var resp = await SendWithAuthAsync(
                () => new HttpRequestMessage(HttpMethod.Get, "https://server.example/api/stats/global-averages"),
                ct);
            // Null means the refresh failed after a 401.
            if (resp is null || !resp.IsSuccessStatusCode) return null;
            string json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // A 2xx reply without "ok": true is treated as a failure, not as all-zero averages.
            if (!root.TryGetProperty("ok", out JsonElement ok) || ok.ValueKind != JsonValueKind.True) return null;
            int count = root.TryGetProperty("count", out JsonElement c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 0;
            return new GlobalAverages(
                count,
                Read("avgLevel"),
                Read("avgCr"),
                Read("avgGameScore"),
                Read("avgCompleted"));

            // A missing or non-numeric field reads as 0 rather than failing the call.
            double Read(string k) =>
                root.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0d;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Attach the desktop access-token to a request if we have one,
    /// and on a first 401 attempt a refresh + retry. The retry uses a fresh
    /// HttpRequestMessage built by the caller via the supplied factory; we
    /// can't replay the original because HttpRequestMessage is single-use.
    /// Returns the response, or null if the refresh fails (caller silently
    /// degrades).</summary>
    private async Task<HttpResponseMessage?> SendWithAuthAsync(
        System.Func<HttpRequestMessage> build, CancellationToken ct)
    {
        // At most two sends: the original and one retry after a refresh.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            HttpRequestMessage req = build();
            string? token = _auth?.AccessToken;
            if (!string.IsNullOrEmpty(token)) req.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            HttpResponseMessage resp = await Http.SendAsync(req, ct);
            // Only the first 401 triggers a refresh; a second 401, or any 401 with no bridge, is
            // returned to the caller as-is.
            if (resp.StatusCode != System.Net.HttpStatusCode.Unauthorized || attempt > 0 || _auth is null)
                return resp;
            // First-attempt 401 — refresh and try once more.
            resp.Dispose();
            // A failed refresh ends with null rather than the 401, which was already disposed.
            if (!await _auth.RefreshAsync(ct)) return null;
        }
        // Reached only if the loop finishes without returning, which the checks above never allow.
        return null;
    }
}
