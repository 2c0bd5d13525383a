/*
 * Keeps the in-game overlay's toggles, corner choice and shortcut in an IsolatedSettingsStore and
 * mirrors them to a synced document under "overlay.ingame". The static constructor runs once, on
 * first access to any member. It first pulls the remote document when the local file is absent,
 * then pushes a snapshot if none was ever pushed. Each setter writes one key and then calls Raise,
 * which notifies Changed listeners and pushes the full snapshot. Getters apply the same defaults
 * as the snapshot, and numeric values are stored as doubles.
 */
using System;
using EvmeRen.Services.Core;
using EvmeRen.Helpers.Sync;

namespace EvmeRen.Helpers
{
    public static class OverlayPreferences
    {
        public const int ModControl = 0x0002;
        public const int ModShift = 0x0004;
        /// <summary>
        /// 0x0002 | 0x0004 = 0x0006; OverlayShortcutText tests these same bits to print
        /// "Ctrl+Shift".
        /// </summary>
        public const int DefaultShortcutModifiers = ModControl | ModShift;
        public const int DefaultShortcutVk = 0x47;

        private const string KeyEnabled = "Overlay.Enabled";
        private const string KeyLaunchToast = "Overlay.LaunchToastEnabled";
        private const string KeyShowForRetro = "Overlay.ShowForRetro";
        private const string KeyShowTimer = "Overlay.ShowTimer";
        private const string KeyShowRecords = "Overlay.ShowRecords";
        private const string KeyShowCareer = "Overlay.ShowCareer";
        private const string KeyShowAchievements = "Overlay.ShowAchievements";
        private const string KeyShowDaily = "Overlay.ShowDaily";
        private const string KeyShowProfile = "Overlay.ShowProfile";
        private const string KeyShowActivity = "Overlay.ShowActivity";
        private const string KeyShowSocial = "Overlay.ShowSocialDiscord";
        private const string KeyShowMentions = "Overlay.ShowDiscordMentions";
        private const string KeyShowFriends = "Overlay.ShowFriends";
        private const string KeyShowQuickActions = "Overlay.ShowQuickActions";
        private const string KeyShowFunFact = "Overlay.ShowFunFact";
        private const string KeyCornerPreference = "Overlay.CornerPreference";
        private const string KeyShortcutModifiers = "Overlay.ShortcutModifiers";
        private const string KeyShortcutVk = "Overlay.ShortcutVk";

        /// <summary>
        /// The file name given here is the same one SyncFilePath checks, so the pull decision sees
        /// this store's file.
        /// </summary>
        private static readonly IsolatedSettingsStore _store = new IsolatedSettingsStore(
            "W3PX9.sysdat",
            KeyEnabled, KeyLaunchToast,
            KeyShowForRetro, KeyShowTimer, KeyShowRecords, KeyShowCareer,
            KeyShowAchievements, KeyShowDaily, KeyShowProfile, KeyShowActivity,
            KeyShowSocial, KeyShowMentions, KeyShowFriends, KeyShowQuickActions,
            KeyShowFunFact, KeyCornerPreference, KeyShortcutModifiers, KeyShortcutVk);

        private const string DocKey = "overlay.ingame";

        private static string SyncFilePath => System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "W3PX9.sysdat");

        static OverlayPreferences()
        {
            // Pulled values go in through SetMany and fire Changed directly, not through Raise, so
            // applying remote values does not push them straight back.
            SyncedStoreBridge.PullIfLocalMissing(DocKey,
                () => System.IO.File.Exists(SyncFilePath),
                values => { _store.SetMany(values); Changed?.Invoke(); });
            SyncedStoreBridge.PushIfNeverPushed(DocKey, () => SyncedStoreBridge.ToJson(BuildSyncValues()));
        }

        /// <summary>
        /// Builds a snapshot of every key using the getters' defaults, but it takes raw stored
        /// values, so an out-of-range corner or a zero shortcut is pushed as stored rather than
        /// normalized. Numbers are sent as doubles to match how they are stored.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object?> BuildSyncValues() => new(StringComparer.Ordinal)
        {
            [KeyEnabled] = _store.Get(KeyEnabled, true),
            [KeyLaunchToast] = _store.Get(KeyLaunchToast, true),
            [KeyShowForRetro] = _store.Get(KeyShowForRetro, true),
            [KeyShowTimer] = _store.Get(KeyShowTimer, true),
            [KeyShowRecords] = _store.Get(KeyShowRecords, true),
            [KeyShowCareer] = _store.Get(KeyShowCareer, true),
            [KeyShowAchievements] = _store.Get(KeyShowAchievements, true),
            [KeyShowDaily] = _store.Get(KeyShowDaily, true),
            [KeyShowProfile] = _store.Get(KeyShowProfile, true),
            [KeyShowActivity] = _store.Get(KeyShowActivity, true),
            [KeyShowSocial] = _store.Get(KeyShowSocial, true),
            [KeyShowMentions] = _store.Get(KeyShowMentions, true),
            [KeyShowFriends] = _store.Get(KeyShowFriends, true),
            [KeyShowQuickActions] = _store.Get(KeyShowQuickActions, true),
            [KeyShowFunFact] = _store.Get(KeyShowFunFact, true),
            [KeyCornerPreference] = _store.Get(KeyCornerPreference, "TopLeft") ?? "TopLeft",
            [KeyShortcutModifiers] = (double)_store.Get(KeyShortcutModifiers, (double)DefaultShortcutModifiers),
            [KeyShortcutVk] = (double)_store.Get(KeyShortcutVk, (double)DefaultShortcutVk)
        };

