using System.IO;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Speedrun;

/// <summary>In-memory handle to the persisted heart-rate settings.</summary>
public sealed class HeartRateStore
{
    private readonly SecureFileService _secure;
    private readonly string _path;
    private bool _loaded;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private HeartRateConfig _config = new();

    public HeartRateStore(SecureFileService secure)
    {
        _secure = secure ?? throw new ArgumentNullException(nameof(secure));
        _path = Path.Combine(SettingsService.GetDataFolderPath(), "SP9HR.sysdat");
    }

    public async Task EnsureLoadedAsync()
    {
        if (_loaded) return;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_loaded) return;
            var saved = await _secure.ReadSecure<HeartRateConfig>(_path).ConfigureAwait(false);
            // A missing or unreadable file keeps the default (source Off).
            if (saved is not null) _config = saved;
            _loaded = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public HeartRateConfig Current => _config;

    public async Task SaveAsync(HeartRateConfig config)
    {
        if (config is null) return;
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
