namespace EvmeRen.Services.Core;

/// <summary>
/// Rotates the coverflow's banners, taking them from the banner downloads; registered at start-up.
/// </summary>
public sealed class CoverflowRotationService
{
    private readonly EvmeRen.Services.Platform.GameBannerDownloadService _bannerDownloads;

    public CoverflowRotationService(EvmeRen.Services.Platform.GameBannerDownloadService bannerDownloads)
    {
        _bannerDownloads = bannerDownloads;
    }
}
