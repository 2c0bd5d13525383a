namespace EvmeRen.Services.Banners;

/// <summary>
/// The images of the pulse feed's promoted items; registered at start-up.
/// </summary>
public sealed class PulseImageService
{
    private readonly PulseAdStoreCache _adCache;
    private readonly S3ImageService _images;
    private readonly EvmeRen.Services.Economy.MilestoneService? _milestones;

    public PulseImageService(PulseAdStoreCache adCache, S3ImageService images, EvmeRen.Services.Economy.MilestoneService? milestones)
    {
        _adCache = adCache;
        _images = images;
        _milestones = milestones;
    }
}
