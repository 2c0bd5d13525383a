namespace EvmeRen.Services.Retro;

/// <summary>
/// Downloads the PlayStation 2 emulator core; registered at start-up.
/// </summary>
public sealed class PlayStation2CoreDownloadService
{
}
