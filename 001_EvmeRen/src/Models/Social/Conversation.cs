/*
 * One conversation summary with identity, last-message details, unread count and flags such as
 * pinned, muted and forced unread. DisplayPreview turns the last message kind into the text that
 * is shown.
 */
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Models.Social;

public class Conversation
{
    public long ConversationId { get; set; }
    public string PublicId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? AvatarPath { get; set; }
    public string LastMessagePreview { get; set; } = "";
    public ConversationPreviewKind LastMessageKind { get; set; } = ConversationPreviewKind.PlainText;
    public DateTime LastMessageUtc { get; set; }
    public long LastMessageId { get; set; }
    /// <summary>
    /// Photo and Voice return a localized label with an emoji and Unsent returns a plain localized
    /// label, ignoring the stored text; PlainText and any other kind return LastMessagePreview
    /// unchanged.
    /// </summary>
    public string DisplayPreview => LastMessageKind switch
    {
        ConversationPreviewKind.Photo => "📷 " + LocalizationManager.Tr("Photo"),
        ConversationPreviewKind.Voice => "🎤 " + LocalizationManager.Tr("Voice message"),
        ConversationPreviewKind.Unsent => LocalizationManager.Tr("Message unsent"),
        _ => LastMessagePreview,
    };
    public bool LastMessageMine { get; set; }
    public int UnreadCount { get; set; }
    public bool Pinned { get; set; }
    public bool Muted { get; set; }
    public DateTime? MutedUntilUtc { get; set; }
    public bool ForcedUnread { get; set; }
    public DateTime? ClearedBeforeUtc { get; set; }
}
