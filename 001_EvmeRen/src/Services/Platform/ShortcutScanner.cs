namespace EvmeRen.Services.Platform;

/// <summary>
/// Scans the desktop and start menu shortcuts for games; registered at start-up and handed to the
/// profile switcher.
/// </summary>
public sealed class ShortcutScanner
{
}
