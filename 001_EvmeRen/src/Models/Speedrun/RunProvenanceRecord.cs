/*
 * Holds the provenance data for one attempt: its target and category, start and end times, RTA and
 * optional IGT, split timestamps, hashes of the ROM, executable and recording, integrity flags and
 * an HMAC string. It only stores these values and does no computing or checking of its own. The
 * nullable IgtMs, RomSha1 and DatMatched can be absent, unlike RtaMs and ExeSha256.
 */
using System;

namespace EvmeRen.Models.Speedrun
{
    /// <summary>
    /// The honesty record for one run.
    /// </summary>
    public sealed class RunProvenanceRecord
    {
        public string AttemptId{ get; set; }=string.Empty;
        public string TargetId{ get; set; }=string.Empty;
        public string TargetTitle{ get; set; }=string.Empty;
        public string PlatformKey{ get; set; }=string.Empty;
        public string Kind{ get; set; }=string.Empty;
        public string CategoryId{ get; set; }=string.Empty;
        public string CategoryName{ get; set; }=string.Empty;
        public DateTime StartedUtc{ get; set; }
        public DateTime EndedUtc{ get; set; }
        public long RtaMs{ get; set; }
        public long? IgtMs{ get; set; }
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        public long[] SplitTimestampsMs{ get; set; }=Array.Empty<long>();
        public string? RomSha1{ get; set; }
        public string ExeSha256{ get; set; }=string.Empty;
        public string IdentityKey{ get; set; }=string.Empty;
        public bool? DatMatched{ get; set; }
        public bool MonotonicConsistent{ get; set; }
        public bool FlaggedProcessDetected{ get; set; }
        public bool DebuggerDetected{ get; set; }
        public bool RuntimeCompromised{ get; set; }
        public bool IsIntegrityFlagged{ get; set; }
        public string? FlagReason{ get; set; }
        public string? RecordingPath{ get; set; }
        public string? RecordingSha256{ get; set; }
        public string Hmac{ get; set; }=string.Empty;
        public DateTime CreatedUtc{ get; set; }
    }
}
