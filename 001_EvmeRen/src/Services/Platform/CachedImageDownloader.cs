/*
 * Fetches an image URL into a file, using ImageDownloadLedger to decide whether a request is
 * needed and whether the bytes changed. EnsureAsync checks the ledger for a remembered rejection
 * and skips existing files unless asked to revalidate. When the ledger holds validators it sends a
 * conditional GET, and it streams the body to a uniquely named temporary file while hashing it
 * with SHA-256. A body shorter than the minimum is rejected, one whose hash equals the existing
 * file's is dropped, and any other body is moved over the destination, after which the ledger
 * records its hash and the response's validators. Deterministic HTTP failures are remembered per
 * url and scope, while other failures are reported without being recorded.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// Downloads a remote image to <paramref name="destPath"/> through a content ledger: freshness is proven by the
    /// server (ETag / Last-Modified) with a byte-hash comparison against the file on disk as the decider of last
    /// resort. Writes are staged and swapped in atomically so a partial download can never clobber a good file.
    /// </summary>
    public static class CachedImageDownloader
    {
        /// <summary>
        /// Skipped: the file exists and no revalidation was asked. Unchanged: no new bytes were
        /// written. Written: the file was replaced. Rejected: recorded in the ledger, so later
        /// calls for the same url and scope stop early. Failed: nothing is recorded, so a later
        /// call tries again.
        /// </summary>
        public enum ImageFetchResult { Skipped, Unchanged, Written, Rejected, Failed }

        /// <summary>
        /// Bodies smaller than this are treated as not being an image and rejected; callers can
        /// pass their own minimumBytes.
        /// </summary>
        private const int MinimumImageBytes = 256;
        private const int CopyBufferBytes = 81920;

        /// <param name="revalidate">Check the server even though <paramref name="destPath"/> already
        /// exists (refresh changed assets). The server proves freshness with ETag/Last-Modified; a byte-hash
        /// comparison against the file on disk is the decider of last resort.</param>
        public static async Task<ImageFetchResult> EnsureAsync(
            string url,
            string destPath,
            string scope,
            bool revalidate = false,
            CancellationToken ct = default,
            int minimumBytes = MinimumImageBytes)
        {
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(destPath))
                return ImageFetchResult.Failed;

            try
            {
                // Checked before the file or network, so a rejected url is not requested again for
                // that scope, even when revalidating.
                if (ImageDownloadLedger.IsRejected(url, scope))
                    return ImageFetchResult.Rejected;

                bool exists = File.Exists(destPath);
                if (exists && !revalidate)
                    return ImageFetchResult.Skipped;

                // When the ledger records that this url's content is already stored in this file,
                // no request is made.
                if (exists && ImageDownloadLedger.FileAlreadyHasUrlContent(destPath, url))
                    return ImageFetchResult.Unchanged;

                string? dir = Path.GetDirectoryName(destPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                bool conditional = false;
                long knownLength = 0;

                if (exists && ImageDownloadLedger.TryGetValidators(url, out var etag, out var lastModified, out knownLength))
                {
                    conditional = TryAddValidators(request, etag, lastModified);
                }
                else if (exists)
                {
                    knownLength = ImageDownloadLedger.GetContentLength(url);
                }

                // ResponseHeadersRead returns once headers arrive, so the status and
                // Content-Length are checked before any body is read.
                using var response = await HttpClientService.Client
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                    .ConfigureAwait(false);

                // A 304 counts only when validators were actually sent; the recorded length falls
                // back to the ledger's known length.
                if (conditional && response.StatusCode == HttpStatusCode.NotModified)
                {
                    RecordValidatorsFrom(url, response, knownLength);
                    return ImageFetchResult.Unchanged;
                }

                if (!response.IsSuccessStatusCode)
                {
                    // 400, 403, 404, 410 and 415 are remembered as rejections; other errors, such
                    // as 500, return Failed and are tried again on a later call.
                    if (IsDeterministicFailure(response.StatusCode))
                    {
                        ImageDownloadLedger.RecordRejected(url, scope);
                        return ImageFetchResult.Rejected;
                    }

                    return ImageFetchResult.Failed;
                }

                long advertised = response.Content.Headers.ContentLength ?? 0L;
                // A missing Content-Length reads as 0 and passes here, because the real byte count
                // is checked after download; an advertised 120 bytes is rejected without reading
                // the body.
                if (advertised > 0 && advertised < minimumBytes)
                {
                    ImageDownloadLedger.RecordRejected(url, scope);
                    return ImageFetchResult.Rejected;
                }

                // The temp file sits beside the destination with a random 8-hex-digit suffix.
                // Concurrent downloads to the same path therefore use separate files, and the
                // final move stays within one directory.
                string tempPath = destPath + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".part";
                string hash;
                long written;
                try
                {
                    (hash, written) = await StreamToFileAsync(response, tempPath, ct).ConfigureAwait(false);
                }
                catch
                {
                    // A failed or cancelled stream removes the partial file, then rethrows to the
                    // outer handlers.
                    TryDelete(tempPath);
                    throw;
                }

                if (written < minimumBytes)
                {
                    TryDelete(tempPath);
                    ImageDownloadLedger.RecordRejected(url, scope);
                    return ImageFetchResult.Rejected;
                }

                if (exists && string.Equals(hash, ImageDownloadLedger.HashOfFile(destPath), StringComparison.Ordinal))
                {
                    // Metadata said the server resource moved, but the bytes are identical: keep the file,
                    // remember the stronger identity and the validators for the next cycle.
                    TryDelete(tempPath);
                    ImageDownloadLedger.RecordContentHash(url, hash);
                    RecordValidatorsFrom(url, response, written);
                    return ImageFetchResult.Unchanged;
                }

                // The ledger is told the destination's content changed before the url's new hash
                // and validators are recorded.
                File.Move(tempPath, destPath, overwrite: true);
                ImageDownloadLedger.InvalidateFileHash(destPath);
                ImageDownloadLedger.RecordContentHash(url, hash);
                RecordValidatorsFrom(url, response, written);
                return ImageFetchResult.Written;
            }
            catch (OperationCanceledException)
            {
                // Cancellation reaches the caller instead of becoming Failed.
                throw;
            }
            catch
            {
                return ImageFetchResult.Failed;
            }
        }

        /// <summary>
        /// Hashes each chunk as it is written, so the body is read only once; it returns the
        /// lowercase hex SHA-256 and the byte count. An empty body gives length 0, which
        /// EnsureAsync then rejects.
        /// </summary>
        private static async Task<(string hash, long length)> StreamToFileAsync(HttpResponseMessage response, string tempPath, CancellationToken ct)
        {
            using var sha = SHA256.Create();
            long total = 0;
            using (var src = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            using (var dst = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, CopyBufferBytes, useAsync: true))
            {
                var buffer = new byte[CopyBufferBytes];
                int read;
                while ((read = await src.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
                {
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    total += read;
                }

                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            }

            var hash = sha.Hash != null ? Convert.ToHexString(sha.Hash).ToLowerInvariant() : string.Empty;
            return (hash, total);
        }

        /// <summary>
        /// True only if at least one of If-None-Match or If-Modified-Since was added; otherwise the
        /// GET is unconditional and a 304 is not treated as Unchanged.
        /// </summary>
        private static bool TryAddValidators(HttpRequestMessage request, string? etag, string? lastModified)
        {
            bool added = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(etag) && request.Headers.TryAddWithoutValidation("If-None-Match", etag)) added = true;
            }
            catch
            {
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(lastModified) && request.Headers.TryAddWithoutValidation("If-Modified-Since", lastModified)) added = true;
            }
            catch
            {
            }

            return added;
        }

        private static void RecordValidatorsFrom(string url, HttpResponseMessage response, long fallbackLength)
        {
            try
            {
                var etag = response.Headers.ETag?.ToString();
                // Formatted as RFC 1123 ("R") so it can be sent back as If-Modified-Since.
                var lastModified = response.Content.Headers.LastModified?.ToString("R");
                // Without a Content-Length the caller's count is stored, such as the bytes
                // actually written.
                long length = response.Content.Headers.ContentLength ?? fallbackLength;
                ImageDownloadLedger.RecordValidators(url, etag, lastModified, length);
            }
            catch
            {
            }
        }

        private static bool IsDeterministicFailure(HttpStatusCode code) =>
            code == HttpStatusCode.NotFound ||
            code == HttpStatusCode.Gone ||
            code == HttpStatusCode.Forbidden ||
            code == HttpStatusCode.UnsupportedMediaType ||
            code == HttpStatusCode.BadRequest;

        private static void TryDelete(string path)
        {
            try { if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path); }
            catch { }
        }
    }
}
