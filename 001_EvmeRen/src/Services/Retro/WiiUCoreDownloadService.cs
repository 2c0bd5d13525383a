namespace EvmeRen.Services.Retro;

/// <summary>
/// Downloads the Wii U emulator; registered at start-up.
/// </summary>
public sealed class WiiUCoreDownloadService
{
}
