using System;

namespace EvmeRen.Models.Crosshair
{
    /// <summary>
    /// A user's named crosshair, persisted between sessions. Wraps a CrosshairSpec
    /// with the bookkeeping fields the design's save flow needs — a stable id, a
    /// display name, and timestamps so the list can be ordered by recency.
    /// </summary>
    public sealed class SavedCrosshair
    {
        /// <summary>
        /// Id is the stable identity for a save. Name is only for display and may repeat.
        /// </summary>
        public string         Id          { get; set; } = string.Empty;
        public string         Name        { get; set; } = string.Empty;
        /// <summary>
        /// Each save starts with its own new spec instead of a shared default instance.
        /// </summary>
        public CrosshairSpec  Spec        { get; set; } = new();
        /// <summary>
        /// Both timestamps default to the moment of construction, in UTC. A deserialized record
        /// replaces them with its stored values when those are present.
        /// </summary>
        public DateTime       CreatedUtc  { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Nothing in this class advances ModifiedUtc. Whoever edits Spec or Name has to set it, or
        /// recency ordering goes stale.
        /// </summary>
        public DateTime       ModifiedUtc { get; set; } = DateTime.UtcNow;
    }
}
