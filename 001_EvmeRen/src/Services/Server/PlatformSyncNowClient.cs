/*
 * Asks the server to start an immediate platform sync by POSTing an empty form with the bearer
 * token. RequestAsync runs the request without ever throwing and reports no result. A 401 leads to
 * one token refresh and one retry. The reason string appears only in the failure log line.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;

namespace EvmeRen.Services.Server;

public sealed class PlatformSyncNowClient
{
    private const string LogFileName = "Leaderboard-Push.txt";

    private const string SyncNowUrl = "https://platform.example/api/actions/platform-sync-now";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly ServerAuthBridge _auth;

    public PlatformSyncNowClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }

    public async Task RequestAsync(string reason, CancellationToken ct = default)
    {
        try
        {
            // The first attempt may refresh. The nested call passes false, so at most two requests
            // go out.
            await SendAsync(reason, allowRefresh: true, ct).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private async Task SendAsync(string reason, bool allowRefresh, CancellationToken ct)
    {
        string? token = _auth?.AccessToken;
        // With no token nothing is sent and nothing is logged.
        if (string.IsNullOrEmpty(token))
        {
            return;
        }
        try
        {
            using HttpRequestMessage req = new(HttpMethod.Post, SyncNowUrl)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>()),
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            // Statuses other than 401 are ignored without logging, success or not.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && allowRefresh)
            {
                if (await _auth.RefreshAsync(ct).ConfigureAwait(false))
                    await SendAsync(reason, allowRefresh: false, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Only the exception's type name is written, not its message. Cancellation, including
            // an HttpClient timeout surfacing as TaskCanceledException, is caught above and never
            // logged.
            Log($"sync-now ({reason}) failed: {ex.GetType().Name}.");
        }
    }

    private static void Log(string message)
    {
        // A failure while logging is swallowed so it cannot escape to the caller.
        try
        {
            DebugLog.WriteToDebugFiles(LogFileName,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
