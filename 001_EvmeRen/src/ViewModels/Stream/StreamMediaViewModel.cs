using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Speedrun;
using EvmeRen.ViewModels.Speedrun;

namespace EvmeRen.ViewModels.Stream;

/// <summary>
/// Estado da aba "Mídia" da live: dispositivos de câmera/microfone e os
/// toggles que a live aplica. Câmera delega ao SpeedrunWebcamViewModel
/// (singleton, mesma instância do preview); microfone é estado da própria
/// live.
/// </summary>
public sealed class StreamMediaViewModel : INotifyPropertyChanged
{
    // Disponível antes da transmissão começar para o preview da aba Mídia
    // funcionar.
    private readonly SpeedrunWebcamViewModel _webcam = StreamMediaHub.Instance.Webcam;
    private bool _initialized;
    private bool _applyingCamera;

    private MicDevice? _selectedMic;
    private bool _micEnabled;
    private double _micVolume;

    /// <summary>
    /// Callbacks que a camada de orquestração preenche para aplicar mudanças de
    /// microfone/volume na live em tempo real. Null entre lives.
    /// </summary>
    public Action<bool>? MicLiveToggleRequested;
    public Action<double>? MicVolumeLiveRequested;

    public StreamMediaViewModel()
    {
        Microphones = new ObservableCollection<MicDevice>();
        _webcam.PropertyChanged += OnWebcamChanged;
        // Replacing the device list changes which item is selected and whether the list is empty,
        // so all three derived values are re-raised together.
        _webcam.Devices.CollectionChanged += (_, __) =>
        {
            OnPropertyChanged(nameof(Cameras));
            OnPropertyChanged(nameof(SelectedCamera));
            OnPropertyChanged(nameof(HasNoCameras));
        };

        _micVolume = Clamp01(SpeedrunPreferences.StreamMicVolume);
        _micEnabled = SpeedrunPreferences.StreamMicEnabled;
        // An empty property name tells WPF that every property changed, so localized texts refresh
        // after a language switch.
        LanguageChangeListener.Attach(this, () => OnPropertyChanged(string.Empty));
    }

    #region Câmera

    public ObservableCollection<WebcamDevice> Cameras => _webcam.Devices;

    public WebcamDevice? SelectedCamera
    {
        // Selection lives on the shared webcam's device list, so this view always reflects
        // whatever the preview picked.
        get => _webcam.Devices.FirstOrDefault(d => d.IsSelected);
        set
        {
            // A null from the binding (for example while the device list is cleared) is ignored,
            // so the saved camera id is never wiped.
            if (value == null) return;
            SpeedrunPreferences.WebcamDeviceId = value.Id;
            // Câmera ligada: troca de dispositivo ao vivo. Desligada, só
            // guarda a preferência para o próximo enable.
            if (_webcam.IsOn) _webcam.SelectDevice(value);
            OnPropertyChanged(nameof(SelectedCamera));
        }
    }

    /// <summary>
    /// Toggle de câmera da aba Mídia. Persiste o estado no pref
    /// StreamWebcamEnabled para a live re-aplicar ao iniciar.
    /// </summary>
    public bool IsCameraOn
    {
        get => _webcam.IsOn;
        set
        {
            // Guards re-entry while the webcam commands run: the webcam's IsOn change raises
            // OnWebcamChanged, which notifies IsCameraOn, and a binding writing back here during
            // that would start a second toggle.
            if (_applyingCamera || _webcam.IsOn == value) return;
            _applyingCamera = true;
            try
            {
                if (value)
                {
                    if (_webcam.EnableCommand.CanExecute(null)) _webcam.EnableCommand.Execute(null);
                }
                else if (_webcam.TurnOffCommand.CanExecute(null))
                {
                    _webcam.TurnOffCommand.Execute(null);
                }
                // The preference records the requested state even when CanExecute was false and
                // the webcam did not change, so the next live still re-applies it.
                SpeedrunPreferences.StreamWebcamEnabled = value;
            }
            finally
            {
                _applyingCamera = false;
            }
            OnPropertyChanged(nameof(IsCameraOn));
        }
    }

    public WriteableBitmap? CameraPreview => _webcam.FrameBitmap;
    public bool HasCameraVideo => _webcam.HasVideo;
    public bool HasNoCameras => _webcam.Devices.Count == 0;

