using System;
using System.Text.Json;
using System.Collections.Generic;
using EvmeRen.Helpers.Sync;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Persisted binding for the record-toggle global hotkey
    /// (modifiers + virtual key). Default = Ctrl+Shift+R. Stored
    /// machine-locally via IsolatedSettingsStore and synced through the
    /// settings document.
    /// </summary>
    public static class RecordHotkeyPreferences
    {
        // Modifier bits, duplicated locally so this store doesn't have to
        // depend on NativeMethods' own constants.
        public const int ModControl = 0x0002;
        public const int ModShift   = 0x0004;
        // Ctrl | Shift.
        public const int DefaultShortcutModifiers = ModControl | ModShift;
        // VK_R.
        public const int DefaultShortcutVk = 0x52;

        private const string KeyShortcutModifiers = "RecordHotkey.ShortcutModifiers";
        private const string KeyShortcutVk        = "RecordHotkey.ShortcutVk";

        /// <summary>
        /// Values are stored as doubles, so every read casts back to int.
        /// </summary>
        private static readonly IsolatedSettingsStore _store =
            new("R7KD2.sysdat", new[] { KeyShortcutModifiers, KeyShortcutVk });

        // Key of this store's section in the synced settings document.
        private const string DocKey = "hotkey.record";

        /// <summary>
        /// Runs once on first use. It pulls synced values only when no local file exists, then
        /// pushes the local values if this store has never been pushed.
        /// </summary>
        static RecordHotkeyPreferences()
        {
            SyncedStoreBridge.PullIfLocalMissing(DocKey,
                () => System.IO.File.Exists(SyncFilePath),
                values =>
                {
                    _store.SetMany(values);
                    // Raised directly rather than through Raise, so applying pulled values does
                    // not push them straight back.
                    try { Changed?.Invoke(); } catch { }
                });
            SyncedStoreBridge.PushIfNeverPushed(DocKey, () => SyncedStoreBridge.ToJson(BuildSyncValues()));
        }

        private static Dictionary<string, object?> BuildSyncValues() => new(StringComparer.Ordinal)
        {
            [KeyShortcutModifiers] = _store.Get(KeyShortcutModifiers, (double)DefaultShortcutModifiers),
            [KeyShortcutVk]        = _store.Get(KeyShortcutVk, (double)DefaultShortcutVk),
        };

        private static void PushCurrent()
            => SyncedStoreBridge.Push(DocKey, SyncedStoreBridge.ToJson(BuildSyncValues()));

        private static string SyncFilePath =>
            System.IO.Path.Combine(SettingsService.GetDataFolderPath(),
                "R7KD2.sysdat");

        /// <summary>The toggle binding changed — surfaces refresh their
        /// shortcut-tooltip labels off this.</summary>
        public static event Action? Changed;

        /// <summary>
        /// Listeners run first; a throwing listener cannot stop the sync push.
        /// </summary>
        private static void Raise()
        {
            try { Changed?.Invoke(); } catch { }
            PushCurrent();
        }

        public static int ShortcutModifiers
        {
            get
            {
                int v = (int)_store.Get(KeyShortcutModifiers, (double)DefaultShortcutModifiers);
                // A stored 0 means unset and reads as the default, matching what SetBinding
                // stores.
                return v == 0 ? DefaultShortcutModifiers : v;
            }
            set
            {
                // Unlike SetBinding, this setter stores 0 as given; only the getter maps it back
                // to the default.
                _store.Set(KeyShortcutModifiers, (double)value);
                Raise();
            }
        }

        public static int ShortcutVk
        {
            get
            {
                int v = (int)_store.Get(KeyShortcutVk, (double)DefaultShortcutVk);
                return v == 0 ? DefaultShortcutVk : v;
            }
            set
            {
                _store.Set(KeyShortcutVk, (double)value);
                Raise();
            }
        }

        /// <summary>Persist both halves of a toggle binding as one unit (one
        /// combined change event). Zero values (a cleared assign control) fall
        /// back to the stock Ctrl+Shift+R rather than storing a meaningless
        /// no-key binding.</summary>
        public static void SetBinding(int modifiers, int vk)
        {
            // Both halves are written before the single Raise, so listeners never see a
            // half-updated binding.
            int m = modifiers == 0 ? DefaultShortcutModifiers : modifiers;
            int k = vk == 0 ? DefaultShortcutVk : vk;
            _store.Set(KeyShortcutModifiers, (double)m);
            _store.Set(KeyShortcutVk, (double)k);
            Raise();
        }

        public static void ResetToDefault()
        {
            _store.Set(KeyShortcutModifiers, (double)DefaultShortcutModifiers);
            _store.Set(KeyShortcutVk, (double)DefaultShortcutVk);
            Raise();
        }
    }
}
