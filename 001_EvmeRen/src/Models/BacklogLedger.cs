using System;

namespace EvmeRen.Models
{
    /// <summary>
    /// A yearly target for how many games from the backlog to finish.
    /// </summary>
    public class BacklogChallenge
    {
        /// <summary>
        /// Id is a 32-digit hex Guid without hyphens, made when the challenge is created.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>Calendar year the target counts games completed within.</summary>
        public int Year { get; set; }

        /// <summary>Number of games to finish.</summary>
        public int TargetCount { get; set; }

        public DateTime StartedUtc { get; set; } = DateTime.UtcNow;

        /// <summary>Set when progress reaches the target.</summary>
        public DateTime? CompletedUtc { get; set; }

        /// <summary>Set when the reward has been granted.</summary>
        public DateTime? ClaimedUtc { get; set; }
    }

    /// <summary>
    /// Backlog pledge state.
    /// </summary>
    public class BacklogPledge
    {
        /// <summary>
        /// StartedUtc and LastKeptUtc stay null until the pledge has been started and kept.
        /// </summary>
        public bool Active { get; set; }
        public DateTime? StartedUtc { get; set; }

        /// <summary>Number of times the pledge was kept.</summary>
        public int TimesKept { get; set; }

        public DateTime? LastKeptUtc { get; set; }
    }
}
