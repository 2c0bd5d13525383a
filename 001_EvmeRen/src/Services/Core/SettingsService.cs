using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using EvmeRen.Models;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Net.Http;


namespace EvmeRen.Services.Core
{
    public static class SettingsService
    {
        /// <summary>User whose per-user store is currently active. Null = no account logged in.</summary>
        private static long? _currentAccountUserId;

        // ---------- account-resolution latch ----------------------------------------------------
        // Completed once the active account identity is known, either by SetCurrentAccount with a
        // logged-in user or by ResolveToGlobalRootIfUnresolved when no account is active, so that
        // per-user settings reads can wait until the active user folder is final.
        private static readonly TaskCompletionSource<bool> _accountResolved =
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>Completes once the current account identity (logged-in or not) has been resolved —
        /// i.e. the active per-user store is final.</summary>
        public static Task AccountResolvedTask => _accountResolved.Task;

        /// <summary>
        /// Returns the global (account-independent) data folder: <appbase>/Data. Holds the
        /// per-account folders (Users/{hash}/).
        /// </summary>
        public static string GetGlobalDataFolderPath()
        {
            // If Data cannot be created, the application base folder is returned instead, so
            // callers always get a non-null path.
            try
            {
                string appDirectory = AppDomain.CurrentDomain.BaseDirectory;
                string dataFolderPath = Path.Combine(appDirectory, "Data");
                if (!Directory.Exists(dataFolderPath))
                {
                    Directory.CreateDirectory(dataFolderPath);
                }
                return dataFolderPath;
            }
            catch (Exception)
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        /// <summary>The user ID of the current account whose per-user store is active, or null.</summary>
        public static long? GetCurrentAccountUserId() => _currentAccountUserId;

        /// <summary>
        /// Switch the service's notion of "current account" so subsequent reads/writes land in the
        /// per-user folder. Caller is responsible for copying any root-level data first.
        /// </summary>
        public static void SetCurrentAccount(long? userId)
        {
            // The id is stored before the caches are invalidated, so any reload triggered
            // afterwards resolves paths against the new account folder. A null id only clears the
            // id: caches are not dropped here and the latch is not completed.
            _currentAccountUserId = userId;
            if (userId.HasValue)
            {
                // Best-effort: reserve this user's folder and invalidate any stale cache.
                try { string p = Path.Combine(GetGlobalDataFolderPath(), "Users", GetAccountFolderCode(userId.Value)); if (!Directory.Exists(p)) Directory.CreateDirectory(p); } catch { }
                try { InvalidateAllPerUserCaches(); } catch { }
                // Account identity is now final — release the launch splash's first-paint settings gate.
                _accountResolved.TrySetResult(true);
            }
        }

        /// <summary>
        /// When no account is active, records that the account identity is final (no account) so
        /// waiters stop waiting and per-user settings reads run against the global root.
        /// </summary>
        public static void ResolveToGlobalRootIfUnresolved()
        {
            // Once an account is set, only SetCurrentAccount completes the latch, and this call
            // leaves it alone.
            if (_currentAccountUserId.HasValue) return;
            _accountResolved.TrySetResult(true);
        }

        /// <summary>Deterministic, opaque (non-reversible from outside) folder code derived from a user id.</summary>
        public static string GetAccountFolderCode(long userId)
        {
            // The invariant culture keeps the same id mapping to the same folder whatever the
            // machine's locale. For example, user id 42 always hashes the text "GSUSER:42".
            string raw = $"GSUSER:{userId.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            byte[] hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw));
            string hex = Convert.ToHexString(hash);
            // This keeps the first 16 hex characters (64 bits) of the SHA-256 digest.
            // Convert.ToHexString already emits uppercase, so the folder code is always 16
            // uppercase hex characters, and the same user id always gets the same folder.
            return hex.Substring(0, 16).ToUpperInvariant();
        }

        /// <summary>
        /// Returns the active per-user data folder (Data/Users/{code}/), or the global Data
        /// folder when no account is logged in.
        /// </summary>
        public static string GetPerUserDataFolderPath()
        {
            // With no logged-in account, per-user data lives directly in the global Data folder.
            if (!_currentAccountUserId.HasValue)
            {
                return GetGlobalDataFolderPath();
            }
            try
            {
                string perUser = Path.Combine(GetGlobalDataFolderPath(), "Users", GetAccountFolderCode(_currentAccountUserId.Value));
                if (!Directory.Exists(perUser))
                {
                    Directory.CreateDirectory(perUser);
                }
                return perUser;
            }
            catch (Exception)
            {
                // If the per-user folder cannot be created, reads and writes land in the global
                // folder instead of failing.
                return GetGlobalDataFolderPath();
            }
        }

        /// <summary>
        /// The path is recomputed on every access, so it follows the current account folder after
        /// SetCurrentAccount.
        /// </summary>
        private static string SettingsFilePath => Path.Combine(GetDataFolderPath(), "QK3VN.sysdat");

        // ── Per-feature settings stores (see IsolatedSettingsStore) ──
        // Each store is a dedicated, separately-encrypted file holding only its own feature's keys,
        // so a malformed write can corrupt that feature's file alone instead of the whole monolithic
        // QK3VN.sysdat. Keys not assigned to any store stay in the monolithic file.

        /// <summary>Library view prefs — file LB3XM.sysdat.</summary>
        private static readonly EvmeRen.Helpers.IsolatedSettingsStore _libraryViewStore =
            new EvmeRen.Helpers.IsolatedSettingsStore("LB3XM.sysdat", new[]
            {
                "DisplayMode", "CareerPlatformsViewMode", "HistoryDisplayMode", "GamesFilter", "HistoryFilter"
            });

        /// <summary>Per-platform id bank — file PL9KT.sysdat.</summary>
        private static readonly EvmeRen.Helpers.IsolatedSettingsStore _platformIdStore =
            new EvmeRen.Helpers.IsolatedSettingsStore("PL9KT.sysdat", new[]
            {
                "SteamAccountId", "GogUserId", "XboxXuid", "XboxGamertag",
                "SteamLibraries", "TotalInstalledSteamGames", "TotalNotInstalledSteamGames"
            });

        /// <summary>Global preferences — file GN4WP.sysdat.</summary>
        private static readonly EvmeRen.Helpers.IsolatedSettingsStore _generalStore =
            new EvmeRen.Helpers.IsolatedSettingsStore("GN4WP.sysdat", new[]
            {
                "SkipExitConfirmation", "DefaultWindow", "Timezone", "NavbarButtonStyle"
            });

        /// <summary>Scan directories — file DR7XK.sysdat.</summary>
        private static readonly EvmeRen.Helpers.IsolatedSettingsStore _directoriesStore =
            new EvmeRen.Helpers.IsolatedSettingsStore("DR7XK.sysdat", new[]
            {
                "Directories"
            });

        /// <summary>After Action Report toggles — file AR9TC.sysdat. Hot-path: read per game session.</summary>
        private static readonly EvmeRen.Helpers.IsolatedSettingsStore _afterActionStore =
            new EvmeRen.Helpers.IsolatedSettingsStore("AR9TC.sysdat", new[]
            {
                "ShowAfterActionReport", "ShowAfterActionChip"
            });

        /// <summary>
        /// Reset the per-feature (per-account) stores to their defaults in memory, persisting the
        /// defaults to disk. Called on logout without switching the account root, so the previous
        /// account's values do not stay resident and leak into the next account.
        /// </summary>
        public static void ResetPerFeatureStoresToDefault()
        {
            // Directories are not reset here. InvalidateAllPerUserCaches, by contrast, covers
            // _directoriesStore.
            _libraryViewStore.ResetToDefaults();
            _platformIdStore.ResetToDefaults();
            _generalStore.ResetToDefaults();
            _afterActionStore.ResetToDefaults();
            // Drop the do-not-override latches so the next account's first play gets its saved mode.
            ClearAfterActionLatches();
        }

        /// <summary>
        /// Drop every in-memory cache that holds the active account's state (per-feature setting
        /// stores, the settings-dict cache, the After Action latches) so the next read reloads from
        /// the current account folder. Called from SetCurrentAccount on account transitions.
        /// </summary>
        internal static void InvalidateAllPerUserCaches()
        {
            // The order is not significant, but every per-account cache must be listed here. A
            // store left out would keep serving the previous account's values after a switch.
            InvalidateSettingsCache();
            _libraryViewStore.InvalidateCache();
            _platformIdStore.InvalidateCache();
            _generalStore.InvalidateCache();
            _directoriesStore.InvalidateCache();
            _afterActionStore.InvalidateCache();
            ClearAfterActionLatches();
        }

        // ── Settings-dict cache: holds whatever ParseSettingsFromDisk last returned, so repeat
        // callers don't re-read + re-decrypt. ──
        private static Dictionary<string, object?>? _settingsCache;
        private static DateTime _settingsCacheStampUtc = DateTime.MinValue;
        private static long _settingsCacheLength = -1;
        private static readonly object _settingsCacheLock = new object();
        private static readonly object _settingsWriteLock = new object();

        /// <summary>
        /// Clears the parsed settings-dict cache so the next LoadSettings/GetSetting call
        /// re-parses from disk. Lightweight counterpart to InvalidateAllPerUserCaches(), which
        /// fans out to every per-feature store too.
        /// </summary>
        private static void InvalidateSettingsCache()
        {
            lock (_settingsCacheLock)
            {
                _settingsCache = null;
                _settingsCacheLength = -1;
            }
        }

        /// <summary>
        /// This clears only the monolithic settings cache; the per-feature stores are not affected.
        /// </summary>
        public static void InvalidateCache() => InvalidateSettingsCache();

        /// <summary>
        /// Returns a snapshot copy of the settings dictionary. Parsing happens at most once per
        /// file modification; subsequent callers get the cached Dictionary. Callers that want
        /// to read+write can pair this with SetSetting() or SaveSettings() as before.
        /// </summary>
        public static Dictionary<string, object?> LoadSettings()
        {
            lock (_settingsCacheLock)
            {
                DateTime mtime = DateTime.MinValue;
                long length = -1;
                try
                {
                    if (File.Exists(SettingsFilePath))
                    {
                        var fi = new FileInfo(SettingsFilePath);
                        mtime = fi.LastWriteTimeUtc;
                        length = fi.Length;
                    }
                }
                catch { }

                // Both modification time and length must match for the cache to be reused. A
                // missing file reads as MinValue/-1, so a file that appears later, or that changes
                // size within the same timestamp tick, forces a reparse.
                if (_settingsCache == null || mtime != _settingsCacheStampUtc || length != _settingsCacheLength)
                {
                    _settingsCache = ParseSettingsFromDisk();
                    _settingsCacheStampUtc = mtime;
                    _settingsCacheLength = length;
                }
                // Return a copy so callers that mutate don't poison the cache.
                return new Dictionary<string, object?>(_settingsCache!);
            }
        }

        private static Dictionary<string, object?> ParseSettingsFromDisk()
        {
            var settingsDict = new Dictionary<string, object?>();
            try
            {
                if (File.Exists(SettingsFilePath))
                {
                    // Primary, then the auto-created .bak, so a settings rewrite that hit an
                    // I/O hiccup does not drop every key at once.
                    string? resolved = EvmeRen.Services.Core.SecureFileService.ReadDecryptedWithBackup(SettingsFilePath);
                    if (resolved != null)
                    {
                        using (JsonDocument doc = JsonDocument.Parse(resolved))
                        {
                            foreach (var property in doc.RootElement.EnumerateObject())
                            {
                                // Value mapping: strings stay strings, arrays become List<string>,
                                // booleans stay bool, every number becomes double, nested objects
                                // are kept as their raw JSON text, and null stays null. GetSetting
                                // relies on these exact types.
                                if (property.Value.ValueKind == JsonValueKind.String)
                                    settingsDict[property.Name] = property.Value.GetString() ?? "";
                                else if (property.Value.ValueKind == JsonValueKind.Array)
                                {
                                    var list = new List<string>();
                                    foreach (var item in property.Value.EnumerateArray())
                                    {
                                        // Array items are read with GetString. An item that is not
                                        // a JSON string throws here, and the outer catch then
                                        // returns whatever was parsed so far.
                                        list.Add(item.GetString() ?? "");
                                    }
                                    settingsDict[property.Name] = list;
                                }
                                else if (property.Value.ValueKind == JsonValueKind.True) settingsDict[property.Name] = true;
                                else if (property.Value.ValueKind == JsonValueKind.False) settingsDict[property.Name] = false;
                                else if (property.Value.ValueKind == JsonValueKind.Number) settingsDict[property.Name] = property.Value.GetDouble();
                                else if (property.Value.ValueKind == JsonValueKind.Object)
                                    settingsDict[property.Name] = property.Value.GetRawText();
                                else if (property.Value.ValueKind == JsonValueKind.Null) settingsDict[property.Name] = null;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return settingsDict;
        }

        /// <summary>
        /// The save merges rather than replaces. Keys already in the file survive unless
        /// settingsDict carries the same key, and passing a key with a null value writes JSON null
        /// instead of removing it. Keys are never deleted here.
        /// </summary>
        public static void SaveSettings(Dictionary<string, object?> settingsDict)
        {
            // Read-modify-write below must not interleave with another writer, or
            // one save's merge loses the other's keys.
            lock (_settingsWriteLock)
            {
            try
            {
                // Use the shared indented options so we do not allocate a fresh JsonSerializerOptions
                // per call.
                var writeOptions = EvmeRen.Helpers.JsonOptionsProvider.Indented;

                string jsonString;
                string encryptedJson;
                if (File.Exists(SettingsFilePath))
                {
                    // The primary is decrypted directly instead of through
                    // ReadDecryptedWithBackup, so the backup is only consulted when the primary
                    // fails to decrypt.
                    string existingEncrypted = File.ReadAllText(SettingsFilePath);
                    string? existingJson = EvmeRen.Services.Security.EncryptionService.DecryptString(existingEncrypted);
                    // Primary undecryptable → fall back to the auto-created .bak.
                    if (existingJson == null)
                    {
                        string bakPath = SettingsFilePath + ".bak";
                        if (File.Exists(bakPath))
                        {
                            try { existingJson = EvmeRen.Services.Security.EncryptionService.DecryptString(File.ReadAllText(bakPath)); }
                            catch { existingJson = null; }
                        }
                    }
                    if (existingJson != null)
                    {
                        // Merge: preserve keys that were already in the file that the in-memory
                        // settingsDict doesn't carry.
                        using (JsonDocument doc = JsonDocument.Parse(existingJson))
                        {
                            var root = doc.RootElement;
                            var merged = new Dictionary<string, object?>();
                            foreach (var property in root.EnumerateObject())
                            {
                                // Keep raw JsonElement to preserve nested objects/arrays.
                                merged[property.Name] = property.Value.Clone();
                            }
                            foreach (var kvp in settingsDict)
                            {
                                // Incoming values win over on-disk values for the same key.
                                merged[kvp.Key] = kvp.Value;
                            }
                            jsonString = JsonSerializer.Serialize(merged, writeOptions);
                        }
                    }
                    else
                    {
                        // File present but neither it nor its .bak decrypted: abort the save and
                        // leave the primary on disk (with a .corrupt.bak copy) instead of
                        // overwriting every other setting in the file.
                        try
                        {
                            File.Copy(SettingsFilePath, SettingsFilePath + ".corrupt.bak", overwrite: true);
                        }
                        catch { /* best effort */ }

                        try
                        {
                            EvmeRen.Helpers.CrashLogger.Breadcrumb($"SettingsService.SaveSettings ABORTED: settings file present but undecryptable (and no readable .bak); preserved original as .corrupt.bak, skipped write to avoid wiping all settings.");
                        }
                        catch { /* logging must never throw */ }
                        // Returning here leaves the cache untouched. The failure shows only as a
                        // breadcrumb, because SaveSettings never throws to the caller.
                        return;
                    }
                }
                else
                {
                    // First-ever write — no existing file, so there's nothing to merge with.
                    // Seed defaults for keys that are expected to hold a value.
                    var defaults = new Dictionary<string, object?>(settingsDict);
                    // These defaults are seeded only on the very first write. Later saves never
                    // re-add them, so a key removed from the file by other means stays absent.
                    if (!defaults.ContainsKey("SkipExitConfirmation")) defaults["SkipExitConfirmation"] = false;
                    if (!defaults.ContainsKey("ShowSystemTrayIcon")) defaults["ShowSystemTrayIcon"] = true;
                    if (!defaults.ContainsKey("LaunchWithWindows")) defaults["LaunchWithWindows"] = true;
                    if (!defaults.ContainsKey("MinimizeToTaskiconOnClose")) defaults["MinimizeToTaskiconOnClose"] = false;
                    if (!defaults.ContainsKey("MinimizeToTaskicon")) defaults["MinimizeToTaskicon"] = false;
                    if (!defaults.ContainsKey("UseAppBackground")) defaults["UseAppBackground"] = false;
                    if (!defaults.ContainsKey("UseSolidColor")) defaults["UseSolidColor"] = true;
                    jsonString = JsonSerializer.Serialize(defaults, writeOptions);
                }

                // Encryption runs once on the final merged JSON. A throw from here on is caught
                // below and leaves the existing file as it was.
                encryptedJson = EvmeRen.Services.Security.EncryptionService.EncryptString(jsonString);

                // Atomic write: a crash or power loss mid-write must never leave the settings
                // file empty or truncated.
                EvmeRen.Services.Core.SecureFileService.AtomicWriteAllText(SettingsFilePath, encryptedJson);

                // Invalidate so next LoadSettings picks up the new content.
                InvalidateSettingsCache();
            }
            catch (Exception ex)
            {
                // All failures are swallowed after logging, so callers cannot tell a skipped save
                // from a successful one.
                try { EvmeRen.Helpers.CrashLogger.Breadcrumb($"SettingsService.SaveSettings FAILED: {ex}"); } catch { }
            }
            }
        }

        /// <summary>
        /// Numbers come back from disk as double, so for example GetSetting&lt;int&gt; on a stored
        /// 5 returns defaultValue. Only string, bool and List&lt;string&gt; have explicit
        /// conversions.
        /// </summary>
        public static T GetSetting<T>(string key, T defaultValue = default)
        {
            var settings = LoadSettings();
            if (settings.TryGetValue(key, out var val))
            {
                // Direct type match first — no serialization round-trip needed.
                if (val is T direct) return direct;
                // Handle type mismatches gracefully
                if (typeof(T) == typeof(string) && val != null) return (T)(object)val.ToString()!;
                if (typeof(T) == typeof(bool) && val is bool b) return (T)(object)b;
                if (typeof(T) == typeof(List<string>) && val is List<string> list) return (T)(object)list;
            }
            return defaultValue;
        }

        public static void SetSetting(string key, object value)
        {
            // A single-key save still does the full read-decrypt-merge-encrypt-write cycle,
            // because SaveSettings merges into the existing file.
            SaveSettings(new Dictionary<string, object?> { { key, value } });
        }

        public static List<string> GetDirectories()
        {
            return _directoriesStore.Get<List<string>>("Directories", new List<string>()) ?? new List<string>();
        }

        public static void SetDirectories(List<string> directories)
        {
            _directoriesStore.Set("Directories", directories ?? new List<string>());
        }

        // Lock-free read caches for the After Action Report / chip toggles. Values:
        // 0 = unknown → read the store, 1 = true, 2 = false. The setters below update these
        // together with the store, and every account transition clears them through
        // InvalidateAllPerUserCaches() → ClearAfterActionLatches().
        private static int _aarReportLatch;
        private static int _aarChipLatch;

        /// <summary>
        /// Resetting to 0 rather than to a value forces the next read back to the current account's
        /// store.
        /// </summary>
        private static void ClearAfterActionLatches()
        {
            Volatile.Write(ref _aarReportLatch, 0);
            Volatile.Write(ref _aarChipLatch, 0);
        }

        public static bool GetShowAfterActionReport()
        {
            int l = Volatile.Read(ref _aarReportLatch);
            if (l != 0) return l == 1;
            // On a cache miss the store value is returned but the latch stays 0, so every read
            // goes to the store until a setter runs.
            return _afterActionStore.Get("ShowAfterActionReport", defaultValue: true);
        }

        public static void SetShowAfterActionReport(bool value)
        {
            // The latch is set before the store write, so a concurrent reader sees the new value
            // immediately, even while the file write is still in progress.
            Volatile.Write(ref _aarReportLatch, value ? 1 : 2);
            _afterActionStore.Set("ShowAfterActionReport", value);
        }

        public static bool GetShowAfterActionChip()
        {
            int l = Volatile.Read(ref _aarChipLatch);
            if (l != 0) return l == 1;
            return _afterActionStore.Get("ShowAfterActionChip", defaultValue: true);
        }

        public static void SetShowAfterActionChip(bool value)
        {
            Volatile.Write(ref _aarChipLatch, value ? 1 : 2);
            _afterActionStore.Set("ShowAfterActionChip", value);
        }

        public static bool GetSkipExitConfirmation()
        {
            return _generalStore.Get("SkipExitConfirmation", defaultValue: false);
        }

        public static void SetSkipExitConfirmation(bool value)
        {
            _generalStore.Set("SkipExitConfirmation", value);
        }

        // The Pulse reader's Dark/Light preference, persisted on each toggle.
        public static bool GetPulseReaderDarkMode()
        {
            return _generalStore.Get("PulseReaderDarkMode", defaultValue: false);
        }

        public static void SetPulseReaderDarkMode(bool value)
        {
            _generalStore.Set("PulseReaderDarkMode", value);
        }

        // Light/dark for the Pulse page itself, shared through this one store.
        public static bool GetPulsePageLightMode()
        {
            return _generalStore.Get("PulsePageLightMode", defaultValue: false);
        }

        public static void SetPulsePageLightMode(bool value)
        {
            _generalStore.Set("PulsePageLightMode", value);
        }

        // Opt-in notifications for free games and big price cuts.
        public static bool GetPulseNotifyFreeGames()
        {
            return _generalStore.Get("PulseNotifyFreeGames", defaultValue: false);
        }

        public static void SetPulseNotifyFreeGames(bool value)
        {
            _generalStore.Set("PulseNotifyFreeGames", value);
        }

        public static bool GetPulseNotifyDeals()
        {
            return _generalStore.Get("PulseNotifyDeals", defaultValue: false);
        }

        public static void SetPulseNotifyDeals(bool value)
        {
            _generalStore.Set("PulseNotifyDeals", value);
        }

        // Keys of deals already notified.
        public static string GetPulseSeenDealKeys()
        {
            return _generalStore.Get("PulseSeenDealKeys", defaultValue: string.Empty) ?? string.Empty;
        }

        // Group Library + CareerPlatforms by exact title (fold the same game across stores). Default true.
        public static bool GetGroupLibraryByTitle()
        {
            return _generalStore.Get("GroupLibraryByTitle", defaultValue: true);
        }

        public static void SetGroupLibraryByTitle(bool value)
        {
            _generalStore.Set("GroupLibraryByTitle", value);
        }

        public static string GetDefaultWindow()
        {
            // When nothing is stored, the default window is "HOME".
            return _generalStore.Get<string>("DefaultWindow", "HOME");
        }

        public static void SetDefaultWindow(string value)
        {
            _generalStore.Set("DefaultWindow", value);
        }

        // One-shot guard: once the default window was switched automatically, it is not switched again.
        public static bool GetDefaultWindowAutoSwitched()
        {
            return _generalStore.Get("DefaultWindowAutoSwitched", defaultValue: false);
        }

        public static void SetDefaultWindowAutoSwitched(bool value)
        {
            _generalStore.Set("DefaultWindowAutoSwitched", value);
        }

        // Optional first-run guided tour; once completed it is not presented again.
        public static bool GetOnboardingCompleted()
        {
            return _generalStore.Get("OnboardingCompleted", defaultValue: false);
        }

        public static void SetOnboardingCompleted(bool value)
        {
            _generalStore.Set("OnboardingCompleted", value);
        }

        // True once this device has adopted its auto account.
        public static bool GetDeviceAccountInitialized()
        {
            return _generalStore.Get("DeviceAccountInitialized", defaultValue: false);
        }

        public static void SetDeviceAccountInitialized(bool value)
        {
            _generalStore.Set("DeviceAccountInitialized", value);
        }

        // Flags for the Pro tier's first-home forwarding: the settled baseline and the pending transition.
        public static bool GetProBaselineSettled()
        {
            return _generalStore.Get("ProBaselineSettled", defaultValue: false);
        }

        public static void SetProBaselineSettled(bool value)
        {
            _generalStore.Set("ProBaselineSettled", value);
        }

        public static bool GetProCelebrationBaselinePending()
        {
            return _generalStore.Get("ProCelebrationBaselinePending", defaultValue: false);
        }

        public static void SetProCelebrationBaselinePending(bool value)
        {
            _generalStore.Set("ProCelebrationBaselinePending", value);
        }

        // Set once any logged-in device sees the account's server slot holding games.
        public static bool GetAccountHasServerGames()
        {
            return _generalStore.Get("AccountHasServerGames", defaultValue: false);
        }

        public static void SetAccountHasServerGames(bool value)
        {
            _generalStore.Set("AccountHasServerGames", value);
        }

        // One-time guard for the account sync info notice.
        public static bool GetAccountSyncNoticeSeen()
        {
            return _generalStore.Get("AccountSyncNoticeSeen", defaultValue: false);
        }

        public static void SetAccountSyncNoticeSeen(bool value)
        {
            _generalStore.Set("AccountSyncNoticeSeen", value);
        }

        // One-time guard for the notice shown after a machine is linked to an account.
        public static bool GetLinkBenefitsSeen()
        {
            return _generalStore.Get("LinkBenefitsSeen", defaultValue: false);
        }

        public static void SetLinkBenefitsSeen(bool value)
        {
            _generalStore.Set("LinkBenefitsSeen", value);
        }


        public static string GetTimezone()
        {
            // The default is read from the machine's local zone on each call, so it follows a
            // change to the system time zone until a value is saved.
            return _generalStore.Get("Timezone", TimeZoneInfo.Local.Id);
        }

        public static void SetTimezone(string value)
        {
            _generalStore.Set("Timezone", value);
        }

        public static string GetNavbarButtonStyle()
        {
            return _generalStore.Get("NavbarButtonStyle", "Blue")!;
        }

        public static void SetNavbarButtonStyle(string value)
        {
            _generalStore.Set("NavbarButtonStyle", value);
        }

        public static string? GetNavTabOrder()
        {
            return _generalStore.Get<string?>("NavTabOrder", null);
        }

        public static void SetNavTabOrder(string value)
        {
            _generalStore.Set("NavTabOrder", value);
        }

        public static int GetNavOrderDefaultVersion()
        {
            var v = _generalStore.Get<string>("NavOrderDefaultVersion", "0");
            // The version is stored as an invariant-culture string. A missing or non-numeric value
            // reads as 0.
            return int.TryParse(v, out var n) ? n : 0;
        }

        public static void SetNavOrderDefaultVersion(int value)
        {
            _generalStore.Set("NavOrderDefaultVersion", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // The selected theme; Standard is the default.
        public static string GetSelectedTheme()
        {
            return _generalStore.Get<string>("SelectedTheme", "EvmeRenStandard") ?? "EvmeRenStandard";
        }

        public static void SetSelectedTheme(string value)
        {
            _generalStore.Set("SelectedTheme", value);
        }

        /// <summary>Automatic local-game discovery toggle. Default ON. A one-time heal turns it on
        /// once for installs that stored it OFF before.</summary>
        public static bool GetLocalGamesAutoAddEnabled()
        {
            HealLocalGamesAutoAddOnce();
            return _generalStore.Get("LocalGamesAutoAdd", defaultValue: true);
        }

        private static void HealLocalGamesAutoAddOnce()
        {
            try
            {
                // After the healed flag is written, this returns early every time, so a later user
                // choice of OFF made through SetLocalGamesAutoAddEnabled is kept.
                if (_generalStore.Get("LocalGamesAutoAddHealed", defaultValue: false)) return;
                // One batched write so both keys land together.
                _generalStore.SetMany(new[]
                {
                    new KeyValuePair<string, object>("LocalGamesAutoAdd", true),
                    new KeyValuePair<string, object>("LocalGamesAutoAddHealed", true)
                });
            }
            catch { }
        }

        public static void SetLocalGamesAutoAddEnabled(bool enabled)
        {
            _generalStore.Set("LocalGamesAutoAdd", enabled);
        }

        /// <summary>Stores for which the local-install offer already ran (e.g. Steam, Epic, GOG, Valdemex).</summary>
        public static List<string> GetLocalGamesOfferedStores()
            => _generalStore.Get<List<string>>("LocalGamesOfferedStores", new List<string>()) ?? new List<string>();

        /// <summary>True when the store's local-install offer was already recorded; an empty store
        /// name counts as satisfied.</summary>
        public static bool HasOfferedLocalGamesForStore(string store)
        {
            // A blank store name reports true, so callers skip the offer instead of recording an
            // empty entry.
            if (string.IsNullOrWhiteSpace(store)) return true;
            foreach (var s in GetLocalGamesOfferedStores())
                if (string.Equals(s, store, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Records that a store's local offer ran so it is never re-asked.</summary>
        public static void MarkLocalGamesOfferedForStore(string store)
        {
            // Blank names are ignored. A name already present under any casing is not added a
            // second time.
            if (string.IsNullOrWhiteSpace(store)) return;
            var list = GetLocalGamesOfferedStores();
            foreach (var s in list)
                if (string.Equals(s, store, StringComparison.OrdinalIgnoreCase)) return;
            list.Add(store);
            _generalStore.Set("LocalGamesOfferedStores", list);
        }

        /// <summary>Install keys the user answered "No, ignore" for — re-discoveries skip them.</summary>
        public static List<string> GetIgnoredLocalGames()
            => _generalStore.Get<List<string>>("LocalGamesIgnored", new List<string>()) ?? new List<string>();

        public static bool IsLocalGameIgnored(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            foreach (var s in GetIgnoredLocalGames())
                if (string.Equals(s, key, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Persist ignore markers for the given keys (one read and a single write).</summary>
        public static void AddIgnoredLocalGames(IEnumerable<string> keys)
        {
            if (keys == null) return;
            var list = GetIgnoredLocalGames();
            // The case-insensitive set also removes duplicates within the incoming keys
            // themselves. For example, "A" and "a" in one call add only "A".
            var known = new HashSet<string>(list, StringComparer.OrdinalIgnoreCase);
            bool changed = false;
            foreach (var k in keys)
            {
                if (string.IsNullOrWhiteSpace(k)) continue;
                if (known.Add(k)) { list.Add(k); changed = true; }
            }
            // The store is written only when at least one new key was added, so repeated calls
            // with known keys cause no I/O.
            if (changed) _generalStore.Set("LocalGamesIgnored", list);
        }

        /// <summary>Exe keys known NOT to be games, so Play to Add stops re-surfacing them.</summary>
        public static List<string> GetKnownNonGameExes()
            => _generalStore.Get<List<string>>("PlayToAddNotGame", new List<string>()) ?? new List<string>();

        public static bool IsExeKnownNotGame(string gameKey)
        {
            if (string.IsNullOrWhiteSpace(gameKey)) return false;
            foreach (var s in GetKnownNonGameExes())
                if (string.Equals(s, gameKey, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static void MarkExeKnownNotGame(string gameKey)
        {
            if (string.IsNullOrWhiteSpace(gameKey)) return;
            var list = GetKnownNonGameExes();
            foreach (var s in list)
                if (string.Equals(s, gameKey, StringComparison.OrdinalIgnoreCase)) return;
            list.Add(gameKey);
            // Hard cap at 2000 entries; trimming from the front keeps the newest answers.
            if (list.Count > 2000) list.RemoveRange(0, list.Count - 2000);
            _generalStore.Set("PlayToAddNotGame", list);
        }

        /// <summary>Titles the user declined in Play to Add — never re-add those.</summary>
        public static List<string> GetDeclinedPlayGames()
            => _generalStore.Get<List<string>>("PlayToAddDeclined", new List<string>()) ?? new List<string>();

        public static bool IsPlayGameDeclined(string gameKey)
        {
            if (string.IsNullOrWhiteSpace(gameKey)) return false;
            foreach (var s in GetDeclinedPlayGames())
                if (string.Equals(s, gameKey, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static void AddDeclinedPlayGame(string gameKey)
        {
            if (string.IsNullOrWhiteSpace(gameKey)) return;
            var list = GetDeclinedPlayGames();
            foreach (var s in list)
                if (string.Equals(s, gameKey, StringComparison.OrdinalIgnoreCase)) return;
            list.Add(gameKey);
            _generalStore.Set("PlayToAddDeclined", list);
        }

        public static void SaveSteamInstallCounts(string newStatus)
        {
            try
            {
                // Status matching ignores case. Any other status, or a null one (which throws and
                // is caught), changes nothing.
                if (newStatus.Equals("INSTALLED", StringComparison.OrdinalIgnoreCase))
                {
                    // Counts are stored as double. The int cast truncates, and each call adds
                    // exactly one.
                    int installed = (int)_platformIdStore.Get<double>("TotalInstalledSteamGames", 0);
                    installed++;
                    _platformIdStore.Set("TotalInstalledSteamGames", (double)installed);
                }
                else if (newStatus.Equals("NOT INSTALLED", StringComparison.OrdinalIgnoreCase))
                {
                    int notInstalled = (int)_platformIdStore.Get<double>("TotalNotInstalledSteamGames", 0);
                    notInstalled++;
                    _platformIdStore.Set("TotalNotInstalledSteamGames", (double)notInstalled);
                }
            }
            catch (Exception) { }
        }

        public static List<string> GetDirectoriesToScanForGames()
        {
            return GetDirectories();
        }

        public static void SaveDirectoriesToScanForGames(List<string> directories)
        {
            SetDirectories(directories);
        }

        // ---------------------------------------------------------------
        // Platform account IDs — multi-account aware.
        // The legacy single-value getter is preserved. The `…s` getters return the stored list,
        // falling back to the legacy single value when the list is empty.
        // ---------------------------------------------------------------

        public static string GetSteamAccountId()
        {
            return _platformIdStore.Get<string>("SteamAccountId", string.Empty);
        }

        public static void SaveSteamAccountId(string accountId)
        {
            // The single-value key always holds the most recently saved id, while the list keeps
            // every id saved so far.
            _platformIdStore.Set("SteamAccountId", accountId);
            AddSteamAccountId(accountId);
        }

        /// <summary>
        /// All Steam accounts configured for this install, in insertion order. Falls back to the
        /// legacy single ID if the list isn't populated yet.
        /// </summary>
        public static List<string> GetSteamAccountIds()
        {
            // The id list is stored as a JSON array serialized into a single string value, not as
            // a native list.
            var list = ReadIdList("SteamAccountIds");
            if (list.Count == 0)
            {
                string primary = GetSteamAccountId();
                // The fallback to the legacy id is not persisted. It is written to the list only
                // when AddSteamAccountId finds a new id.
                if (!string.IsNullOrWhiteSpace(primary)) list.Add(primary.Trim());
            }
            return list;
        }

        public static void AddSteamAccountId(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId)) return;
            // Building on GetSteamAccountIds means that the first add after an upgrade writes the
            // legacy id first and then the new one, so insertion order is preserved.
            var list = GetSteamAccountIds();
            if (!list.Exists(i => string.Equals(i, accountId.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                list.Add(accountId.Trim());
                WriteIdList("SteamAccountIds", list);
            }
        }

        public static void RemoveSteamAccountId(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId)) return;
            var list = GetSteamAccountIds();
            int before = list.Count;
            // Ids are compared trimmed and without regard to case. If the removed id is still the
            // legacy single value and the list becomes empty, the getter will fall back to it
            // again.
            list.RemoveAll(i => string.Equals(i, accountId.Trim(), StringComparison.OrdinalIgnoreCase));
            if (list.Count != before) WriteIdList("SteamAccountIds", list);
        }

        public static string GetGogUserId()
        {
            return _platformIdStore.Get<string>("GogUserId", string.Empty);
        }

        public static string GetDataFolderPath()
        {
            return GetPerUserDataFolderPath();
        }

        public static void SaveGogUserId(string userId)
        {
            _platformIdStore.Set("GogUserId", userId);
            // As with Steam, this updates the primary id and appends it to the list only if it is
            // not already there.
            AddGogUserId(userId);
        }

        /// <summary>
        /// All GOG user IDs configured for this install — useful when a single shared PC
        /// hosts multiple GOG profiles whose play logs all need to be imported.
        /// </summary>
        public static List<string> GetGogUserIds()
        {
            var list = ReadIdList("GogUserIds");
            if (list.Count == 0)
            {
                string primary = GetGogUserId();
                if (!string.IsNullOrWhiteSpace(primary)) list.Add(primary.Trim());
            }
            return list;
        }

        public static void AddGogUserId(string userId)
        {
            if (string.IsNullOrWhiteSpace(userId)) return;
            var list = GetGogUserIds();
            if (!list.Exists(i => string.Equals(i, userId.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                list.Add(userId.Trim());
                WriteIdList("GogUserIds", list);
            }
        }

        public static void RemoveGogUserId(string userId)
        {
            if (string.IsNullOrWhiteSpace(userId)) return;
            var list = GetGogUserIds();
            int before = list.Count;
            list.RemoveAll(i => string.Equals(i, userId.Trim(), StringComparison.OrdinalIgnoreCase));
            if (list.Count != before) WriteIdList("GogUserIds", list);
        }

        private static List<string> ReadIdList(string key)
        {
            try
            {
                string json = _platformIdStore.Get<string>(key, string.Empty);
                // A missing, blank or malformed value reads as an empty list, never as an
                // exception.
                if (string.IsNullOrWhiteSpace(json)) return new List<string>();
                var parsed = JsonSerializer.Deserialize<List<string>>(json);
                return parsed ?? new List<string>();
            }
            catch { return new List<string>(); }
        }

        private static void WriteIdList(string key, List<string> ids)
        {
            try { _platformIdStore.Set(key, JsonSerializer.Serialize(ids)); }
            catch { }
        }

        public static async Task SaveCareerStatsAsync(EvmeRen.ViewModels.CareerStats careerStats, string careerStatsFilePath, Func<string, string> encryptString, object saveLock)
        {
            try
            {
                // Session time is measured from AppStartTime, which LoadCareerStatsAsync sets. For
                // example, 90 minutes adds 1.5 to TotalAppOpenTime.
                TimeSpan sessionTime = DateTime.Now - careerStats.AppStartTime;
                double sessionHours = sessionTime.TotalHours;
                careerStats.TotalAppOpenTime += sessionHours;

                string json = JsonSerializer.Serialize(careerStats, EvmeRen.Helpers.JsonOptionsProvider.Compact);
                string encryptedJson = encryptString.Invoke(json);

                // The content goes to a temporary file first, so the real file is only replaced by
                // a complete write.
                string tempFilePath = careerStatsFilePath + ".tmp";
                await File.WriteAllTextAsync(tempFilePath, encryptedJson);

                if (File.Exists(tempFilePath))
                {
                    if (File.Exists(careerStatsFilePath))
                    {
                        // File.Move without overwrite throws when the target exists, so the old
                        // file is deleted first.
                        File.Delete(careerStatsFilePath);
                    }
                    File.Move(tempFilePath, careerStatsFilePath);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                lock (saveLock)
                {
                }
            }
        }

        /// <summary>
        /// Saves all HistoricalGames to R4GM5.sysdat (the master history file).
        /// </summary>
        public static async Task SaveHistoricalGamesAsync(ObservableCollection<GameData> historicalGames)
        {
            try
            {
                string masterFilePath = Path.Combine(GetDataFolderPath(), "R4GM5.sysdat");
                // The history file sits in the per-user folder, so each account keeps its own
                // history.
                await EvmeRen.Services.Data.EncryptedSnapshotWriter.WriteAsync(historicalGames, masterFilePath, true);
            }
            catch (Exception)
            {
            }
        }

        public static async Task LoadCareerStatsAsync(
            EvmeRen.ViewModels.CareerStats careerStats,
            string careerStatsFilePath,
            Func<string, string> decryptString
        )
        {
            try
            {
                if (File.Exists(careerStatsFilePath))
                {
                    string encryptedJson = await File.ReadAllTextAsync(careerStatsFilePath);
                    string? json = decryptString.Invoke(encryptedJson);
                    if (json != null)
                    {
                        EvmeRen.ViewModels.CareerStats? loadedStats = JsonSerializer.Deserialize<EvmeRen.ViewModels.CareerStats>(json);
                        if (loadedStats != null)
                        {
                            careerStats.TotalAppOpenTime = loadedStats.TotalAppOpenTime;
                            careerStats.TotalMouseClicks = loadedStats.TotalMouseClicks;
                            careerStats.GamesEdited = loadedStats.GamesEdited;
                            careerStats.GamesDeleted = loadedStats.GamesDeleted;
                            careerStats.GamesLaunched = loadedStats.GamesLaunched;
                            careerStats.FixReleaseDateContextMenuItemClicked = loadedStats.FixReleaseDateContextMenuItemClicked;
                            careerStats.FixDescriptionContextMenuItemClicked = loadedStats.FixDescriptionContextMenuItemClicked;
                            careerStats.FixGenreContextMenuItemClicked = loadedStats.FixGenreContextMenuItemClicked;
                            careerStats.FixCoverArtContextMenuItemClicked = loadedStats.FixCoverArtContextMenuItemClicked;

                            careerStats.FirstLaunchDate = loadedStats.FirstLaunchDate;
                            careerStats.LastLaunchDate = loadedStats.LastLaunchDate;
                            // The session clock restarts at load time, so time before the stats
                            // were loaded is not counted.
                            careerStats.AppStartTime = DateTime.Now;
                            careerStats.OnPropertyChanged("LastLaunchDate");
                        }
                    }
                }
                else
                {
                    // With no stats file, both dates are set to today. The "/" in the format
                    // string is replaced by the current culture's date separator.
                    careerStats.FirstLaunchDate = DateTime.Now.ToString("MM/dd/yyyy");
                    careerStats.OnPropertyChanged("FirstLaunchDate");
                    careerStats.LastLaunchDate = DateTime.Now.ToString("MM/dd/yyyy");
                    careerStats.OnPropertyChanged("LastLaunchDate");
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // The file is there but could not be read: saves to it are skipped, so it is kept.
                EvmeRen.Services.Career.CareerStatsService.UnreadablePath = careerStatsFilePath;
            }
            catch (Exception)
            {
            }
        }

        public static void SaveDisplayModeToSettings(string displayMode)
        {
            // Library pill state is per-feature — its own store, not QK3VN.
            _libraryViewStore.Set("DisplayMode", displayMode);
        }

        public static string LoadDisplayModeFromSettings()
        {
            // The default applies when no value has been stored for this account.
            return _libraryViewStore.Get("DisplayMode", "SplitDetail");
        }

        public static void SaveCareerPlatformsViewModeToSettings(string mode)
        {
            // CareerPlatforms pill state is per-feature — its own store, not QK3VN.
            _libraryViewStore.Set("CareerPlatformsViewMode", mode);
        }

        /// <summary>
        /// Returns the persisted CareerPlatforms view mode ("Hub" = top tabs + boxes, "List" = the
        /// compact overview table). Defaults to "Hub".
        /// </summary>
        public static string LoadCareerPlatformsViewModeFromSettings()
        {
            return _libraryViewStore.Get("CareerPlatformsViewMode", "Hub");
        }

        public static void SaveHistoryDisplayModeToSettings(string displayMode)
        {
            _libraryViewStore.Set("HistoryDisplayMode", displayMode);
        }

        public static string LoadHistoryDisplayModeFromSettings()
        {
            return _libraryViewStore.Get("HistoryDisplayMode", "SplitDetail");
        }

        public static string LoadGamesFilterFromSettings()
        {
            return _libraryViewStore.Get("GamesFilter", "All");
        }

        public static void SaveGamesFilterToSettings(string filter)
        {
            _libraryViewStore.Set("GamesFilter", filter);
        }

        public static void SaveHistoryFilterToSettings(string filter)
        {
            _libraryViewStore.Set("HistoryFilter", filter);
        }

        public static void SaveSteamLibraryToSettings(string libraryPath)
        {
            var existingLibraries = _platformIdStore.Get<List<string>>("SteamLibraries", new List<string>()) ?? new List<string>();
            // The duplicate check is case-sensitive and ordinal, and the store is written even
            // when nothing was added.
            if (!existingLibraries.Contains(libraryPath))
            {
                existingLibraries.Add(libraryPath);
            }
            _platformIdStore.Set("SteamLibraries", existingLibraries);
        }

        public static List<string> LoadAllSteamLibrariesFromSettings()
        {
            return _platformIdStore.Get<List<string>>("SteamLibraries", new List<string>()) ?? new List<string>();
        }

        public static void SaveSteam64IdToSettings(string steamAccountId)
        {
            SaveSteamAccountId(steamAccountId);
        }

        public static List<string> GetDirectoriesFromSettings()
        {
            return GetDirectories();
        }

        public static void AddDirectoryToSettings(string directory)
        {
            List<string> currentDirs = GetDirectories();
            // As with Steam libraries, the duplicate check is case-sensitive and the store is
            // written every time.
            if (!currentDirs.Contains(directory))
            {
                currentDirs.Add(directory);
            }
            SetDirectories(currentDirs);
        }

        public static bool LoadSkipExitConfirmationSetting()
        {
            return GetSkipExitConfirmation();
        }

        public static void SaveDefaultWindowToSettings(string window)
        {
            SetDefaultWindow(window);
        }

        public static string LoadNavbarButtonStyleFromSettings()
        {
            // GetNavbarButtonStyle already defaults to "Blue", so this second default applies only
            // if the store returns null.
            return GetNavbarButtonStyle() ?? "Blue";
        }

        public static void RemoveDirectoryFromSettings(string directoryToRemove)
        {
            List<string> currentDirs = GetDirectories();
            // Only the first exact, case-sensitive match is removed.
            currentDirs.Remove(directoryToRemove);
            SetDirectories(currentDirs);
        }

        public static List<string> LoadSkippedGames()
        {
            string skipGamesFilePath = Path.Combine(GetDataFolderPath(), "SS9KP.sysdat");
            // One-time rename: previous name was K58GTC.sysdat. Migrate the file on
            // first read so users don't lose their list.
            try
            {
                string legacy = Path.Combine(GetDataFolderPath(), "K58GTC.sysdat");
                // The rename happens only when the new file does not exist yet, so an existing
                // SS9KP.sysdat is never overwritten by the old file.
                if (File.Exists(legacy) && !File.Exists(skipGamesFilePath))
                    File.Move(legacy, skipGamesFilePath);
            }
            catch { }
            List<string> skippedAppIds = new();

            if (File.Exists(skipGamesFilePath))
            {
                try
                {
                    string encryptedSkippedGamesJson = File.ReadAllText(skipGamesFilePath);
                    string? skippedGamesJson = EvmeRen.Services.Security.EncryptionService.DecryptString(encryptedSkippedGamesJson);

                    if (skippedGamesJson != null)
                    {
                        List<SkippedGameInfo>? skippedGames = System.Text.Json.JsonSerializer.Deserialize<List<SkippedGameInfo>>(skippedGamesJson);

                        if (skippedGames != null)
                        {
                            // Entries without an AppId are dropped, so the result holds only
                            // non-null ids.
                            skippedAppIds = skippedGames
                                .Select(g => g.AppId)
                                .Where(appId => appId != null)
                                .ToList();
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            return skippedAppIds;
        }

        public class SkippedGameInfo
        {
            public string? Name { get; set; }
            /// <summary>
            /// AppId is declared non-null but can still deserialize as null. LoadSkippedGames
            /// filters such entries out.
            /// </summary>
            public string AppId { get; set; } = null!;
        }

        public static void SaveXboxXuidToSettings(string xuid)
        {
            _platformIdStore.Set("XboxXuid", xuid);
        }

        public static string? LoadXboxXuidFromSettings()
        {
            return _platformIdStore.Get<string?>("XboxXuid", null);
        }

        public static void SaveXboxGamertagToSettings(string gamertag)
        {
            _platformIdStore.Set("XboxGamertag", gamertag);
        }

        public static string? LoadXboxGamertagFromSettings()
        {
            return _platformIdStore.Get<string?>("XboxGamertag", null);
        }


        public static void SaveGogUserIdToSettings(string gogUserId)
        {
            // This writes only the primary value. Unlike SaveGogUserId, it does not add the id to
            // GogUserIds.
            _platformIdStore.Set("GogUserId", gogUserId);
        }

    }
}
