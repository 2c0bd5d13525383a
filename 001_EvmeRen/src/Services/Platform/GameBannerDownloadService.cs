namespace EvmeRen.Services.Platform;

/// <summary>
/// Downloads game banners; registered at start-up and handed to the banner and coverflow services.
/// </summary>
public sealed class GameBannerDownloadService
{
}
