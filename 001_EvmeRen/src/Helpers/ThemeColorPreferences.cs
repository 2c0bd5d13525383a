namespace EvmeRen.Helpers;

/// <summary>
/// The user's theme swatch colours ("#RRGGBB" by setting key, e.g. NavbarButtonTextColor), kept in
/// their own encrypted settings file; values saved earlier in the shared settings are carried over
/// on first use.
/// </summary>
public static class ThemeColorPreferences
{
    private static readonly IsolatedSettingsStore _store = new IsolatedSettingsStore("TC4NV.sysdat",
        "AnimationAccentColor", "NavbarButtonTextColor", "NavbarButtonHoverColor", "NavbarButtonHoverBgColor");

    public static string? Get(string key, string? defaultValue = null) => _store.Get<string?>(key, defaultValue);

    public static void Set(string key, string? value) => _store.Set(key, value);

    /// <summary>Forgets every stored colour, so each swatch shows its default again.</summary>
    public static void ResetToDefaults() => _store.ResetToDefaults();
}
