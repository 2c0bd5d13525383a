/*
 * Records one speedrun attempt: when it ran, its final times, its segment times and gold splits,
 * how it ended, links to its recording and provenance, and integrity flags. EndedUtc and the final
 * times stay null until they are set.
 */
using System;

namespace EvmeRen.Models.Speedrun
{
    public sealed class SpeedrunAttempt
    {
        public string Id { get; set; } = string.Empty;
        public string TargetId { get; set; } = string.Empty;
        public string CategoryId { get; set; } = string.Empty;
        public DateTime StartedUtc { get; set; }
        public DateTime? EndedUtc { get; set; }
        public long? FinalRtaMs { get; set; }
        public long? FinalIgtMs { get; set; }
        /// <summary>
        /// Both arrays start empty rather than null, so reading a fresh attempt needs no null
        /// check.
        /// </summary>
        public long[] SegmentTimesMs { get; set; } = Array.Empty<long>();
        public int[] GoldSplitOrders { get; set; } = Array.Empty<int>();
        public bool Completed { get; set; }
        public bool Reset { get; set; }
        public bool IsPb { get; set; }
        public string? RecordingPath { get; set; }
        public string? RecordingSha256 { get; set; }
        public string? ProvenanceId { get; set; }
        public string? AttestationRunId { get; set; }
        public bool IsIntegrityFlagged { get; set; }
        public string? FlagReason { get; set; }

        /// <summary>
        /// The retimed RTA and video URL are optional extras, kept apart from the recorded final
        /// times.
        /// </summary>
        public bool IsNotable { get; set; }
        public long? RetimedRtaMs { get; set; }
        public string? VideoUrl { get; set; }
    }
}
