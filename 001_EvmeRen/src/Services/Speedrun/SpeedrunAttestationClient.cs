/*
 * Wraps two authenticated JSON POST calls that open and close a timed run on a remote server. Each
 * public method reads the current access token from the shared auth bridge, builds an anonymous
 * request body and sends it through a private helper. A null helper result triggers one token
 * refresh and a single resend with the new token. StartAsync yields the run id and nonce that
 * FinishAsync takes as its first arguments. Callers see every failure, including thrown
 * exceptions, as null rather than an error.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Desktop bridge for server-attested speedrun timing. A run brackets its boot with Start (which returns a
/// server nonce and the server's start time) and its end with Finish (which submits the run's provenance and
/// returns a verify URL). Authenticated through the shared <see cref="ServerAuthBridge"/>, with a
/// refresh -> retry-once when a call fails.
/// </summary>
public sealed class SpeedrunAttestationClient
{
    private const string StartPath = "/api/speedrun/attest/start";
    private const string FinishPath = "/api/speedrun/attest/finish";
    /// <summary>
    /// One client is shared by all instances. When the 12-second timeout expires it throws, and the
    /// public methods' catch turns that into null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

    private readonly ServerAuthBridge _auth;
    public SpeedrunAttestationClient(ServerAuthBridge auth) => _auth = auth ?? throw new ArgumentNullException(nameof(auth));

    public sealed record StartResult(string RunId, string ServerNonce, DateTime ServerStartUtc);
    /// <summary>
    /// The lowercase member names mirror the camelCase JSON keys in the server's replies.
    /// </summary>
    private sealed record StartResponse(bool ok, string runId, string serverNonce, DateTime serverStartUtc);
    private sealed record FinishResponse(bool ok, string runId, string verifyUrl, bool monotonicConsistent, string error);

    /// <summary>
    /// Requests a server nonce for this run. Returns null on any transport/auth failure.
    /// </summary>
    public async Task<StartResult> StartAsync(SpeedrunTarget target, SpeedrunCategory category, CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        // These checks return null before any network call, so a missing token never triggers a
        // refresh.
        if (string.IsNullOrEmpty(token) || target is null || category is null) return null;
        var body = new { title = target.Title, platformKey = target.PlatformKey, categoryName = category.Name };
        try
        {
            var r = await PostStartAsync(token, body, ct);
            // The retry happens only when the first call returned null, meaning a 401 or another
            // non-2xx status. A thrown exception skips the retry and lands in the catch. If
            // RefreshAsync returns false, the result stays null.
            if (r is null && await _auth.RefreshAsync(ct))
            {
                var token2 = _auth.AccessToken;
                if (!string.IsNullOrEmpty(token2)) r = await PostStartAsync(token2, body, ct);
            }
            // A null runId fails the Length pattern, so a reply of ok true with runId null or ""
            // still yields null.
            if (r is { ok: true, runId.Length: > 0, serverNonce: not null })
                return new StartResult(r.runId, r.serverNonce, r.serverStartUtc);
        }
        catch { /* swallow */ }
        return null;
    }

    /// <summary>
    /// Finishes the server-attested run. Returns the server's verify URL, or null on failure.
    /// </summary>
    public async Task<string> FinishAsync(string runId, string nonce, RunProvenanceRecord provenance, CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        // A null nonce does not block the call; it is sent as an empty string.
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(runId) || provenance is null) return null;
        var body = new
        {
            runId,
            nonce = nonce ?? string.Empty,
            authoritativeRtaMs = provenance.RtaMs,
            authoritativeIgtMs = provenance.IgtMs,
            exeSha256 = provenance.ExeSha256,
            romSha1 = provenance.RomSha1,
            datMatched = provenance.DatMatched,
            flaggedProcessDetected = provenance.FlaggedProcessDetected,
            auditChainJson = (string)null,
            recordingSha256 = provenance.RecordingSha256,
            nonceHmac = provenance.Hmac,
        };
        try
        {
            var r = await PostFinishAsync(token, body, ct);
            if (r is null && await _auth.RefreshAsync(ct))
            {
                var token2 = _auth.AccessToken;
                if (!string.IsNullOrEmpty(token2)) r = await PostFinishAsync(token2, body, ct);
            }
            // Only ok is checked. A successful reply without verifyUrl therefore also returns
            // null.
            if (r is { ok: true }) return r.verifyUrl;
        }
        catch { /* swallow; no verify URL */ }
        return null;
    }

    private static async Task<StartResponse> PostStartAsync(string token, object body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, ServerAuthBridge.BaseUrl + StartPath)
        { Content = JsonContent.Create(body) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await Http.SendAsync(req, ct);
        // Both branches return null, so the caller's refresh-and-retry runs for any failure
        // status. For example, a 500 leads to a refresh and a resend.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized) return null;
        if ((int)resp.StatusCode is < 200 or >= 300) return null;
        // A body of literal JSON null gives null. Malformed JSON throws, and the public method's
        // catch handles it.
        return await resp.Content.ReadFromJsonAsync<StartResponse>(ct);
    }

    /// <summary>
    /// This mirrors PostStartAsync; only the path and the response type differ.
    /// </summary>
    private static async Task<FinishResponse> PostFinishAsync(string token, object body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, ServerAuthBridge.BaseUrl + FinishPath)
        { Content = JsonContent.Create(body) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await Http.SendAsync(req, ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized) return null;
        if ((int)resp.StatusCode is < 200 or >= 300) return null;
        return await resp.Content.ReadFromJsonAsync<FinishResponse>(ct);
    }
}
