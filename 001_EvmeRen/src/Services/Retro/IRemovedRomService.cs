/*
 * Contract for two removal lists, one keyed by ROM path and one by hash, with asynchronous changes
 * and synchronous lookups.
 */
namespace EvmeRen.Services.Retro;

public interface IRemovedRomService
{
    Task EnsureLoadedAsync();
    Task AddAsync(string romPath);
    Task RemoveAsync(string romPath);
    bool Contains(string romPath);
    Task AddHashesAsync(IEnumerable<string> hashes);
    Task RemoveHashesAsync(IEnumerable<string> hashes);
    bool ContainsHash(string hash);
}
