using EvmeRen.Services.Core;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// How the main window starts and closes: the tray icon, starting with Windows, minimizing to
    /// the tray on close or on minimize, and starting hidden in the tray. Kept in the settings file
    /// under the keys its first write seeds.
    /// </summary>
    public static class WindowStartupPreferences
    {
        public static bool ShowSystemTrayIcon
        {
            get => SettingsService.GetSetting("ShowSystemTrayIcon", true);
            set => SettingsService.SetSetting("ShowSystemTrayIcon", value);
        }

        public static bool LaunchWithWindows
        {
            get => SettingsService.GetSetting("LaunchWithWindows", true);
            set => SettingsService.SetSetting("LaunchWithWindows", value);
        }

        public static bool MinimizeToTaskiconOnClose
        {
            get => SettingsService.GetSetting("MinimizeToTaskiconOnClose", false);
            set => SettingsService.SetSetting("MinimizeToTaskiconOnClose", value);
        }

        public static bool MinimizeToTaskicon
        {
            get => SettingsService.GetSetting("MinimizeToTaskicon", false);
            set => SettingsService.SetSetting("MinimizeToTaskicon", value);
        }

        public static bool StartMinimizedToTaskicon
        {
            get => SettingsService.GetSetting("StartMinimizedToTaskicon", false);
            set => SettingsService.SetSetting("StartMinimizedToTaskicon", value);
        }

        /// <summary>Puts all five back to their first-run values in one write.</summary>
        public static void ResetToDefaults()
        {
            SettingsService.SaveSettings(new System.Collections.Generic.Dictionary<string, object?>
            {
                ["ShowSystemTrayIcon"] = true,
                ["LaunchWithWindows"] = true,
                ["MinimizeToTaskiconOnClose"] = false,
                ["MinimizeToTaskicon"] = false,
                ["StartMinimizedToTaskicon"] = false,
            });
        }
    }
}
