namespace EvmeRen.Services.Banners;

/// <summary>
/// The cache of the store banners; registered at start-up.
/// </summary>
public sealed class BannerStoreCache
{
}
