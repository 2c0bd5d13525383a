/*
 * Uploads and deletes profile images on the community site, using the bearer token from
 * ServerAuthBridge, found through App.Services. UploadAsync checks the slot, file and size locally
 * and reads the whole file into memory. It posts the file as multipart form data and maps the
 * reply, JSON or not, to an UploadResult. DeleteAsync sends a DELETE for a slot and reports only
 * whether it succeeded. Failures come back as result values, and neither method refreshes the
 * token or retries after a 401.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Profile;

/// <summary>
/// Desktop-side uploader for the community site's profile-image API.
/// Bearer token; multipart <c>file</c> + <c>slot</c> where slot ∈
/// background | banner | rig. Max 100 MiB per uploaded asset.
/// </summary>
public static class ProfileImageUploadService
{
    /// <summary>Hard cap (100 MiB), checked locally before upload.</summary>
    public const long MaxBytes = 100 * 1024 * 1024;

    /// <summary>
    /// These are slot names the site accepts, but both methods take any non-blank slot and never
    /// check it against these.
    /// </summary>
    public const string SlotBackground = "background";
    public const string SlotBanner = "banner";
    public const string SlotRig = "rig";

    /// <summary>
    /// Long timeout so large assets over slow uplinks can finish.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// HttpStatus is 0 when no response was received. The local sign-in and size checks set 401 and
    /// 413 to match the server's own replies.
    /// </summary>
    public sealed record UploadResult(bool Ok, string? Error, string? Url, int HttpStatus);

    /// <summary>
    /// Uploads a local image to the named slot. Returns the site's URL on success or an error
    /// code on failure. Never throws.
    /// </summary>
    public static async Task<UploadResult> UploadAsync(string slot, string localPath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(slot))
            return new UploadResult(false, "bad_slot", null, 0);
        if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
            return new UploadResult(false, "file_missing", null, 0);

        var token = TokenOrNull();
        if (string.IsNullOrEmpty(token))
            return new UploadResult(false, "not_signed_in", null, 401);

        try
        {
            var fi = new FileInfo(localPath);
            // An empty file also fails here and is reported as file_too_large. A file of exactly
            // MaxBytes is still allowed.
            if (fi.Length <= 0 || fi.Length > MaxBytes)
                return new UploadResult(false, "file_too_large", null, 413);

            var bytes = await File.ReadAllBytesAsync(localPath, ct).ConfigureAwait(false);

            using var content = new MultipartFormDataContent();
            var part = new ByteArrayContent(bytes);
            part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(ContentTypeFor(localPath));
            content.Add(part, "file", Path.GetFileName(localPath));
            content.Add(new StringContent(slot), "slot");

            using var req = new HttpRequestMessage(HttpMethod.Post, "https://community.example/api/me/profile-image")
            {
                Content = content
            };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var status = (int)resp.StatusCode;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var trimmed = body?.TrimStart();

            // A body that is not JSON (e.g. an HTML error page) is mapped from the status alone.
            if (string.IsNullOrEmpty(trimmed) || (trimmed[0] != '{' && trimmed[0] != '['))
            {
                // Arms are tried in order, so 502–504 never reach the >= 500 arm. For example, an
                // HTML 503 page gives server_unavailable, 500 gives server_error, and 404 gives
                // unexpected_response.
                var code = status switch
                {
                    401 => "not_signed_in",
                    413 => "file_too_large",
                    502 or 503 or 504 => "server_unavailable",
                    >= 500 => "server_error",
                    _ => "unexpected_response",
                };
                return new UploadResult(false, code, null, status);
            }

            using var doc = JsonDocument.Parse(trimmed);
            var root = doc.RootElement;
            // Success needs both a 2xx status and "ok": true. A 400 reply with ok true still
            // fails.
            var ok = resp.IsSuccessStatusCode
                && root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;

            // Takes the URL from "url", or from "imagePath" if "url" is absent, and returns it
            // even on failure. A non-string value makes GetString throw, and the general catch
            // turns that into upload_failed.
            string? url = root.TryGetProperty("url", out var u) ? u.GetString()
                : root.TryGetProperty("imagePath", out var ip) ? ip.GetString() : null;
            string? err = root.TryGetProperty("error", out var e) ? e.GetString() : null;

            return new UploadResult(ok, ok ? null : err ?? "upload_failed", url, status);
        }
        catch (OperationCanceledException)
        {
            // Both cancellation through ct and the 30-minute HttpClient timeout, which surfaces as
            // a TaskCanceledException, end up here.
            return new UploadResult(false, "canceled", null, 0);
        }
        catch
        {
            return new UploadResult(false, "upload_failed", null, 0);
        }
    }

    public static async Task<bool> DeleteAsync(string slot, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(slot)) return false;

        var token = TokenOrNull();
        if (string.IsNullOrEmpty(token)) return false;

        try
        {
            // The slot is escaped into the query string, so spaces or '&' cannot add parameters.
            using var req = new HttpRequestMessage(HttpMethod.Delete,
                "https://community.example/api/me/profile-image?slot=" + Uri.EscapeDataString(slot));
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    private static string? TokenOrNull()
    {
        // Resolves the token afresh on each call. A missing container or bridge, or an exception
        // while resolving, yields null, which callers treat as not signed in.
        try { return App.Services?.GetService<ServerAuthBridge>()?.AccessToken; }
        catch { return null; }
    }

    private static string ContentTypeFor(string path)
    {
        // Extension matching ignores case, so "PHOTO.JPG" gives image/jpeg. Unknown or missing
        // extensions become application/octet-stream.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            _ => "application/octet-stream",
        };
    }
}
