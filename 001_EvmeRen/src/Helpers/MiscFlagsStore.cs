using System;
using System.Collections.Generic;
using System.Text.Json;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// One-time flags ("notice shown", "nudge dismissed", ...) kept together in the settings file
    /// under a single key, so resetting the settings clears them all at once.
    /// </summary>
    public static class MiscFlagsStore
    {
        private const string SettingKey = "MiscFlags";
        private static readonly object _lock = new();

        private static Dictionary<string, bool> Read()
        {
            try
            {
                var json = SettingsService.GetSetting<string>(SettingKey, "");
                if (!string.IsNullOrWhiteSpace(json))
                    return JsonSerializer.Deserialize<Dictionary<string, bool>>(json) ?? new();
            }
            catch { }
            return new();
        }

        public static bool Get(string key, bool defaultValue)
        {
            if (string.IsNullOrEmpty(key)) return defaultValue;
            lock (_lock)
            {
                return Read().TryGetValue(key, out var v) ? v : defaultValue;
            }
        }

        public static void Set(string key, bool value)
        {
            if (string.IsNullOrEmpty(key)) return;
            lock (_lock)
            {
                var flags = Read();
                flags[key] = value;
                try { SettingsService.SetSetting(SettingKey, JsonSerializer.Serialize(flags)); } catch { }
            }
        }

        /// <summary>Forgets every flag, so each one-time notice shows again.</summary>
        public static void ResetToDefaults()
        {
            lock (_lock)
            {
                try { SettingsService.SetSetting(SettingKey, ""); } catch { }
            }
        }
    }
}
