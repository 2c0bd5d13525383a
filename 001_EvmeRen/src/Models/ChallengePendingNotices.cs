using System;
using System.Collections.Generic;

namespace EvmeRen.Models
{
    /// <summary>
    /// Queue of challenge completion notices that are still pending.
    /// </summary>
    public class ChallengePendingNotices
    {
        /// <summary>
        /// Notices stay in this list until they are shown; the schema version is saved with the
        /// file.
        /// </summary>
        public List<ChallengePendingNotice> Pending { get; set; } = new List<ChallengePendingNotice>();
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
        public string SchemaVersion { get; set; } = "1.0";
    }
}
