/*
 * Posts a finished run's submission package as JSON to the cloud board endpoint, using a bearer
 * token from the auth bridge, and returns a result only when the server answers 2xx with a body
 * whose ok flag is true. A missing token, a null package, any non-2xx reply and any thrown
 * exception all end in null. When the first post yields no response and the bridge's refresh
 * reports true, the same body is posted once more with the new token. One static HttpClient with a
 * 12-second timeout is shared by every instance.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Cloud Speedrun Board 提交客户端。Best-effort 上板：失败返回 null，
/// 由调用方降级到 speedrun.com 浏览器提交流，不阻塞本地记录。
/// </summary>
public sealed class SpeedrunBoardClient
{
    public sealed record BoardSubmitResult(bool Ok, string? BoardRunId, string? BoardUrl, string? Status);

    /// <summary>
    /// Members are bound from the response JSON; error is read but never carried into
    /// BoardSubmitResult.
    /// </summary>
    private sealed record BoardSubmitResponse(
        bool ok, string? boardRunId, string? boardUrl, string? status, string? error);

    private const string SubmitPath = "/api/speedrun/board/submit";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

    private readonly ServerAuthBridge _auth;
    public SpeedrunBoardClient(ServerAuthBridge auth) => _auth = auth ?? throw new ArgumentNullException(nameof(auth));

    public async Task<BoardSubmitResult?> SubmitAsync(SubmissionPackage package, CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        // Both checks come before the body is built, so without a token nothing is sent and no
        // refresh is attempted.
        if (string.IsNullOrEmpty(token) || package is null) return null;

        var body = new
        {
            attemptId = package.AttemptId,
            targetId = package.TargetId,
            gameTitle = package.GameTitle,
            categoryName = package.CategoryName,
            platformName = package.PlatformName,
            finalRtaMs = package.FinalRtaMs,
            finalIgtMs = package.FinalIgtMs,
            recordingSha256 = package.RecordingSha256,
            attestationRunId = package.AttestationRunId,
            videoUrl = package.VideoUrl,
            comment = package.Comment,
            isIntegrityFlagged = package.IsIntegrityFlagged,
            goldCount = package.GoldCount,
            genre = package.Genre,
            scopeConsole = package.ScopeConsole,
            scopePlatform = package.ScopePlatform,
        };

        try
        {
            var r = await PostAsync(token, body, ct);
            // 无有效响应（如 401）→RefreshAsync→重试一次（token 可能已过期）。
            if (r is null && await _auth.RefreshAsync(ct) is true)
            {
                var t2 = _auth.AccessToken;
                if (!string.IsNullOrEmpty(t2)) r = await PostAsync(t2, body, ct);
            }

            // A 2xx reply with ok set to false still falls through to null.
            if (r is not null && r.ok)
                return new BoardSubmitResult(true, r.boardRunId, r.boardUrl, r.status);
        }
        catch { /* 网络/解析异常：best-effort，交由本地记录 + 浏览器提交流 */ }

        return null;
    }

    private static async Task<BoardSubmitResponse?> PostAsync(string token, object body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, ServerAuthBridge.BaseUrl + SubmitPath);
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        req.Content = JsonContent.Create(body);

        using var resp = await Http.SendAsync(req, ct);
        // Unauthorized is checked separately, but it yields the same null as other failures, which
        // the caller reads as the cue to refresh.
        if (resp.StatusCode == HttpStatusCode.Unauthorized) return null;
        if ((int)resp.StatusCode is < 200 or >= 300) return null;
        return await resp.Content.ReadFromJsonAsync<BoardSubmitResponse>(ct);
    }
}
