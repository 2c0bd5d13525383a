namespace EvmeRen.Services.Core;

/// <summary>
/// Switches the game profiles; holds the process manager and the shortcut scanner it switches with.
/// Registered at start-up.
/// </summary>
public sealed class ProfileSwitcherService
{
    private readonly GameProcessManager _processManager;
    private readonly EvmeRen.Services.Platform.ShortcutScanner _shortcutScanner;

    public ProfileSwitcherService(GameProcessManager processManager, EvmeRen.Services.Platform.ShortcutScanner shortcutScanner)
    {
        _processManager = processManager;
        _shortcutScanner = shortcutScanner;
    }
}
