using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Speedrun;

namespace EvmeRen.ViewModels.Speedrun;

/// <summary>
/// The split preset browser: the community presets, filtered by a search over game and category,
/// and the one the runner picked.
/// </summary>
public sealed class SplitPresetBrowserViewModel : INotifyPropertyChanged
{
    private readonly IReadOnlyList<SpeedrunSplitPreset> _all;
    private string _searchText = string.Empty;
    private SpeedrunSplitPreset? _selectedPreset;

    public SplitPresetBrowserViewModel(SplitPresetService? service)
    {
        _all = service?.GetPresets() ?? Array.Empty<SpeedrunSplitPreset>();
        Apply();
    }

    public ObservableCollection<SpeedrunSplitPreset> Presets { get; } = new();

    public bool HasPresets => Presets.Count > 0;

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (_searchText == value) return;
            _searchText = value ?? string.Empty;
            OnPropertyChanged();
            Apply();
        }
    }

    public SpeedrunSplitPreset? SelectedPreset
    {
        get => _selectedPreset;
        set
        {
            if (ReferenceEquals(_selectedPreset, value)) return;
            _selectedPreset = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedSplits));
        }
    }

    /// <summary>The picked preset's split rows, for the preview list.</summary>
    public IReadOnlyList<SpeedrunSplitPresetEntry> SelectedSplits =>
        (IReadOnlyList<SpeedrunSplitPresetEntry>?)_selectedPreset?.Splits ?? Array.Empty<SpeedrunSplitPresetEntry>();

    private void Apply()
    {
        var q = _searchText.Trim();
        Presets.Clear();
        foreach (var p in _all)
        {
            if (q.Length == 0
                || p.Game.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (p.Category?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false))
                Presets.Add(p);
        }
        // A selection filtered out of view is dropped, so Load never returns a hidden preset.
        if (_selectedPreset is not null && !Presets.Contains(_selectedPreset)) SelectedPreset = null;
        OnPropertyChanged(nameof(HasPresets));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
