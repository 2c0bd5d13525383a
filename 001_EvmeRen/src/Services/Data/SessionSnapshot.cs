using System;
using System.Collections.Generic;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// The sessions GameSessionCoordinator checkpoints to disk while games run, so a restart can
    /// resume them or record them as played.
    /// </summary>
    public class SessionSnapshotData
    {
        public List<SessionSnapshot> Sessions { get; set; } = new List<SessionSnapshot>();
    }

    /// <summary>
    /// One running session at its last checkpoint (SavedUtc): its clocks, what was already
    /// committed to playtime, and what it has earned so far. Pids tie a relaunched process back to it.
    /// </summary>
    public class SessionSnapshot
    {
        public string GameId { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string ExePath { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
        public bool IsRetro { get; set; }
        public List<int> Pids { get; set; } = new List<int>();
        public DateTime StartedUtc { get; set; }
        public DateTime SavedUtc { get; set; }
        public double TotalSeconds { get; set; }
        public double ActiveSeconds { get; set; }
        public double CommittedSeconds { get; set; }
        public double CommittedActiveSeconds { get; set; }
        public int FedActiveMinutes { get; set; }
        public double ChallengeSeconds { get; set; }
        public int FedChallengeMinutes { get; set; }
        public long EarnedCr { get; set; }
        public long EarnedGs { get; set; }
        public long EarnedXp { get; set; }
    }
}
