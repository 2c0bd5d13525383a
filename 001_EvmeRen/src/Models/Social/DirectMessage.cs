/*
 * One direct message with its delivery and read times, optional image or voice attachment data, a
 * reply reference, edit and unsend state, and reactions.
 */
namespace EvmeRen.Models.Social;

public class DirectMessage
{
    public long Id { get; set; }
    public long ConversationId { get; set; }
    public bool Mine { get; set; }
    public string? FromPublicId { get; set; }
    public string Content { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public DateTime? DeliveredUtc { get; set; }
    public DateTime? ReadUtc { get; set; }
    /// <summary>
    /// IsImage and IsVoice are separate flags, and each attachment kind has its own local path,
    /// token, size or duration, and failure flag.
    /// </summary>
    public bool IsImage { get; set; }
    public string? ImageLocalPath { get; set; }
    public string? ImageToken { get; set; }
    public int ImageWidth { get; set; }
    public int ImageHeight { get; set; }
    public bool ImageFailed { get; set; }
    public string? MediaOfferWire { get; set; }
    public bool IsVoice { get; set; }
    public string? VoiceLocalPath { get; set; }
    public string? VoiceToken { get; set; }
    public int VoiceDurationMs { get; set; }
    public bool VoiceFailed { get; set; }
    /// <summary>
    /// The reply preview and sender name are stored on this message, so a quoted reply can be shown
    /// from this object alone.
    /// </summary>
    public long? ReplyToMessageId { get; set; }
    public string? ReplyToPreview { get; set; }
    public string? ReplyToSenderName { get; set; }
    public DateTime? EditedUtc { get; set; }
    public int EditCount { get; set; }
    public DateTime? UnsentUtc { get; set; }
    public List<MessageReactionEntry> Reactions { get; set; } = new();
}
