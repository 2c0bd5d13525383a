/*
 * Sends a local image file to the server as a multipart POST with the signed-in user's bearer
 * token, and turns every outcome into one UploadResult. DeleteAsync sends a DELETE to the same
 * address. The checks for path, token and size return before any network traffic. A response is
 * judged first by whether its body looks like JSON, then by the status and the JSON fields ok,
 * photoPath or url, and error. Exceptions become results or false instead of propagating, and
 * cancellation is reported on its own as "canceled".
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers.Rig;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Profile
{
    // Uploads the user's rig photo to the server and returns one
    // structured result: success flag, error code, the stored URL,
    // its hash and the HTTP status.
    public static class RigPhotoUploadService
    {
        // Checked locally to skip a round trip that is bound to fail.
        public const long MaxBytes = 104_857_600; // 100 MiB

        // One process-wide client with a long timeout for large files
        // over slow links.
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromMinutes(30)
        };

        /// <summary>
        /// HttpStatus is 0 when no response arrived: a missing file, a cancellation or an
        /// exception. The values 401 and 413 can also come from local checks that never sent a
        /// request.
        /// </summary>
        public sealed record UploadResult(
            bool Ok,
            string? Error,
            string? Url,
            string? Hash,
            int HttpStatus
        );

        // Sent as a multipart/form-data request to the server, which
        // stores the photo for the signed-in account.
        public static async Task<UploadResult> UploadAsync(string localPath, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
                return new UploadResult(false, "file_missing", null, null, 0);

            string? token = TokenOrNull();
            // The 401 here is set locally, which matches what a server rejection of the token
            // would report.
            if (string.IsNullOrEmpty(token))
                return new UploadResult(false, "not_signed_in", null, null, 401);

            try
            {
                var info = new FileInfo(localPath);
                // A length of zero, or anything above MaxBytes, returns status 413 without reading
                // the file.
                if (info.Length <= 0 || info.Length > MaxBytes)
                    return new UploadResult(false, "file_too_large", null, null, 413);

                // The whole file, up to MaxBytes, is held in memory for the request body.
                byte[] bytes = await File.ReadAllBytesAsync(localPath, ct).ConfigureAwait(false);

                using var content = new MultipartFormDataContent();
                var part = new ByteArrayContent(bytes);
                part.Headers.ContentType = new MediaTypeHeaderValue(ContentTypeFor(localPath));
                // The form field is named "file" and carries the file's own name.
                content.Add(part, "file", Path.GetFileName(localPath));

                using var req = new HttpRequestMessage(HttpMethod.Post, "https://profile-host.example/api/me/rig-photo")
                {
                    Content = content
                };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
                int status = (int)resp.StatusCode;

                // A non-JSON body (e.g. a proxy error page) is a transport
                // failure; map the status to a distinct error code.
                string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                string trimmed = body?.TrimStart() ?? string.Empty;
                if (string.IsNullOrEmpty(trimmed) || (trimmed[0] != '{' && trimmed[0] != '['))
                {
                    // The 502–504 arm comes first, so 503 maps to "server_unavailable", 500 to
                    // "server_error", and 200 with an empty body to "unexpected_response".
                    string code = status switch
                    {
                        >= 502 and <= 504 => "server_unavailable",
                        >= 500 => "server_error",
                        401 => "not_signed_in",
                        413 => "file_too_large",
                        _ => "unexpected_response",
                    };
                    return new UploadResult(false, code, null, null, status);
                }

                // A body that starts with a brace or bracket but is not valid JSON throws here and
                // ends in the general catch, giving "upload_failed" with status 0.
                using var doc = JsonDocument.Parse(trimmed);
                var root = doc.RootElement;
                // Both checks must pass. A 200 reply with {"ok":false,"error":"x"} yields Ok false
                // and Error "x".
                bool ok = resp.IsSuccessStatusCode
                    && root.TryGetProperty("ok", out var okEl)
                    && okEl.ValueKind == JsonValueKind.True;
                // photoPath takes precedence over url. If the field is present but not a string,
                // GetString throws, and the general catch handles it.
                string? url = root.TryGetProperty("photoPath", out var pp)
                    ? pp.GetString()
                    : root.TryGetProperty("url", out var u) ? u.GetString() : null;
                string? err = root.TryGetProperty("error", out var e) ? e.GetString() : null;

                string? hash = RigPhotoDownloadCache.HashFromUrl(url);

                return new UploadResult(
                    Ok: ok,
                    Error: ok ? null : (err ?? "upload_failed"),
                    Url: url,
                    Hash: hash,
                    HttpStatus: status
                );
            }
            catch (OperationCanceledException)
            {
                // Cancellation is caught before the general catch so that it stays distinguishable
                // from other failures.
                return new UploadResult(false, "canceled", null, null, 0);
            }
            catch
            {
                return new UploadResult(false, "upload_failed", null, null, 0);
            }
        }

        // Removes the stored rig photo for the signed-in account.
        public static async Task<bool> DeleteAsync(CancellationToken ct = default)
        {
            string? token = TokenOrNull();
            // With no token, DeleteAsync returns false without sending a request, the same result
            // as a server rejection.
            if (string.IsNullOrEmpty(token)) return false;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Delete, "https://profile-host.example/api/me/rig-photo");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
                return resp.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any exception while resolving the service or reading the token is treated as being
        /// signed out.
        /// </summary>
        private static string? TokenOrNull()
        {
            try { return App.Services?.GetService<ServerAuthBridge>()?.AccessToken; }
            catch { return null; }
        }

        /// <summary>
        /// The extension is lower-cased first, so ".JPEG" maps to image/jpeg. Unknown extensions,
        /// or none, fall back to application/octet-stream.
        /// </summary>
        private static string ContentTypeFor(string path) =>
            Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".webp" => "image/webp",
                ".bmp" => "image/bmp",
                _ => "application/octet-stream",
            };
    }
}
