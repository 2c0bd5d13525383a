using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Provides utility methods for computing file hashes.
    /// This includes async CRC32, SHA1, and MD5 with cancellation support.
    /// </summary>
    public static class HashUtil
    {
        /// <summary>
        /// Computes the CRC32 hash of a file asynchronously.
        /// Uses 256KB buffer for optimal I/O performance.
        /// </summary>
        /// <param name="filePath">The full path to the file.</param>
        /// <param name="ct">Optional cancellation token.</param>
        /// <returns>The CRC32 hash as a hexadecimal string.</returns>
        public static async Task<string> ComputeCrc32Async(string filePath, CancellationToken ct = default)
        {
            // This is the reflected CRC-32 (polynomial 0xEDB88320) with initial value all ones and
            // a final inversion, the form used by zip and PNG.
            uint crc = 0xFFFFFFFF;
            byte[] buffer = new byte[BufferSize];

            var crc32Table = Crc32Table;

            using var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: BufferSize,
                useAsync: true
            );

            int bytesRead;
            // Cancellation is checked only between reads, so it takes effect at most one 256KB
            // block late.
            while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
            {
                for (int i = 0; i < bytesRead; i++)
                {
                    crc = (crc >> 8) ^ crc32Table[(crc ^ buffer[i]) & 0xFF];
                }
            }

            // CRC32 gives upper-case hex, while MD5 and SHA1 give lower case; comparisons across
            // these must allow for that.
            return (~crc).ToString("X8");
        }

        /// <summary>
        /// Computes the MD5 hash of a file asynchronously.
        /// Uses 256KB buffer for optimal I/O performance.
        /// </summary>
        /// <param name="filePath">The full path to the file.</param>
        /// <param name="ct">Optional cancellation token.</param>
        /// <returns>The MD5 hash as a hexadecimal string.</returns>
        public static async Task<string> ComputeMd5Async(string filePath, CancellationToken ct = default)
        {
            using var md5 = MD5.Create();

            using var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: BufferSize,
                useAsync: true
            );

            byte[] hash = await md5.ComputeHashAsync(stream, ct);
            // Example: bytes 0A-FF become "0aff".
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Computes the SHA1 hash of a file asynchronously.
        /// Uses 256KB buffer for optimal I/O performance.
        /// </summary>
        /// <param name="filePath">The full path to the file.</param>
        /// <param name="ct">Optional cancellation token.</param>
        /// <returns>The SHA1 hash as a hexadecimal string.</returns>
        public static async Task<string> ComputeSha1Async(string filePath, CancellationToken ct = default)
        {
            using var sha1 = SHA1.Create();

            using var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: BufferSize,
                useAsync: true
            );

            byte[] hash = await sha1.ComputeHashAsync(stream, ct);
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Buffer size for hash computation (256KB).
        /// </summary>
        private const int BufferSize = 262144; // 256KB

        /// <summary>
        /// Pre-computed CRC32 lookup table.
        /// </summary>
        private static readonly uint[] Crc32Table = BuildCrc32Table();

        /// <summary>
        /// Builds the CRC32 lookup table once.
        /// </summary>
        private static uint[] BuildCrc32Table()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint temp = i;
                for (int j = 0; j < 8; j++)
                {
                    // Processes one bit per step, right-shifted, to match the per-byte update in
                    // ComputeCrc32Async.
                    temp = (temp & 1) != 0 ? (temp >> 1) ^ 0xEDB88320 : temp >> 1;
                }
                table[i] = temp;
            }
            return table;
        }
    }
}
