using System;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// One install, reinstall or uninstall of a game, as GameHistoryEventStore appends it.
    /// EventType is "Installed", "Reinstalled" or "Uninstalled".
    /// </summary>
    public class GameHistoryEvent
    {
        public string GameId { get; set; } = string.Empty;
        public string AppId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
        public string EventType { get; set; } = string.Empty;
        public DateTime TimestampUtc { get; set; }
    }
}
