namespace EvmeRen.Services.Banners;

/// <summary>
/// The cache of the pulse feed's promoted items; registered at start-up.
/// </summary>
public sealed class PulseAdStoreCache
{
}
