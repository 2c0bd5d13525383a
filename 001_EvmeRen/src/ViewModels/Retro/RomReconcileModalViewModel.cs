/*
 * Presents a list of reconcile items of one kind, plus a detail panel for the selected item. The
 * constructor copies the items, builds a console header from the first item's platform and the
 * number of distinct platforms, and selects the first item. Each Detail property is computed on
 * read from the selected item's game, giving placeholder text or null when nothing is selected.
 * Changing SelectedItem raises all of them together through RaiseDetailChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.ViewModels.Retro;

/// <summary>
/// Backs RomReconcileModal — renamed, added or missing ROMs. The caller
/// supplies the items; the cover/detail panel shows the game whose row
/// is selected.
/// </summary>
public class RomReconcileModalViewModel : INotifyPropertyChanged
{
    private readonly RomReconcileKind _kind;
    private readonly RetroPlatformCatalog _catalog;
    private readonly IConsoleArtResolver _artResolver;
    private RomReconcileItem? _selectedItem;

    public RomReconcileModalViewModel(
        RomReconcileKind kind,
        IReadOnlyList<RomReconcileItem> items,
        RetroPlatformCatalog catalog,
        IConsoleArtResolver artResolver)
    {
        _kind = kind;
        _catalog = catalog;
        _artResolver = artResolver;
        // A null list becomes an empty collection, leaving a blank header and no selection.
        Items = new ObservableCollection<RomReconcileItem>(items ?? Array.Empty<RomReconcileItem>());
        ResolveConsoleHeader();
        // Set through the field so no notifications fire during construction.
        _selectedItem = Items.FirstOrDefault();
        LanguageChangeListener.Attach(this, () => OnPropertyChanged(string.Empty));
    }

    public string HeaderTitle => _kind switch
    {
        RomReconcileKind.Renamed => LocalizationManager.Tr("ROMS RENAMED"),
        RomReconcileKind.Added => LocalizationManager.Tr("ROMS ADDED"),
        RomReconcileKind.Missing => LocalizationManager.Tr("ROMS MISSING / DELETED"),
        _ => LocalizationManager.Tr("ROMS")
    };

    public bool IsMissingKind => _kind == RomReconcileKind.Missing;
    public bool IsRenameKind => _kind == RomReconcileKind.Renamed;

    public string ConsoleName { get; private set; } = string.Empty;
    public ImageSource? ConsoleImage { get; private set; }

    private void ResolveConsoleHeader()
    {
        var first = Items.FirstOrDefault();
        if (first == null) { ConsoleName = string.Empty; ConsoleImage = null; return; }
        // The header uses the first item's platform; an unknown id shows the raw id and no image.
        var platform = _catalog.GetById(first.Game.PlatformId);
        var name = platform?.Name ?? first.Game.PlatformId;
        // Counts distinct non-empty ids ignoring case: items on "snes", "SNES" and "gba" count 2,
        // so the header gets " +1 more systems".
        var distinct = Items.Select(i => i.Game.PlatformId).Where(p => !string.IsNullOrEmpty(p))
                            .Distinct(StringComparer.OrdinalIgnoreCase).Count();
        if (distinct > 1) name = $"{name} +{distinct - 1} more systems";
        ConsoleName = name;
        ConsoleImage = platform != null ? LoadBitmap(_artResolver.ResolveClearLogo(platform), 48) : null;
    }

    public RomReconcileItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            // Setting the same item again raises nothing.
            if (ReferenceEquals(_selectedItem, value)) return;
            _selectedItem = value;
            OnPropertyChanged(nameof(SelectedItem));
            RaiseDetailChanged();
        }
    }

    public ObservableCollection<RomReconcileItem> Items { get; }

    // ---- Detail panel (the game behind the selected row)
    private RetroGame? G => _selectedItem?.Game;

    public string DetailTitle => G?.Title ?? string.Empty;
    public string DetailConsole
    {
        get
        {
            if (G == null) return string.Empty;
            var p = _catalog.GetById(G.PlatformId);
            // An id missing from the catalog shows the raw id, upper-cased.
            return (p?.Name ?? G.PlatformId).ToUpperInvariant();
        }
    }

    /// <summary>
    /// Each read calls LoadBitmap again at a 260-pixel decode width.
    /// </summary>
    public ImageSource? DetailBoxArt => G != null ? LoadBitmap(_artResolver.ResolveBox(G), 260) : null;
    public ImageSource? DetailConsoleImage
    {
        get
        {
            if (G == null) return null;
            var p = _catalog.GetById(G.PlatformId);
            return p != null ? LoadBitmap(_artResolver.ResolveClearLogo(p), 36) : null;
        }
    }

    public string DetailPlays => (G?.PlayCount ?? 0).ToString();
    public string DetailTime
    {
        get
        {
            if (G == null) return "—";
            // 135 minutes gives "2h 15m"; 45 minutes gives "45m".
            int h = (int)(G.TotalPlaytimeMinutes / 60);
            int m = (int)(G.TotalPlaytimeMinutes % 60);
            return h > 0 ? $"{h}h {m}m" : $"{m}m";
        }
    }
    /// <summary>
    /// One star per rating point, e.g. 3 gives "★★★"; zero or less shows "—".
    /// </summary>
    public string DetailRating => (G?.PersonalRating ?? 0) > 0 ? new string('★', G!.PersonalRating) : "—";
    public string DetailLastPlayed => G?.LastPlayed.HasValue == true
        ? Helpers.DateDisplayHelper.Date(G.LastPlayed.Value) : "—";
    public string DetailRegion => G?.Region.ToString() ?? "—";
    /// <summary>
    /// Keeps the first four characters, e.g. "1994-11-21" gives "1994"; shorter strings are
    /// returned whole.
    /// </summary>
    public string DetailYear => !string.IsNullOrEmpty(G?.ReleaseDate) ? G!.ReleaseDate.Substring(0, Math.Min(4, G.ReleaseDate.Length)) : "—";
    public string DetailGenre => G != null && G.Genres.Count > 0 ? string.Join(", ", G.Genres) : "—";
    public string DetailDeveloper => !string.IsNullOrEmpty(G?.Developer) ? G!.Developer : "—";
    public string DetailPublisher => !string.IsNullOrEmpty(G?.Publisher) ? G!.Publisher : "—";
    public string DetailDescription => !string.IsNullOrEmpty(G?.Description) ? G!.Description : "No description available.";
    public string DetailFileInfo
    {
        get
        {
            if (G == null) return string.Empty;
            // 1,572,864 bytes is 1536 KB, at least 1024, so "1.5 MB"; 512,000 bytes gives "500
            // KB".
            double kb = G.FileSizeBytes / 1024.0;
            var size = kb >= 1024 ? $"{kb / 1024.0:F1} MB" : $"{kb:F0} KB";
            return Path.GetFileName(G.RomPath) + " • " + size;
        }
    }

    /// <summary>The previous file name, from the stored name or else the stored path.</summary>
    public string PreviousName => _selectedItem?.PreviousName
                                  ?? (string.IsNullOrEmpty(_selectedItem?.PreviousPath)
                                      ? string.Empty : Path.GetFileName(_selectedItem!.PreviousPath!));

    /// <summary>The game's current file name.</summary>
    public string NewName => G != null
        ? (string.IsNullOrEmpty(G.RawFileName) ? Path.GetFileName(G.RomPath) : G.RawFileName)
        : string.Empty;

    /// <summary>
    /// True for every row in the Missing list, and for any game flagged missing in the other lists.
    /// </summary>
    public bool DetailIsMissing => IsMissingKind || G?.IsMissing == true;

    private static ImageSource? LoadBitmap(string? path, int decodeWidth)
    {
        // An empty or null path gives no image instead of calling the loader.
        if (string.IsNullOrEmpty(path)) return null;
        return Helpers.Imaging.GatedBitmap.FromUri(path, decodeWidth: decodeWidth);
    }

    /// <summary>
    /// Must name every property that reads the selected game, or its binding keeps showing the
    /// previous row.
    /// </summary>
    private void RaiseDetailChanged()
    {
        OnPropertyChanged(nameof(DetailTitle));
        OnPropertyChanged(nameof(DetailConsole));
        OnPropertyChanged(nameof(DetailBoxArt));
        OnPropertyChanged(nameof(DetailConsoleImage));
        OnPropertyChanged(nameof(DetailPlays));
        OnPropertyChanged(nameof(DetailTime));
        OnPropertyChanged(nameof(DetailRating));
        OnPropertyChanged(nameof(DetailLastPlayed));
        OnPropertyChanged(nameof(DetailRegion));
        OnPropertyChanged(nameof(DetailYear));
        OnPropertyChanged(nameof(DetailGenre));
        OnPropertyChanged(nameof(DetailDeveloper));
        OnPropertyChanged(nameof(DetailPublisher));
        OnPropertyChanged(nameof(DetailDescription));
        OnPropertyChanged(nameof(DetailFileInfo));
        OnPropertyChanged(nameof(PreviousName));
        OnPropertyChanged(nameof(NewName));
        OnPropertyChanged(nameof(DetailIsMissing));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
