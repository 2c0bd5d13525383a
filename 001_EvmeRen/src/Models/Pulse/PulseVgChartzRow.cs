using System.ComponentModel;
using System.Runtime.CompilerServices;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Models.Pulse;

/// <summary>
/// One row of the Top Sellers Leaders surface — a chart standing with its units sold figure
/// and cover art.
/// </summary>
public sealed class PulseVgChartzRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public int Rank { get; set; }
    public string Title { get; set; } = string.Empty;

    /// <summary>Local path of the cached cover art, or empty when none is cached yet (the
    /// template falls back to the text-on-a-sign placeholder). Raises a change so a cover that
    /// lands after the initial load swaps in place.</summary>
    private string _imagePath = string.Empty;
    public string ImagePath
    {
        get => _imagePath;
        set
        {
            // Skipping an equal value avoids a needless change event when the same cover is set
            // again.
            if (_imagePath == value) return;
            _imagePath = value;
            // CallerMemberName fills in "ImagePath", so the bound image updates when late art
            // arrives.
            OnPropertyChanged();
        }
    }
    public string ArtTitle { get; set; } = string.Empty;
    public int ArtIndex { get; set; } = 1;
    public string UnitsSoldText { get; set; } = string.Empty;
    public string UnitsSoldTooltip { get; set; } = string.Empty;

    /// <summary>Set once the cover-art fallback lookup was tried for this row, so it is tried
    /// only once per load.</summary>
    public bool CoverArtFillAttempted { get; set; }

    /// <summary>Zebra parity (see <see cref="EvmeRen.Models.Pulse.PulseTopSellerRow.IsAltRow"/>).</summary>
    public bool IsAltRow { get; set; }
    /// <summary>True when the row has a store page to open on a row click — matches
    /// PulseTopSellerRow.HasProductUrl.</summary>
    public bool HasProductUrl => ProductUrl.Length > 0;
    public string ProductUrl { get; set; } = string.Empty;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
