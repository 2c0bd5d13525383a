using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Persisted state for the in-game launcher panel, stored in the encrypted document
    /// "GL7XK.sysdat" in the data folder (same cache+persist shape as GsFocusPreferences).
    /// Slots are keyed by <see cref="LauncherSlotDirection"/>.
    /// </summary>
    public static class GSLauncherPreferences
    {
        /// <summary>Default shortcut — Ctrl+Shift+L.</summary>
        public const int DefaultShortcutModifiers = ModControl | ModShift;
        /// <summary>'L'.</summary>
        public const int DefaultShortcutVk = (int)'L';

        private const string KeyEnabled          = "GSLauncher.Enabled";
        private const string KeyShortcutModifiers = "GSLauncher.ShortcutModifiers";
        private const string KeyShortcutVk       = "GSLauncher.ShortcutVk";
        private const string KeyPositionX        = "GSLauncher.PositionX";
        private const string KeyPositionY        = "GSLauncher.PositionY";
        private const string KeyHasPosition      = "GSLauncher.HasPosition"; // explicit "user placed it" flag
        /// <summary>
        /// These match the MOD_CONTROL and MOD_SHIFT values for RegisterHotKey, so the default mask
        /// is 6.
        /// </summary>
        public const int ModControl = 2;
        public const int ModShift   = 4;

        // Persisted state lives in the encrypted "GL7XK.sysdat" document instead of
        // the settings store. Same keys, values and semantics as before.
        private static readonly object _lock = new();
        private const string FileName = "GL7XK.sysdat";
        private static Dictionary<string, string>? _cache;

        private static string FilePath
            => Path.Combine(SettingsService.GetDataFolderPath(), FileName);

        /// <summary>Raised after any preference setter mutation (panel reloads).</summary>
        public static event Action? Changed;

        private static void Raise() => Changed?.Invoke();

        private static Dictionary<string, string> Store()
        {
            lock (_lock)
            {
                if (_cache != null) return _cache;
                try
                {
                    if (File.Exists(FilePath))
                    {
                        var enc = File.ReadAllText(FilePath);
                        var json = EncryptionService.DecryptString(enc);
                        if (!string.IsNullOrEmpty(json))
                            _cache = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // The file is there but could not be read right now: hand back a temporary
                    // dictionary and leave the cache unset, so nothing is written over the file
                    // and the next access reads it again.
                    _cache = null;
                    return new Dictionary<string, string>(StringComparer.Ordinal);
                }
                catch { _cache = null; }
                // Unlike GsFocusPreferences, a missing file, or one that cannot be decrypted or
                // parsed, is refilled from the old settings store and written back right away. So
                // a file that cannot be decrypted is overwritten.
                if (_cache == null)
                {
                    _cache = new Dictionary<string, string>(StringComparer.Ordinal);
                    TryMigrateLegacy(_cache);
                    Persist();
                }
                return _cache;
            }
        }

        private static void Persist()
        {
            try
            {
                if (_cache == null) return;
                var json = JsonSerializer.Serialize(_cache);
                var enc  = EncryptionService.EncryptString(json);
                var dir  = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(FilePath, enc);
            }
            catch { /* best-effort; fall back to defaults */ }
        }

        private static string GetStr(string key, string def)
        {
            var s = Store();
            lock (_lock)
            {
                return s.TryGetValue(key, out var v) ? v ?? def : def;
            }
        }
        private static void SetStr(string key, string value)
        {
            lock (_lock)
            {
                var s = Store();
                s[key] = value ?? string.Empty;
                Persist();
            }
        }

        /// <summary>
        /// Same rule as in GsFocusPreferences: only "1" or "true" in any case reads as true.
        /// </summary>
        private static bool GetBool(string key, bool def)
        {
            var raw = GetStr(key, def ? "1" : "0");
            return raw == "1" || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// A missing key gives "", which fails to parse, so the default is returned.
        /// </summary>
        private static int GetInt(string key, int def)
            => int.TryParse(GetStr(key, string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : def;
        private static double GetDbl(string key, double def)
            => double.TryParse(GetStr(key, string.Empty), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : def;

        // One-time migration: lift existing values out of the old settings store
        // into the document when the document is created.
        private static void TryMigrateLegacy(Dictionary<string, string> d)
        {
            try
            {
                d[KeyEnabled]          = SettingsService.GetSetting(KeyEnabled, true) ? "1" : "0";
                // The old store keeps numbers as double; the cast drops any fraction before the
                // value is stored as an invariant integer string.
                d[KeyShortcutModifiers] = ((int)SettingsService.GetSetting(KeyShortcutModifiers, (double)DefaultShortcutModifiers)).ToString(CultureInfo.InvariantCulture);
                d[KeyShortcutVk]       = ((int)SettingsService.GetSetting(KeyShortcutVk, (double)DefaultShortcutVk)).ToString(CultureInfo.InvariantCulture);
                // Position keys are copied only when the user had placed the panel, so
                // HasSavedPosition stays false otherwise.
                if (SettingsService.GetSetting(KeyHasPosition, false))
                {
                    d[KeyHasPosition] = "1";
                    d[KeyPositionX]   = SettingsService.GetSetting(KeyPositionX, 0d).ToString(CultureInfo.InvariantCulture);
                    d[KeyPositionY]   = SettingsService.GetSetting(KeyPositionY, 0d).ToString(CultureInfo.InvariantCulture);
                }
                foreach (LauncherSlotDirection dir in Enum.GetValues(typeof(LauncherSlotDirection)))
                {
                    foreach (var f in SlotFields)
                    {
                        var v = SettingsService.GetSetting(SlotKey(dir, f), string.Empty) ?? string.Empty;
                        // Only non-empty slot fields are copied, so unset fields keep reading as
                        // "".
                        if (!string.IsNullOrEmpty(v)) d[SlotKey(dir, f)] = v;
                    }
                }
            }
            catch { /* migration is best-effort */ }
        }

        /// <summary>Whether the launcher panel is enabled at all. Default ON.</summary>
        public static bool Enabled
        {
            get => GetBool(KeyEnabled, true);
            set { SetStr(KeyEnabled, value ? "1" : "0"); Raise(); }
        }

        /// <summary>RegisterHotKey modifier mask. Default Ctrl+Shift; a stored 0 reads as the default.</summary>
        public static int ShortcutModifiers
        {
            // 0 cannot be stored as a mask: it reads back as Ctrl+Shift, so a hotkey with no
            // modifier cannot be kept.
            get { var v = GetInt(KeyShortcutModifiers, DefaultShortcutModifiers); return v == 0 ? DefaultShortcutModifiers : v; }
            set { SetStr(KeyShortcutModifiers, value.ToString(CultureInfo.InvariantCulture)); Raise(); }
        }

        /// <summary>RegisterHotKey virtual-key code. Default 'L'.</summary>
        public static int ShortcutVk
        {
            get { var v = GetInt(KeyShortcutVk, DefaultShortcutVk); return v == 0 ? DefaultShortcutVk : v; }
            set { SetStr(KeyShortcutVk, value.ToString(CultureInfo.InvariantCulture)); Raise(); }
        }

        /// <summary>Whether the user has explicitly placed the panel somewhere (vs. auto-positioning).</summary>
        public static bool HasSavedPosition => GetBool(KeyHasPosition, false);

        /// <summary>Last saved panel X. Callers gate on <see cref="HasSavedPosition"/>.</summary>
        public static double PositionX => GetDbl(KeyPositionX, 0);

        /// <summary>Last saved panel Y. Callers gate on <see cref="HasSavedPosition"/>.</summary>
        public static double PositionY => GetDbl(KeyPositionY, 0);

        /// <summary>Persist the panel position + mark it explicit.</summary>
        public static void SavePosition(double x, double y)
        {
            lock (_lock)
            {
                var s = Store();
                // The round-trip format of double is invariant, so the values read back the same
                // under any culture.
                s[KeyPositionX]   = x.ToString(CultureInfo.InvariantCulture);
                s[KeyPositionY]   = y.ToString(CultureInfo.InvariantCulture);
                // The position and the flag are written under one lock with one persist, so a
                // reader never sees the flag without coordinates.
                s[KeyHasPosition] = "1";
                Persist();
            }
        }

        // ---------- Slots ----------

        private static readonly string[] SlotFields =
        {
            "SourceKind", "GameId", "ExePath", "Platform", "AppId", "LaunchUri", "ThumbnailPath", "DisplayName"
        };

        private static string SlotKey(LauncherSlotDirection d, string field) => $"GSLauncher.Slot.{d}.{field}";

        /// <summary>Read one slot (empty-field slot when unset).</summary>
        public static GSLauncherSlot GetSlot(LauncherSlotDirection d) => new()
        {
            Direction     = d,
            SourceKind    = GetStr(SlotKey(d, "SourceKind"), string.Empty),
            GameId        = GetStr(SlotKey(d, "GameId"), string.Empty),
            ExePath       = GetStr(SlotKey(d, "ExePath"), string.Empty),
            Platform      = GetStr(SlotKey(d, "Platform"), string.Empty),
            AppId         = GetStr(SlotKey(d, "AppId"), string.Empty),
            LaunchUri     = GetStr(SlotKey(d, "LaunchUri"), string.Empty),
            ThumbnailPath = GetStr(SlotKey(d, "ThumbnailPath"), string.Empty),
            DisplayName   = GetStr(SlotKey(d, "DisplayName"), string.Empty),
        };

        /// <summary>Persist one slot (its own <see cref="GSLauncherSlot.Direction"/>).</summary>
        public static void SetSlot(GSLauncherSlot slot)
        {
            if (slot == null) return;
            var d = slot.Direction;
            lock (_lock)
            {
                var s = Store();
                s[SlotKey(d, "SourceKind")]    = slot.SourceKind ?? string.Empty;
                s[SlotKey(d, "GameId")]        = slot.GameId ?? string.Empty;
                s[SlotKey(d, "ExePath")]       = slot.ExePath ?? string.Empty;
                s[SlotKey(d, "Platform")]      = slot.Platform ?? string.Empty;
                s[SlotKey(d, "AppId")]         = slot.AppId ?? string.Empty;
                s[SlotKey(d, "LaunchUri")]     = slot.LaunchUri ?? string.Empty;
                s[SlotKey(d, "ThumbnailPath")] = slot.ThumbnailPath ?? string.Empty;
                s[SlotKey(d, "DisplayName")]   = slot.DisplayName ?? string.Empty;
                Persist();
            }
            Raise();
        }

        /// <summary>Clear one direction's slot back to empty.</summary>
        public static void ClearSlot(LauncherSlotDirection dir)
        {
            lock (_lock)
            {
                var s = Store();
                // Fields are set to "" instead of removed, and GetSlot reads missing and "" the
                // same.
                foreach (var f in SlotFields) s[SlotKey(dir, f)] = string.Empty;
                Persist();
            }
            Raise();
        }

        /// <summary>True when at least one slot is configured.</summary>
        public static bool HasAnySlotConfigured
        {
            get
            {
                // Each GetSlot call does eight locked lookups; this is done per direction until
                // the first configured slot.
                foreach (LauncherSlotDirection d in Enum.GetValues(typeof(LauncherSlotDirection)))
                    if (GetSlot(d).IsConfigured) return true;
                return false;
            }
        }
    }
}
