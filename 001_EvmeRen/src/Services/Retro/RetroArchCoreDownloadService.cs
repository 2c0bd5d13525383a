namespace EvmeRen.Services.Retro;

/// <summary>
/// Downloads RetroArch cores; registered at start-up.
/// </summary>
public sealed class RetroArchCoreDownloadService
{
}
