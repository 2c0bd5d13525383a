using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// The one heart-rate feed the overlay and Settings listen to. It runs the source chosen in the
/// saved settings (a Bluetooth LE strap or Pulsoid) and forwards that source's readings and
/// state; switching the source stops the other one.
/// </summary>
public sealed class HeartRateService
{
    private readonly HeartRateBleService _ble;
    private readonly PulsoidHeartRateService _pulsoid;
    private readonly HeartRateStore _store;
    private HeartRateSource _active = HeartRateSource.Off;

    public HeartRateService(HeartRateBleService ble, PulsoidHeartRateService pulsoid, HeartRateStore store)
    {
        _ble = ble ?? throw new ArgumentNullException(nameof(ble));
        _pulsoid = pulsoid ?? throw new ArgumentNullException(nameof(pulsoid));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _ble.HeartRateChanged += bpm => Forward(HeartRateSource.Bluetooth, bpm);
        _ble.StateChanged += s => ForwardState(HeartRateSource.Bluetooth, s);
        _pulsoid.HeartRateChanged += bpm => Forward(HeartRateSource.Pulsoid, bpm);
        _pulsoid.StateChanged += s => ForwardState(HeartRateSource.Pulsoid, s);
        _ble.DeviceConnected += (address, name) => _ = RememberStrapAsync(address, name);
    }

    public event Action<int>? HeartRateChanged;
    public event Action<HeartRateState>? StateChanged;

    public HeartRateState State => _active switch
    {
        HeartRateSource.Bluetooth => _ble.State,
        HeartRateSource.Pulsoid => _pulsoid.State,
        _ => HeartRateState.Off
    };

    public int? CurrentBpm => _active switch
    {
        HeartRateSource.Bluetooth => _ble.CurrentBpm,
        HeartRateSource.Pulsoid => _pulsoid.CurrentBpm,
        _ => null
    };

    /// <summary>Starts the source stored in the settings (nothing when it is already running).</summary>
    public async Task ApplySourceAsync()
    {
        await _store.EnsureLoadedAsync().ConfigureAwait(false);
        var cfg = _store.Current;
        if (cfg.Source == _active && State != HeartRateState.Off) return;
        await StartAsync(cfg).ConfigureAwait(false);
    }

    /// <summary>Saves the chosen source and runs it; Off stops both sources.</summary>
    public async Task SwitchSourceAsync(HeartRateSource source)
    {
        await _store.EnsureLoadedAsync().ConfigureAwait(false);
        var cur = _store.Current;
        if (cur.Source != source)
        {
            await _store.SaveAsync(new HeartRateConfig
            {
                Source = source,
                LastBluetoothAddress = cur.LastBluetoothAddress,
                LastBluetoothName = cur.LastBluetoothName,
                PulsoidToken = cur.PulsoidToken
            }).ConfigureAwait(false);
        }
        await StartAsync(_store.Current).ConfigureAwait(false);
    }

    private async Task StartAsync(HeartRateConfig cfg)
    {
        _active = cfg.Source;
        if (cfg.Source != HeartRateSource.Bluetooth) _ble.Stop();
        if (cfg.Source != HeartRateSource.Pulsoid) _pulsoid.Stop();
        switch (cfg.Source)
        {
            case HeartRateSource.Bluetooth:
                await _ble.StartAsync(cfg.LastBluetoothAddress).ConfigureAwait(false);
                break;
            case HeartRateSource.Pulsoid:
                await _pulsoid.StartAsync(cfg.PulsoidToken ?? string.Empty).ConfigureAwait(false);
                break;
            default:
                StateChanged?.Invoke(HeartRateState.Off);
                break;
        }
    }

    /// <summary>Keeps the last connected strap so the next start reconnects to it without a scan.</summary>
    private async Task RememberStrapAsync(ulong address, string name)
    {
        try
        {
            await _store.EnsureLoadedAsync().ConfigureAwait(false);
            var cur = _store.Current;
            if (cur.LastBluetoothAddress == address && cur.LastBluetoothName == name) return;
            await _store.SaveAsync(new HeartRateConfig
            {
                Source = cur.Source,
                LastBluetoothAddress = address,
                LastBluetoothName = string.IsNullOrWhiteSpace(name) ? cur.LastBluetoothName : name,
                PulsoidToken = cur.PulsoidToken
            }).ConfigureAwait(false);
        }
        catch { }
    }

    private void Forward(HeartRateSource from, int bpm)
    {
        if (from == _active) HeartRateChanged?.Invoke(bpm);
    }

    private void ForwardState(HeartRateSource from, HeartRateState state)
    {
        if (from == _active) StateChanged?.Invoke(state);
    }
}
