using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// Single, shared primitive for "serialize → SHA-256 dedup → encrypt → atomically swap + .bak".
    /// </summary>
    public static class EncryptedSnapshotWriter
    {
        // One gate per destination path so writes to the same file never overlap.
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _perFileLocks =
            new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds per-process memory only. After a restart the first write always happens even when
        /// the content is identical.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte[]> _lastWrittenHash =
            new ConcurrentDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Serializes <paramref name="data"/> to a compact UTF-8 JSON buffer, encrypts it, and writes
        /// the result to <paramref name="filePath"/> only if the serialized content differs from the
        /// last write to the same path in this process.
        /// </summary>
        /// <param name="data">Any JSON-serializable graph.</param>
        /// <param name="filePath">Absolute destination path.</param>
        /// <param name="stableLocal">
        /// Not used: the content is always encrypted with
        /// <see cref="EncryptionService.EncryptStableLocalToDiskBytes"/>.
        /// </param>
        public static async Task WriteAsync<T>(T data, string filePath, bool stableLocal = false)
        {
            if (string.IsNullOrEmpty(filePath)) return;
            // While at-rest writes are halted, every call returns before touching disk.
            if (EncryptionService.AtRestWritesHalted) return;

            // One semaphore per path, never removed. Writes to different files proceed in
            // parallel.
            var gate = _perFileLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                byte[] jsonBytes = JsonSerializer.SerializeToUtf8Bytes(data, JsonOptionsProvider.Compact);
                byte[] contentHash = SHA256.HashData(jsonBytes);
                // The write is skipped only if the same bytes were already written this process
                // and the file still exists. A deleted file is therefore rewritten even when
                // unchanged.
                if (_lastWrittenHash.TryGetValue(filePath, out var previousHash)
                    && previousHash.Length == contentHash.Length
                    && previousHash.AsSpan().SequenceEqual(contentHash)
                    && File.Exists(filePath))
                {
                    return;
                }

                byte[] bytes = EncryptionService.EncryptStableLocalToDiskBytes(jsonBytes);
                string tmp = filePath + ".tmp";
                string bak = filePath + ".bak";
                // WriteThrough plus Flush(true) puts the bytes on disk before the swap, so the
                // rename never exposes a file that has not been written out.
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None,
                    bufferSize: 1, options: FileOptions.WriteThrough))
                {
                    await fs.WriteAsync(bytes).ConfigureAwait(false);
                    fs.Flush(flushToDisk: true);
                }
                // Keep the last-known-good as a .bak BEFORE overwriting so an abrupt kill
                // mid-write can't wipe the data.
                try { if (File.Exists(filePath)) File.Copy(filePath, bak, overwrite: true); } catch { }
                // The rename replaces the file in one step, and the hash is recorded only after it
                // succeeds, so a failed write is retried next time.
                File.Move(tmp, filePath, overwrite: true);
                _lastWrittenHash[filePath] = contentHash;
            }
            catch
            {
                // Non-fatal: a snapshot/side write failing must never crash the app. The
                // per-file lock is released in finally for either the success or failure path.
            }
            finally
            {
                // Released on every path, including the dedup early return, so one failure cannot
                // block later writes to the same file.
                gate.Release();
            }
        }
    }
}
