using EvmeRen.Models;
using EvmeRen.Services.Platform;

namespace EvmeRen.ViewModels.Home;

/// <summary>
/// One recently played game on the home page: the featured tile or one of the row below it.
/// </summary>
public sealed class HomeGameTileViewModel
{
    public HomeGameTileViewModel(GameData game, DateTime lastPlayed, bool isFeatured = false)
    {
        Game = game;
        LastPlayed = lastPlayed;
        IsFeatured = isFeatured;
    }

    public GameData Game { get; }
    /// <summary>Default when the game has no recorded last-played time.</summary>
    public DateTime LastPlayed { get; }
    public bool IsFeatured { get; }
    public string Name => Game?.Name ?? string.Empty;

    /// <summary>Loads this tile's art only; the rest of the library is left alone.</summary>
    public void LoadArt()
    {
        if (Game != null) ImageStorageService.LoadCoverImageForRow(Game);
    }
}
