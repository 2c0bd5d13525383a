namespace EvmeRen.Services.Banners;

/// <summary>
/// The banners of the pulse feed; registered at start-up.
/// </summary>
public sealed class PulseBannerService
{
    private readonly BannerStoreCache _bannerCache;
    private readonly S3ImageService _images;
    private readonly EvmeRen.Services.Personalization.PersonalizationStoreService? _personalization;
    private readonly PulseImageService _pulseImages;
    private readonly AccountBlockedModalService? _blockedModal;
    private readonly EvmeRen.Services.Monetization.LocalSuspensionStateService? _suspension;

    public PulseBannerService(BannerStoreCache bannerCache, S3ImageService images, EvmeRen.Services.Personalization.PersonalizationStoreService? personalization, PulseImageService pulseImages, AccountBlockedModalService? blockedModal, EvmeRen.Services.Monetization.LocalSuspensionStateService? suspension)
    {
        _bannerCache = bannerCache;
        _images = images;
        _personalization = personalization;
        _pulseImages = pulseImages;
        _blockedModal = blockedModal;
        _suspension = suspension;
    }
}
