namespace EvmeRen.Models
{
    /// <summary>
    /// Account identity stamp used for account and settings page display.
    /// </summary>
    public sealed class EvmeRenAccountStamp
    {
        public string DisplayName { get; set; } = "";
        public string CountryCode { get; set; } = "";
        public string CountryFlag { get; set; } = "";
        /// <summary>
        /// Null means no membership date is known. MemberSinceText is held separately and is not
        /// derived from this value here.
        /// </summary>
        public System.DateTime? MemberSinceUtc { get; set; } = null;
        public string MemberSinceText { get; set; } = "";
        /// <summary>
        /// False by default, so a new stamp represents no account until this is set.
        /// </summary>
        public bool HasAccount { get; set; } = false;
    }
}
