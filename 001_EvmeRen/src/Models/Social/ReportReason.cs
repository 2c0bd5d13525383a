/*
 * Eight report reasons, numbered from SexualContent 0 to Other 7.
 */
namespace EvmeRen.Models.Social
{
    public enum ReportReason
    {
        SexualContent,
        ChildSafety,
        Harassment,
        Violence,
        HateSpeech,
        Spam,
        Impersonation,
        Other,
    }
}
