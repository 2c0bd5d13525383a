using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Speedrun;

namespace EvmeRen.ViewModels.Speedrun
{
    /// <summary>
    /// Live camera preview: lists the cameras, opens the chosen one through
    /// <see cref="WebcamCaptureService"/> and copies each BGRA frame into <see cref="FrameBitmap"/>
    /// on the UI thread. The chosen camera and the on/off state are kept in the speedrun
    /// preferences.
    /// </summary>
    public sealed class SpeedrunWebcamViewModel : INotifyPropertyChanged, IDisposable
    {
        private readonly WebcamCaptureService _capture = new();
        private readonly System.Windows.Threading.Dispatcher _ui =
            Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
        private WriteableBitmap? _frameBitmap;
        private bool _isOn;
        private bool _hasVideo;
        private bool _initialized;
        private bool _disposed;

        public SpeedrunWebcamViewModel()
        {
            _capture.FrameArrived += OnFrameArrived;
            EnableCommand = new AsyncRelayCommand(_ => TurnOnAsync(), _ => !_isOn && !_disposed);
            TurnOffCommand = new RelayCommand(_ => TurnOff(), _ => _isOn);
        }

        public ObservableCollection<WebcamDevice> Devices { get; } = new();

        public ICommand EnableCommand { get; }
        public ICommand TurnOffCommand { get; }

        public bool IsOn
        {
            get => _isOn;
            private set { if (_isOn == value) return; _isOn = value; OnPropertyChanged(); CommandManager.InvalidateRequerySuggested(); }
        }

        /// <summary>True once the open camera has delivered a frame.</summary>
        public bool HasVideo
        {
            get => _hasVideo;
            private set { if (_hasVideo == value) return; _hasVideo = value; OnPropertyChanged(); }
        }

        public WriteableBitmap? FrameBitmap
        {
            get => _frameBitmap;
            private set { if (ReferenceEquals(_frameBitmap, value)) return; _frameBitmap = value; OnPropertyChanged(); }
        }

        /// <summary>The last open result, for a host that explains an access refusal.</summary>
        public WebcamStartResult LastResult => _capture.LastResult;

        /// <summary>Lists the cameras once and reopens the camera when it was on last time.</summary>
        public async Task InitializeAsync()
        {
            if (_initialized || _disposed) return;
            _initialized = true;
            await RefreshDevicesAsync().ConfigureAwait(true);
            if (SpeedrunPreferences.StreamWebcamEnabled && !IsOn) await TurnOnAsync().ConfigureAwait(true);
        }

        public async Task RefreshDevicesAsync()
        {
            var found = await WebcamCaptureService.ListDevicesAsync().ConfigureAwait(true);
            string selected = Devices.FirstOrDefault(d => d.IsSelected)?.Id ?? SpeedrunPreferences.WebcamDeviceId ?? string.Empty;
            Devices.Clear();
            foreach (var d in found)
            {
                d.IsSelected = d.Id == selected;
                Devices.Add(d);
            }
            // With no remembered camera, the first one is preselected.
            if (Devices.Count > 0 && !Devices.Any(d => d.IsSelected)) Devices[0].IsSelected = true;
        }

        /// <summary>Marks the device chosen and, when the camera is on, switches to it.</summary>
        public void SelectDevice(WebcamDevice device)
        {
            if (device is null) return;
            foreach (var d in Devices) d.IsSelected = ReferenceEquals(d, device) || d.Id == device.Id;
            SpeedrunPreferences.WebcamDeviceId = device.Id;
            if (IsOn) _ = OpenAsync(device.Id);
        }

        private async Task TurnOnAsync()
        {
            if (Devices.Count == 0) await RefreshDevicesAsync().ConfigureAwait(true);
            var device = Devices.FirstOrDefault(d => d.IsSelected) ?? Devices.FirstOrDefault();
            if (device is null) return;
            IsOn = true;
            SpeedrunPreferences.StreamWebcamEnabled = true;
            await OpenAsync(device.Id).ConfigureAwait(true);
        }

        private async Task OpenAsync(string deviceId)
        {
            HasVideo = false;
            var result = await _capture.StartAsync(deviceId).ConfigureAwait(true);
            OnPropertyChanged(nameof(LastResult));
            if (result != WebcamStartResult.Started) IsOn = false;
        }

        private void TurnOff()
        {
            _capture.Stop();
            IsOn = false;
            HasVideo = false;
            SpeedrunPreferences.StreamWebcamEnabled = false;
        }

        private void OnFrameArrived(byte[] pixels, int width, int height)
        {
            // The capture holds further frames until MarkConsumed, so the copy never piles up.
            _ui.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (_disposed || !_isOn) return;
                    var bmp = _frameBitmap;
                    if (bmp is null || bmp.PixelWidth != width || bmp.PixelHeight != height)
                    {
                        bmp = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
                        FrameBitmap = bmp;
                    }
                    bmp.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
                    HasVideo = true;
                }
                catch { }
                finally
                {
                    _capture.MarkConsumed();
                }
            }));
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _capture.FrameArrived -= OnFrameArrived;
            _capture.Dispose();
            IsOn = false;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
