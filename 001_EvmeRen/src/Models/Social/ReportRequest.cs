/*
 * Data for a report against a user: the target kind, the offender's identity, where it happened,
 * the content as an id, text or URL, optional image and audio evidence as bytes, a reason, and
 * details.
 */
namespace EvmeRen.Models.Social;

public sealed class ReportRequest
{
    public ReportTargetKind Kind { get; set; }
    public string OffenderPublicId { get; set; } = string.Empty;
    public string? OffenderDisplayName { get; set; }
    public string? OffenderAvatarUrl { get; set; }
    public string SurfaceLabel { get; set; } = string.Empty;
    public string? ContentId { get; set; }
    public string? ContentText { get; set; }
    public string? ContentUrl { get; set; }
    public byte[]? EvidenceImage { get; set; }
    public byte[]? EvidenceAudio { get; set; }
    public ReportReason Reason { get; set; }
    public string? Details { get; set; }
}
