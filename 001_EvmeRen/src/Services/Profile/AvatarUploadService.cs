using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Profile;

/// <summary>
/// Uploads an avatar (webp/png/jpg) to <c>https://{host}/api/me/avatar</c>
/// with the user's server-session bearer, then pulls the updated
/// <c>avatarPath</c> into the L6DB2 cache so the rest of the app picks it up
/// immediately. Server is the source of truth — we never serve our own
/// upload URL back to the caller.
/// </summary>
public sealed class AvatarUploadService
{
    /// <summary>
    /// The limit is checked against the file length before reading, so 5,242,880 bytes is allowed
    /// and one byte more is rejected with 413 without a request being sent.
    /// </summary>
    public const long MaxBytes = 5 * 1024 * 1024; // 5 MB
    /// <summary>
    /// A single shared client is used for all instances. Its 30-second timeout covers the upload,
    /// the cooldown query and the CDN download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly ServerAuthBridge _auth;
    private readonly L6DB2Cache _cache;

    public AvatarUploadService(ServerAuthBridge auth, L6DB2Cache cache)
    {
        _auth  = auth;
        _cache = cache;
    }

    /// <summary>
    /// Local webp cache path for an avatar, under the global data folder;
    /// also migrates any legacy copy which lived under
    /// <c>%LocalAppData%\EvmeRen\img\avatar_{userId}.webp</c>.
    /// </summary>
    public static string LocalCachePathFor(long userId)
    {
        var dir = Path.Combine(SettingsService.GetGlobalDataFolderPath(), "img", "webp");
        // A failure to create the folder is swallowed here; callers that write to the path create
        // the directory again themselves.
        try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); } catch { }
        var path = Path.Combine(dir, $"avatar_{userId}.webp");

        try
        {
            var legacyDir  = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "EvmeRen", "img");
            var legacyPath = Path.Combine(legacyDir, $"avatar_{userId}.webp");
            // Migration moves the old file only when no file exists at the new path yet, so it
            // never overwrites a newer copy. Any failure is ignored and the new path is still
            // returned.
            if (File.Exists(legacyPath) && !File.Exists(path)) File.Move(legacyPath, path);
        }
        catch { }

        return path;
    }

    /// <summary>Delete the local cached webp for this user, if one exists.</summary>
    public static void DeleteLocalCache(long userId)
    {
        try
        {
            var path = LocalCachePathFor(userId);
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
        // Always drop the in-memory avatar cache so the next render doesn't
        // keep showing whatever was last painted this session.
        try { EvmeRenAccountAvatar.Invalidate(); } catch { }
    }

    /// <summary>Result of an upload attempt.</summary>
    public sealed record UploadResult(bool Ok, string? Error, string? AvatarPath, DateTime? RetryAfterUtc, int HttpStatus);

    /// <summary>
    /// POST the file at <paramref name="localPath"/> to the user's avatar
    /// endpoint. On success, refreshes the L6DB2 cache's <c>AvatarPath</c>
    /// and pre-downloads the CDN webp so callers see the new image instantly.
    /// </summary>
    public async Task<UploadResult> UploadAsync(string localPath, string contentType, CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token))
            return new UploadResult(false, "not_signed_in", null, null, 401);
        if (!File.Exists(localPath))
            return new UploadResult(false, "file_missing", null, null, 0);

        var info = new FileInfo(localPath);
        if (info.Length > MaxBytes)
            return new UploadResult(false, "file_too_large", null, null, 413);

        try
        {
            using var content = new MultipartFormDataContent();
            var bytes        = await File.ReadAllBytesAsync(localPath, ct);
            var fileContent  = new ByteArrayContent(bytes);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(
                string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType);
            content.Add(fileContent, name: "file", fileName: Path.GetFileName(localPath));

            using var req = new HttpRequestMessage(HttpMethod.Post, "https://evmeren.example/api/me/avatar")
            {
                Content = content,
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct);
            var json       = await resp.Content.ReadAsStringAsync(ct);
            var httpStatus = (int)resp.StatusCode;

            // A non-JSON body (e.g. a proxy error page) is surfaced as a typed
            // error before we waste a try/catch on JsonException.
            var trimmed = json?.TrimStart();
            // A body that does not start with '{' or '[' after leading whitespace is never parsed,
            // so a plain-text or HTML error page maps to a typed error from the status code alone.
            // For example, a 503 gives "server_unavailable" and a 500 gives "server_error".
            if (string.IsNullOrEmpty(trimmed) || (trimmed[0] != '{' && trimmed[0] != '['))
            {
                var mapped5xx = httpStatus switch
                {
                    >= 502 and <= 504 => "server_unavailable",
                    >= 500            => "server_error",
                    401               => "not_signed_in",
                    413               => "file_too_large",
                    _                 => "unexpected_response",
                };
                return new UploadResult(false, mapped5xx, null, null, httpStatus);
            }

            using var doc = JsonDocument.Parse(trimmed);
            var root = doc.RootElement;
            var ok   = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            var err  = root.TryGetProperty("error", out var er) && er.ValueKind == JsonValueKind.String ? er.GetString() : null;
            var path = root.TryGetProperty("avatarPath", out var ap) && ap.ValueKind == JsonValueKind.String ? ap.GetString() : null;
            DateTime? retry = null;
            if (root.TryGetProperty("retryAfter", out var ra) && ra.ValueKind == JsonValueKind.String)
            {
                // Parsed with the current culture; a timestamp without an offset is read as local
                // time before conversion to UTC.
                if (DateTime.TryParse(ra.GetString(), out var dt)) retry = dt.ToUniversalTime();
            }

            var snap = _cache.Current;
            // On success: write the path through to the L6DB2 cache + pre-download.
            if (ok && !string.IsNullOrEmpty(path))
            {
                if (snap is not null)
                {
                    // The webp is downloaded before AvatarPath is changed, so any render triggered
                    // by the cache update finds the new file on disk. A failed download returns
                    // null and does not stop the cache write.
                    await DownloadAndCacheAsync(path!, snap.UserId, ct);
                    snap.AvatarPath             = path;
                    snap.LastAvatarUploadUtc    = DateTime.UtcNow;
                    // The cooldown is set locally to now plus 5 hours, matching the RetryAfterUtc
                    // returned below, rather than read from the response.
                    snap.AvatarCanUploadAtUtc   = DateTime.UtcNow.AddHours(5);
                    // Both flags are false so an avatar change neither counts as a launch nor
                    // moves the last-activity time.
                    _cache.Update(snap, false, false);
                }
                return new UploadResult(ok, err, path, DateTime.UtcNow.AddHours(5), (int)resp.StatusCode);
            }

            // 429: capture retryAfter so the UI can show a countdown.
            if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests && snap is not null)
            {
                // If retryAfter was missing or unparseable, the previously stored cooldown is kept
                // rather than cleared.
                snap.AvatarCanUploadAtUtc = retry ?? snap.AvatarCanUploadAtUtc;
                _cache.Update(snap, false, false);
            }

            // A failed reply that is still JSON lands here. Ok comes only from a literal JSON
            // true, so a missing or non-boolean "ok" counts as failure, and the server's "error"
            // string is passed through unchanged.
            return new UploadResult(ok, err, path, retry, (int)resp.StatusCode);
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation through ct, is folded into a "network:"
            // error with status 0 instead of being thrown.
            return new UploadResult(false, "network:" + ex.Message, null, null, 0);
        }
    }

    /// <summary>Read the avatar cooldown via GET — no upload.</summary>
    public async Task<DateTime?> GetCooldownAsync(CancellationToken ct = default)
    {
        var token = _auth.AccessToken;
        if (string.IsNullOrEmpty(token)) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://evmeren.example/api/me/avatar/cooldown");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            DateTime? until = null;
            if (root.TryGetProperty("canUploadAt", out var ca) && ca.ValueKind == JsonValueKind.String)
                if (DateTime.TryParse(ca.GetString(), out var dt)) until = dt.ToUniversalTime();

            var snap = _cache.Current;
            // This overwrites the stored cooldown even when the reply has no "canUploadAt", which
            // sets it to null.
            if (snap is not null) { snap.AvatarCanUploadAtUtc = until; _cache.Update(snap, false, false); }
            return until;
        }
        catch { return null; }
    }

    /// <summary>
    /// Download the CDN webp at <paramref name="url"/> into <c>LocalCachePathFor(userId)</c>
    /// atomically (write .tmp, then move-over).
    /// </summary>
    public static async Task<string?> DownloadAndCacheAsync(string url, long userId, CancellationToken ct = default)
    {
        // A userId of 0 is rejected so no "avatar_0.webp" is ever written.
        if (string.IsNullOrEmpty(url) || userId == 0) return null;
        try
        {
            var local = LocalCachePathFor(userId);
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            using var resp = await Http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;
            var bytes    = await resp.Content.ReadAsByteArrayAsync(ct);
            var tempPath = local + ".tmp";
            // The download goes to a ".tmp" sibling first, so a reader never sees a half-written
            // webp at the final path.
            await File.WriteAllBytesAsync(tempPath, bytes, ct);

            const int maxRetries = 5;
            // Delete-then-move is retried up to 5 times, 50 ms apart, because the existing file
            // may be briefly locked by a reader. On the last attempt the IOException is not caught
            // and falls to the outer catch, which returns null.
            for (int attempt = 0; attempt < maxRetries; attempt++)
            {
                try
                {
                    if (File.Exists(local)) File.Delete(local);
                    File.Move(tempPath, local);
                    break;
                }
                catch (IOException) when (attempt < maxRetries - 1)
                {
                    await Task.Delay(50, ct);
                }
            }
            // Bust the EvmeRenAccountAvatar cache so the next renders pick up
            // the freshly-downloaded webp instead of a stale image.
            try { EvmeRenAccountAvatar.Invalidate(); } catch { }
            return local;
        }
        catch
        {
            return null;
        }
    }
}
