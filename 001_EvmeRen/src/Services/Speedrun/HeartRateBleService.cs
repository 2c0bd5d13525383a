using EvmeRen.Models.Speedrun;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Storage.Streams;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Reads a Bluetooth LE heart-rate strap (the standard Heart Rate service): scans for straps that
/// advertise the service, connects to one by address and turns its measurement notifications into
/// beats per minute. A reading whose sensor-contact bit says "no contact" reports NoContact.
/// </summary>
public sealed class HeartRateBleService : IDisposable
{
    private readonly object _lock = new();
    private BluetoothLEAdvertisementWatcher? _watcher;
    private BluetoothLEDevice? _device;
    private GattCharacteristic? _measurement;
    private HeartRateState _state = HeartRateState.Off;
    private ulong _address;

    public event Action<int>? HeartRateChanged;
    public event Action<HeartRateState>? StateChanged;

    /// <summary>Raised with the strap's address and name once a connection succeeds.</summary>
    public event Action<ulong, string>? DeviceConnected;

    public int? CurrentBpm { get; private set; }
    public HeartRateState State => _state;

    /// <summary>Connects to the strap at <paramref name="address"/>; with no address it scans.</summary>
    public async Task StartAsync(ulong address)
    {
        if (address == 0) { await StartScanAsync().ConfigureAwait(false); return; }
        Stop();
        if (!await RadioReadyAsync().ConfigureAwait(false)) return;
        await ConnectAsync(address, null).ConfigureAwait(false);
    }

    /// <summary>Scans for a strap advertising the Heart Rate service and connects to the first one seen.</summary>
    public async Task StartScanAsync()
    {
        Stop();
        if (!await RadioReadyAsync().ConfigureAwait(false)) return;
        var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
        watcher.AdvertisementFilter.Advertisement.ServiceUuids.Add(GattServiceUuids.HeartRate);
        watcher.Received += OnAdvertisementReceived;
        lock (_lock) _watcher = watcher;
        SetState(HeartRateState.Scanning);
        try { watcher.Start(); }
        catch { StopWatcher(); SetState(HeartRateState.NoAdapter); }
    }

    private async void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
    {
        // The first strap seen wins; the watcher stops before connecting.
        lock (_lock)
        {
            if (!ReferenceEquals(_watcher, sender)) return;
        }
        StopWatcher();
        try { await ConnectAsync(args.BluetoothAddress, args.Advertisement?.LocalName).ConfigureAwait(false); }
        catch { SetState(HeartRateState.Off); }
    }

    private async Task<bool> RadioReadyAsync()
    {
        try
        {
            var adapter = await BluetoothAdapter.GetDefaultAsync();
            if (adapter is null || !adapter.IsLowEnergySupported) { SetState(HeartRateState.NoAdapter); return false; }
            var radio = await adapter.GetRadioAsync();
            if (radio is not null && radio.State != RadioState.On) { SetState(HeartRateState.BluetoothOff); return false; }
            return true;
        }
        catch
        {
            SetState(HeartRateState.NoAdapter);
            return false;
        }
    }

    private async Task ConnectAsync(ulong address, string? advertisedName)
    {
        SetState(HeartRateState.Connecting);
        var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address);
        if (device is null) { SetState(HeartRateState.Off); return; }
        var services = await device.GetGattServicesForUuidAsync(GattServiceUuids.HeartRate, BluetoothCacheMode.Uncached);
        var service = services.Status == GattCommunicationStatus.Success ? services.Services.FirstOrDefault() : null;
        if (service is null) { device.Dispose(); SetState(HeartRateState.Off); return; }
        var chars = await service.GetCharacteristicsForUuidAsync(GattCharacteristicUuids.HeartRateMeasurement);
        var measurement = chars.Status == GattCommunicationStatus.Success ? chars.Characteristics.FirstOrDefault() : null;
        if (measurement is null) { device.Dispose(); SetState(HeartRateState.Off); return; }

        measurement.ValueChanged += OnMeasurement;
        var status = await measurement.WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue.Notify);
        if (status != GattCommunicationStatus.Success)
        {
            measurement.ValueChanged -= OnMeasurement;
            device.Dispose();
            SetState(HeartRateState.Off);
            return;
        }

        device.ConnectionStatusChanged += OnConnectionStatusChanged;
        lock (_lock)
        {
            _device = device;
            _measurement = measurement;
            _address = address;
        }
        SetState(HeartRateState.Connected);
        string name = string.IsNullOrWhiteSpace(device.Name) ? advertisedName ?? string.Empty : device.Name;
        DeviceConnected?.Invoke(address, name);
    }

    private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
    {
        // Windows reconnects a known strap by itself once it is back in range.
        SetState(sender.ConnectionStatus == BluetoothConnectionStatus.Connected
            ? HeartRateState.Connected
            : HeartRateState.Reconnecting);
    }

    private void OnMeasurement(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        try
        {
            var reader = DataReader.FromBuffer(args.CharacteristicValue);
            var bytes = new byte[reader.UnconsumedBufferLength];
            reader.ReadBytes(bytes);
            var (bpm, contact) = ParseMeasurement(bytes);
            if (!contact) { SetState(HeartRateState.NoContact); return; }
            if (bpm is not int value) return;
            CurrentBpm = value;
            SetState(HeartRateState.Connected);
            HeartRateChanged?.Invoke(value);
        }
        catch { }
    }

    /// <summary>
    /// Heart Rate Measurement value: byte 0 holds the flags. Bit 0 set means the rate is a
    /// little-endian 16-bit value, else 8-bit. Bits 1-2 are the sensor contact status: contact is
    /// "lost" only when the strap says it supports contact detection (bit 2) and reports none
    /// (bit 1 clear).
    /// </summary>
    public static (int? Bpm, bool Contact) ParseMeasurement(byte[] value)
    {
        if (value is null || value.Length < 2) return (null, true);
        byte flags = value[0];
        bool wide = (flags & 0x01) != 0;
        bool contactSupported = (flags & 0x04) != 0;
        bool contact = !contactSupported || (flags & 0x02) != 0;
        if (wide && value.Length < 3) return (null, contact);
        int bpm = wide ? value[1] | (value[2] << 8) : value[1];
        return (bpm, contact);
    }

    public void Stop()
    {
        StopWatcher();
        BluetoothLEDevice? device;
        GattCharacteristic? measurement;
        lock (_lock)
        {
            device = _device; measurement = _measurement;
            _device = null; _measurement = null; _address = 0;
        }
        try { if (measurement is not null) measurement.ValueChanged -= OnMeasurement; } catch { }
        try { if (device is not null) { device.ConnectionStatusChanged -= OnConnectionStatusChanged; device.Dispose(); } } catch { }
        CurrentBpm = null;
        SetState(HeartRateState.Off);
    }

    private void StopWatcher()
    {
        BluetoothLEAdvertisementWatcher? watcher;
        lock (_lock) { watcher = _watcher; _watcher = null; }
        if (watcher is null) return;
        try { watcher.Received -= OnAdvertisementReceived; watcher.Stop(); } catch { }
    }

    private void SetState(HeartRateState state)
    {
        if (_state == state) return;
        _state = state;
        StateChanged?.Invoke(state);
    }

    public void Dispose() => Stop();
}
