namespace EvmeRen.Helpers;

/// <summary>
/// The Spotlight page's player settings (volume 0–1 and mute), kept in their own isolated
/// .sysdat store like the other per-feature preferences.
/// </summary>
public static class SpotlightPreferences
{
    private const string KeyVolume = "Spotlight.Volume";
    private const string KeyMuted = "Spotlight.Muted";
    public const double DefaultVolume = 0.7;

    private static readonly IsolatedSettingsStore _store = new IsolatedSettingsStore("SL4VP.sysdat");

    public static double Volume
    {
        get => _store.Get(KeyVolume, DefaultVolume);
        set => _store.Set(KeyVolume, value);
    }

    public static bool Muted
    {
        get => _store.Get(KeyMuted, false);
        set => _store.Set(KeyMuted, value);
    }

    public static void ResetToDefaults() => _store.ResetToDefaults();
}
