namespace EvmeRen.Services.Core;

/// <summary>
/// Aligns game windows through the window manager per profile; registered at start-up.
/// </summary>
public sealed class WindowAutoAlignService
{
    private readonly WindowManager _windowManager;
    private readonly ProfileSwitcherService _profileSwitcher;

    public WindowAutoAlignService(WindowManager windowManager, ProfileSwitcherService profileSwitcher)
    {
        _windowManager = windowManager;
        _profileSwitcher = profileSwitcher;
    }
}
