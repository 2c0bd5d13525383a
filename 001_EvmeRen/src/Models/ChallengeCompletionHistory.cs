using System;
using System.Collections.Generic;

namespace EvmeRen.Models
{
    /// <summary>
    /// Persisted list of completed challenges, saved with a schema version.
    /// </summary>
    public class ChallengeCompletionHistory
    {
        public List<ChallengeCompletionRecord> Completions { get; set; } = new List<ChallengeCompletionRecord>();
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
        public string SchemaVersion { get; set; } = "1.0";
    }

    /// <summary>
    /// A completed challenge and the rewards it granted
    /// </summary>
    public class ChallengeCompletionRecord
    {
        public string ChallengeId { get; set; } = string.Empty;
        public DateTime CompletedAt { get; set; } = DateTime.UtcNow; // When the challenge was completed
        /// <summary>
        /// True by default, so a record is taken as claimed unless set otherwise.
        /// </summary>
        public bool RewardsClaimed { get; set; } = true; // Whether rewards were claimed
        public ChallengeDifficulty Difficulty { get; set; } // Store difficulty for historical tracking
        /// <summary>
        /// Amounts are stored as granted, so later changes to a challenge do not alter past
        /// history.
        /// </summary>
        public int LevelXPAwarded { get; set; } // Store actual reward amounts
        public int CreditsAwarded { get; set; }
        public int GameScoreAwarded { get; set; }
    }
}
