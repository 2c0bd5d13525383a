/*
 * Outcome of a social action, with an optional status and message and conversation ids.
 */
namespace EvmeRen.Models.Social;

public class SocialActionResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? Status { get; set; }
    public long MessageId { get; set; }
    public long ConversationId { get; set; }
}
