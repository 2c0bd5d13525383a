namespace EvmeRen.Views.Windows;

/// <summary>
/// What the GS Launcher hotkey does once <see cref="Services.Core.GSLauncherWindowController"/>
/// has checked the switch and the add-on: open the launcher, or close it.
/// </summary>
public static class GSLauncherHotkey
{
    public static void ToggleInstance() => GSLauncherWindow.ToggleInstance();
}
