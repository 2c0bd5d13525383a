using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Speedrun;
using EvmeRen.Services.Speedrun.Compositor;

namespace EvmeRen.ViewModels.Speedrun;

/// <summary>
/// The stream-container half of the Stage editor: the saved stream layouts, which one is active,
/// and an editable copy of it. Applying writes the copy back and pushes it live to an open stream
/// container and the compositor; saving a new layout goes through the layout cap of the plan.
/// </summary>
public sealed class StreamLayoutEditorViewModel : INotifyPropertyChanged
{
    private readonly SpeedrunStreamLayoutStore? _store;
    private Task? _loadTask;
    private SpeedrunStreamLayout? _selected;
    private SpeedrunStreamLayout _current = new();
    private string _newLayoutName = string.Empty;

    public StreamLayoutEditorViewModel()
    {
        _store = App.Services?.GetService<SpeedrunStreamLayoutStore>();
        ApplyCommand = new AsyncRelayCommand(_ => ApplyAsync(), _ => _selected is not null);
        SaveAsCommand = new AsyncRelayCommand(_ => SaveAsAsync());
        DeleteCommand = new AsyncRelayCommand(_ => DeleteAsync(), _ => _selected is not null && Layouts.Count > 1);
        RevertCommand = new RelayCommand(_ => Current = _selected?.Clone() ?? new SpeedrunStreamLayout());
    }

    public ObservableCollection<SpeedrunStreamLayout> Layouts { get; } = new();

    /// <summary>The active layout; choosing another makes it active and loads a copy to edit.</summary>
    public SpeedrunStreamLayout? SelectedLayout
    {
        get => _selected;
        set
        {
            if (ReferenceEquals(_selected, value) || value is null) return;
            _selected = value;
            Current = value.Clone();
            OnPropertyChanged();
            if (_store is not null) _ = _store.SetActiveAsync(value.Id);
            PushLive(value);
        }
    }

    /// <summary>The copy being edited; nothing is stored until Apply.</summary>
    public SpeedrunStreamLayout Current
    {
        get => _current;
        private set { _current = value; OnPropertyChanged(); }
    }

    public string NewLayoutName
    {
        get => _newLayoutName;
        set { if (_newLayoutName == value) return; _newLayoutName = value ?? string.Empty; OnPropertyChanged(); }
    }

    public ICommand ApplyCommand { get; }
    public ICommand SaveAsCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand RevertCommand { get; }

    /// <summary>Loads the layout library once; later calls return the same task.</summary>
    public Task EnsureLibraryLoadedAsync() => _loadTask ??= LoadAsync();

    private async Task LoadAsync()
    {
        if (_store is null) return;
        try
        {
            await _store.EnsureLoadedAsync().ConfigureAwait(true);
            Reload(_store.Active?.Id);
        }
        catch { }
    }

    private void Reload(string? selectId)
    {
        if (_store is null) return;
        Layouts.Clear();
        foreach (var l in _store.All) Layouts.Add(l);
        var pick = Layouts.FirstOrDefault(l => l.Id == selectId) ?? _store.Active;
        _selected = pick;
        Current = pick?.Clone() ?? new SpeedrunStreamLayout();
        OnPropertyChanged(nameof(SelectedLayout));
    }

    private async Task ApplyAsync()
    {
        if (_store is null || _selected is null) return;
        var edited = Current.Clone();
        edited.Id = _selected.Id;
        await _store.UpdateAsync(edited).ConfigureAwait(true);
        Reload(edited.Id);
        PushLive(edited);
    }

    private async Task SaveAsAsync()
    {
        if (_store is null) return;
        // The plan's cap applies (three saved layouts free, ten with Pro); the gate shows the limit.
        if (!SpeedrunLayoutCapGate.EnsureCanAdd(Layouts.Count)) return;
        var saved = await _store.SaveAsAsync(NewLayoutName, Current).ConfigureAwait(true);
        NewLayoutName = string.Empty;
        Reload(saved.Id);
        PushLive(saved);
    }

    private async Task DeleteAsync()
    {
        if (_store is null || _selected is null) return;
        await _store.DeleteAsync(_selected.Id).ConfigureAwait(true);
        Reload(_store.Active?.Id);
        if (_store.Active is { } active) PushLive(active);
    }

    private static void PushLive(SpeedrunStreamLayout layout)
    {
        try { App.Services?.GetService<SpeedrunContainerController>()?.PushLiveLayout(layout); } catch { }
        try { StreamCompositorHost.Instance.SetLayout(layout); } catch { }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
