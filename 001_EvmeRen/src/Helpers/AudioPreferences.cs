/*
 * Holds the sound settings in an isolated store and mirrors them through SyncedStoreBridge under
 * the prefs.audio document. The static constructor first pulls remote values when the local file
 * is absent, then pushes once if nothing was ever pushed. Every setter writes the store and calls
 * Raise, which notifies Changed subscribers and pushes the full snapshot. So changing one setting
 * always uploads every synced key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using EvmeRen.Helpers.Sync;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Single source of truth for the app's sounds. Every key lives in an
    /// isolated .sysdat store (never app settings); all keys but the mute
    /// flag are mirrored through the synced store bridge.
    /// </summary>
    public static class AudioPreferences
    {
        private static readonly IsolatedSettingsStore _store;

        private const string KeyEnabled = "Sounds.Enabled";
        private const string KeyNav = "Sounds.Navigation";
        private const string KeyWin = "Sounds.Window";
        private const string KeyCompletion = "Sounds.Completion";
        private const string KeyVolume = "Sounds.Volume";
        private const string KeyMuted = "Sounds.Muted";
        private const string KeyListSel = "Sounds.ListSelection";
        private const string KeyMessage = "Sounds.MessageNotification";
        private const string KeyMsgSent = "Sounds.MessageSent";
        private const string KeyFriendReq = "Sounds.FriendRequest";

        public const string DefaultNavigation = "nav_mouseclick";
        public const string DefaultWindow = "off";

        private const string DocKey = "prefs.audio";

        private static string SyncFilePath =>
            System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "K7DQ2.sysdat");

        static AudioPreferences()
        {
            _store = new IsolatedSettingsStore("K7DQ2.sysdat",
                KeyEnabled, KeyNav, KeyWin, KeyCompletion, KeyVolume, KeyMuted,
                KeyListSel, KeyMessage, KeyMsgSent, KeyFriendReq);

            // Pulled values are written in one SetMany call, and Changed is raised directly rather
            // than through Raise, so applying remote values does not push them straight back.
            SyncedStoreBridge.PullIfLocalMissing(
                DocKey,
                () => File.Exists(SyncFilePath),
                values => { _store.SetMany(values); Changed?.Invoke(); });

            SyncedStoreBridge.PushIfNeverPushed(
                DocKey,
                () => SyncedStoreBridge.ToJson(BuildSyncValues()));
        }

        // A fixed allow-list of this store's own keys - nothing outside
        // this store ever ships.
        private static Dictionary<string, object?> BuildSyncValues() => new(StringComparer.Ordinal)
        {
            [KeyEnabled] = _store.Get<bool>(KeyEnabled, true),
            [KeyNav] = _store.Get<string>(KeyNav, DefaultNavigation) ?? DefaultNavigation,
            [KeyWin] = _store.Get<string>(KeyWin, DefaultWindow) ?? DefaultWindow,
            [KeyCompletion] = _store.Get<bool>(KeyCompletion, true),
            [KeyVolume] = _store.Get<double>(KeyVolume, 50.0),
            [KeyListSel] = _store.Get<bool>(KeyListSel, true),
            [KeyMessage] = _store.Get<bool>(KeyMessage, true),
            [KeyMsgSent] = _store.Get<bool>(KeyMsgSent, true),
            [KeyFriendReq] = _store.Get<bool>(KeyFriendReq, true),
        };

        /// <summary>
        /// Each push sends the whole snapshot from BuildSyncValues, whose defaults match the
        /// getters below (true, 50.0 and the two default sound names). Sound names are sent as
        /// stored, without the validity check the getters apply.
        /// </summary>
        private static void PushCurrent()
            => SyncedStoreBridge.Push(DocKey, SyncedStoreBridge.ToJson(BuildSyncValues()));

        public static event Action? Changed;

        private static void Raise()
        {
            // Subscribers run before the push, so a handler that throws stops the upload for that
            // change.
            Changed?.Invoke();
            PushCurrent();
        }

        public static bool Enabled
        {
            get => _store.Get<bool>(KeyEnabled, true);
            set { _store.Set(KeyEnabled, value); Raise(); }
        }

        public static string NavigationSound
        {
            get
            {
                string v = _store.Get<string>(KeyNav, DefaultNavigation) ?? DefaultNavigation;
                // A stored name that SoundAssetProvider does not accept reads back as
                // nav_mouseclick; the store itself is not rewritten.
                return SoundAssetProvider.IsValidNavigation(v) ? v : DefaultNavigation;
            }
            // Blank input is stored as the default rather than as an empty string.
            set { _store.Set(KeyNav, string.IsNullOrWhiteSpace(value) ? DefaultNavigation : value); Raise(); }
        }

        public static string WindowSound
        {
            get
            {
                string v = _store.Get<string>(KeyWin, DefaultWindow) ?? DefaultWindow;
                // Same fallback as NavigationSound, here to "off".
                return SoundAssetProvider.IsValidWindow(v) ? v : DefaultWindow;
            }
            set { _store.Set(KeyWin, string.IsNullOrWhiteSpace(value) ? DefaultWindow : value); Raise(); }
        }

        public static bool CompletionSound
        {
            get => _store.Get<bool>(KeyCompletion, true);
            set { _store.Set(KeyCompletion, value); Raise(); }
        }

        public static bool ListSelectionSound
        {
            get => _store.Get<bool>(KeyListSel, true);
            set { _store.Set(KeyListSel, value); Raise(); }
        }

        public static bool MessageSound
        {
            get => _store.Get<bool>(KeyMessage, true);
            set { _store.Set(KeyMessage, value); Raise(); }
        }

        public static bool MessageSentSound
        {
            get => _store.Get<bool>(KeyMsgSent, true);
            set { _store.Set(KeyMsgSent, value); Raise(); }
        }

        public static bool FriendRequestSound
        {
            get => _store.Get<bool>(KeyFriendReq, true);
            set { _store.Set(KeyFriendReq, value); Raise(); }
        }

        public static int Volume
        {
            // Stored as a double but read as a clamped, truncated int: a stored 73.6 reads as 73,
            // and a stored 140 reads as 100.
            get => (int)Math.Clamp(_store.Get<double>(KeyVolume, 50.0), 0, 100);
            // Writes are clamped too, so setting 150 stores 100.0 and setting -5 stores 0.0.
            set { _store.Set(KeyVolume, (double)Math.Clamp(value, 0, 100)); Raise(); }
        }

        public static bool Muted
        {
            get => _store.Get<bool>(KeyMuted, false);
            // Changing the mute flag still triggers a push, though the pushed snapshot carries
            // only the other settings.
            set { _store.Set(KeyMuted, value); Raise(); }
        }

        public static void ResetToDefaults()
        {
            // Raise is called once after the reset, so subscribers and the synced copy see the
            // restored defaults as a single change.
            _store.ResetToDefaults();
            Raise();
        }
    }
}
