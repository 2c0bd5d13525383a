/*
 * One saved message content with the time of its edit.
 */
namespace EvmeRen.Models.Social;

public class MessageEditHistoryEntry
{
    public DateTime EditedUtc { get; set; }
    public string Content { get; set; } = "";
}