        private static void PushCurrent()
        {
            SyncedStoreBridge.Push(DocKey, SyncedStoreBridge.ToJson(BuildSyncValues()));
        }

        /// <summary>
        /// Fires after any setter, after ResetToDefaults, and when pulled remote values are
        /// applied.
        /// </summary>
        public static event Action? Changed;

        /// <summary>
        /// Listeners are notified before the push, so a failing push cannot keep the UI from
        /// reacting.
        /// </summary>
        private static void Raise()
        {
            Changed?.Invoke();
            PushCurrent();
        }

        public static bool Enabled
        {
            get => _store.Get(KeyEnabled, true); 
            set { _store.Set(KeyEnabled, value); Raise(); }
        }

        public static bool LaunchToastEnabled
        {
            get => _store.Get(KeyLaunchToast, true);
            set { _store.Set(KeyLaunchToast, value); Raise(); }
        }

        public static bool ShowForRetro
        {
            get => _store.Get(KeyShowForRetro, true);
            set { _store.Set(KeyShowForRetro, value); Raise(); }
        }

        public static bool ShowTimer
        {
            get => _store.Get(KeyShowTimer, true);
            set { _store.Set(KeyShowTimer, value); Raise(); }
        }

        public static bool ShowRecords
        {
            get => _store.Get(KeyShowRecords, true);
            set { _store.Set(KeyShowRecords, value); Raise(); }
        }

        public static bool ShowCareer
        {
            get => _store.Get(KeyShowCareer, true);
            set { _store.Set(KeyShowCareer, value); Raise(); }
        }

        public static bool ShowAchievements
        {
            get => _store.Get(KeyShowAchievements, true);
            set { _store.Set(KeyShowAchievements, value); Raise(); }
        }

        public static bool ShowDaily
        {
            get => _store.Get(KeyShowDaily, true);
            set { _store.Set(KeyShowDaily, value); Raise(); }
        }

        public static bool ShowProfile
        {
            get => _store.Get(KeyShowProfile, true);
            set { _store.Set(KeyShowProfile, value); Raise(); }
        }

        public static bool ShowActivity
        {
            get => _store.Get(KeyShowActivity, true);
            set { _store.Set(KeyShowActivity, value); Raise(); }
        }

        public static bool ShowSocialDiscord
        {
            get => _store.Get(KeyShowSocial, true);
            set { _store.Set(KeyShowSocial, value); Raise(); }
        }

        public static bool ShowDiscordMentions
        {
            get => _store.Get(KeyShowMentions, true);
            set { _store.Set(KeyShowMentions, value); Raise(); }
        }

        public static bool ShowFriends
        {
            get => _store.Get(KeyShowFriends, true);
            set { _store.Set(KeyShowFriends, value); Raise(); }
        }
        
        public static bool ShowQuickActions
        {
            get => _store.Get(KeyShowQuickActions, true);
            set { _store.Set(KeyShowQuickActions, value); Raise(); }
        }

        public static bool ShowFunFact
        {
            get => _store.Get(KeyShowFunFact, true);
            set { _store.Set(KeyShowFunFact, value); Raise(); }
        }

        public static string CornerPreference
        {
            get
            {
                var v = _store.Get(KeyCornerPreference, "TopLeft") ?? "TopLeft";
                // Anything outside the three accepted names reads as TopLeft; for example, a
                // stored "BottomRight" is returned as "TopLeft".
                return v is "TopLeft" or "TopCenter" or "TopRight" ? v : "TopLeft";
            }
            set
            {
                // The setter applies the same normalization, so this path only ever writes one of
                // the three names.
                var normalized = value is "TopLeft" or "TopCenter" or "TopRight" ? value : "TopLeft";
                _store.Set(KeyCornerPreference, normalized);
                Raise();
            }
        }

        public static int ShortcutModifiers
        {
            get
            {
                // The value is stored as a double and cast back with truncation. A stored 0 is
                // treated as unset, so it returns the default of 6 (Ctrl+Shift).
                var v = (int)_store.Get(KeyShortcutModifiers, (double)DefaultShortcutModifiers);
                return v == 0 ? DefaultShortcutModifiers : v;
            }
            // The value is written as a double so it has the same type as the double default
            // passed to Get.
            set { _store.Set(KeyShortcutModifiers, (double)value); Raise(); }
        }

        public static int ShortcutVk
        {
            get
            {
                // A zero key code is replaced by DefaultShortcutVk, the same way as the modifiers
                // above.
                var v = (int)_store.Get(KeyShortcutVk, (double)DefaultShortcutVk);
                return v == 0 ? DefaultShortcutVk : v;
            }
            set { _store.Set(KeyShortcutVk, (double)value); Raise(); }
        }

        public static void ResetToDefaults()
        {
            // After the store is cleared, Raise pushes a snapshot built from whatever the store
            // now returns.
            _store.ResetToDefaults();
            Raise();
        }
    }
}
