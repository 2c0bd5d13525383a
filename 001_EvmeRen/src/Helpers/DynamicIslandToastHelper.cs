namespace EvmeRen.Helpers;

/// <summary>
/// Whether newly claimable rewards are announced in the dynamic-island toast (the setting
/// "DynamicIslandToasts", on by default).
/// </summary>
public static class DynamicIslandToastHelper
{
    public static bool IsEnabled => EvmeRen.Services.Core.SettingsService.GetSetting("DynamicIslandToasts", true);
}
