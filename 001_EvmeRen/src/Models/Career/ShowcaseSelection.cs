using System;
using System.Collections.Generic;

namespace EvmeRen.Models.Career
{
    // Qué de la trayectoria del jugador se muestra en su vitrina.
    public enum ShowcaseSlotKind
    {
        Achievement,
        Challenge,
        LeaderboardRank,
    }

    /// <summary>
    /// Un elemento fijado en la vitrina: un logro, un reto o una posición en un ranking.
    /// </summary>
    public class ShowcasePin
    {
        public ShowcaseSlotKind Kind { get; set; } = ShowcaseSlotKind.Achievement;

        public string ItemId { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public string? IconKey { get; set; }

        public string? Detail { get; set; }

        /// <summary>
        /// Set when the object is created, so a deserialized pin without this field gets the load
        /// time.
        /// </summary>
        public System.DateTime PinnedAtUtc { get; set; } = System.DateTime.UtcNow;
    }

    public class ShowcaseSelection
    {
        /// <summary>
        /// The three lists are plain and accept any count; this limit has to be enforced by whoever
        /// adds pins.
        /// </summary>
        public const int MaxPerCategory = 3;

        public List<ShowcasePin> Achievements { get; set; } = new();

        public List<ShowcasePin> Challenges { get; set; } = new();

        public List<ShowcasePin> LeaderboardRanks { get; set; } = new();
    }
}
