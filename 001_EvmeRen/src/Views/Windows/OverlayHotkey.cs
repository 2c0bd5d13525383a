namespace EvmeRen.Views.Windows;

/// <summary>
/// What the in-game overlay hotkey does once <see cref="Services.Core.OverlayWindowController"/>
/// has let it through: open the overlay over the running game, or close it.
/// </summary>
public static class OverlayHotkey
{
    public static void ToggleInstance() => OverlayWindow.ToggleInstance();
}
