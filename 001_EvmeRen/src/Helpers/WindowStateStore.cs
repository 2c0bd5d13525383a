namespace EvmeRen.Helpers;

/// <summary>
/// Small window-layout values (compact-mode size, the Now Playing pill's position, one-time
/// notices) in their own isolated .sysdat store.
/// </summary>
public static class WindowStateStore
{
    private static readonly IsolatedSettingsStore _store = new IsolatedSettingsStore("WS3LP.sysdat");

    public static T Get<T>(string key, T defaultValue) => _store.Get(key, defaultValue);

    public static void Set(string key, object? value) => _store.Set(key, value);

    public static void ResetToDefaults() => _store.ResetToDefaults();
}
