using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Server;

namespace EvmeRen.Services.Server;

/// <summary>
/// The signed-in user's per-game preferences (pin, hide, favorite, tags, notes, review) on the
/// server, so they follow the account to another PC. The path is the one the server's change
/// push names ("usergameprefs_updated"); the body is <c>{"prefs":[…]}</c> in both directions.
/// Signed out or on any failure a fetch gives an empty list and a push false.
/// </summary>
public sealed class UserGamePrefsClient
{
    private const string PrefsPath = "/api/usergameprefs";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ServerAuthBridge _auth;

    public UserGamePrefsClient(ServerAuthBridge auth)
    {
        _auth = auth;
    }

    public async Task<IReadOnlyList<UserGamePref>> FetchAllAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await SendWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Get, ServerAuthBridge.BaseUrl + PrefsPath), ct).ConfigureAwait(false);
            if (resp is null || !resp.IsSuccessStatusCode) return Array.Empty<UserGamePref>();
            return ParsePrefs(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
        catch { return Array.Empty<UserGamePref>(); }
    }

    public async Task<bool> PushAsync(IReadOnlyList<UserGamePref> prefs, CancellationToken ct = default)
    {
        if (prefs is null || prefs.Count == 0) return false;
        try
        {
            var body = JsonSerializer.Serialize(new { prefs }, Json);
            using var resp = await SendWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Post, ServerAuthBridge.BaseUrl + PrefsPath)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            }, ct).ConfigureAwait(false);
            return resp is not null && resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>The rows of a <c>{"prefs":[…]}</c> body; anything else, or a row that can't be read, is left out.</summary>
    private static IReadOnlyList<UserGamePref> ParsePrefs(string body)
    {
        var list = new List<UserGamePref>();
        if (string.IsNullOrWhiteSpace(body)) return list;
        using var doc = JsonDocument.Parse(body);
        if (doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("prefs", out var arr)
            || arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var row in arr.EnumerateArray())
        {
            try
            {
                var p = row.Deserialize<UserGamePref>(Json);
                if (p != null) list.Add(p);
            }
            catch (JsonException) { }
        }
        return list;
    }

    private async Task<HttpResponseMessage?> SendWithAuthAsync(Func<HttpRequestMessage> build, CancellationToken ct)
    {
        for (int attempt = 0; attempt < 2; attempt++)
        {
            var tok = _auth?.AccessToken;
            if (string.IsNullOrEmpty(tok)) return null;
            var req = build();
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tok);
            var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                resp.Dispose();
                if (await _auth!.RefreshAsync(ct).ConfigureAwait(false)) continue;
                return null;
            }
            return resp;
        }
        return null;
    }
}
