namespace EvmeRen.Services.Core;

/// <summary>
/// The cache of achievements per profile; registered at start-up after the profile switcher.
/// </summary>
public sealed class AchievementCacheService
{
    private readonly ProfileSwitcherService _profileSwitcher;

    public AchievementCacheService(ProfileSwitcherService profileSwitcher)
    {
        _profileSwitcher = profileSwitcher;
    }
}