    private void OnWebcamChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(SpeedrunWebcamViewModel.IsOn):
                OnPropertyChanged(nameof(IsCameraOn));
                OnPropertyChanged(nameof(SelectedCamera));
                OnPropertyChanged(nameof(HasCameraVideo));
                break;
            case nameof(SpeedrunWebcamViewModel.FrameBitmap):
                OnPropertyChanged(nameof(CameraPreview));
                OnPropertyChanged(nameof(HasCameraVideo));
                break;
            case nameof(SpeedrunWebcamViewModel.HasVideo):
                OnPropertyChanged(nameof(HasCameraVideo));
                break;
        }
    }

    #endregion

    #region Microfone

    public ObservableCollection<MicDevice> Microphones { get; }

    public MicDevice? SelectedMicrophone
    {
        get => _selectedMic;
        set
        {
            if (ReferenceEquals(_selectedMic, value)) return;
            _selectedMic = value;
            foreach (var m in Microphones) m.IsSelected = ReferenceEquals(m, value);
            SpeedrunPreferences.StreamMicDeviceId = value?.Id ?? string.Empty;
            OnPropertyChanged(nameof(SelectedMicrophone));
        }
    }

    public bool IsMicOn
    {
        get => _micEnabled;
        set
        {
            if (_micEnabled == value) return;
            _micEnabled = value;
            SpeedrunPreferences.StreamMicEnabled = value;
            OnPropertyChanged(nameof(IsMicOn));
            // The live callback runs after the state and preference are saved; a failure in the
            // stream layer is swallowed so the toggle and the saved choice still stand.
            try { MicLiveToggleRequested?.Invoke(value); } catch { }
        }
    }

    public double MicVolume
    {
        get => _micVolume;
        set
        {
            var v = Clamp01(value);
            // Changes under 0.001 are dropped to avoid rewriting the preference and re-sending the
            // volume on every tiny slider jitter.
            if (Math.Abs(_micVolume - v) < 0.001) return;
            _micVolume = v;
            SpeedrunPreferences.StreamMicVolume = v;
            OnPropertyChanged(nameof(MicVolume));
            OnPropertyChanged(nameof(MicVolumePercentText));
            try { MicVolumeLiveRequested?.Invoke(v); } catch { }
        }
    }

    /// <summary>
    /// 0.456 shows as "46%"; Math.Round uses banker's rounding, so 0.125 shows as "12%".
    /// </summary>
    public string MicVolumePercentText => $"{(int)Math.Round(_micVolume * 100)}%";
    public bool HasNoMics => Microphones.Count == 0;

    #endregion

    /// <summary>
    /// Enumera câmeras e microfones e restaura as preferências salvas.
    /// Chamado quando a aba é exibida.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            await _webcam.InitializeAsync().ConfigureAwait(true);
            OnPropertyChanged(nameof(Cameras));
            OnPropertyChanged(nameof(SelectedCamera));
            OnPropertyChanged(nameof(HasNoCameras));
            await RefreshMicsAsync().ConfigureAwait(true);
            // Na primeira inicialização, liga a câmera se a preferência pede
            // e ela ainda não está ligada. Mic NÃO é ligado automaticamente.
            if (!_initialized)
            {
                // Set before enabling the camera, so a later call never auto-enables it again,
                // even if this attempt fails.
                _initialized = true;
                if (SpeedrunPreferences.StreamWebcamEnabled && !_webcam.IsOn)
                {
                    // Goes through the setter so the re-entry guard and the preference write
                    // apply.
                    IsCameraOn = true;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Re-enumera microfones e restaura o dispositivo salvo; sem salvo,
    /// seleciona o primeiro e grava a escolha.
    /// </summary>
    public async Task RefreshMicsAsync()
    {
        try
        {
            var found = await AudioInputDeviceService.ListDevicesAsync().ConfigureAwait(true);
            var savedId = SpeedrunPreferences.StreamMicDeviceId;

            // Clearing and re-adding replaces the instances, so _selectedMic is rebuilt from the
            // new list below rather than kept by reference.
            Microphones.Clear();
            foreach (var d in found)
            {
                // Ids are matched case-insensitively; if none matches, the first device is picked
                // below without overwriting a non-empty saved id.
                d.IsSelected = string.Equals(d.Id, savedId, StringComparison.OrdinalIgnoreCase);
                Microphones.Add(d);
            }

            _selectedMic = Microphones.FirstOrDefault(m => m.IsSelected)
                           ?? Microphones.FirstOrDefault();
            if (_selectedMic != null)
            {
                _selectedMic.IsSelected = true;
                // The fallback choice is persisted only when nothing was saved, so an unplugged
                // saved device is still remembered for when it returns.
                if (string.IsNullOrEmpty(savedId))
                    SpeedrunPreferences.StreamMicDeviceId = _selectedMic.Id;
            }

            OnPropertyChanged(nameof(SelectedMicrophone));
            OnPropertyChanged(nameof(HasNoMics));
        }
        catch { }
    }

    /// <summary>
    /// A NaN input passes through unchanged, because both comparisons are false.
    /// </summary>
    private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
