using System;

namespace EvmeRen.Models.History
{
    /// <summary>
    /// One day's launch activity.
    /// </summary>
    public sealed class DayActivity
    {
        /// <summary>The calendar day this row aggregates.</summary>
        public DateTime Date { get; set; }
        /// <summary>Launches that landed on this day.</summary>
        public int SessionCount { get; set; }
        /// <summary>Minutes of play time on this day.</summary>
        public int Minutes { get; set; }
        /// <summary>Activity level of this day.</summary>
        public int Level { get; set; }
    }
}
