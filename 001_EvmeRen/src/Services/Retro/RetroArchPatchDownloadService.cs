namespace EvmeRen.Services.Retro;

/// <summary>
/// Downloads ROM patches for RetroArch; registered at start-up.
/// </summary>
public sealed class RetroArchPatchDownloadService
{
}
