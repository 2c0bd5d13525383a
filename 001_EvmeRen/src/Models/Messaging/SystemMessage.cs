using System;

namespace EvmeRen.Models.Messaging
{
    /// <summary>One in-app message: sender, subject, body, kind, category, creation time and read state.</summary>
    public class SystemMessage
    {
        public long Id { get; set; }
        /// <summary>
        /// The defaults mark an unset message as a "system" category, "user" kind.
        /// </summary>
        public string Category { get; set; } = "system";
        public string Sender { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Body { get; set; } = "";
        public string Kind { get; set; } = "user";
        /// <summary>
        /// Default is MinValue until set.
        /// </summary>
        public DateTime CreatedUtc { get; set; }
        /// <summary>
        /// False means unread.
        /// </summary>
        public bool Read { get; set; }
        /// <summary>Optional banner image for the reader.</summary>
        public string? ImageUrl { get; set; }
    }
}
