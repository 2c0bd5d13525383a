/*
 * Outcome of a reaction request: an ok flag, error text and the resulting reactions.
 */
namespace EvmeRen.Models.Social;

public class MessageReactionResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public List<MessageReactionEntry> Reactions { get; set; } = new();
}
