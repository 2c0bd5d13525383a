/*
 * Contract for importing ROMs one at a time or from scan results, and for re-verifying the library
 * by hash.
 */
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro;

public interface IRomImportService
{
    Task ImportSingleAsync(string file, string platformId, ImportOptions options, IProgress<ScrapeProgress> progress, CancellationToken ct);
    /// <summary>
    /// resumeState and isPaused are optional and default to null, so callers that don't resume or
    /// pause can leave them out.
    /// </summary>
    Task ImportFolderAsync(IEnumerable<RomScanResult> chosen, ImportOptions options, Action<RetroGame> onGameReady, IProgress<ScrapeProgress> progress, CancellationToken ct, RomImportResumeState? resumeState = null, Func<bool>? isPaused = null);
    Task<int> ReverifyAllByHashAsync(IProgress<(int done, int total, string current)> progress, CancellationToken ct);
}
