/*
 * Contract for social backend calls, with one async method per operation and an optional
 * cancellation token on each. Friend actions return SocialActionResult, and presence updates and
 * read or delivered markers return a bool. Message content travels as wireContent, the same
 * parameter name as in IMessageCryptoService.DecodeInbound, rather than plaintext.
 */
using EvmeRen.Models.Social;

namespace EvmeRen.Services.Social;

public interface ISocialApiClient
{
    Task<IReadOnlyList<FriendEntry>> GetFriendsAsync(CancellationToken ct = default);
    /// <summary>
    /// Game name, platform and app id are passed as plain strings with no typed model.
    /// </summary>
    Task<SocialActionResult> SendGameInviteAsync(string toPublicId, string gameName, string platform, string appId, CancellationToken ct = default);
    Task<SocialActionResult> SendRequestAsync(string target, CancellationToken ct = default);
    Task<SocialActionResult> AcceptAsync(string publicId, CancellationToken ct = default);
    Task<SocialActionResult> DeclineAsync(string publicId, CancellationToken ct = default);
    Task<SocialActionResult> CancelAsync(string publicId, CancellationToken ct = default);
    Task<SocialActionResult> RemoveAsync(string publicId, CancellationToken ct = default);
    Task<SocialActionResult> BlockAsync(string publicId, CancellationToken ct = default);
    Task<SocialActionResult> UnblockAsync(string publicId, CancellationToken ct = default);
    Task<IReadOnlyList<BlockedUser>> GetBlockedAsync(CancellationToken ct = default);
    Task<IReadOnlyList<FriendSearchResult>> SearchAsync(string query, CancellationToken ct = default);
    /// <summary>
    /// status is a plain string here while IPresenceService uses PresenceStatus, so a
    /// PresenceStatus has to be turned into a string before this call.
    /// </summary>
    Task<bool> SetPresenceAsync(string status, CancellationToken ct = default);
    Task<bool> SendPresenceHeartbeatAsync(CancellationToken ct = default);
    Task<bool> SendPresenceOfflineAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Conversation>> GetConversationsAsync(CancellationToken ct = default);
    /// <summary>
    /// beforeId defaults to null and take to 50; HasMore comes back with the page.
    /// </summary>
    Task<(IReadOnlyList<DirectMessage> Messages, bool HasMore)> GetMessagesAsync(string withPublicId, long? beforeId = null, int take = 50, CancellationToken ct = default);
    Task<SocialActionResult> SendMessageAsync(string toPublicId, string wireContent, long? replyToMessageId = null, CancellationToken ct = default);
    Task<bool> MarkReadAsync(string withPublicId, long upToMessageId, CancellationToken ct = default);
    /// <summary>
    /// Same shape as MarkReadAsync, with upToMessageId setting the delivered mark.
    /// </summary>
    Task<bool> MarkDeliveredAsync(string withPublicId, long upToMessageId, CancellationToken ct = default);
    Task<MessageReactionResult> ReactAsync(long messageId, string emoji, CancellationToken ct = default);
    Task<SocialActionResult> EditMessageAsync(long messageId, string wireContent, CancellationToken ct = default);
    Task<SocialActionResult> SendTypingAsync(string withPublicId, CancellationToken ct = default);
    Task<LinkPreview> UnfurlAsync(string url, CancellationToken ct = default);
    /// <summary>
    /// Unlike IMessagingService.SearchMessagesAsync, withPublicId, take and beforeId have no
    /// defaults here, so every caller must pass them.
    /// </summary>
    Task<MessageSearchResults> SearchMessagesAsync(string query, string? withPublicId, int take, long? beforeId, CancellationToken ct = default);
    /// <summary>
    /// mutedUntilUtc is a string here, whereas IMessagingService takes a DateTime plus a separate
    /// unmute flag that has no parameter here. The updated Conversation is returned instead of a
    /// bool.
    /// </summary>
    Task<Conversation> SetConversationStateAsync(string withPublicId, bool? pinned, string? mutedUntilUtc, bool? forcedUnread, bool? clear, CancellationToken ct = default);
    Task<SocialActionResult> UnsendMessageAsync(long messageId, CancellationToken ct = default);
    Task<IReadOnlyList<MessageEditHistoryEntry>> GetEditHistoryAsync(long messageId, CancellationToken ct = default);
    Task<SocialHubSnapshot> GetHubAsync(CancellationToken ct = default);
    Task<SocialSettings> GetSettingsAsync(CancellationToken ct = default);
    Task<bool> SaveSettingsAsync(SocialSettings settings, CancellationToken ct = default);
}
