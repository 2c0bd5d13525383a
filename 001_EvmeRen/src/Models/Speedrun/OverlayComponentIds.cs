using EvmeRen.Services.Core;

namespace EvmeRen.Models.Speedrun
{
    /// <summary>
    /// Short string keys for the speedrun overlay components, one constant per component and
    /// fourteen in all.
    /// </summary>
    public static class OverlayComponentIds
    {
        /// <summary>
        /// The values are lower case and often differ from the constant names (SumOfBest is "sob"),
        /// so look them up by value. Because they are const, callers get the strings copied in when
        /// they build.
        /// </summary>
        public const string TitleRow = "title";
        public const string AttemptCounter = "attempts";
        public const string SplitsList = "splits";
        public const string PrimaryTimer = "timer";
        public const string SegmentTimer = "segment"; // current split's own running timer
        public const string SumOfBest = "sob";
        public const string BestPossible = "bpt";
        public const string PossibleSave = "possiblesave";
        public const string Pace = "pace";
        public const string PbChance = "pbchance";
        public const string PreviousSegment = "prevseg";
        public const string WorldRecord = "wr";
        public const string PoweredBy = "poweredby";
        public const string RecLive = "reclive";
    }
}
