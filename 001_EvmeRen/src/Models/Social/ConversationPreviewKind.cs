/*
 * What a conversation preview shows: plain text, a photo, voice or an unsent message.
 */
namespace EvmeRen.Models.Social
{
    public enum ConversationPreviewKind { PlainText, Photo, Voice, Unsent }
}
