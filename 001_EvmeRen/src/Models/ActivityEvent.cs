namespace EvmeRen.Models
{
    /// <summary>
    /// Record of a single currency movement. Id identifies the event.
    /// </summary>
    public class ActivityEvent
    {
        /// <summary>
        /// A fresh Guid per instance, so each constructed event gets its own identity unless a
        /// loaded value overwrites it.
        /// </summary>
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public System.DateTime Timestamp { get; set; } = System.DateTime.UtcNow;

        public ActivityType Type { get; set; }
        public long PointsAwarded { get; set; }
        public long WalletCreditsAwarded { get; set; }
        public string Context { get; set; }

        /// <summary>GameScore balance immediately after this event.</summary>
        public long GameScoreAfter { get; set; }
        /// <summary>
        /// Wallet balance immediately after this event, the counterpart of GameScoreAfter.
        /// </summary>
        public long WalletAfter { get; set; }
    }
}
