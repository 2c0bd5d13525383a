using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// GS Gaming Focus preferences — persisted in the encrypted document "FQ3ND.sysdat"
    /// in the data folder.
    /// Global toggles, the optional custom-app list ( ;-separated),
    /// and the per-game red/green overrides "GsFocus.Override.{gameId}.{processName}" with
    /// values "on" | "off" (absent key or any other value = follow the global per-app choice).
    /// </summary>
    public static class GsFocusPreferences
    {
        private const string KeyEnabled      = "GsFocus.Enabled";
        private const string KeyFreezeApps   = "GsFocus.FreezeApps";
        private const string KeyPowerPlan    = "GsFocus.PowerPlan";
        private const string KeyMuteToasts   = "GsFocus.MuteToasts";
        private const string KeyDisableGameDvr = "GsFocus.DisableGameDvr";
        private const string KeyCloseBrowsers  = "GsFocus.CloseBrowsers";
        private const string KeyCustomApps   = "GsFocus.CustomApps";
        private const char   CustomAppsSeparator = ';';

        // Persisted state lives in the encrypted document "FQ3ND.sysdat".
        // The whole document is cached in memory and each Set* rewrites the
        // encrypted blob, so reads stay cheap.
        private static readonly object _lock = new();
        private const string FileName = "FQ3ND.sysdat";
        private static Dictionary<string, string>? _cache;

        private static string FilePath
            => Path.Combine(SettingsService.GetDataFolderPath(), FileName);

        /// <summary>Raised after any preference setter mutation.</summary>
        public static event System.Action? Changed;

        private static void Raise() => Changed?.Invoke();

        private static Dictionary<string, string> Store()
        {
            lock (_lock)
            {
                // Every lookup comes back here, so after the first call the file is never reread;
                // outside changes to the file are not seen until restart.
                if (_cache != null) return _cache;
                try
                {
                    // A missing file, a failed decrypt or bad JSON all end in an empty dictionary,
                    // so every getter falls back to its default.
                    if (File.Exists(FilePath))
                    {
                        var enc = File.ReadAllText(FilePath);
                        var json = EncryptionService.DecryptString(enc);
                        if (!string.IsNullOrEmpty(json))
                            _cache = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                    }
                }
                catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException)
                {
                    // The file is there but could not be read right now: hand back a temporary
                    // dictionary and leave the cache unset, so nothing is written over the file
                    // and the next access reads it again.
                    _cache = null;
                    return new Dictionary<string, string>(System.StringComparer.Ordinal);
                }
                catch { _cache = null; }
                // The deserialized dictionary uses the default comparer, and the fresh one is
                // built with Ordinal, so keys are case-sensitive on both paths.
                if (_cache == null)
                    _cache = new Dictionary<string, string>(System.StringComparer.Ordinal);
                return _cache;
            }
        }

        /// <summary>
        /// Callers hold _lock while calling this, so the cache cannot change while it is
        /// serialized. Any write error is swallowed, and the in-memory value stays in effect until
        /// restart.
        /// </summary>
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
            // Store() takes the lock itself, so it runs before the lock is taken here; the lock is
            // re-entrant, so the setters can call it while holding it too.
            var s = Store();
            lock (_lock)
            {
                // A stored null reads as the default, the same as a missing key.
                return s.TryGetValue(key, out var v) ? v ?? def : def;
            }
        }
        private static void SetStr(string key, string value)
        {
            lock (_lock)
            {
                var s = Store();
                // Null is stored as empty, so GetStr returns "" and not the default for that key.
                s[key] = value ?? string.Empty;
                Persist();
            }
        }
        private static void RemoveKey(string key)
        {
            lock (_lock)
            {
                var s = Store();
                // Only writes the file when something was removed, so clearing a missing key never
                // touches disk.
                if (s.Remove(key)) Persist();
            }
        }

        private static bool GetBool(string key, bool def)
        {
            // Only "1" or "true" in any case reads as true; any other stored text reads as false,
            // even when the default is true.
            var raw = GetStr(key, def ? "1" : "0");
            return raw == "1" || string.Equals(raw, "true", System.StringComparison.OrdinalIgnoreCase);
        }
        private static void SetBool(string key, bool value) => SetStr(key, value ? "1" : "0");

        /// <summary>Whether GS Gaming Focus applies at all. Default ON.</summary>
        public static bool Enabled
        {
            get => GetBool(KeyEnabled, true);
            set { SetBool(KeyEnabled, value); Raise(); }
        }

        /// <summary>Suspend distracting apps/overlays/store clients while a game runs. Default ON.</summary>
        public static bool FreezeApps
        {
            get => GetBool(KeyFreezeApps, true);
            set { SetBool(KeyFreezeApps, value); Raise(); }
        }

        /// <summary>Switch to the High Performance Windows power plan while a game runs. Default ON.</summary>
        public static bool PowerPlan
        {
            get => GetBool(KeyPowerPlan, true);
            set { SetBool(KeyPowerPlan, value); Raise(); }
        }

        /// <summary>Mute toasts while a game runs. Default ON.</summary>
        public static bool MuteToasts
        {
            get => GetBool(KeyMuteToasts, true);
            set { SetBool(KeyMuteToasts, value); Raise(); }
        }

        /// <summary>Turn off the Game DVR capture pipeline while a game runs. Default OFF.</summary>
        public static bool DisableGameDvr
        {
            get => GetBool(KeyDisableGameDvr, false);
            set { SetBool(KeyDisableGameDvr, value); Raise(); }
        }

        /// <summary>Close browser windows while a game runs. Default OFF — it closes the user's browser session.</summary>
        public static bool CloseBrowsers
        {
            get => GetBool(KeyCloseBrowsers, false);
            set { SetBool(KeyCloseBrowsers, value); Raise(); }
        }

        /// <summary>
        /// One-time migration for existing installs: browser closure now defaults OFF, but
        /// a persisted value would override that default. Removes any persisted
        /// CloseBrowsers value once, gated by a marker key.
        /// </summary>
        public static void HardenDestructiveDefaultsOnce()
        {
            // The check, the removal and the marker are done under one lock, so the reset runs
            // once even with concurrent callers.
            lock (_lock)
            {
                var s = Store();
                // Once the marker is present, a CloseBrowsers value the user sets later is kept.
                if (s.ContainsKey(KeyCloseBrowsersResetV1)) return;
                s.Remove(KeyCloseBrowsers);
                s[KeyCloseBrowsersResetV1] = "1";
                Persist();
            }
        }
        private const string KeyCloseBrowsersResetV1 = "GsFocus.CloseBrowsersResetV1";

        // ---------- Per-app global defaults ----------

        private static string AppKey(string processName) => "GsFocus.App." + processName + ".Enabled";

        /// <summary>Global ON/OFF of a built-in catalog entry or a custom app; <paramref name="defaultOn"/> applies when nothing is stored.</summary>
        public static bool IsAppEnabled(string processName, bool defaultOn)
        {
            // A blank name is always disabled, whatever defaultOn says.
            if (string.IsNullOrWhiteSpace(processName)) return false;
            return GetBool(AppKey(processName), defaultOn);
        }

        /// <summary>Persist the global ON/OFF choice for a process.</summary>
        public static void SetAppEnabled(string processName, bool enabled)
        {
            if (string.IsNullOrWhiteSpace(processName)) return;
            SetBool(AppKey(processName), enabled);
            Raise();
        }

        /// <summary>Remove a stored choice so the catalog default applies again.</summary>
        public static void ClearAppChoice(string processName)
        {
            if (string.IsNullOrWhiteSpace(processName)) return;
            RemoveKey(AppKey(processName));
            Raise();
        }

        /// <summary>The custom-app process list (trimmed, no dupes).</summary>
        public static string[] CustomApps
        {
            get
            {
                var raw = GetStr(KeyCustomApps, string.Empty);
                return string.IsNullOrWhiteSpace(raw)
                    ? System.Array.Empty<string>()
                    : raw.Split(CustomAppsSeparator,
                        System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            }
            set
            {
                // Removes the separator from each name so one name cannot split into two on read.
                // Example: " a;b " becomes "ab".
                var clean = (value ?? System.Array.Empty<string>())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s => s.Trim().Replace(CustomAppsSeparator.ToString(), string.Empty))
                    .Where(s => s.Length > 0)
                    .Distinct(System.StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                SetStr(KeyCustomApps, string.Join(CustomAppsSeparator, clean));
                Raise();
            }
        }

        /// <summary>Append a process name to the custom list (no-op if already present).</summary>
        public static void AddCustomApp(string processName)
        {
            if (string.IsNullOrWhiteSpace(processName)) return;
            var current = CustomApps.ToList();
            // Matched without regard to case, so "Foo.exe" is not added when "foo.exe" is present.
            if (current.Any(s => string.Equals(s, processName.Trim(), System.StringComparison.OrdinalIgnoreCase))) return;
            current.Add(processName.Trim());
            CustomApps = current.ToArray();
        }

        /// <summary>Remove a process name from the custom list.</summary>
        public static void RemoveCustomApp(string processName)
        {
            if (string.IsNullOrWhiteSpace(processName)) return;
            var current = CustomApps
                .Where(s => !string.Equals(s, processName.Trim(), System.StringComparison.OrdinalIgnoreCase))
                .ToArray();
            CustomApps = current;
        }

        // ---------- Per-game red/green overrides ("on" | "off" | absent) ----------

        private static string OverrideKey(string gameId, string processName)
            => "GsFocus.Override." + gameId + "." + processName;

        /// <summary>Raw per-game override: "on", "off" or string.Empty (none).</summary>
        public static string GetOverride(string gameId, string processName)
        {
            if (string.IsNullOrWhiteSpace(gameId) || string.IsNullOrWhiteSpace(processName)) return string.Empty;
            return GetStr(OverrideKey(gameId, processName), string.Empty);
        }

        /// <summary>Persist a per-game override ("on" | "off"); any other value clears it.</summary>
        public static void SetOverride(string gameId, string processName, string value)
        {
            if (string.IsNullOrWhiteSpace(gameId) || string.IsNullOrWhiteSpace(processName)) return;
            // Only the exact lower-case "on" and "off" are stored; "ON" or anything else clears
            // the override.
            if (value == OverrideOn || value == OverrideOff)
                SetStr(OverrideKey(gameId, processName), value);
            else
                RemoveKey(OverrideKey(gameId, processName));
            Raise();
        }

        /// <summary>Remove a per-game override so the global per-app choice applies again.</summary>
        public static void ClearOverride(string gameId, string processName)
        {
            if (string.IsNullOrWhiteSpace(gameId) || string.IsNullOrWhiteSpace(processName)) return;
            RemoveKey(OverrideKey(gameId, processName));
            Raise();
        }

        public const string OverrideOn  = "on";
        public const string OverrideOff = "off";

        /// <summary>Resolved ON/OFF for a game + process: per-game override wins, otherwise the global per-app choice.</summary>
        public static bool IsAppEnabledForGame(string gameId, string processName, bool defaultOn)
        {
            // A blank game id gives "" here, so the call falls through to the global choice.
            var ov = GetOverride(gameId, processName);
            if (ov == OverrideOn) return true;
            if (ov == OverrideOff) return false;
            return IsAppEnabled(processName, defaultOn);
        }

        // ---------- Frozen-PID record (same document) ----------
        // Format: a single string value of "pid|processName" pairs joined by ';'.

        private const string KeyFrozenPids = "GsFocus.FrozenPids";
        private const char   FrozenRecordSeparator = ';';
        private const char   FrozenFieldSeparator  = '|';

        /// <summary>Record one frozen (pid, processName) pair (duplicate entries ignored).</summary>
        public static void RecordFrozen(int pid, string processName)
        {
            if (pid <= 0 || string.IsNullOrWhiteSpace(processName)) return;
            // Example: pid 1234 and "Steam|x;" are stored as "1234|Steamx". Both separators are
            // removed so the record can be split again.
            var entry = pid.ToString(CultureInfo.InvariantCulture) + FrozenFieldSeparator
                      + processName.Trim().Replace(FrozenRecordSeparator.ToString(), string.Empty)
                                          .Replace(FrozenFieldSeparator.ToString(),  string.Empty);
            lock (_lock)
            {
                var s = Store();
                var raw = s.TryGetValue(KeyFrozenPids, out var v) ? v ?? string.Empty : string.Empty;
                // Reads the raw value under the same lock as the write, so two concurrent records
                // cannot lose each other's entry.
                var entries = raw.Split(FrozenRecordSeparator, System.StringSplitOptions.RemoveEmptyEntries).ToList();
                if (!entries.Contains(entry, System.StringComparer.OrdinalIgnoreCase))
                    entries.Add(entry);
                s[KeyFrozenPids] = string.Join(FrozenRecordSeparator, entries);
                Persist();
            }
        }

        /// <summary>Read the record as (pid, processName) pairs; malformed or non-positive-pid entries dropped.</summary>
        public static (int Pid, string ProcessName)[] ReadFrozenRecord()
        {
            var raw = GetStr(KeyFrozenPids, string.Empty);
            if (string.IsNullOrWhiteSpace(raw)) return System.Array.Empty<(int, string)>();
            var result = new List<(int Pid, string ProcessName)>();
            foreach (var entry in raw.Split(FrozenRecordSeparator,
                                            System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
            {
                var parts = entry.Split(FrozenFieldSeparator);
                // Removing separators on write should keep every entry at two fields, but any
                // other shape is skipped and not thrown.
                if (parts.Length != 2) continue;
                if (!int.TryParse(parts[0], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var pid)) continue;
                if (pid <= 0 || string.IsNullOrWhiteSpace(parts[1])) continue;
                result.Add((pid, parts[1]));
            }
            return result.ToArray();
        }

        /// <summary>Delete the whole record.</summary>
        public static void ClearFrozenRecord() => RemoveKey(KeyFrozenPids);
    }
}
