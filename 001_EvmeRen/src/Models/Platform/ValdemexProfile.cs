namespace EvmeRen.Models.Platform
{
    /// <summary>
    /// A Valdemex Connect account's public identity — name, avatar, country flag, member-since.
    /// </summary>
    public sealed class ValdemexProfile
    {
        public string Handle { get; set; } = "";
        /// <summary>
        /// Two-letter upper-case country code.
        /// </summary>
        public string CountryCode { get; set; } = ""; // ISO-3166-1 alpha-2, e.g. "AU"
        /// <summary>Per-country flag image URL.</summary>
        public string CountryFlagUrl { get; set; } = "";
        public string AvatarUrl { get; set; } = "";
        /// <summary>
        /// Free display text as received; it is not parsed as a date.
        /// </summary>
        public string MemberSinceText { get; set; } = "";
    }
}
