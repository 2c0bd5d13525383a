namespace EvmeRen.Services.Core;

/// <summary>
/// The library's saved switches (auto-sync, randomize profile), read from the settings store.
/// </summary>
public sealed class FilterSettings
{
    public bool LoadSetting(string key, bool defaultValue) => SettingsService.GetSetting(key, defaultValue);

    public bool RandomizeProfile
    {
        get => SettingsService.GetSetting("RandomizeProfile", false);
        set => SettingsService.SetSetting("RandomizeProfile", value);
    }
}
