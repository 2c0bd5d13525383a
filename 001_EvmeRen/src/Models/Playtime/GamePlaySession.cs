namespace EvmeRen.Models.Playtime
{
    /// <summary>
    /// One play session of a library game, as the session coordinator raises it on start and end
    /// and the playtime store keeps it. Seconds are whole seconds; times are UTC.
    /// </summary>
    public class GamePlaySession
    {
        public string Id { get; set; } = string.Empty;
        public string GameId { get; set; } = string.Empty;
        public DateTime StartedUtc { get; set; }
        public DateTime EndedUtc { get; set; }
        public long TotalSeconds { get; set; }
        public long ActiveSeconds { get; set; }
        public string ExePath { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
        /// <summary>True when the start continues a session resumed from a checkpoint, not a fresh launch.</summary>
        public bool ResumedStart { get; set; }
        public string LibraryId { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
    }
}
