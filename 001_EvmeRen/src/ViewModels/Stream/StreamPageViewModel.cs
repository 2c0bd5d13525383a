using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Speedrun;
using EvmeRen.Services.Speedrun.Compositor;
using EvmeRen.Views.Windows;

namespace EvmeRen.ViewModels.Stream;

/// <summary>
/// The Stream page: choose what to stream (a PC game or a ROM), open it in the stream container,
/// record the container to a VOD and go live on Twitch or YouTube.
/// </summary>
public sealed class StreamPageViewModel : INotifyPropertyChanged
{
    private readonly SpeedrunTargetService? _targets;
    private readonly SpeedrunDataStore? _dataStore;
    private readonly SpeedrunLaunchService? _launch;
    private readonly SpeedrunContainerController? _container;
    private readonly StreamRecordingService? _recording;
    private readonly SpeedrunStreamService? _stream;
    private readonly SpeedrunStreamStore? _streamStore;
    private SpeedrunTarget? _target;
    private bool _pcMode = true;
    private string _searchText = string.Empty;
    private double _sourceDropdownWidth = 360;
    private bool _isRecording;
    private bool _isLive;
    private bool _busy;
    private bool _subscribed;

    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr hwnd, out RECT rect);
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }

    public event Action<string, string>? NotificationRequested;
    public event Action<StreamProvider>? ConnectStreamRequested;

    public StreamPageViewModel()
    {
        _targets = App.Services?.GetService<SpeedrunTargetService>();
        _dataStore = App.Services?.GetService<SpeedrunDataStore>();
        _launch = App.Services?.GetService<SpeedrunLaunchService>();
        _container = App.Services?.GetService<SpeedrunContainerController>();
        _recording = App.Services?.GetService<StreamRecordingService>();
        _stream = App.Services?.GetService<SpeedrunStreamService>();
        _streamStore = App.Services?.GetService<SpeedrunStreamStore>();

        RecordCommand = new AsyncRelayCommand(_ => ToggleRecordAsync(), _ => !_busy && (IsRecording || IsContainerOpen));
        LaunchCommand = new AsyncRelayCommand(_ => LaunchAsync(), _ => !_busy && _target is not null);
        GoLiveTwitchCommand = new AsyncRelayCommand(_ => GoLiveToggleAsync(StreamProvider.Twitch), _ => !_busy);
        GoLiveYouTubeCommand = new AsyncRelayCommand(_ => GoLiveToggleAsync(StreamProvider.YouTube), _ => !_busy);
        ViewRecordingsCommand = new RelayCommand(_ => OpenVodsFolder());
    }

    public ObservableCollection<StreamSearchResult> SearchResults { get; } = new();
    public ObservableCollection<StreamRomItem> RomItems { get; } = new();

    public ICommand RecordCommand { get; }
    public ICommand LaunchCommand { get; }
    public ICommand GoLiveTwitchCommand { get; }
    public ICommand GoLiveYouTubeCommand { get; }
    public ICommand ViewRecordingsCommand { get; }

    public SpeedrunTarget? Target => _target;
    public string SourceTitle => _target?.Title ?? string.Empty;
    public bool HasSource => _target is not null;
    public bool IsPcMode => _pcMode;
    public bool IsRomMode => !_pcMode;

    public bool IsContainerOpen => _container?.IsOpen ?? false;
    public IntPtr ContainerWindowHandle => _container?.ContainerWindowHandle ?? IntPtr.Zero;
    public IntPtr GameWindowHandle => _container?.GameWindowHandle ?? IntPtr.Zero;

    public bool IsRecording
    {
        get => _isRecording;
        private set { if (_isRecording == value) return; _isRecording = value; OnPropertyChanged(); CommandManager.InvalidateRequerySuggested(); }
    }

    public bool IsLive
    {
        get => _isLive;
        private set { if (_isLive == value) return; _isLive = value; OnPropertyChanged(); }
    }

    public double SourceDropdownWidth
    {
        get => _sourceDropdownWidth;
        set { if (Math.Abs(_sourceDropdownWidth - value) < 0.5) return; _sourceDropdownWidth = value; OnPropertyChanged(); }
    }

    public string SearchText
    {
        get => _searchText;
        set { if (_searchText == value) return; _searchText = value ?? string.Empty; OnPropertyChanged(); RebuildSearch(); }
    }

    public async Task OnShownAsync()
    {
        if (!_subscribed)
        {
            _subscribed = true;
            if (_container is not null)
            {
                _container.Opened += OnContainerChanged;
                _container.Closed += OnContainerChanged;
            }
            if (_recording is not null) _recording.RecordingStateChanged += r => RunOnUi(() => IsRecording = r);
            if (_stream is not null) _stream.LiveStateChanged += l => RunOnUi(() => IsLive = l);
        }
        IsRecording = _recording?.IsRecording ?? false;
        IsLive = _stream?.IsLive ?? false;
        if (_targets is not null)
        {
            try { await _targets.EnsureLoadedAsync().ConfigureAwait(true); } catch { }
        }
        RebuildRomItems();
        RebuildSearch();
        OnContainerChanged(this, EventArgs.Empty);
    }

    public void OnHidden()
    {
        // Recording and the live session keep running while the page is hidden; only the search
        // popup's list is dropped.
        SearchResults.Clear();
    }

    public void ArmPc() { _pcMode = true; OnPropertyChanged(nameof(IsPcMode)); OnPropertyChanged(nameof(IsRomMode)); RebuildSearch(); }
    public void ArmRom() { _pcMode = false; OnPropertyChanged(nameof(IsPcMode)); OnPropertyChanged(nameof(IsRomMode)); RebuildSearch(); }

    public void SetGame(GameData game)
    {
        if (game is null) return;
        var t = _targets?.GetTargets().FirstOrDefault(x => ReferenceEquals(x.Source, game))
                ?? SpeedrunTargetMapper.FromGame(game);
        _pcMode = true;
        SetTarget(t);
    }

    public void SetRom(RetroGame rom)
    {
        if (rom is null) return;
        var t = _targets?.GetTargets().FirstOrDefault(x => x.Source is RetroGame r && (ReferenceEquals(r, rom) || r.Id == rom.Id))
                ?? SpeedrunTargetMapper.FromRom(rom, rom.PlatformId ?? string.Empty, rom.Id ?? string.Empty);
        _pcMode = false;
        SetTarget(t);
    }

    public void SelectSearchResult(StreamSearchResult result)
    {
        if (result is null) return;
        if (result.Game is not null) SetGame(result.Game);
        else if (result.Rom is not null) SetRom(result.Rom);
        SearchText = string.Empty;
    }

    private void SetTarget(SpeedrunTarget target)
    {
        _target = target;
        OnPropertyChanged(nameof(Target));
        OnPropertyChanged(nameof(SourceTitle));
        OnPropertyChanged(nameof(HasSource));
        OnPropertyChanged(nameof(IsPcMode));
        OnPropertyChanged(nameof(IsRomMode));
        CommandManager.InvalidateRequerySuggested();
    }

    private void RebuildSearch()
    {
        SearchResults.Clear();
        var q = _searchText.Trim();
        if (q.Length == 0 || _targets is null) return;
        foreach (var t in _targets.GetTargets())
        {
            if (_pcMode != (t.Kind == SpeedrunTargetKind.Pc)) continue;
            if (t.Title.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
            SearchResults.Add(new StreamSearchResult
            {
                Title = t.Title,
                SubLabel = t.PlatformKey,
                Game = t.Source as GameData,
                Rom = t.Source as RetroGame
            });
            if (SearchResults.Count >= 30) break;
        }
    }

    private void RebuildRomItems()
    {
        RomItems.Clear();
        if (_targets is null) return;
        foreach (var group in _targets.GetTargets()
                     .Where(t => t.Source is RetroGame)
                     .GroupBy(t => t.PlatformKey)
                     .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            RomItems.Add(new StreamRomItem { IsHeader = true, ConsoleName = group.Key });
            foreach (var t in group.OrderBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase))
                RomItems.Add(new StreamRomItem { Rom = (RetroGame)t.Source! });
        }
    }

    /// <summary>Launches the chosen game and opens it in the stream container.</summary>
    private async Task LaunchAsync()
    {
        if (_target is null || _launch is null || _container is null) return;
        _busy = true;
        try
        {
            if (!await _launch.LaunchAsync(_target).ConfigureAwait(true))
            {
                NotificationRequested?.Invoke(L("Speedrun_LaunchFailedTitle"), L("Speedrun_LaunchFailedGeneric"));
                return;
            }
            await _container.OpenAsync(_target, FirstCategory(), streamContext: true).ConfigureAwait(true);
        }
        finally
        {
            _busy = false;
            OnContainerChanged(this, EventArgs.Empty);
        }
    }

    private SpeedrunCategory? FirstCategory()
    {
        if (_target is null || _dataStore is null) return null;
        return _dataStore.GetCategories(_target.Id).FirstOrDefault();
    }

    private async Task ToggleRecordAsync()
    {
        if (_recording is null) return;
        if (_recording.IsRecording)
        {
            var path = await _recording.StopAsync().ConfigureAwait(true);
            if (!string.IsNullOrEmpty(path))
                NotificationRequested?.Invoke(L("Recording"), Path.GetFileName(path));
            return;
        }
        if (!IsContainerOpen) return;
        bool ok = await _recording.StartAsync(ContainerWindowHandle, _target?.Title, GameWindowHandle, GameBoxPx()).ConfigureAwait(true);
        if (!ok) NotificationRequested?.Invoke(L("Recording"), LocalizationManager.Tr("Recording could not start."));
    }

    private async Task GoLiveToggleAsync(StreamProvider provider)
    {
        if (_stream is null || _streamStore is null) return;
        _busy = true;
        try
        {
            if (_stream.IsLive)
            {
                await _stream.StopLiveAsync().ConfigureAwait(true);
                StreamCompositorHost.Instance.DetachGame();
                return;
            }
            await _streamStore.EnsureLoadedAsync().ConfigureAwait(true);
            if (!_streamStore.Current.IsConnected(provider)) { ConnectStreamRequested?.Invoke(provider); return; }
            if (!IsContainerOpen)
            {
                NotificationRequested?.Invoke(L("Speedrun_GoLive"), LocalizationManager.Tr("Launch a game first, then go live."));
                return;
            }
            // The 4-side broadcast is composed by the shared compositor, fed with the game's window.
            var layouts = App.Services?.GetService<SpeedrunStreamLayoutStore>();
            if (layouts is not null) await layouts.EnsureLoadedAsync().ConfigureAwait(true);
            StreamCompositorHost.Instance.AttachGame(GameWindowHandle, layouts?.Active ?? new SpeedrunStreamLayout());
            var result = await _stream.GoLiveAsync(provider, GameWindowHandle, ContainerWindowHandle,
                captureMonitor: false, fourSideComposite: true, gameBoxPx: GameBoxPx()).ConfigureAwait(true);
            if (result.Outcome == GoLiveOutcome.NotSignedIn) ConnectStreamRequested?.Invoke(provider);
            else if (!result.IsLive) NotificationRequested?.Invoke(L("Speedrun_GoLive"), result.Message);
        }
        finally
        {
            _busy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>The game box inside the container's client area, in device pixels.</summary>
    private (double X, double Y, double W, double H)? GameBoxPx()
    {
        var hwnd = ContainerWindowHandle;
        if (_container is null || hwnd == IntPtr.Zero) return null;
        if (!_container.TryGetGameBoxFraction(out double fx, out double fy, out double fw, out double fh)) return null;
        if (!GetClientRect(hwnd, out var rc)) return null;
        double cw = rc.Right - rc.Left, ch = rc.Bottom - rc.Top;
        if (cw <= 0 || ch <= 0) return null;
        return (fx * cw, fy * ch, fw * cw, fh * ch);
    }

    private static void OpenVodsFolder()
    {
        try
        {
            var folder = StreamRecordingService.GetVodsFolder();
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch { }
    }

    private void OnContainerChanged(object? sender, EventArgs e) => RunOnUi(() =>
    {
        OnPropertyChanged(nameof(IsContainerOpen));
        OnPropertyChanged(nameof(ContainerWindowHandle));
        OnPropertyChanged(nameof(GameWindowHandle));
        CommandManager.InvalidateRequerySuggested();
    });

    private static void RunOnUi(Action a)
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d is null || d.CheckAccess()) a();
        else d.BeginInvoke(a);
    }

    private static string L(string key) => LocalizationManager.Instance[key];

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
