/*
 * Holds one overlay row's label, live value and the brushes for both as bindable state, with Key
 * fixed at construction so the presenter can format the value for that row. Each setter goes
 * through Set, which raises PropertyChanged only when the new value differs from the stored one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace EvmeRen.ViewModels.Overlay;

/// <summary>One always-visible row of the Basic overlay (label + live value).</summary>
public sealed class BasicOverlayItemViewModel : INotifyPropertyChanged
{
    public BasicOverlayItemViewModel(string key) { Key = key; }

    public string Key { get; }

    private string _label = string.Empty;
    public string Label { get => _label; set => Set(ref _label, value); }

    /// <summary>
    /// "--" is the placeholder shown until a metrics snapshot supplies a formatted value.
    /// </summary>
    private string _value = "--";
    public string Value { get => _value; set => Set(ref _value, value); }

    private Brush _labelBrush = Brushes.White;
    public Brush LabelBrush { get => _labelBrush; set => Set(ref _labelBrush, value); }

    private Brush _valueBrush = Brushes.White;
    public Brush ValueBrush { get => _valueBrush; set => Set(ref _valueBrush, value); }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills name with the calling property's name, so each setter reports its own
    /// property without passing a string.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
