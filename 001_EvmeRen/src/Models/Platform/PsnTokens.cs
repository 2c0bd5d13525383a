using System;

namespace EvmeRen.Models.Platform
{
    /// <summary>
    /// OAuth tokens for a PSN account.
    /// </summary>
    public sealed class PsnTokens
    {
        public string AccessToken { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;
        /// <summary>
        /// Compared against DateTime.UtcNow, so the value must be stored as UTC.
        /// </summary>
        public DateTime ExpiresUtc { get; set; }
        public DateTime RefreshExpiresUtc { get; set; }
        /// <summary>The account id these tokens belong to. Empty on tokens saved before this field existed.</summary>
        public string AccountId { get; set; } = string.Empty;

        /// <summary>
        /// ExpiresUtc defaults to MinValue, so tokens without an expiry are never access-valid.
        /// </summary>
        public bool IsAccessValid => !string.IsNullOrWhiteSpace(AccessToken)
            && DateTime.UtcNow < ExpiresUtc;

        /// <summary>True when a refresh token exists and has not expired. A default
        /// RefreshExpiresUtc means the expiry is unknown and is treated as still valid.</summary>
        public bool CanRefresh => !string.IsNullOrWhiteSpace(RefreshToken)
            && (RefreshExpiresUtc == default || DateTime.UtcNow < RefreshExpiresUtc);
    }
}
