using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace EvmeRen.Services.Server;
/// <summary>
/// Sends a signed-in user's bug report (a description plus screenshots or videos) to the server
/// as one multipart post. On 401 it refreshes the token and retries once.
/// </summary>
public sealed class BugReportClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private readonly ServerAuthBridge _auth;
    public BugReportClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }
    /// <summary>
    /// Returns "not_signed_in" without a request when there is no token.
    /// </summary>
    public async Task<ReportResult> SubmitAsync(string description, IReadOnlyList<string> attachmentPaths, CancellationToken ct = default)
    {
        string? token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return new ReportResult(false, "not_signed_in");
        try
        {
            using HttpResponseMessage resp = await SendOnceAsync(token, description, attachmentPaths, ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                if (await _auth.RefreshAsync(ct).ConfigureAwait(false))
                {
                    string? fresh = _auth.AccessToken;
                    if (!string.IsNullOrEmpty(fresh))
                    {
                        using HttpResponseMessage retry = await SendOnceAsync(fresh, description, attachmentPaths, ct).ConfigureAwait(false);
                        return await ParseAsync(retry, ct).ConfigureAwait(false);
                    }
                }
                return new ReportResult(false, "not_signed_in");
            }
            return await ParseAsync(resp, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ReportResult(false, "network:" + ex.GetType().Name);
        }
    }
    /// <summary>
    /// A new request and new file streams on each call, because neither can be sent twice.
    /// </summary>
    private static async Task<HttpResponseMessage> SendOnceAsync(string token, string description, IReadOnlyList<string> attachmentPaths, CancellationToken ct)
    {
        var form = new MultipartFormDataContent();
        form.Add(new StringContent(description ?? string.Empty), "description");
        form.Add(new StringContent(Environment.OSVersion.VersionString), "os");
        foreach (string path in attachmentPaths ?? Array.Empty<string>())
        {
            var file = new StreamContent(File.OpenRead(path));
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(file, "files", Path.GetFileName(path));
        }
        var req = new HttpRequestMessage(HttpMethod.Post, ServerAuthBridge.BaseUrl + "/api/bugreport") { Content = form };
        EvmeRen.Helpers.AppVersionHeader.Apply(req);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await Http.SendAsync(req, ct).ConfigureAwait(false);
    }
    private static async Task<ReportResult> ParseAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        bool ok = false;
        string? error = null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            var r = doc.RootElement;
            ok = r.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            if (r.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String) error = e.GetString();
        }
        catch { }
        if (ok) return new ReportResult(true, null);
        if (resp.StatusCode == HttpStatusCode.TooManyRequests) return new ReportResult(false, "rate_limited");
        if (resp.StatusCode == HttpStatusCode.RequestEntityTooLarge) return new ReportResult(false, "too_large");
        return new ReportResult(false, error ?? "server_error");
    }
    public sealed record ReportResult(bool Ok, string? Error);
}
