/*
 * Contract for scanning folders, with platform detection handed to the given IPlatformDetector and
 * integer progress reported.
 */
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro;

public interface IRomScannerService
{
    Task<IReadOnlyList<RomScanResult>> ScanAsync(IEnumerable<string> folders, bool ignoreSubfolders, IPlatformDetector detector, IProgress<int> progress, CancellationToken ct);
}
