/*
 * Bindable checkbox row that pairs a fixed key and display name with an enabled flag; later flag
 * changes raise PropertyChanged only when the value actually flips.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EvmeRen.ViewModels.Overlay;

/// <summary>Checkbox row in the Basic overlay settings window.</summary>
public sealed class BasicOverlayMetricRowViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The initial flag is written straight to the field, so construction never raises a change
    /// event.
    /// </summary>
    public BasicOverlayMetricRowViewModel(string key, string name, bool enabled) { Key = key; Name = name; _isEnabled = enabled; }

    public string Key { get; }
    public string Name { get; }

    private bool _isEnabled;
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (_isEnabled == value) return;
            _isEnabled = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
