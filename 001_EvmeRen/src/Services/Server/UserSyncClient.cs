using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Server;

/// <summary>
/// Per-account JSON documents kept on the server under a key ("content.journal", the wishlist,
/// goals, …): the cloud copy that makes a local store follow the user across devices. The path
/// is the one the server's change push names ("usersync_updated"). Requests carry the signed-in
/// user's bearer token, refreshed once on a 401. Signed out or on any failure a read gives null
/// and a write false, so a local save never waits on the network.
/// </summary>
public static class UserSyncClient
{
    private const string DocPath = "/api/usersync/";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>The document's JSON, or null when it doesn't exist, the user is signed out or the read fails.</summary>
    public static async Task<string?> GetDocAsync(string docKey, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(docKey)) return null;
        try
        {
            using var resp = await SendWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Get, DocUrl(docKey)), ct).ConfigureAwait(false);
            if (resp is null || !resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(body) ? null : body;
        }
        catch { return null; }
    }

    /// <summary>Replaces the document with <paramref name="json"/>; true when the server accepted it.</summary>
    public static async Task<bool> PutDocAsync(string docKey, string json, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(docKey) || json is null) return false;
        try
        {
            using var resp = await SendWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Put, DocUrl(docKey))
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            }, ct).ConfigureAwait(false);
            return resp is not null && resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    private static string DocUrl(string docKey) => ServerAuthBridge.BaseUrl + DocPath + Uri.EscapeDataString(docKey.Trim());

    /// <summary>The app's bridge, so a token refresh here rotates the tokens every other client uses.</summary>
    private static ServerAuthBridge Auth() => App.Services?.GetService<ServerAuthBridge>() ?? new ServerAuthBridge();

    private static async Task<HttpResponseMessage?> SendWithAuthAsync(Func<HttpRequestMessage> build, CancellationToken ct)
    {
        var auth = Auth();
        for (int attempt = 0; attempt < 2; attempt++)
        {
            var tok = auth.AccessToken;
            if (string.IsNullOrEmpty(tok)) return null;
            var req = build();
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tok);
            var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                resp.Dispose();
                if (await auth.RefreshAsync(ct).ConfigureAwait(false)) continue;
                return null;
            }
            return resp;
        }
        return null;
    }
}
