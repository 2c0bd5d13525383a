namespace EvmeRen.Services.Core;

/// <summary>
/// The program's downloads (emulator cores, patches, art); registered at start-up and handed to the
/// services that download.
/// </summary>
public sealed class DownloadService
{
}
