namespace EvmeRen.Services.Core;

/// <summary>
/// Fetches the PlayStation 2 core through the program's downloads; registered at start-up.
/// </summary>
public sealed class PompaKappaService
{
    private readonly DownloadService _downloads;
    private readonly EvmeRen.Services.Retro.PlayStation2CoreDownloadService _ps2Cores;

    public PompaKappaService(DownloadService downloads, EvmeRen.Services.Retro.PlayStation2CoreDownloadService ps2Cores)
    {
        _downloads = downloads;
        _ps2Cores = ps2Cores;
    }
}
