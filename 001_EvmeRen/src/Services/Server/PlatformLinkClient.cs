using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace EvmeRen.Services.Server;

/// Server-side records of the store accounts linked to the signed-in account:
/// <c>POST /api/platform/link/{provider}</c> stamps a link (with the library size when known),
/// <c>GET /api/platform/links</c> lists them ({ connections:[{ provider, providerUserId,
/// providerUsername, providerAvatarUrl, status }] }), <c>DELETE /api/platform/link/{provider}</c>
/// removes one, and <c>POST /api/platform/link/discord/start</c> returns the Discord authorization
/// address ({ url }). Every call goes out under the user's access token, refreshed once on a 401;
/// signed out or on any failure a link or unlink returns false, a list is not Ok and the Discord
/// start gives null.
public sealed class PlatformLinkClient
{
    private const string LinkUrl = ServerAuthBridge.BaseUrl + "/api/platform/link/";
    private const string ListUrl = ServerAuthBridge.BaseUrl + "/api/platform/links";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly ServerAuthBridge _auth;

    public PlatformLinkClient(ServerAuthBridge auth) => _auth = auth;

    public async Task<bool> LinkSteamAsync(string openIdQuery, string? librarySize = null)
        => (await LinkAsync("steam", new { openIdQuery, librarySize })).Ok;

    public async Task<bool> LinkEpicAsync(string epicAccountId, string accessToken, string refreshToken, int? librarySize = null)
        => (await LinkAsync("epic", new { providerUserId = epicAccountId, accessToken, refreshToken, librarySize })).Ok;

    public async Task<bool> LinkGogAsync(string gogUserId, string accessToken, string refreshToken, int? librarySize = null)
        => (await LinkAsync("gog", new { providerUserId = gogUserId, accessToken, refreshToken, librarySize })).Ok;

    public async Task<bool> LinkEaAsync(string eaUserId, string accessToken, int? librarySize = null, string? refreshToken = null)
        => (await LinkAsync("ea", new { providerUserId = eaUserId, accessToken, refreshToken, librarySize })).Ok;

    public async Task<bool> LinkXboxAsync(string xboxUserId, string refreshToken, string xstsToken, string xblUserHash, int? librarySize = null)
        => (await LinkAsync("xbox", new { providerUserId = xboxUserId, refreshToken, xstsToken, xblUserHash, librarySize })).Ok;

    public async Task<bool> LinkBattlenetAsync(string code, string state)
        => (await LinkAsync("battlenet", new { code, state })).Ok;

    public async Task<bool> LinkItchAsync(string userId, string accessToken, int? librarySize = null)
        => (await LinkAsync("itch", new { providerUserId = userId, accessToken, librarySize })).Ok;

    public async Task<bool> LinkValdemexAsync(int? librarySize, string? ticket, string? sessionId, string? userId,
        string? accountId, string? rememberMeTicket, string? ticketExpiryUtc)
        => (await LinkAsync("valdemex", new { librarySize, ticket, sessionId, providerUserId = userId, accountId, rememberMeTicket, ticketExpiryUtc })).Ok;

    public async Task<bool> LinkPsnAsync(string accountId, string accessToken, string? refreshToken, int? librarySize = null)
        => (await LinkPsnDetailedAsync(accountId, accessToken, refreshToken, librarySize)).Ok;

    /// The PSN link with the server's refusal reason, so the caller can keep the refresh token on
    /// this PC when the server would not take it.
    public Task<LinkOutcome> LinkPsnDetailedAsync(string accountId, string accessToken, string? refreshToken,
        int? librarySize = null, CancellationToken ct = default)
        => LinkAsync("psn", new { providerUserId = accountId, accessToken, refreshToken, librarySize }, ct);

    public async Task<bool> UnlinkAsync(string provider, string? providerUserId = null, CancellationToken ct = default)
    {
        string url = LinkUrl + Uri.EscapeDataString(provider ?? string.Empty)
            + (string.IsNullOrEmpty(providerUserId) ? string.Empty : "?providerUserId=" + Uri.EscapeDataString(providerUserId));
        var r = await SendAsync(HttpMethod.Delete, url, null, ct);
        return r.Ok;
    }

