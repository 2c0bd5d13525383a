using Microsoft.Win32;

namespace EvmeRen.Helpers.Win32
{
    /// <summary>
    /// Game DVR (background recording) switches of the current user, for GS Focus: Capture reads
    /// them, Disable turns recording off, Restore writes the captured values back.
    /// </summary>
    public static class GameDvrInterop
    {
        private const string ConfigStoreKey = @"System\GameConfigStore";
        private const string ConfigStoreValue = "GameDVR_Enabled";
        private const string CaptureKey = @"Software\Microsoft\Windows\CurrentVersion\GameDVR";
        private const string CaptureValue = "AppCaptureEnabled";

        /// <summary>The two values as they were; null for a value that did not exist.</summary>
        public sealed record GameDvrState(int? GameDvrEnabled, int? AppCaptureEnabled);

        /// <summary>The current values, or null when the registry can't be read.</summary>
        public static GameDvrState? Capture()
        {
            if (!OperatingSystem.IsWindows()) return null;
            try { return new GameDvrState(Read(ConfigStoreKey, ConfigStoreValue), Read(CaptureKey, CaptureValue)); }
            catch { return null; }
        }

        public static void Disable()
        {
            if (!OperatingSystem.IsWindows()) return;
            Write(ConfigStoreKey, ConfigStoreValue, 0);
            Write(CaptureKey, CaptureValue, 0);
        }

        /// <summary>Writes back the captured values; a value that did not exist is deleted again.</summary>
        public static void Restore(GameDvrState state)
        {
            if (!OperatingSystem.IsWindows()) return;
            Write(ConfigStoreKey, ConfigStoreValue, state.GameDvrEnabled);
            Write(CaptureKey, CaptureValue, state.AppCaptureEnabled);
        }

        private static int? Read(string key, string name)
        {
            using var k = Registry.CurrentUser.OpenSubKey(key);
            return k?.GetValue(name) is int v ? v : null;
        }

        private static void Write(string key, string name, int? value)
        {
            using var k = Registry.CurrentUser.CreateSubKey(key);
            if (value is int v) k.SetValue(name, v, RegistryValueKind.DWord);
            else k.DeleteValue(name, false);
        }
    }
}
