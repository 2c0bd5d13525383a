/*
 * Contract for direct messaging. Conversations is the cached list with ConversationsChanged, and
 * separate events carry new messages, receipts, reactions, edits, unsends and typing. SendAsync
 * and EditMessageAsync take plaintext, whereas the matching ISocialApiClient methods take
 * wireContent.
 */
using EvmeRen.Models.Social;

namespace EvmeRen.Services.Social;

public interface IMessagingService
{
    IReadOnlyList<Conversation> Conversations { get; }
    event Action ConversationsChanged;
    event Action<DirectMessage> NewMessageReceived;
    event Action<long, long, bool> ReceiptUpdated;
    event Action<long, long, IReadOnlyList<MessageReactionEntry>> ReactionUpdated;
    event Action<long, long, string, DateTime, int> MessageEdited;
    event Action<long, long, DateTime> MessageUnsent;
    event Action<string, long> TypingReceived;
    Task SendTypingAsync(string toPublicId, CancellationToken ct = default);
    /// <summary>
    /// take defaults to 30 and withPublicId and beforeId to null, so the simplest call searches
    /// with only a query.
    /// </summary>
    Task<MessageSearchResults> SearchMessagesAsync(string query, string? withPublicId = null, int take = 30, long? beforeId = null, CancellationToken ct = default);
    /// <summary>
    /// Every state argument is nullable and defaults to null, so callers pass only what they want
    /// to change. The bool result reports the outcome.
    /// </summary>
    Task<bool> SetConversationStateAsync(string withPublicId, bool? pinned = null, DateTime? mutedUntilUtc = null, bool? unmute = null, bool? forcedUnread = null, bool? clear = null, CancellationToken ct = default);
    Task RefreshConversationsAsync(CancellationToken ct = default);
    /// <summary>
    /// beforeId defaults to null and take to 50. HasMore comes back with the page and tells whether
    /// more messages exist.
    /// </summary>
    Task<(IReadOnlyList<DirectMessage> Messages, bool HasMore)> GetHistoryAsync(string withPublicId, long? beforeId = null, int take = 50, CancellationToken ct = default);
    Task<SocialActionResult> SendAsync(string toPublicId, string plaintext, long? replyToMessageId = null, CancellationToken ct = default);
    Task MarkConversationReadAsync(string withPublicId, long upToMessageId, CancellationToken ct = default);
    Task<MessageReactionResult> ReactAsync(long messageId, string emoji, CancellationToken ct = default);
    Task<SocialActionResult> EditMessageAsync(long messageId, string plaintext, CancellationToken ct = default);
    Task<SocialActionResult> UnsendMessageAsync(long messageId, CancellationToken ct = default);
    Task<IReadOnlyList<MessageEditHistoryEntry>> GetEditHistoryAsync(long messageId, CancellationToken ct = default);
}
