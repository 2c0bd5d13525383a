namespace EvmeRen.Services.Platform
{
    // Aggregate data for one decade bucket.

    public class AtlasEraData
    {
        // Decade key (e.g. "1980s", "2000s").

        public string Decade { get; set; } = string.Empty;

        public int GameCount { get; set; }

        /// <summary>
        /// Most common genre in the decade. It is empty when the decade has none.
        /// </summary>
        public string TopGenre { get; set; } = string.Empty;
    }
}
