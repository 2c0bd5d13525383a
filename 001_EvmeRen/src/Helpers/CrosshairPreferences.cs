using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using EvmeRen.Helpers.Sync;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Crosshair overlay preferences, kept in their own encrypted store
    /// (never in the shared Settings dictionary):
    ///   - <see cref="Enabled"/>      — master on/off.
    ///   - <see cref="LibraryJson"/> / <see cref="ActiveId"/> — the saved
    ///     icon library and its selected entry.
    ///   - <see cref="ShortcutModifiers"/> / <see cref="ShortcutVk"/> — the
    ///     chosen DEDICATED hotkey (default Ctrl+Shift+X).
    ///   - Tier-3 per-title override set: titles on which the user has
    ///     explicitly turned a crosshair on. Stored title-keyed via
    ///     <see cref="HasTier3Override"/> / <see cref="SetTier3Override"/>.
    /// </summary>
    public static class CrosshairPreferences
    {
        /// <summary>
        /// The file lives in the per-data-folder path, not the global data folder that the crash
        /// logger uses.
        /// </summary>
        private const string FileName = "NX4TB.sysdat";

        // Key catalogue (one store).
        private const string KeyEnabled         = "Crosshair.Enabled";
        private const string KeyLibraryJson     = "Crosshair.Library";
        private const string KeyActiveId        = "Crosshair.ActiveId";
        private const string KeyShortcutModifiers = "Crosshair.ShortcutModifiers";
        private const string KeyShortcutVk      = "Crosshair.ShortcutVk";
        private const string KeyGuardNoticeSeen = "Crosshair.GuardNoticeSeen";
        private const string KeyTier3Overrides  = "Crosshair.Tier3Overrides";
        // Crosshair v2 additions.
        private const string KeyPerGameJson        = "Crosshair.PerGame";
        // When ON, the overlay follows whichever monitor the cursor is on.
        private const string KeyFollowCursorMonitor = "Crosshair.FollowCursorMonitor";
        // Opt-in: show the overlay only while one of the user's games is up.
        private const string KeyGameOnly        = "Crosshair.GameOnly";
        // Cross-monitor placement: "chosen" shows it only on the single
        // chosen display; "all" mirrors it onto every display. The chosen
        // display is remembered by its 0-based index.
        private const string KeyMonitorMode     = "Crosshair.MonitorMode";
        private const string KeyChosenMonitor   = "Crosshair.ChosenMonitorIndex";

        // Defaults for the dedicated chord: Ctrl+Shift+X.
        public const int ModControl = 0x0002;
        public const int ModShift   = 0x0004;
        /// <summary>
        /// 0x0002 | 0x0004 = 6, the Ctrl+Shift modifier mask.
        /// </summary>
        public const int DefaultShortcutModifiers = ModControl | ModShift; // 6
        public const int DefaultShortcutVk        = 0x58;                   // 'X'

        // Decrypted-on-first-read cache.
        //
        // These preferences are read on hot paths (title polls, the
        // low-level keyboard hook callback, paint checks), so the store is
        // decrypted exactly once per process; accessors mutate the
        // in-memory dictionary and checkpoint to disk on every write.
        // Every entry point locks.
        private static Dictionary<string, string>? _cache;
        /// <summary>
        /// All cache access goes through this lock; Monitor locks are re-entrant, so Store can be
        /// called while SetStr already holds it.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// The path is recomputed on every access, so a data-folder change takes effect on the next
        /// read or write.
        /// </summary>
        private static string FilePath
            => Path.Combine(SettingsService.GetDataFolderPath(), FileName);

        private const string DocKey = "prefs.crosshair";
        private static bool _pullAttempted;

        /// <summary>
        /// Runs at most once per process, from inside Store under the lock. If a local file exists,
        /// the local copy is seeded to sync; if not, the synced copy is fetched.
        /// </summary>
        private static void MaybePull()
        {
            if (_pullAttempted) return;
            // The flag is set before any work, so a failing pull is never retried in this process.
            _pullAttempted = true;
            if (File.Exists(FilePath))
                SyncedStoreBridge.PushIfNeverPushed(DocKey, () =>
                {
                    // This callback may run later; it serialises the live cache under the lock, or
                    // returns null if there is no cache yet.
                    lock (_lock) return _cache == null ? null
                        : System.Text.Json.JsonSerializer.Serialize(_cache);
                });
            else
                _ = PullAndApplyAsync();
        }

        /// <summary>
        /// Fire-and-forget: exceptions are swallowed, and the write-back below runs on whatever
        /// thread resumes the await.
        /// </summary>
        private static async System.Threading.Tasks.Task PullAndApplyAsync()
        {
            try
            {
                string? json = await SyncedStoreBridge.PullAsync(DocKey);
                if (string.IsNullOrWhiteSpace(json)) return;
                // A local file written while the pull was in flight takes precedence; remote
                // values never overwrite local ones.
                if (File.Exists(FilePath)) return;
                var values = SyncedStoreBridge.ParseJson(json);
                if (values.Count == 0) return;
                lock (_lock)
                {
                    var store = Store();
                    // Synced values are stringified and overlaid key by key, so keys not in the
                    // remote document are kept.
                    foreach (var kv in values) store[kv.Key] = kv.Value?.ToString() ?? "";
                    Persist();
                }
                // Raised outside the lock so that handlers reading preferences cannot deadlock
                // against a writer.
                Raise();
            }
            catch { }
        }

        /// <summary>
        /// Raised after every preference write so live surfaces (the
        /// overlay controller) re-apply immediately rather than after a
        /// restart.
        /// </summary>
        public static event Action? Changed;
        /// <summary>
        /// Handlers run on the caller's thread, which for a pull is not necessarily the UI thread.
        /// </summary>
        private static void Raise() => Changed?.Invoke();

        /// <summary>
        /// The in-memory store, decrypted from disk on first use and served
        /// from memory afterwards.
        /// </summary>
        private static Dictionary<string, string> Store()
        {
            lock (_lock)
            {
                // Once loaded, the cache is never reread from disk, so outside edits to the file
                // are not seen until restart.
                if (_cache != null) return _cache;
                try
                {
                    if (File.Exists(FilePath))
                    {
                        string encrypted = File.ReadAllText(FilePath);
                        string? json = EncryptionService.DecryptString(encrypted);
                        // A deserialised dictionary uses the default comparer, which is ordinal
                        // for strings, like the fresh one below.
                        if (!string.IsNullOrEmpty(json))
                            _cache = System.Text.Json.JsonSerializer
                                .Deserialize<Dictionary<string, string>>(json);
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

                // An undecryptable or unparsable file produces an empty store; the next write then
                // overwrites the file.
                if (_cache == null)
                    _cache = new Dictionary<string, string>(StringComparer.Ordinal);
                // Called under the lock and after _cache is set, so the sync seed callback sees a
                // non-null cache.
                MaybePull();
                return _cache;
            }
        }

        /// <summary>
        /// Checkpoint the in-memory store to disk — the single encrypt-write —
        /// and push it to the synced store.
        /// </summary>
        private static void Persist()
        {
            try
            {
                // Callers hold the lock, so the serialised snapshot is consistent with the cache.
                if (_cache == null) return;
                string plaintext = System.Text.Json.JsonSerializer.Serialize(_cache);
                string encrypted = EncryptionService.EncryptString(plaintext);
                string dir = Path.GetDirectoryName(FilePath)!;
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The local file is written before the push, so a sync failure never loses the
                // local write.
                File.WriteAllText(FilePath, encrypted);
                SyncedStoreBridge.Push(DocKey, plaintext);
            }
            catch { }
        }

        private static string GetStr(string key, string def)
        {
            var s = Store();
            // Store() already takes the lock; this second lock guards the lookup against a
            // concurrent writer.
            lock (_lock) return s.TryGetValue(key, out string? v) ? (v ?? def) : def;
        }

        private static void SetStr(string key, string value)
        {
            lock (_lock)
            {
                var s = Store();
                s[key] = value ?? String.Empty;
                // Every single-key set is its own encrypt-and-write; multi-key updates should use
                // one lock and one Persist, as SaveLibrary does.
                Persist();
            }
        }

        private static bool GetBool(string key, bool def)
        {
            string v = GetStr(key, def ? "1" : "0");
            // Only "1" or "true" (any case) read as true; any other stored text reads as false,
            // even when the default is true.
            return v == "1" || String.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing or non-numeric value falls back to the default.
        /// </summary>
        private static int GetInt(string key, int def)
            => Int32.TryParse(GetStr(key, String.Empty), NumberStyles.Integer,
                              CultureInfo.InvariantCulture, out int v) ? v : def;

        /// <summary>Master enabled flag (off by default).</summary>
        public static bool Enabled
        {
            get => GetBool(KeyEnabled, false);
            // Raise is called after SetStr releases the lock.
            set { SetStr(KeyEnabled, value ? "1" : "0"); Raise(); }
        }

        /// <summary>Persisted icon-library document (JSON), "" if unset.</summary>
        public static string LibraryJson => GetStr(KeyLibraryJson, String.Empty);

        /// <summary>Persisted selected library-entry id, "" if unset.</summary>
        public static string ActiveId => GetStr(KeyActiveId, String.Empty);

        /// <summary>
        /// Persist the whole library document in ONE encrypted write (library
        /// JSON + active id together).
        /// </summary>
        public static void SaveLibrary(string libraryJson, string activeId)
        {
            // Both keys are set under one lock and persisted once, so readers never see a new
            // library with an old active id.
            lock (_lock)
            {
                var s = Store();
                s[KeyLibraryJson] = libraryJson ?? String.Empty;
                s[KeyActiveId] = activeId ?? String.Empty;
                Persist();
            }
            Raise();
        }

        /// <summary>Toggle chord modifier mask (default Ctrl+Shift).</summary>
        public static int ShortcutModifiers
        {
            get { int v = GetInt(KeyShortcutModifiers, DefaultShortcutModifiers);
                  // A stored 0 is treated as unset and returns Ctrl+Shift, so the chord can never
                  // be saved with no modifiers.
                  return v == 0 ? DefaultShortcutModifiers : v; }
            set { SetStr(KeyShortcutModifiers, value.ToString(CultureInfo.InvariantCulture)); Raise(); }
        }

        /// <summary>Toggle chord virtual-key code (default 'X').</summary>
        public static int ShortcutVk
        {
            get { int v = GetInt(KeyShortcutVk, DefaultShortcutVk);
                  // A stored 0 reads back as 'X'.
                  return v == 0 ? DefaultShortcutVk : v; }
            set { SetStr(KeyShortcutVk, value.ToString(CultureInfo.InvariantCulture)); Raise(); }
        }

        /// <summary>
        /// Whether the overlay follows the monitor the CURSOR is on rather
        /// than staying put. Off by default.
        /// </summary>
        public static bool FollowCursorMonitor
        {
            get => GetBool(KeyFollowCursorMonitor, false);
            set { SetStr(KeyFollowCursorMonitor, value ? "1" : "0"); Raise(); }
        }

        /// <summary>
        /// True = mirror the crosshair onto every connected display. False
        /// (the default) shows it on the single chosen display only.
        /// </summary>
        public static bool ShowOnAllMonitors
        {
            // Any value other than "all" (any case), including garbage, means chosen-display mode.
            get => String.Equals(GetStr(KeyMonitorMode, "chosen"), "all", StringComparison.OrdinalIgnoreCase);
            set { SetStr(KeyMonitorMode, value ? "all" : "chosen"); Raise(); }
        }

        /// <summary>
        /// 0-based index of the chosen display (never negative).
        /// </summary>
        public static int ChosenMonitorIndex
        {
            // Clamped on both read and write; the upper bound is not checked here, so an index
            // past the current display count can be returned.
            get { int v = GetInt(KeyChosenMonitor, 0); return v < 0 ? 0 : v; }
            set { SetStr(KeyChosenMonitor, (value < 0 ? 0 : value).ToString(CultureInfo.InvariantCulture)); Raise(); }
        }

        /// <summary>
        /// Show the overlay ONLY while one of the user's games is running.
        /// Off by default.
        /// </summary>
        public static bool GameOnly
        {
            get => GetBool(KeyGameOnly, false);
            set { SetStr(KeyGameOnly, value ? "1" : "0"); Raise(); }
        }

        /// <summary>
        /// Crosshair v2: persisted per-scope presets document (JSON).
        /// "" = no presets = single global crosshair (v1 behaviour).
        /// </summary>
        public static string PerGameJson
        {
            // An empty string means no presets, so the single global crosshair is used.
            get => GetStr(KeyPerGameJson, String.Empty);
            set { SetStr(KeyPerGameJson, value); Raise(); }
        }

        /// <summary>
        /// Whether the one-time guard notice for <paramref name="titleKey"/> has
        /// been seen. The flag is persisted, so the notice is shown once per
        /// title, not once per session.
        /// </summary>
        public static bool HasSeenGuardNotice(string titleKey)
            => !string.IsNullOrWhiteSpace(titleKey)
               && CsvContains(GetStr(KeyGuardNoticeSeen, String.Empty), titleKey);

        /// <summary>
        /// A blank title key is ignored. Keys are stored pipe-joined, so a key containing '|' would
        /// split into separate entries.
        /// </summary>
        public static void MarkGuardNoticeSeen(string titleKey)
        {
            if (string.IsNullOrWhiteSpace(titleKey)) return;
            // Read and write are two separate lock sections, so two concurrent marks can lose one
            // of the additions.
            SetStr(KeyGuardNoticeSeen, CsvAdd(GetStr(KeyGuardNoticeSeen, String.Empty), titleKey));
        }

        /// <summary>
        /// Whether this title has an explicit Tier-3 (opt-in) crosshair
        /// override — i.e. the user has deliberately turned a crosshair on
        /// over a guarded title.
        /// </summary>
        public static bool HasTier3Override(string titleKey)
            => !string.IsNullOrWhiteSpace(titleKey)
               && CsvContains(GetStr(KeyTier3Overrides, String.Empty), titleKey);

        /// <summary>
        /// Turn a crosshair on (<paramref name="on"/> = true) or clear the
        /// Tier-3 override (false) for this title.
        /// </summary>
        public static void SetTier3Override(string titleKey, bool on)
        {
            // Blank keys are a no-op and raise no change.
            if (string.IsNullOrWhiteSpace(titleKey)) return;
            string csv = GetStr(KeyTier3Overrides, String.Empty);
            // The same read-then-write gap as above; concurrent override changes can drop one
            // another.
            SetStr(KeyTier3Overrides, on ? CsvAdd(csv, titleKey) : CsvRemove(csv, titleKey));
            // Raised even when the set was unchanged.
            Raise();
        }

        /// <summary>
        /// Matching is case-insensitive, and empty segments such as "a||b" are skipped.
        /// </summary>
        private static bool CsvContains(string csv, string value)
        {
            if (String.IsNullOrEmpty(csv)) return false;
            foreach (string item in csv.Split('|', StringSplitOptions.RemoveEmptyEntries))
                if (String.Equals(item, value, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Adding is idempotent up to case: adding "Game" to "game" leaves the list unchanged.
        /// </summary>
        private static string CsvAdd(string csv, string value)
            => CsvContains(csv, value) ? csv
               : String.IsNullOrEmpty(csv) ? value : csv + "|" + value;

        /// <summary>
        /// Removes every case-insensitive match and compacts empty segments; for example, removing
        /// "b" from "a||B|c" gives "a|c".
        /// </summary>
        private static string CsvRemove(string csv, string value)
        {
            if (String.IsNullOrEmpty(csv)) return csv;
            var kept = new List<string>();
            foreach (string item in csv.Split('|', StringSplitOptions.RemoveEmptyEntries))
                if (!String.Equals(item, value, StringComparison.OrdinalIgnoreCase)) kept.Add(item);
            return String.Join("|", kept);
        }
    }
}
