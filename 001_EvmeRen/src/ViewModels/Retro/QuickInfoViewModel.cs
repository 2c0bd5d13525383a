using System.ComponentModel;
using System.Runtime.CompilerServices;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Retro;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.ViewModels.Retro;

/// <summary>
/// The quick-info strip of the retro page's right panel: title, console and year, region, play
/// count and time, favorite and rating of the selected game.
/// </summary>
public class QuickInfoViewModel : INotifyPropertyChanged
{
    private readonly IRomLibraryService _libraryService;
    private readonly IConsoleArtResolver _artResolver;
    private readonly RetroPlatformCatalog _catalog;
    private RetroGame? _selectedGame;

    public QuickInfoViewModel(IRomLibraryService libraryService, IConsoleArtResolver artResolver, RetroPlatformCatalog catalog)
    {
        _libraryService = libraryService;
        _artResolver = artResolver;
        _catalog = catalog;
    }

    public RetroGame? SelectedGame
    {
        get => _selectedGame;
        set { _selectedGame = value; OnPropertyChanged(string.Empty); }
    }

    public string Title => _selectedGame?.Title ?? string.Empty;

    /// <summary>"SNES · 1992", or the console alone when the year is unknown.</summary>
    public string ConsoleAndYear
    {
        get
        {
            if (_selectedGame == null) return string.Empty;
            var console = _catalog.GetById(_selectedGame.PlatformId)?.ShortCode ?? _selectedGame.PlatformId;
            var year = _selectedGame.ReleaseDate.GetYear();
            return year.HasValue ? $"{console} · {year}" : console;
        }
    }

    public string RegionText => _selectedGame == null ? string.Empty : RegionFlags.GetShortName(_selectedGame.Region);

    /// <summary>"Never played", or the play count with the total time ("3 plays · 2h 05m").</summary>
    public string PlayInfo
    {
        get
        {
            if (_selectedGame == null) return string.Empty;
            if (_selectedGame.PlayCount == 0 && _selectedGame.TotalPlaytimeMinutes <= 0)
                return LocalizationManager.Tr("Never played");
            var total = TimeSpan.FromMinutes(_selectedGame.TotalPlaytimeMinutes);
            var time = total.TotalHours >= 1 ? $"{(int)total.TotalHours}h {total.Minutes:D2}m" : $"{total.Minutes}m";
            return string.Format(LocalizationManager.Tr("{0} plays · {1}"), _selectedGame.PlayCount, time);
        }
    }

    public bool IsFavorite => _selectedGame?.IsFavorite ?? false;

    public int Rating => _selectedGame?.PersonalRating ?? 0;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
