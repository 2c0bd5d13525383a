using System;
using EvmeRen.Helpers;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Per-user Discord settings, persisted in an isolated settings store.
    ///
    /// The two toggles are independent and persisted separately so either can
    /// be disabled without affecting the other.
    /// </summary>
    public static class DiscordPreferences
    {
        const string KeyRichPresence = "Discord.RichPresenceEnabled";
        const string KeyBroadcastCompletions = "Discord.BroadcastCompletionsEnabled";

        /// <summary>
        /// Raised on the current thread whenever a toggle is set or the settings
        /// are reset, so subscribers can apply the change without a restart.
        /// </summary>
        public static event Action? Changed;

        /// <summary>
        /// Handlers run synchronously on the caller's thread. If a subscriber throws, the exception
        /// reaches whoever set the toggle.
        /// </summary>
        static void Raise()
        {
            Changed?.Invoke();
        }

        /// <summary>
        /// The key list given to the store names the two settings it manages, which ResetToDefaults
        /// covers.
        /// </summary>
        static readonly IsolatedSettingsStore _store =
            new IsolatedSettingsStore("Z8FR4.sysdat", new[] { KeyRichPresence, KeyBroadcastCompletions });

        /// <summary>
        /// Whether Rich Presence is shown on Discord. Default ON.
        /// </summary>
        public static bool RichPresenceEnabled
        {
            get => _store.Get(KeyRichPresence, true);
            // Changed is raised on every set, even when the value stays the same.
            set { _store.Set(KeyRichPresence, value); Raise(); }
        }

        /// <summary>
        /// Whether completion events are broadcast to Discord. Default ON.
        /// </summary>
        public static bool BroadcastCompletionsEnabled
        {
            get => _store.Get(KeyBroadcastCompletions, true);
            set { _store.Set(KeyBroadcastCompletions, value); Raise(); }
        }

        /// <summary>
        /// Restore both Discord toggles to their defaults and notify subscribers.
        /// </summary>
        public static void ResetToDefaults()
        {
            // After a reset, both getters fall back to their default of true.
            _store.ResetToDefaults();
            Raise();
        }
    }
}
