/*
 * Contract for the client-side friend list. Friends, Blocked and the pending and unread counts are
 * readable state, and FriendsChanged and RequestReceived notify listeners. Request, accept,
 * decline, cancel, remove, block and unblock each return a SocialActionResult. ApplyPresence,
 * NoteIncomingMessage and ClearUnread are synchronous updates keyed by public id.
 */
using EvmeRen.Models.Social;

namespace EvmeRen.Services.Social;

public interface IFriendService
{
    IReadOnlyList<FriendEntry> Friends { get; }
    IReadOnlyList<BlockedUser> Blocked { get; }
    int PendingRequestCount { get; }
    int TotalUnread { get; }
    event Action FriendsChanged;
    event Action<FriendEntry> RequestReceived;
    void Start();
    Task RefreshAsync(CancellationToken ct = default);
    /// <summary>
    /// The nullable result means a lookup by public id may find no entry.
    /// </summary>
    FriendEntry? TryGet(string publicId);
    Task<SocialActionResult> SendRequestAsync(string target, CancellationToken ct = default);
    Task<SocialActionResult> AcceptAsync(string publicId, CancellationToken ct = default);
    Task<SocialActionResult> DeclineAsync(string publicId, CancellationToken ct = default);
    Task<SocialActionResult> CancelAsync(string publicId, CancellationToken ct = default);
    Task<SocialActionResult> RemoveAsync(string publicId, CancellationToken ct = default);
    Task<SocialActionResult> BlockAsync(string publicId, CancellationToken ct = default);
    Task<SocialActionResult> UnblockAsync(string publicId, CancellationToken ct = default);
    Task<IReadOnlyList<FriendSearchResult>> SearchAsync(string query, CancellationToken ct = default);
    /// <summary>
    /// lastSeenUtc is nullable, so a presence update may come without a last-seen time.
    /// </summary>
    void ApplyPresence(string publicId, string presence, DateTime? lastSeenUtc);
    void NoteIncomingMessage(string fromPublicId);
    void ClearUnread(string publicId);
}
