using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Server
{
    /// <summary>
    /// Fetches a user's global percentile for a single leaderboard board.
    /// Server returns the user's 1-based position among all users on that
    /// board plus a derived "top X%" value; TopPercent is null when the user
    /// has no score.
    ///
    /// AUTH: sends the bearer token and retries once after a token refresh
    /// on HTTP 401.
    /// </summary>
    public sealed class LeaderboardPercentileClient
    {
        public sealed record Standing(long? Rank, long Total, double? TopPercent);

        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(12),
        };

        private readonly ServerAuthBridge _auth;

        public LeaderboardPercentileClient(ServerAuthBridge auth)
        {
            _auth = auth;
        }

        /// <summary>"Top X%" value, or null when unavailable. Thin
        /// wrapper over <see cref="FetchStandingAsync"/>.</summary>
        public async Task<double?> FetchTopPercentAsync(string board, CancellationToken ct = default)
            => (await FetchStandingAsync(board, ct)).TopPercent;

        /// <summary>
        /// Rank + total + top value for a single board; null/0 when
        /// unavailable or the user has no score.
        /// </summary>
        public async Task<Standing> FetchStandingAsync(string board, CancellationToken ct = default)
        {
            // A blank board is answered locally with the "no standing" value, without a request.
            if (string.IsNullOrWhiteSpace(board)) return new Standing(null, 0, null);

            try
            {
                // Passed as a factory, because an HttpRequestMessage cannot be sent twice and the
                // retry needs a fresh one.
                using var resp = await SendWithAuthAsync(() => new HttpRequestMessage(
                    HttpMethod.Get,
                    $"https://leaderboards.example/api/leaderboards/percentile?board={Uri.EscapeDataString(board)}"), ct);
                // A null response means auth failed even after a refresh. Like any non-success
                // status, it maps to "no standing".
                if (resp is null || !resp.IsSuccessStatusCode) return new Standing(null, 0, null);

                var body = await resp.Content.ReadAsStringAsync(ct);
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // Each field is read only when it is a JSON number. A missing field or a null
                // becomes null, or 0 for total.
                long? rank = root.TryGetProperty("rank", out var r) && r.ValueKind == JsonValueKind.Number ? r.GetInt64() : null;
                long total = root.TryGetProperty("total", out var t) && t.ValueKind == JsonValueKind.Number ? t.GetInt64() : 0;
                double? topPct = root.TryGetProperty("topPercent", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDouble() : null;
                return new Standing(rank, total, topPct);
            }
            catch { return new Standing(null, 0, null); }
        }

        private async Task<HttpResponseMessage?> SendWithAuthAsync(Func<HttpRequestMessage> build, CancellationToken ct)
        {
            // At most two sends: the original and one after a token refresh.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                var req = build();
                // Read on each attempt, so the retry carries the refreshed token. With no token,
                // the request goes out anonymously.
                var token = _auth.AccessToken;
                if (!string.IsNullOrEmpty(token))
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                var resp = await Http.SendAsync(req, ct);
                // A 401 on the second attempt is returned as-is rather than refreshing again.
                if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                {
                    // Disposed before the retry, because the caller only ever disposes the
                    // response it receives.
                    resp.Dispose();
                    if (await _auth.RefreshAsync(ct)) continue;
                    // A failed refresh ends the attempt, with no second send.
                    return null;
                }
                return resp;
            }
            return null;
        }
    }
}
