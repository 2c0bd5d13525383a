/*
 * Persists daily challenge progress as integer counts keyed by string, with a last-updated time
 * and a schema version string defaulting to 1.0.
 */
using System;
using System.Collections.Generic;

namespace EvmeRen.Models
{
    public class ChallengeProgressData
    {
        public Dictionary<string, int> DailyProgress { get; set; } = new Dictionary<string, int>();
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
        public string SchemaVersion { get; set; } = "1.0";
    }
}
