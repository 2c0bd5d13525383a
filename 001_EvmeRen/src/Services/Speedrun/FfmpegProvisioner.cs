/*
 * Finds or fetches an ffmpeg executable and caches its path for the life of the instance.
 * EnsureAvailableAsync tries an installer-bundled copy first, then a copy in the app data folder.
 * Only if both fail does it download to a temporary file, check the file's size and SHA-256
 * against a pinned value, and move it into place. A semaphore serialises these steps, so
 * concurrent callers share one download. Failures come back as a null return plus a
 * ProvisionFailed event rather than as exceptions.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Speedrun;

public sealed class FfmpegProvisioner
{
    private const string DownloadUrl =
        "https://downloads.example/bin/ffmpeg.exe";

    /// <summary>
    /// The size floor is 20 MiB (20 × 1024 × 1024 = 20,971,520 bytes); IsSane treats any shorter
    /// file as absent or truncated.
    /// </summary>
    private const long MinValidBytes = 20L * 1024 * 1024;

    private const string PinnedSha256 =
        "fc1a44c5bd26faf581f36421ac8cd4d739703accb72d12eb8e7080741c428f5b";

    public const string LgplSourceUrl =
        "https://downloads.example/bin/ffmpeg-lgpl-source.tar.xz";

    private readonly string _targetPath;
    /// <summary>
    /// Holds the path after the first success; once set, later calls return it without taking the
    /// gate or touching the disk.
    /// </summary>
    private string? _resolved;

    /// <summary>
    /// Raised with a short reason or an exception message; handlers run on whichever thread hit the
    /// failure.
    /// </summary>
    public event Action<string>? ProvisionFailed;

    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromMinutes(15)
    };

    private readonly SemaphoreSlim _gate = new(1, 1);

    public FfmpegProvisioner()
    {
        _targetPath = Path.Combine(
            SettingsService.GetDataFolderPath(),
            "ffmpeg.exe");
    }

    public string TargetPath => _targetPath;

    private const string BundledRuntimeFolder = "Runtime";

    private static string BundledPath =>
        Path.Combine(AppContext.BaseDirectory, BundledRuntimeFolder, "ffmpeg.exe");

    public bool IsProvisioned
    {
        get
        {
            if (File.Exists(BundledPath) && IsSane(BundledPath)) return true;
            return File.Exists(_targetPath) && IsSane(_targetPath);
        }
    }

    public async Task<string?> EnsureAvailableAsync(IProgress<double>? progress = null)
    {
        if (_resolved != null)
            return _resolved;

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked again inside the gate, because a caller that waited may find that another
            // caller has already resolved the path, so no second download happens.
            if (_resolved != null)
                return _resolved;

            // installer-shipped copy wins, never touching the network
            if (File.Exists(BundledPath) && IsSane(BundledPath))
            {
                _resolved = BundledPath;
                return _resolved;
            }

            if (File.Exists(_targetPath) && IsSane(_targetPath))
            {
                _resolved = _targetPath;
                return _resolved;
            }

            // Reached only when neither existing copy passes the size check; a false result leaves
            // _resolved null, so the next call retries.
            var ok = await DownloadAndVerifyAsync(progress).ConfigureAwait(false);
            if (ok)
            {
                _resolved = _targetPath;
                return _resolved;
            }

            return null;
        }
        catch (Exception ex)
        {
            ProvisionFailed?.Invoke(ex.Message);
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<bool> DownloadAndVerifyAsync(IProgress<double>? progress)
    {
        // Bytes go to a sibling .download file so that a partial or rejected download never sits
        // at the target path, where a large enough partial file would pass IsSane.
        var tmp = _targetPath + ".download";

        try
        {
            var dir = Path.GetDirectoryName(_targetPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            if (File.Exists(tmp))
                File.Delete(tmp);

            using (var resp = await _http.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead)
                                         .ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode)
                {
                    ProvisionFailed?.Invoke($"download HTTP {(int)resp.StatusCode}");
                    return false;
                }

                // ContentLength may be null or zero; in that case no fractional progress is
                // reported, only the final 1.0.
                long? total = resp.Content.Headers.ContentLength;

                using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write,
                                                FileShare.None, 1 << 20, useAsync: true))
                {
                    var buffer = new byte[1 << 20];
                    long read = 0;
                    int n;

                    while ((n = await src.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        await dst.WriteAsync(buffer.AsMemory(0, n)).ConfigureAwait(false);
                        read += n;

                        if (total is > 0)
                            progress?.Report(Math.Min(1.0, read / (double)total.Value));
                    }
                }
            }

            if (!IsSane(tmp))
            {
                SafeDelete(tmp);
                ProvisionFailed?.Invoke("downloaded file too small");
                return false;
            }

            // The size check runs first, so an obviously short file is rejected without being read
            // and hashed.
            if (!await VerifyHashAsync(tmp).ConfigureAwait(false))
            {
                SafeDelete(tmp);
                ProvisionFailed?.Invoke("hash mismatch");
                return false;
            }

            // The existing target is removed first because File.Move with two arguments throws
            // when the destination exists.
            if (File.Exists(_targetPath))
                File.Delete(_targetPath);

            File.Move(tmp, _targetPath);
            progress?.Report(1.0);
            return true;
        }
        catch (Exception ex)
        {
            SafeDelete(tmp);
            ProvisionFailed?.Invoke(ex.Message);
            return false;
        }
    }

    private static bool IsSane(string path)
    {
        try
        {
            return new FileInfo(path).Length >= MinValidBytes;
        }
        catch { return false; }
    }

    private static async Task<bool> VerifyHashAsync(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                          FileShare.Read, 1 << 20, useAsync: true);
            using var sha = SHA256.Create();
            var hash = await sha.ComputeHashAsync(fs).ConfigureAwait(false);
            var hex = Convert.ToHexString(hash).ToLowerInvariant();

            // The hex form of the 32-byte digest is compared with the pinned value; any open or
            // read error is caught below and counts as a mismatch.
            return string.Equals(hex, PinnedSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static void SafeDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch { }
    }
}
