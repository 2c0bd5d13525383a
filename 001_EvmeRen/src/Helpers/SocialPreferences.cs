/*
 * Holds the user's social options as static properties backed by one IsolatedSettingsStore. Each
 * getter reads a key with its own default, and each setter writes the value and then raises
 * Changed, as does ResetToDefaults. The three string settings only return values from a fixed set
 * and fall back to their default for anything else, so an unknown value written by a setter reads
 * back as the default.
 */
using System;

namespace EvmeRen.Helpers
{
    public static class SocialPreferences
    {

        /// <summary>
        /// The key list passed here holds the same eleven names as the Key constants declared
        /// below.
        /// </summary>
        private static readonly IsolatedSettingsStore _store = new(
            "M5VT6.sysdat",
            "Social.EmailOnRequestSent",
            "Social.EmailOnRequestReceived",
            "Social.DefaultPresence",
            "Social.AllowRequestsFrom",
            "Social.ProfileVisibility",
            "Social.MessageToastsEnabled",
            "Social.RequestToastsEnabled",
            "Social.ReadReceiptsEnabled",
            "Social.DeliveryReceiptsEnabled",
            "Social.DockEnabled",
            "Social.OpenDmLinksInSystemBrowser"
        );

        private const string KeyEmailOnRequestSent = "Social.EmailOnRequestSent";
        private const string KeyEmailOnRequestReceived = "Social.EmailOnRequestReceived";
        private const string KeyDefaultPresence = "Social.DefaultPresence";
        private const string KeyAllowRequestsFrom = "Social.AllowRequestsFrom";
        private const string KeyProfileVisibility = "Social.ProfileVisibility";
        private const string KeyMessageToasts = "Social.MessageToastsEnabled";
        private const string KeyRequestToasts = "Social.RequestToastsEnabled";
        private const string KeyReadReceipts = "Social.ReadReceiptsEnabled";
        private const string KeyDeliveryReceipts = "Social.DeliveryReceiptsEnabled";
        private const string KeyDockEnabled = "Social.DockEnabled";
        private const string KeyOpenDmLinksInSystemBrowser = "Social.OpenDmLinksInSystemBrowser";

        /// <summary>
        /// Has no arguments, so listeners re-read whichever properties they need; it fires after
        /// every set, even when the value written is the one already stored.
        /// </summary>
        public static event Action? Changed;

        private static void Raise() => Changed?.Invoke();

        public static bool EmailOnRequestSent
        {
            get => _store.Get(KeyEmailOnRequestSent, true);
            set { _store.Set(KeyEmailOnRequestSent, value); Raise(); }
        }

        public static bool EmailOnRequestReceived
        {
            get => _store.Get(KeyEmailOnRequestReceived, true);
            set { _store.Set(KeyEmailOnRequestReceived, value); Raise(); }
        }

        public static string DefaultPresence
        {
            get
            {
                // The ?? catches a null stored value, which the default argument does not cover.
                var v = _store.Get<string>(KeyDefaultPresence, "online") ?? "online";
                // A stored value outside the allowed four, such as "busy", reads as "online".
                return v is "online" or "away" or "invisible" or "offline" ? v : "online";
            }
            // A null, empty or whitespace-only value is stored as "online"; any other text is
            // stored as given and checked only on read.
            set { _store.Set(KeyDefaultPresence, string.IsNullOrWhiteSpace(value) ? "online" : value); Raise(); }
        }

        public static string AllowRequestsFrom
        {
            get
            {
                var v = _store.Get<string>(KeyAllowRequestsFrom, "everyone") ?? "everyone";
                // Same read-side check as DefaultPresence, with "everyone" as the fallback for
                // missing or unrecognised values.
                return v is "everyone" or "friends_of_friends" or "no_one" ? v : "everyone";
            }
            set { _store.Set(KeyAllowRequestsFrom, string.IsNullOrWhiteSpace(value) ? "everyone" : value); Raise(); }
        }

        public static string ProfileVisibility
        {
            get
            {
                var v = _store.Get<string>(KeyProfileVisibility, "public") ?? "public";
                // Anything other than the three listed values, including a differently cased one,
                // reads as "public".
                return v is "public" or "friends_only" or "private" ? v : "public";
            }
            set { _store.Set(KeyProfileVisibility, string.IsNullOrWhiteSpace(value) ? "public" : value); Raise(); }
        }

        public static bool MessageToastsEnabled
        {
            get => _store.Get(KeyMessageToasts, true);
            set { _store.Set(KeyMessageToasts, value); Raise(); }
        }

        public static bool RequestToastsEnabled
        {
            get => _store.Get(KeyRequestToasts, true);
            set { _store.Set(KeyRequestToasts, value); Raise(); }
        }

        public static bool ReadReceiptsEnabled
        {
            get => _store.Get(KeyReadReceipts, true);
            set { _store.Set(KeyReadReceipts, value); Raise(); }
        }

        public static bool DeliveryReceiptsEnabled
        {
            get => _store.Get(KeyDeliveryReceipts, true);
            set { _store.Set(KeyDeliveryReceipts, value); Raise(); }
        }

        public static bool DockEnabled
        {
            get => _store.Get(KeyDockEnabled, true);
            set { _store.Set(KeyDockEnabled, value); Raise(); }
        }

        /// <summary>
        /// The only setting here that defaults to false.
        /// </summary>
        public static bool OpenDmLinksInSystemBrowser
        {
            get => _store.Get(KeyOpenDmLinksInSystemBrowser, false);
            set { _store.Set(KeyOpenDmLinksInSystemBrowser, value); Raise(); }
        }

        /// <summary>
        /// Raises Changed once after the store resets, rather than once per setting.
        /// </summary>
        public static void ResetToDefaults()
        {
            _store.ResetToDefaults();
            Raise();
        }
    }
}
