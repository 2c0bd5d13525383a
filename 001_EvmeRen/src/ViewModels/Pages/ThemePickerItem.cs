using System.ComponentModel;
using System.Windows.Media;

namespace EvmeRen.ViewModels.Pages;

/// <summary>
/// Phase 22.i.2 – one row in the theme picker. Captures the static (theme catalog) +
/// dynamic (currently equipped) state so the XAML can render lock states + accent
/// swatches without a converter for every property.
///
/// IsEquipped is mutable so the parent ViewModel can flip it when the user picks a
/// different theme — only the two changing rows raise PropertyChanged; the rest stay
/// stable, so the ListView's diff is narrow (cheap re-render).
/// </summary>
public sealed class ThemePickerItem : INotifyPropertyChanged
{
    private bool _isEquipped;

    public string Key { get; }
    public string DisplayName { get; }
    public string Accent { get; }
    public int RequiredPrestige { get; }
    public bool IsUnlocked { get; }
    public string RequirementText { get; }
    public Brush AccentBrush { get; }

    /// <summary>
    /// IsLocked is derived and never raises PropertyChanged; unlock state is fixed for the life of
    /// the row.
    /// </summary>
    public bool IsLocked => !IsUnlocked;

    public bool IsEquipped
    {
        get => _isEquipped;
        set
        {
            // Setting the same value raises nothing, so re-applying the current selection causes
            // no re-render.
            if (_isEquipped == value) return;
            _isEquipped = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEquipped)));
        }
    }

    public ThemePickerItem(string key, string displayName, string accent, int requiredPrestige, bool isUnlocked, bool isEquipped, string requirementText)
    {
        Key = key;
        DisplayName = displayName;
        Accent = accent;
        RequiredPrestige = requiredPrestige;
        IsUnlocked = isUnlocked;
        RequirementText = requirementText;
        _isEquipped = isEquipped;

        Color c;
        // A null, blank or unparseable accent falls back to the same green, so AccentBrush is
        // never null and the constructor never throws on bad catalog data.
        try { c = (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(accent) ? "#00C853" : accent); }
        catch { c = Color.FromRgb(0x00, 0xC8, 0x53); }
        var brush = new SolidColorBrush(c);
        // Freezing makes the brush read-only and shareable across threads, so rows built off the
        // UI thread can still be bound.
        brush.Freeze();
        AccentBrush = brush;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
