using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using EvmeRen.Models.Playtime;

namespace EvmeRen.Services.Server;

/// <summary>
/// Posts per-session playtime totals to
/// <c>POST /api/evmeren-time/sync</c>. Without an access token, or when the
/// post fails, the request body is queued via
/// <c>ActionQueue.Enqueue(path, ...)</c> as a flat string dictionary.</summary>
public sealed class EvmeRenTimeClient
{
    private const string SyncPath = "/api/evmeren-time/sync";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly ServerAuthBridge _auth;
    private readonly ActionQueue _queue;

    public EvmeRenTimeClient(ServerAuthBridge auth, ActionQueue queue)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _queue = queue ?? throw new ArgumentNullException(nameof(queue));
    }

    /// <summary>
    /// Syncs a single completed session. Sessions without an id are ignored.
    /// </summary>
    public async Task SyncSessionAsync(GamePlaySession session, CancellationToken ct = default)
    {
        if (session is null || string.IsNullOrEmpty(session.Id)) return;

        // Wire-format gameKey: "src:<platform>:<sha256-prefix-16>" where the
        // hash is over the normalised executable path (or the game id when
        // there is no path).
        var gameKey = BuildGameKey(session);
        // Every value is a string because the same dictionary is both form-encoded and handed to
        // the queue; a single session always counts as one launch, and its total is also its best
        // session.
        var form = new Dictionary<string, string>
        {
            ["gameKey"] = gameKey,
            ["sessionKey"] = session.Id,
            ["totalSeconds"] = session.TotalSeconds.ToString(CultureInfo.InvariantCulture),
            ["activeSeconds"] = session.ActiveSeconds.ToString(CultureInfo.InvariantCulture),
            ["launchCount"] = "1",
            ["bestSessionSeconds"] = session.TotalSeconds.ToString(CultureInfo.InvariantCulture),
            ["startedUtc"] = ToIso(session.StartedUtc),
            ["endedUtc"] = ToIso(session.EndedUtc),
        };

        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token))
        {
            // Offline sessions are queued with the same body, so replay sends exactly what would
            // have been posted.
            _queue.Enqueue(SyncPath, form);
            return;
        }

        try
        {
            if (await PostAsync(token, form, ct)) return;
            // Refresh the token once and retry.
            if (await _auth.RefreshAsync(ct))
            {
                var rotated = _auth.AccessToken;
                if (!string.IsNullOrEmpty(rotated) && await PostAsync(rotated, form, ct)) return;
            }
            _queue.Enqueue(SyncPath, form);
        }
        catch
        {
            // Network errors, timeouts and cancellation are not propagated; the session is queued
            // instead.
            _queue.Enqueue(SyncPath, form);
        }
    }

    private static async Task<bool> PostAsync(string token, Dictionary<string, string> form, CancellationToken ct)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, "https://portal.example/api/evmeren-time/sync")
        {
            Content = new FormUrlEncodedContent(form),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await Http.SendAsync(req, ct);
        // Unauthorized is reported as false, like any other non-2xx status.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized) return false;
        return (int)resp.StatusCode >= 200 && (int)resp.StatusCode < 300;
    }

    public static string BuildGameKey(GamePlaySession session)
    {
        // Unknown stores fall through as "src:unknown:<hash>".
        var platformKey = (session.Platform ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(platformKey)) platformKey = "unknown";
        // Keying on the lowercased exe path keeps a game's key the same across sessions; the game
        // id is used only when there is no path.
        var pathBasis = !string.IsNullOrWhiteSpace(session.ExePath)
            ? session.ExePath.Trim().ToLowerInvariant()
            : (session.GameId ?? "").Trim().ToLowerInvariant();
        return $"src:{platformKey}:{StableHash(pathBasis)}";
    }

    /// <summary>Same wire-format key computed from a raw exe path, for sweep-detected playtime.</summary>
    public static string BuildGameKeyForExe(string exePath)
    {
        var basis = (exePath ?? string.Empty).Trim().ToLowerInvariant();
        // The platform is always "evmeren" here, so this key matches BuildGameKey only for
        // sessions whose platform is also "evmeren" and whose path is the same.
        return $"src:evmeren:{StableHash(basis)}";
    }

    private static string StableHash(string input)
    {
        // 16 lowercase hex chars of SHA-256.
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input ?? string.Empty));
        var sb = new System.Text.StringBuilder(16);
        // The first 8 bytes of the hash become 16 hex characters, two per byte.
        for (var i = 0; i < 8 && i < bytes.Length; i++) sb.Append(bytes[i].ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// Unspecified kinds are taken as already UTC rather than converted from local time, and local
    /// kinds are converted.
    /// </summary>
    private static string ToIso(DateTime dt)
        => (dt.Kind == DateTimeKind.Utc ? dt : dt.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt.ToUniversalTime())
           .ToString("o", CultureInfo.InvariantCulture);
}
