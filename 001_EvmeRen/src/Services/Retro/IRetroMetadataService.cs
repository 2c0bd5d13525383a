/*
 * Contract for metadata lookup: EnrichAsync reports success as a bool, and FetchAsync returns a
 * GameMetadata.
 */
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro;

public interface IRetroMetadataService
{
    bool IsAvailable { get; }
    Task<bool> EnrichAsync(RetroGame game, RetroPlatform platform);
    Task<GameMetadata> FetchAsync(RetroGame game, CancellationToken ct);
}
