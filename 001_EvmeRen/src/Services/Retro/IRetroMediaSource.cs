/*
 * Contract for one pluggable media provider identified by Id. Callers can check RequiresAuth and
 * IsAvailable before fetching, searching candidates or downloading one to a destination path.
 */
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro;

public interface IRetroMediaSource
{
    string Id { get; }
    bool RequiresAuth { get; }
    bool IsAvailable { get; }
    Task<RetroMediaSet> FetchMediaAsync(RetroGame game, RetroPlatform platform);
    Task<IReadOnlyList<MediaCandidate>> SearchAsync(RetroGame game, CancellationToken ct);
    Task<string> DownloadAsync(MediaCandidate candidate, MediaType type, string destPath, CancellationToken ct);
}
