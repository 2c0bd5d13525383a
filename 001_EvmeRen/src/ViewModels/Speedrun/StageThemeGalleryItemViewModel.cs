using System.ComponentModel;

namespace EvmeRen.ViewModels.Speedrun;

/// <summary>One card of the stage theme gallery: a preset and whether it is the active one.</summary>
public sealed class StageThemeGalleryItemViewModel : INotifyPropertyChanged
{
    private bool _isSelected;

    public StageThemeGalleryItemViewModel(EvmeRen.Models.Speedrun.StageThemePreset preset)
    {
        Preset = preset ?? throw new ArgumentNullException(nameof(preset));
    }

    public EvmeRen.Models.Speedrun.StageThemePreset Preset { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
