using EvmeRen.Services.Server;

namespace EvmeRen.Helpers.Pulse;

/// <summary>
/// Central reader for the Pulse zone's remote-configurable settings. Reads go
/// through App.FeatureGate (kill/rollout switches) and the <see cref="RemoteConfigProvider"/>
/// service resolved from App.Services. Either may be null before startup has
/// built them, so every read here tolerates null and returns the caller's
/// fallback.
/// </summary>
public static class PulseConfig
{
    /// <summary>Feature-flag check. Defaults to on whenever the gate isn't
    /// loaded yet or the check fails — a flag may only DISABLE a feature.</summary>
    public static bool IsOn(string key)
    {
        // Both a missing gate and an exception count as enabled.
        try { return App.FeatureGate?.IsEnabled(key) ?? true; }
        catch { return true; }
    }

    /// <summary>Remote text setting; the fallback when unset, blank or
    /// unavailable.</summary>
    public static string GetText(string key, string fallback)
    {
        try
        {
            var provider = App.Services?.GetService<RemoteConfigProvider>();
            if (provider != null)
            {
                // A blank remote value also falls back, so a setting can't be cleared to empty.
                var value = provider.GetString(key, fallback);
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
        }
        catch
        {
        }

        return fallback;
    }

    /// <summary>Remote integer setting within [<paramref name="min"/>,
    /// <paramref name="max"/>]; the fallback when out of range or
    /// unavailable.</summary>
    public static int GetInt(string key, int fallback, int min, int max)
    {
        try
        {
            var provider = App.Services?.GetService<RemoteConfigProvider>();
            if (provider != null)
            {
                // Read as a long and range-checked before the cast, so values beyond int can't
                // wrap.
                var value = provider.GetLong(key, fallback);
                // An inclusive range; a value outside it gives the fallback, not the nearest
                // bound.
                if (value >= min && value <= max)
                    return (int)value;
            }
        }
        catch
        {
        }

        return fallback;
    }
}
