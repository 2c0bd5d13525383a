using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EvmeRen.ViewModels.Retro;

/// <summary>
/// One row of the retro sidebar: a library shelf ("all", "favorites", ...), a console
/// ("system"), the hidden-ROMs row, the hidden-systems section or a playlist. ShelfType says
/// which; Id is the shelf key, the platform id or the playlist id.
/// </summary>
public class SidebarItem : INotifyPropertyChanged
{
    private string _displayName = string.Empty;
    private int _count;
    private bool _isActive;
    private bool _isSectionExpanded;
    private bool _isDragging;
    private string _playtimeText = string.Empty;

    public string Id { get; set; } = string.Empty;
    public string ShelfType { get; set; } = string.Empty;
    public string? IconPath { get; set; }
    /// <summary>The console of a "system" row; null for every other row.</summary>
    public string? PlatformId => ShelfType == "system" ? Id : null;

    public string DisplayName
    {
        get => _displayName;
        set { _displayName = value; OnPropertyChanged(); }
    }

    public int Count
    {
        get => _count;
        set { _count = value; OnPropertyChanged(); }
    }

    public bool IsActive
    {
        get => _isActive;
        set { _isActive = value; OnPropertyChanged(); }
    }

    public bool IsSectionExpanded
    {
        get => _isSectionExpanded;
        set { _isSectionExpanded = value; OnPropertyChanged(); }
    }

    /// <summary>Total playtime of a console row ("12h 30m"); empty under one minute.</summary>
    public string PlaytimeText
    {
        get => _playtimeText;
        set { _playtimeText = value; OnPropertyChanged(); }
    }

    /// <summary>True while the row is being dragged to a new place in the console list.</summary>
    public bool IsDragging
    {
        get => _isDragging;
        set { _isDragging = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
