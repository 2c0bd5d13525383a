namespace EvmeRen.Services.Retro;

/// <summary>
/// Downloads RetroArch; registered at start-up.
/// </summary>
public sealed class RetroArchDownloadService
{
}
