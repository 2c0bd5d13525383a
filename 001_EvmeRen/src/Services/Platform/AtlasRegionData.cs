using System.Collections.Generic;

namespace EvmeRen.Services.Platform
{
    // Aggregate data for one region/country.

    public class AtlasRegionData
    {
        // ISO 3166-1 alpha-2 code (e.g. "US", "DE").

        public string Country { get; set; } = string.Empty;

        /// <summary>
        /// Number of games counted for this country.
        /// </summary>
        public int GameCount { get; set; }

        public List<string> Developers { get; set; } = new List<string>();

        public double TotalPlaytimeHours { get; set; }
    }
}
