namespace EvmeRen.Services.Platform;

/// <summary>
/// The banners of library and ROM games, downloaded through the banner downloads; registered at
/// start-up.
/// </summary>
public sealed class GameBannerService
{
    private readonly EvmeRen.Services.Retro.IRomLibraryService _romLibrary;
    private readonly GameBannerDownloadService _downloads;
    private readonly EvmeRen.Services.Retro.RetroImportActivity _importActivity;

    public GameBannerService(EvmeRen.Services.Retro.IRomLibraryService romLibrary, GameBannerDownloadService downloads, EvmeRen.Services.Retro.RetroImportActivity importActivity)
    {
        _romLibrary = romLibrary;
        _downloads = downloads;
        _importActivity = importActivity;
    }
}
