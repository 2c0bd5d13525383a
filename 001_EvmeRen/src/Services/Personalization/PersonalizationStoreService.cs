namespace EvmeRen.Services.Personalization;

/// <summary>
/// The personalization items of the store; registered at start-up.
/// </summary>
public sealed class PersonalizationStoreService
{
    private readonly EvmeRen.Services.Economy.GameEarningsService _earnings;
    private readonly EvmeRen.Services.Banners.PulseImageService _pulseImages;

    public PersonalizationStoreService(EvmeRen.Services.Economy.GameEarningsService earnings, EvmeRen.Services.Banners.PulseImageService pulseImages)
    {
        _earnings = earnings;
        _pulseImages = pulseImages;
    }
}
