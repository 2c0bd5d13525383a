using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace EvmeRen.Services.Server;

/// <summary>
/// Collects the avatars of newly signed-in store accounts and hands them to the server in one bulk
/// request, a few seconds after the last one arrives, under the user's access token (refreshed
/// once on a 401). Signed out, the pending suggestions are dropped.
/// </summary>
public static class ServerAvatarBulkEnqueue
{
    public sealed record Suggestion(string Provider, string Username, string? AvatarUrl, string? ProfileUrl,
        YetkiOzetlerClass.AyarlarIcon Icon);

    private const string BulkUrl = ServerAuthBridge.BaseUrl + "/api/platform/avatars/bulk";
    private static readonly TimeSpan Debounce = TimeSpan.FromSeconds(3);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly ConcurrentQueue<Suggestion> _pending = new();
    private static int _flushScheduled;

    public static void Notify(Suggestion suggestion)
    {
        if (suggestion == null || string.IsNullOrWhiteSpace(suggestion.Provider)) return;
        _pending.Enqueue(suggestion);
        if (Interlocked.Exchange(ref _flushScheduled, 1) == 0) _ = FlushAsync();
    }

    private static async Task FlushAsync()
    {
        try
        {
            await Task.Delay(Debounce).ConfigureAwait(false);
            Interlocked.Exchange(ref _flushScheduled, 0);
            var batch = new List<Suggestion>();
            while (_pending.TryDequeue(out var s)) batch.Add(s);
            if (batch.Count == 0) return;
            var auth = App.Services?.GetService<ServerAuthBridge>();
            if (auth == null) return;
            string json = JsonSerializer.Serialize(new
            {
                suggestions = batch.Select(s => new
                {
                    provider = s.Provider,
                    username = s.Username,
                    avatarUrl = s.AvatarUrl,
                    profileUrl = s.ProfileUrl,
                    icon = s.Icon.ToString(),
                })
            });
            if (await PostAsync(auth.AccessToken, json).ConfigureAwait(false) == System.Net.HttpStatusCode.Unauthorized
                && await auth.RefreshAsync().ConfigureAwait(false))
                await PostAsync(auth.AccessToken, json).ConfigureAwait(false);
        }
        catch { Interlocked.Exchange(ref _flushScheduled, 0); }
    }

    private static async Task<System.Net.HttpStatusCode?> PostAsync(string? token, string json)
    {
        if (string.IsNullOrEmpty(token)) return null;
        using var req = new HttpRequestMessage(HttpMethod.Post, BulkUrl)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var res = await Http.SendAsync(req).ConfigureAwait(false);
        return res.StatusCode;
    }
}