    /// The Discord authorization address, or null when it could not be had.
    public async Task<string?> StartDiscordLinkAsync(CancellationToken ct = default)
    {
        var r = await SendAsync(HttpMethod.Post, LinkUrl + "discord/start", "{}", ct);
        if (!r.Ok) return null;
        try
        {
            using var doc = JsonDocument.Parse(r.Body);
            return doc.RootElement.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String
                ? u.GetString() : null;
        }
        catch { return null; }
    }

    public async Task<ListResult> TryListAsync(CancellationToken ct = default)
    {
        var r = await SendAsync(HttpMethod.Get, ListUrl, null, ct);
        if (!r.Ok) return new ListResult(false, new List<Connection>());
        try
        {
            using var doc = JsonDocument.Parse(r.Body);
            var list = new List<Connection>();
            if (doc.RootElement.TryGetProperty("connections", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var c in arr.EnumerateArray())
                {
                    // An entry without a provider name is dropped.
                    string provider = Str(c, "provider");
                    if (provider.Length == 0) continue;
                    list.Add(new Connection
                    {
                        Provider = provider,
                        ProviderUserId = Str(c, "providerUserId"),
                        ProviderUsername = Str(c, "providerUsername"),
                        ProviderAvatarUrl = Str(c, "providerAvatarUrl"),
                        Status = Str(c, "status"),
                        LinkedUtc = DateTime.TryParse(Str(c, "linkedUtc"), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var linked) ? linked : default,
                    });
                }
            return new ListResult(true, list);
        }
        catch { return new ListResult(false, new List<Connection>()); }
    }

    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private async Task<LinkOutcome> LinkAsync(string provider, object body, CancellationToken ct = default)
    {
        var r = await SendAsync(HttpMethod.Post, LinkUrl + provider, JsonSerializer.Serialize(body), ct);
        if (r.Ok) return new LinkOutcome(true, null);
        string? error = null;
        try
        {
            using var doc = JsonDocument.Parse(r.Body);
            if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String) error = e.GetString();
        }
        catch { }
        return new LinkOutcome(false, error ?? r.Reason);
    }

    private async Task<Response> SendAsync(HttpMethod method, string url, string? json, CancellationToken ct)
    {
        string? token = _auth.AccessToken;
        // Signed out: no request is sent.
        if (string.IsNullOrEmpty(token)) return new Response(false, "", "SignedOut");
        var first = await SendOnceAsync(method, url, json, token, ct);
        if (first.Reason != "Unauthorized") return first;
        if (!await _auth.RefreshAsync(ct) || string.IsNullOrEmpty(_auth.AccessToken)) return new Response(false, "", "SignedOut");
        var second = await SendOnceAsync(method, url, json, _auth.AccessToken!, ct);
        return second.Reason == "Unauthorized" ? new Response(false, "", "SignedOut") : second;
    }

    private static async Task<Response> SendOnceAsync(HttpMethod method, string url, string? json, string token, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(method, url);
            if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            string body = await resp.Content.ReadAsStringAsync(ct);
            if ((int)resp.StatusCode == 401) return new Response(false, body, "Unauthorized");
            return new Response(resp.IsSuccessStatusCode, body, resp.IsSuccessStatusCode ? null : "Http" + (int)resp.StatusCode);
        }
        catch (Exception ex) { return new Response(false, "", ex.GetType().Name); }
    }

    private readonly record struct Response(bool Ok, string Body, string? Reason);

    public sealed record LinkOutcome(bool Ok, string? Error);

    public sealed record ListResult(bool Ok, List<Connection> Connections);

    public sealed class Connection
    {
        public string Provider { get; init; } = "";
        public string ProviderUserId { get; init; } = "";
        public string ProviderUsername { get; init; } = "";
        public string ProviderAvatarUrl { get; init; } = "";
        public string Status { get; init; } = "";
        public DateTime LinkedUtc { get; init; }
    }
}
