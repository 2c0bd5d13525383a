/*
 * Stores the position and size of the overlay, along with visibility flags for each component.
 */
using System.Collections.Generic;

namespace EvmeRen.Models.Speedrun
{
    /// <summary>One saved overlay arrangement — geometry + which components show.</summary>
    public sealed class OverlayLayoutConfig
    {
        public string PresetKey { get; set; } = "Standard";
        public double X { get; set; } = 40;
        public double Y { get; set; } = 40;
        public double Width { get; set; } = 320;
        public double Height { get; set; } = 420;
        /// <summary>
        /// Starts empty, and this class puts no keys in it.
        /// </summary>
        public Dictionary<string, bool> ComponentVisibility { get; set; } = new();
        public bool IsGhost { get; set; }
    }
}
