/*
 * Loads the persisted stream connection config from disk once, on demand, and keeps it in memory
 * for callers to read or replace. One semaphore serializes both the first load and every save, so
 * a save never interleaves with the load or with another save.
 */
using System.IO;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Speedrun;

/// <summary>In-memory handle to the persisted Stream connection config.</summary>
public sealed class SpeedrunStreamStore
{
    private readonly SecureFileService _secure;
    private readonly string _path;
    /// <summary>
    /// Set only after the first read finishes, whether or not a saved file was found, so later
    /// calls return immediately.
    /// </summary>
    private bool _loaded;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private StreamConfig _config = new();

    public SpeedrunStreamStore(SecureFileService secure)
    {
        _secure = secure ?? throw new ArgumentNullException(nameof(secure));
        _path = Path.Combine(SettingsService.GetDataFolderPath(), "SP8ST.sysdat");
    }

    public async Task EnsureLoadedAsync()
    {
        // The check outside the lock skips the semaphore once loading is done; the repeat check
        // inside stops a second caller that was waiting from reading the file again.
        if (_loaded) return;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_loaded) return;
            var saved = await _secure.ReadSecure<StreamConfig>(_path).ConfigureAwait(false);
            // When nothing is saved yet, the default-constructed config is kept.
            if (saved is not null) _config = saved;
            _loaded = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns the live in-memory object without taking the lock.
    /// </summary>
    public StreamConfig Current => _config;

    public async Task SaveAsync(StreamConfig config)
    {
        if (config is null) return;
        // Called before taking the gate because EnsureLoadedAsync takes the same gate itself, and
        // the semaphore is not reentrant.
        await EnsureLoadedAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _config = config;
            await _secure.WriteSecure(_path, _config).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
