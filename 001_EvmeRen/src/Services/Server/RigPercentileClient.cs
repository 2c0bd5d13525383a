using System.Net.Http;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace EvmeRen.Services.Server;

/// <summary>
/// Reads a PC's Rig percentile — where its CPU or GPU falls in the
/// community's distribution for that part.
///
/// The position itself is computed on the server, not here — this client
/// only ever receives the finished number.
/// </summary>
public sealed class RigPercentileClient
{
    public const string MetricGraphics = "gpu";
    public const string MetricProcessor = "cpu";

    private readonly ServerAuthBridge _auth;
    /// <summary>
    /// One shared client for all instances, so sockets are reused across calls.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

    public RigPercentileClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }

    /// <summary>
    /// Where <paramref name="value"/> falls for this metric. A null
    /// <c>TopPercent</c> with a zero <c>Total</c> means no standing could
    /// be obtained — the caller shows nothing in that case.
    /// </summary>
    public async Task<Standing> FetchAsync(string metric, double value, CancellationToken ct = default)
    {
        // A missing metric or a non-positive figure is never sent; the result is the empty
        // standing.
        if (string.IsNullOrWhiteSpace(metric) || value <= 0)
            return new Standing(null, 0);

        try
        {
            var form = new Dictionary<string, string>
            {
                ["metric"] = metric,
                ["value"] = value.ToString("0.###", CultureInfo.InvariantCulture),
            };

            using var resp = await SendWithAuthAsync(
                () => new HttpRequestMessage(HttpMethod.Post, "https://rigstats.example/api/rig/percentile")
                {
                    Content = new FormUrlEncodedContent(form),
                }, ct);

            if (resp is null || !resp.IsSuccessStatusCode) return new Standing(null, 0);

            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            double? top = root.TryGetProperty("topPercent", out var t) && t.ValueKind == JsonValueKind.Number
                ? t.GetDouble() : null;
            long total = root.TryGetProperty("total", out var n) && n.ValueKind == JsonValueKind.Number
                ? n.GetInt64() : 0;

            // A percentile outside (0, 100] is wrong — show the total, drop the rank.
            if (top is <= 0 or > 100) top = null;

            return new Standing(top, total);
        }
        catch
        {
            return new Standing(null, 0);
        }
    }

    private async Task<HttpResponseMessage?> SendWithAuthAsync(
        Func<HttpRequestMessage> build, CancellationToken ct)
    {
        // At most two sends: the first, and one retry after a token refresh. A second 401 is
        // returned as is and fails the success check in the caller.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var token = _auth.AccessToken;
            if (string.IsNullOrEmpty(token)) return null;

            // The request is rebuilt each attempt because an HttpRequestMessage cannot be sent
            // twice.
            var req = build();
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                resp.Dispose();
                // A failed refresh ends the call with null, which the caller turns into an empty
                // standing.
                if (!await _auth.RefreshAsync(ct)) return null;
                continue;
            }

            return resp;
        }

        return null;
    }

    /// <param name="TopPercent">
    /// 0–100, a float: <c>23</c> means "top 23%". Null when the server
    /// gave no usable figure.
    /// </param>
    /// <param name="Total">Samples the percentile was computed over.</param>
    public sealed record Standing(double? TopPercent, long Total);
}
