/*
 * Holds a user's linked Steam and GOG account details plus self-entered profile fields, all
 * strings that default to empty. The Steam and GOG values sit behind explicit backing fields whose
 * setters assign only when the new value differs. No event is raised, so the result matches a
 * plain auto-property. The last five properties are plain auto-properties. Nothing here checks the
 * format of ids, URLs or country codes.
 */
namespace EvmeRen.Models
{
    public class UserProfile
    {
        /// <summary>
        /// The backing fields start empty, but the setters accept null. Assigning null to a field
        /// that holds text stores null, so readers cannot assume a non-null value.
        /// </summary>
        private string _steam64Id = string.Empty;
        private string _steamProfileName = string.Empty;
        private string _steamProfileUrl = string.Empty;
        private string _steamCountryCode = string.Empty;
        private string _steamMemberSince = string.Empty;
        private string _steamAvatarUrl = string.Empty;
        private string _steamCountryFlagUrl = string.Empty;
        private string _gogProfileName = string.Empty;
        private string _gogProfileUrl = string.Empty;
        private string _gogCountryCode = string.Empty;
        private string _gogCountryFlagEmoji = string.Empty;
        private string _gogMemberSince = string.Empty;
        private string _gogCountryFlagUrl = string.Empty;
        private string _gogAvatarUrl = string.Empty;
        private string _gogUserId = string.Empty;

        /// <summary>
        /// String != compares by content, so reassigning equal text is skipped. Steam64Id is kept
        /// as a string, so any numeric check falls to callers.
        /// </summary>
        public string Steam64Id
        {
            get => _steam64Id;
            set { if (_steam64Id != value) { _steam64Id = value; } }
        }

        public string SteamProfileName
        {
            get => _steamProfileName;
            set { if (_steamProfileName != value) { _steamProfileName = value; } }
        }

        public string SteamProfileUrl
        {
            get => _steamProfileUrl;
            set { if (_steamProfileUrl != value) { _steamProfileUrl = value; } }
        }

        public string SteamCountryCode
        {
            get => _steamCountryCode;
            set { if (_steamCountryCode != value) { _steamCountryCode = value; } }
        }

        public string SteamMemberSince
        {
            get => _steamMemberSince;
            set { if (_steamMemberSince != value) { _steamMemberSince = value; } }
        }

        public string SteamAvatarUrl
        {
            get => _steamAvatarUrl;
            set { if (_steamAvatarUrl != value) { _steamAvatarUrl = value; } }
        }

        public string SteamCountryFlagUrl
        {
            get => _steamCountryFlagUrl;
            set { if (_steamCountryFlagUrl != value) { _steamCountryFlagUrl = value; } }
        }

        /// <summary>
        /// The GOG block follows the same pattern. Besides a flag URL, it adds GogCountryFlagEmoji,
        /// which has no Steam counterpart.
        /// </summary>
        public string GogProfileName
        {
            get => _gogProfileName;
            set { if (_gogProfileName != value) { _gogProfileName = value; } }
        }

        public string GogProfileUrl
        {
            get => _gogProfileUrl;
            set { if (_gogProfileUrl != value) { _gogProfileUrl = value; } }
        }

        public string GogCountryCode
        {
            get => _gogCountryCode;
            set { if (_gogCountryCode != value) { _gogCountryCode = value; } }
        }

        public string GogCountryFlagEmoji
        {
            get => _gogCountryFlagEmoji;
            set { if (_gogCountryFlagEmoji != value) { _gogCountryFlagEmoji = value; } }
        }

        public string GogMemberSince
        {
            get => _gogMemberSince;
            set { if (_gogMemberSince != value) { _gogMemberSince = value; } }
        }

        public string GogCountryFlagUrl
        {
            get => _gogCountryFlagUrl;
            set { if (_gogCountryFlagUrl != value) { _gogCountryFlagUrl = value; } }
        }

        public string GogAvatarUrl
        {
            get => _gogAvatarUrl;
            set { if (_gogAvatarUrl != value) { _gogAvatarUrl = value; } }
        }

        public string GogUserId
        {
            get => _gogUserId;
            set { if (_gogUserId != value) { _gogUserId = value; } }
        }

        /// <summary>
        /// These five fields have no change check and no link to either account. For example,
        /// DisplayName is independent of SteamProfileName and GogProfileName.
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;
        public string Bio { get; set; } = string.Empty;
        public string CustomAvatarPath { get; set; } = string.Empty;
        public string PreferredCountry { get; set; } = string.Empty;
        public string Pronouns { get; set; } = string.Empty;
    }
}
