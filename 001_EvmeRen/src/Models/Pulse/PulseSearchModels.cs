using System.ComponentModel;

namespace EvmeRen.Models.Pulse;

/// <summary>
/// Section heading for a search block: a count plus its title.
/// </summary>
public sealed class PulseSearchResultsSectionHeader
{
    public int Count { get; set; }
    public string Title { get; set; } = string.Empty;
}

/// <summary>
/// One emitted search row: Pulse's <see cref="PulseSearchResult"/> plus the facts the
/// two-zone layout needs (sub-label, ownership pill, wishlist guard).
/// </summary>
public sealed class PulseSearchRow : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Keyboard-navigation highlight. Unlike the fixed <see cref="IsInert"/> flag, this one
    /// CHANGES on arrow keys, so it raises <see cref="PropertyChanged"/> for the row template's
    /// trigger to repaint.
    /// </summary>
    private bool _isHighlighted;
    public bool IsHighlighted
    {
        get => _isHighlighted;
        set
        {
            // An unchanged value raises no event, so repeated arrow presses on the same row cause
            // no repaint.
            if (_isHighlighted == value) return;
            _isHighlighted = value;
            // Only this property notifies; the other row properties are set before display and
            // never raise change events.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsHighlighted)));
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public PulseSearchRowKind Kind { get; set; } = PulseSearchRowKind.Game;
    public string Title { get; set; } = string.Empty;
    /// <summary>Genres line ("Role-playing · Open world · Action") or the story standfirst.</summary>
    public string SubLabel { get; set; } = string.Empty;
    /// <summary>Override thumbnail; empty → the template's ownership/initial treatment.</summary>
    public string ThumbnailPath { get; set; } = string.Empty;
    /// <summary>First letter of the title — the placeholder badge face.</summary>
    public string InitialLetter { get; set; } = string.Empty;
    /// <summary>Ownership pill text; empty when no pill is shown.</summary>
    public string OwnershipPillLabel { get; set; } = string.Empty;
    public PulseChipTone OwnershipPillTone { get; set; } = PulseChipTone.Neutral;
    /// <summary>
    /// Holds the game result for game rows; story rows use Target instead and may leave this null.
    /// </summary>
    public PulseSearchResult? Game { get; set; }
    /// <summary>Pulse story id or https link for story rows.</summary>
    public string Target { get; set; } = string.Empty;
    public string ReadTimeText { get; set; } = string.Empty;
    /// <summary>Non-navigating rows.</summary>
    public bool IsInert { get; set; }
    /// <summary>Wishlist add affordance.</summary>
    public bool CanWishlist { get; set; }
}

/// <summary>A search dropdown section — heading title plus its emitted rows.</summary>
public sealed class PulseSearchGroup
{
    public string Title { get; set; } = string.Empty;
    public IReadOnlyList<PulseSearchRow> Rows { get; set; } = new List<PulseSearchRow>();
    /// <summary>"View all (N)" continuation token; empty when no continuation exists.</summary>
    public string ShowAllToken { get; set; } = string.Empty;
}
