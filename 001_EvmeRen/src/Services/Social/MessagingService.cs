/*
 * Keeps an in-memory, most-recent-first list of chat conversations and turns API calls and
 * realtime pushes into decoded messages and typed events for the UI. Outbound text passes through
 * the crypto service's outbound step before reaching the API client. Inbound content from history,
 * edit history, search and pushes passes through its decode step. The constructor wires the push
 * handlers to the pending-actions applier. Direct messages are deduplicated by id, and image and
 * voice offers are downloaded on a background task before being raised. The conversation list is
 * guarded by one lock and the dedup window by another, and events are raised outside the
 * conversation lock with subscriber exceptions swallowed.
 */
using System.Linq;
using System.Text.Json;
using EvmeRen.Models.Social;
using EvmeRen.Services.Server;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Social;

namespace EvmeRen.Services.Social
{
    /// <summary>Default IMessagingService: caches conversations, decrypts, routes realtime pushes.</summary>
    public sealed class MessagingService : IMessagingService
    {
        private readonly ISocialApiClient _api;
        private readonly IMessageCryptoService _crypto;
        private readonly IFriendService _friends;
        /// <summary>
        /// Source of every realtime push handled here; its events are attached in the constructor.
        /// </summary>
        private readonly PendingActionsApplier _applier;

        /// <summary>Optional P2P transfer service for photos and voice messages; may be null.</summary>
        private readonly IP2pImageTransferService _p2p;

        /// <summary>
        /// Size of the dedup window. Once more than 512 distinct ids have been recorded, the oldest
        /// is forgotten, so a replay of an id older than that window is processed again.
        /// </summary>
        private const int RecentInboundCap = 512;

        /// <summary>
        /// Guards both the _conversations reference, which is swapped on refresh, and the fields of
        /// its rows that this class patches.
        /// </summary>
        private readonly object _gate = new();
        private List<Conversation> _conversations = new();

        /// <summary>
        /// Held only while the dedup set and queue are updated together, independent of _gate.
        /// </summary>
        private readonly object _dedupGate = new();
        /// <summary>
        /// The set answers membership quickly, while the queue keeps insertion order for eviction;
        /// both always hold exactly the same ids.
        /// </summary>
        private readonly HashSet<long> _recentInboundIds = new();
        private readonly Queue<long> _recentInboundOrder = new();

        public MessagingService(ISocialApiClient api,
                                IMessageCryptoService crypto,
                                IFriendService friends,
                                PendingActionsApplier applier,
                                IP2pImageTransferService? p2p = null)
        {
            _api = api;
            _crypto = crypto;
            _friends = friends;
            _applier = applier;
            _p2p = p2p;

            // These handlers can run on whatever thread the applier raises from. They therefore
            // touch shared state only under _gate or _dedupGate.
            _applier.DirectMessageReceived += OnDirectMessage;
            _applier.MessageRead += OnMessageRead;
            _applier.MessageDelivered += OnMessageDelivered;
            _applier.MessageReaction += OnMessageReaction;
            _applier.MessageEdited += OnMessageEdited;
            _applier.MessageUnsent += OnMessageUnsent;
            _applier.TypingReceived += OnTyping;
        }

        /// <summary>
        /// Returns a copy of the list taken under the lock, so callers can enumerate it while
        /// pushes reorder the live list. The Conversation objects inside are the same instances,
        /// not copies.
        /// </summary>
        public IReadOnlyList<Conversation> Conversations { get { lock (_gate) return _conversations.ToList(); } }

        public event Action? ConversationsChanged;
        public event Action<DirectMessage>? NewMessageReceived;
        /// <summary>Realtime receipt, reaction, edit, unsend and typing events raised from pushes.</summary>
        public event Action<long, long, bool>? ReceiptUpdated;                       // conversationId, upToMessageId, isRead
        public event Action<long, long, IReadOnlyList<MessageReactionEntry>>? ReactionUpdated; // conversationId, messageId, reactions
        public event Action<long, long, string?, DateTime, int>? MessageEdited;      // conversationId, messageId, decryptedContent, editedUtc, editCount
        public event Action<long, long, DateTime>? MessageUnsent;                    // conversationId, messageId, unsentUtc
        public event Action<string, long>? TypingReceived;                          // fromPublicId, conversationId

        public async Task RefreshConversationsAsync(CancellationToken ct = default)
        {
            var fresh = await _api.GetConversationsAsync(ct);
            // The whole list is replaced, so rows and unread counts patched locally from pushes
            // since the last refresh are discarded in favour of the server's view.
            lock (_gate) _conversations = fresh.ToList();
            // Seed the conversation state registry from the fresh list.
            ConversationStateRegistry.Refresh(fresh);
            // Raised after every successful refresh, even when the list is unchanged.
            RaiseConversationsChanged();
        }

        public async Task<bool> SetConversationStateAsync(
            string withPublicId, bool? pinned = null, DateTime? mutedUntilUtc = null, bool? unmute = null,
            bool? forcedUnread = null, bool? clear = null, CancellationToken ct = default)
        {
            // A blank id makes no API call and reports failure.
            if (string.IsNullOrWhiteSpace(withPublicId)) return false;
            // Unmute wins over mutedUntil.
            string? muteArg = null;
            if (unmute == true) muteArg = "";
            else if (mutedUntilUtc.HasValue) muteArg = DateTime.SpecifyKind(mutedUntilUtc.Value, DateTimeKind.Utc).ToString("o");

            var state = await _api.SetConversationStateAsync(withPublicId, pinned, muteArg, forcedUnread, clear, ct);
            // A null state means the call failed. In that case nothing local changes and no event
            // is raised.
            if (state == null) return false;

            // Update the registry and the cached conversation row.
            ConversationStateRegistry.Apply(state);
            lock (_gate)
            {
                // Matched by public id, ignoring case. If the conversation is not cached, only the
                // registry is updated, but ConversationsChanged still fires.
                var row = _conversations.FirstOrDefault(c => string.Equals(c.PublicId, withPublicId, StringComparison.OrdinalIgnoreCase));
                if (row != null)
                {
                    row.Pinned = state.Pinned;
                    row.Muted = state.Muted;
                    row.MutedUntilUtc = state.MutedUntilUtc;
                    row.ForcedUnread = state.ForcedUnread;
                    row.ClearedBeforeUtc = state.ClearedBeforeUtc;
                }
            }
            RaiseConversationsChanged();
            return true;
        }

        public async Task<(IReadOnlyList<DirectMessage> Messages, bool HasMore)> GetHistoryAsync(
            string withPublicId, long? beforeId = null, int take = 50, CancellationToken ct = default)
        {
            var (messages, hasMore) = await _api.GetMessagesAsync(withPublicId, beforeId, take, ct);
            foreach (var m in messages)
            {
                // Content is decoded in place on the returned objects first, because the image and
                // voice checks below inspect the decoded text. The image check runs before the
                // voice check, so it wins if both would match.
                m.Content = _crypto.DecodeInbound(m.Content);
                // History rows carrying an image or voice offer are rendered as media bubbles
                // instead of raw wire text.
                if (ImageMessageProtocol.IsImageOffer(m.Content)) ApplyHistoryImage(m);
                else if (VoiceMessageProtocol.IsVoiceOffer(m.Content)) ApplyHistoryVoice(m);
            }
            return (messages, hasMore);
        }

        public Task<SocialActionResult> SendAsync(string toPublicId, string plaintext, long? replyToMessageId = null, CancellationToken ct = default)
        {
            // Null text is encoded and sent as an empty message rather than rejected.
            var content = _crypto.PrepareOutbound(plaintext ?? string.Empty);
            // The API task is returned directly. Sending never patches the cached conversation
            // list; that list changes only through refresh, state changes, mark-read and pushes.
            return _api.SendMessageAsync(toPublicId, content, replyToMessageId, ct);
        }

        /// <summary>
        /// Goes straight to the API with no local cache change.
        /// </summary>
        public Task<MessageReactionResult> ReactAsync(long messageId, string emoji, CancellationToken ct = default)
            => _api.ReactAsync(messageId, emoji, ct);

        public Task<SocialActionResult> EditMessageAsync(long messageId, string plaintext, CancellationToken ct = default)
        {
            var content = _crypto.PrepareOutbound(plaintext ?? string.Empty);
            return _api.EditMessageAsync(messageId, content, ct);
        }

        public Task<SocialActionResult> UnsendMessageAsync(long messageId, CancellationToken ct = default)
            => _api.UnsendMessageAsync(messageId, ct);

        public async Task<IReadOnlyList<MessageEditHistoryEntry>> GetEditHistoryAsync(long messageId, CancellationToken ct = default)
        {
            var edits = await _api.GetEditHistoryAsync(messageId, ct);
            // Each edit-history entry is decoded in place on the returned list.
            foreach (var e in edits) e.Content = _crypto.DecodeInbound(e.Content);
            return edits;
        }

        /// <summary>Marks the conversation read upstream (only when read receipts are
        /// enabled), clears the local unread count and patches the cached row.</summary>
        public async Task MarkConversationReadAsync(string withPublicId, long upToMessageId, CancellationToken ct = default)
        {
            // An empty id or a non-positive message id returns before anything is cleared,
            // including the local unread state.
            if (string.IsNullOrEmpty(withPublicId) || upToMessageId <= 0) return;
            if (EvmeRen.Helpers.SocialPreferences.ReadReceiptsEnabled)
            {
                // Failures of the read call are swallowed, so the local unread state below is
                // still cleared while offline.
                try { await _api.MarkReadAsync(withPublicId, upToMessageId, ct); }
                catch { /* offline — ignored */ }
            }
            // The friend-level unread count is cleared whether or not read receipts are enabled.
            _friends.ClearUnread(withPublicId);

            // Patch the cached row; only raise when the count actually changed.
            bool patched = false;
            lock (_gate)
            {
                var c = _conversations.FirstOrDefault(x => string.Equals(x.PublicId, withPublicId, StringComparison.OrdinalIgnoreCase));
                // Only a cached row with a non-zero count is reset, which keeps repeated mark-read
                // calls from raising events.
                if (c != null && c.UnreadCount != 0)
                {
                    c.UnreadCount = 0;
                    patched = true;
                }
            }
            if (patched) RaiseConversationsChanged();
        }

        /// <summary>Realtime inbound message. Image and voice offers are handled
        /// separately; plain messages update the cached conversation and are raised.</summary>
        private void OnDirectMessage(JsonElement payload)
        {
            try
            {
                // Pushes that are not JSON objects are ignored.
                if (payload.ValueKind != JsonValueKind.Object) return;
                var from = Str(payload, "fromPublicId") ?? string.Empty;
                // A push with a missing or empty sender is dropped silently.
                if (string.IsNullOrEmpty(from)) return;
                // A missing or non-numeric messageId reads as 0. Such messages skip the dedup
                // check, so every copy of them is processed. An id is recorded as applied before
                // decoding, so if a later step throws, a retry with that id is still dropped.
                var msgId = Long(payload, "messageId");

                // Shared dedup: the same messageId may arrive along more than one path.
                if (msgId > 0 && !NoteInboundApplied(msgId)) return;

                // A missing content field is decoded from an empty string.
                var content = _crypto.DecodeInbound(Str(payload, "content") ?? string.Empty);

                // An image offer is rendered as a photo bubble once the image is downloaded.
                if (ImageMessageProtocol.IsImageOffer(content)) { HandleInboundImageOffer(payload, from, msgId, content); return; }

                // A voice offer is rendered as a voice bubble once the audio is downloaded.
                if (VoiceMessageProtocol.IsVoiceOffer(content)) { HandleInboundVoiceOffer(payload, from, msgId, content); return; }

                // CreatedUtc falls back to the current time when createdUtc is absent or
                // unparsable.
                var msg = new DirectMessage
                {
                    Id = msgId,
                    ConversationId = Long(payload, "conversationId"),
                    Mine = false,
                    FromPublicId = from,
                    Content = content,
                    CreatedUtc = Date(payload, "createdUtc") ?? DateTime.UtcNow
                };

                // Move the conversation to the top and update its preview.
                PatchConversationForInbound(payload, msg);

                _friends.NoteIncomingMessage(from);

                // Subscriber exceptions are swallowed so that the delivered receipt below still
                // goes out. That receipt is fire-and-forget: its task is discarded, so its outcome
                // is never observed here.
                try { NewMessageReceived?.Invoke(msg); } catch { /* UI subscriber */ }

                // Delivered receipt, unless delivery receipts are disabled.
                if (msg.Id > 0 && SocialPreferences.DeliveryReceiptsEnabled)
                    _ = _api.MarkDeliveredAsync(from, msg.Id);
            }
            catch { /* never let a malformed payload break the multiplex */ }
        }

        /// <summary>Updates the cached conversation for a plain inbound message, using the
        /// sender's display name and avatar from the payload.</summary>
        private void PatchConversationForInbound(JsonElement payload, DirectMessage msg)
        {
            // The display name falls back to the sender's public id when the payload carries none.
            var displayName = Str(payload, "fromDisplayName") ?? (msg.FromPublicId ?? string.Empty);
            var avatarPath  = Str(payload, "fromAvatarPath");

            PatchConversationCore(
                msg.FromPublicId ?? string.Empty,
                msg.ConversationId,
                displayName,
                avatarPath,
                createdUtc: msg.CreatedUtc,
                preview: msg.Content,
                kind: ConversationPreviewKind.PlainText,
                messageId: msg.Id);
        }

        /// <summary>Shared by plain, image and voice inbound messages: finds or creates the
        /// conversation row, moves it to the top, sets the last-message preview and kind
        /// and bumps the unread count.</summary>
        private void PatchConversationCore(
            string fromPublicId, long conversationId,
            string fromDisplay, string? fromAvatar, DateTime createdUtc,
            string preview, ConversationPreviewKind kind, long messageId)
        {
            var raised = false;
            lock (_gate)
            {
                // A row is matched either by public id (ignoring case) or, when conversationId is
                // non-zero, by conversation id. The first match in list order wins.
                var existing = _conversations.FirstOrDefault(c =>
                    string.Equals(c.PublicId, fromPublicId, StringComparison.OrdinalIgnoreCase) ||
                    (conversationId != 0 && c.ConversationId == conversationId));

                if (existing == null)
                {
                    // New conversation goes on top.
                    existing = new Conversation
                    {
                        ConversationId = conversationId,
                        PublicId = fromPublicId,
                        DisplayName = fromDisplay,
                        AvatarPath = fromAvatar
                    };
                    // A new row starts with an unread count of 0, so the increment below leaves it
                    // at 1.
                    _conversations.Insert(0, existing);
                }
                else
                {
                    // Most recent conversation first.
                    _conversations.Remove(existing);
                    // Remove followed by Insert(0) moves the row to the top. A row already at the
                    // top stays where it is.
                    _conversations.Insert(0, existing);
                }

                // The last-message fields take the pushed values as they are, with no comparison
                // against the row's current timestamp or id.
                existing.LastMessageUtc = createdUtc;
                existing.LastMessageId = messageId;
                existing.LastMessagePreview = preview;
                existing.LastMessageKind = kind;
                existing.LastMessageMine = false;
                // The count rises on every inbound message, including for a conversation currently
                // on screen. MarkConversationReadAsync resets it.
                existing.UnreadCount++;
                // Set inside the lock and checked after it, so the event is raised without holding
                // _gate.
                raised = true;
            }
            if (raised) RaiseConversationsChanged();
        }

        /// <summary>
        /// The label is translated on every call through LocalizationManager, with an emoji prefix.
        /// </summary>
        private static string PhotoLabel() => "📷 " + LocalizationManager.Tr("Photo");

        private static string VoiceLabel() => "🎤 " + LocalizationManager.Tr("Voice message");

        /// <summary>Inbound voice offer: downloads the audio in the background, then raises
        /// a voice message and updates the conversation.</summary>
        private void HandleInboundVoiceOffer(JsonElement payload, string fromPublicId, long messageId, string offerBody)
        {
            // A malformed offer parses to null. The message is still raised, marked failed, with a
            // null token and zero duration.
            var offer = VoiceMessageProtocol.TryParse(offerBody);
            // All payload fields are read here before the background task starts, so the task uses
            // only these copied values and not the JsonElement.
            var conversationId = Long(payload, "conversationId");
            var createdUtc = Date(payload, "createdUtc") ?? DateTime.UtcNow;
            var fromDisplay = Str(payload, "fromDisplayName") ?? fromPublicId;
            var fromAvatar = Str(payload, "fromAvatarPath");

            // The handler returns immediately. The voice message is raised only after the download
            // finishes or fails, on a thread-pool thread, so it can arrive after plain messages
            // pushed later.
            _ = Task.Run(async () =>
            {
                string? localPath = null;
                if (offer != null && _p2p != null)
                {
                    try
                    {
                        // No cancellation token is passed, so the download cannot be cancelled
                        // from here.
                        localPath = await _p2p.DownloadVoiceAsync(offer, default);
                    }
                    catch
                    {
                        // Any download exception yields a null path, which marks the message
                        // failed instead of dropping it.
                        localPath = null;
                    }
                }

                // Content carries the localized label so that consumers reading only text still
                // show something.
                var synth = new DirectMessage
                {
                    Id = messageId,
                    ConversationId = conversationId,
                    Mine = false,
                    FromPublicId = fromPublicId,
                    IsVoice = true,
                    VoiceToken = offer?.Token,
                    VoiceLocalPath = localPath,
                    VoiceFailed = localPath == null,
                    VoiceDurationMs = offer?.DurationMs ?? 0,
                    Content = VoiceLabel(),
                    CreatedUtc = createdUtc
                };

                // The preview text is left empty, and the media type is carried by the kind.
                PatchConversationCore(
                    fromPublicId, conversationId,
                    fromDisplay, fromAvatar,
                    createdUtc: createdUtc,
                    preview: string.Empty,
                    kind: ConversationPreviewKind.Voice,
                    messageId: messageId);

                _friends.NoteIncomingMessage(fromPublicId);
                try { NewMessageReceived?.Invoke(synth); } catch { /* UI subscriber */ }
                // Uses the same delivered-receipt rule as plain messages: only for a positive id,
                // and only when delivery receipts are enabled.
                if (messageId > 0 && SocialPreferences.DeliveryReceiptsEnabled)
                    _ = _api.MarkDeliveredAsync(fromPublicId, messageId);
            });
        }

        /// <summary>Turns a history row carrying a voice offer into a voice message, using the
        /// locally stored audio when present.</summary>
        private static void ApplyHistoryVoice(DirectMessage m)
        {
            // History only looks in the local voice store and never starts a download. Audio that
            // is not stored locally therefore shows as failed.
            var offer = VoiceMessageProtocol.TryParse(m.Content);
            var token = offer?.Token;
            var localPath = P2pVoiceStore.FindLocal(token);
            // Keep the original offer wire.
            m.MediaOfferWire = m.Content;
            m.IsVoice = true;
            m.VoiceToken = token;
            m.VoiceLocalPath = localPath;
            m.VoiceFailed = localPath == null;
            m.VoiceDurationMs = offer?.DurationMs ?? 0;
            // This line must come after MediaOfferWire has captured the offer text, or the offer
            // would be lost.
            m.Content = VoiceLabel();
        }

        /// <summary>Inbound image offer: downloads the image in the background, then raises
        /// a photo message and updates the conversation.</summary>
        private void HandleInboundImageOffer(JsonElement payload, string fromPublicId, long messageId, string offerBody)
        {
            // A malformed offer parses to null. The photo is still raised, marked failed, with
            // zero width and height.
            var offer = ImageMessageProtocol.TryParse(offerBody);
            // Payload fields are copied before the background task, as in the voice path.
            var conversationId = Long(payload, "conversationId");
            var createdUtc = Date(payload, "createdUtc") ?? DateTime.UtcNow;
            var fromDisplay = Str(payload, "fromDisplayName") ?? fromPublicId;
            var fromAvatar = Str(payload, "fromAvatarPath");

            // The photo is raised only after the download ends, on a thread-pool thread, so it can
            // arrive after later plain messages.
            _ = Task.Run(async () =>
            {
                string? localPath = null;
                if (offer != null && _p2p != null)
                {
                    try
                    {
                        // Not cancellable from here. Any exception below turns into a failed photo
                        // rather than a lost message.
                        localPath = await _p2p.DownloadAsync(offer, default);
                    }
                    catch
                    {
                        localPath = null;
                    }
                }

                var synth = new DirectMessage
                {
                    Id = messageId,
                    ConversationId = conversationId,
                    Mine = false,
                    FromPublicId = fromPublicId,
                    IsImage = true,
                    ImageToken = offer?.Token,
                    ImageLocalPath = localPath,
                    ImageFailed = localPath == null,
                    ImageWidth = offer?.W ?? 0,
                    ImageHeight = offer?.H ?? 0,
                    Content = PhotoLabel(),
                    CreatedUtc = createdUtc
                };

                // The preview text is empty, and the Photo kind identifies the media.
                PatchConversationCore(
                    fromPublicId, conversationId,
                    fromDisplay, fromAvatar,
                    createdUtc: createdUtc,
                    preview: string.Empty,
                    kind: ConversationPreviewKind.Photo,
                    messageId: messageId);

                // The friend service is told of the message only once the download has finished or
                // failed.
                _friends.NoteIncomingMessage(fromPublicId);
                try { NewMessageReceived?.Invoke(synth); } catch { /* UI subscriber */ }
                if (messageId > 0 && SocialPreferences.DeliveryReceiptsEnabled)
                    _ = _api.MarkDeliveredAsync(fromPublicId, messageId);
            });
        }

        /// <summary>Turns a history row carrying an image offer into a photo message, using the
        /// locally stored image when present.</summary>
        private static void ApplyHistoryImage(DirectMessage m)
        {
            var offer = ImageMessageProtocol.TryParse(m.Content);
            var token = offer?.Token;
            // History checks only the local image store and never downloads. Images that are not
            // stored locally show as failed.
            var localPath = P2pImageStore.FindLocal(token);
            // Keep the original offer wire.
            m.MediaOfferWire = m.Content;
            m.IsImage = true;
            m.ImageToken = token;
            m.ImageLocalPath = localPath;
            m.ImageFailed = localPath == null;
            m.ImageWidth = offer?.W ?? 0;
            m.ImageHeight = offer?.H ?? 0;
            // Replaced only after MediaOfferWire has kept the original offer text.
            m.Content = PhotoLabel();
        }

        public async Task<MessageSearchResults> SearchMessagesAsync(
            string query, string? withPublicId = null, int take = 30, long? beforeId = null, CancellationToken ct = default)
        {
            var result = await _api.SearchMessagesAsync(query, withPublicId, take, beforeId, ct);
            // Every hit is an E2E-encrypted content — decrypt it here in the typed
            // logic/model layer so the panel only ever sees presentable plaintext.
            foreach (var hit in result.Hits) hit.Snippet = _crypto.DecodeInbound(hit.Snippet ?? string.Empty);
            // Snippets are replaced in place; a null snippet is decoded from an empty string
            // rather than left null.
            return result;
        }

        public async Task SendTypingAsync(string toPublicId, CancellationToken ct = default)
        {
            // A blank recipient sends nothing.
            if (string.IsNullOrWhiteSpace(toPublicId)) return;
            // Any failure is swallowed, so typing never raises to the caller.
            try { await _api.SendTypingAsync(toPublicId, ct); }
            catch { /* ephemeral indicator — never interrupt the conversation */ }
        }

        private void OnTyping(JsonElement payload)
        {
            try
            {
                if (payload.ValueKind != JsonValueKind.Object) return;
                var from = Str(payload, "fromPublicId");
                // A typing push without a sender is dropped. A missing conversationId is raised as
                // 0.
                if (string.IsNullOrEmpty(from)) return;
                var conversationId = Long(payload, "conversationId");
                try { TypingReceived?.Invoke(from, conversationId); } catch { }
            }
            catch { }
        }

        /// <summary>messageRead and messageDelivered share the same payload shape;
        /// isRead tells them apart.</summary>
        private void OnMessageRead(JsonElement payload) => RaiseReceipt(payload, isRead: true);
        /// <summary>
        /// Both receipt kinds read the same fields through RaiseReceipt.
        /// </summary>
        private void OnMessageDelivered(JsonElement payload) => RaiseReceipt(payload, isRead: false);

        private void RaiseReceipt(JsonElement payload, bool isRead)
        {
            try
            {
                if (payload.ValueKind != JsonValueKind.Object) return;
                var conversationId = Long(payload, "conversationId");
                var upTo = Long(payload, "upToMessageId");
                // Receipts without a positive upToMessageId are dropped. A missing conversationId
                // is still raised, as 0.
                if (upTo <= 0) return;
                try { ReceiptUpdated?.Invoke(conversationId, upTo, isRead); } catch { /* UI binding */ }
            }
            catch { /* tolerant */ }
        }

        private void OnMessageReaction(JsonElement payload)
        {
            try
            {
                if (payload.ValueKind != JsonValueKind.Object) return;
                var messageId = Long(payload, "messageId");
                // A reaction push without a positive message id is ignored.
                if (messageId <= 0) return;
                var conversationId = Long(payload, "conversationId");
                var reactions = new List<MessageReactionEntry>();
                // When reactions is absent or not an array, an empty list is raised, so
                // subscribers see no reactions on the message.
                if (payload.TryGetProperty("reactions", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in arr.EnumerateArray())
                    {
                        if (el.ValueKind != JsonValueKind.Object) continue;
                        var emoji = Str(el, "emoji");
                        if (string.IsNullOrEmpty(emoji)) continue;
                        // The count defaults to 1 when missing, and Math.Max raises 0 or negative
                        // values to 1; for example, a count of 0 becomes 1. A number outside int
                        // range makes GetInt32 throw, and the outer catch then drops the whole
                        // push.
                        var count = el.TryGetProperty("count", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 1;
                        // Only a literal JSON true counts as mine. Any other value or a missing
                        // field is false.
                        var mine = el.TryGetProperty("mine", out var m) && m.ValueKind == JsonValueKind.True;
                        reactions.Add(new MessageReactionEntry { Emoji = emoji, Count = Math.Max(1, count), Mine = mine });
                    }
                }
                try { ReactionUpdated?.Invoke(conversationId, messageId, reactions); } catch { }
            }
            catch { }
        }

        private void OnMessageEdited(JsonElement payload)
        {
            try
            {
                if (payload.ValueKind != JsonValueKind.Object) return;
                var messageId = Long(payload, "messageId");
                if (messageId <= 0) return;
                var conversationId = Long(payload, "conversationId");
                // Edited content is decoded the same way as new messages. A missing content field
                // decodes from an empty string.
                var content = _crypto.DecodeInbound(Str(payload, "content") ?? string.Empty);
                var editedUtc = Date(payload, "editedUtc") ?? DateTime.UtcNow;
                // editCount defaults to 1 when it is missing or not a number.
                var editCount = payload.TryGetProperty("editCount", out var ec) && ec.ValueKind == JsonValueKind.Number ? ec.GetInt32() : 1;
                // Reflect the edit in the chat list preview when it was the last message.
                PatchConversationPreviewFor(conversationId, messageId, content, ConversationPreviewKind.PlainText);
                try { MessageEdited?.Invoke(conversationId, messageId, content, editedUtc, editCount); } catch { }
            }
            catch { }
        }

        private void OnMessageUnsent(JsonElement payload)
        {
            try
            {
                if (payload.ValueKind != JsonValueKind.Object) return;
                var messageId = Long(payload, "messageId");
                if (messageId <= 0) return;
                var conversationId = Long(payload, "conversationId");
                // The unsend time falls back to now when absent or unparsable.
                var unsentUtc = Date(payload, "unsentUtc") ?? DateTime.UtcNow;
                // Patch the cached preview when the last message is unsent.
                PatchConversationPreviewFor(conversationId, messageId, string.Empty, ConversationPreviewKind.Unsent);
                try { MessageUnsent?.Invoke(conversationId, messageId, unsentUtc); } catch { }
            }
            catch { }
        }

        /// <summary>Shared helper: patch the cached conversation row when its last
        /// message changes. Used by edit- / unsend-handlers.
        /// No-op when the row does not exist, its last message is a different one,
        /// or preview and kind are already as wanted. Emits ConversationsChanged
        /// when the row was patched.</summary>
        private void PatchConversationPreviewFor(long conversationId, long messageId, string? newPreview, ConversationPreviewKind kind)
        {
            // A zero conversation id or non-positive message id cannot identify a row, so nothing
            // is patched.
            if (conversationId == 0 || messageId <= 0) return;
            var changed = false;
            lock (_gate)
            {
                // The row is matched by conversation id only, unlike the inbound path, which also
                // matches by public id.
                var row = _conversations.FirstOrDefault(c => c.ConversationId == conversationId);
                // The row is patched only while the changed message is still its last message. The
                // string comparison is ordinal, so an identical preview and kind cause no event.
                if (row != null && row.LastMessageId == messageId
                    && (row.LastMessagePreview != newPreview || row.LastMessageKind != kind))
                {
                    row.LastMessagePreview = newPreview;
                    row.LastMessageKind = kind;
                    changed = true;
                }
            }
            if (changed) RaiseConversationsChanged();
        }

        /// <summary>Shared inbound applied: drop replays so store-forward drain + push/relay multiplex don't double-process.</summary>
        private bool NoteInboundApplied(long id)
        {
            lock (_dedupGate)
            {
                // HashSet.Add returns false for an id already in the window, which marks the push
                // as a replay.
                if (!_recentInboundIds.Add(id)) return false;
                _recentInboundOrder.Enqueue(id);
                // Eviction example: recording the 513th distinct id pushes the queue to 513, so
                // the first id is dequeued and removed from the set, keeping both at 512.
                if (_recentInboundOrder.Count > RecentInboundCap) _recentInboundIds.Remove(_recentInboundOrder.Dequeue());
                return true;
            }
        }
        /// <summary>
        /// Subscriber exceptions are swallowed, so a failing UI handler cannot break the push
        /// handler that raised the event.
        /// </summary>
        private void RaiseConversationsChanged() { try { ConversationsChanged?.Invoke(); } catch { } }

        /// <summary>
        /// Returns null when the property is missing or not a JSON string.
        /// </summary>
        private static string? Str(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        /// <summary>
        /// Returns 0 when the property is missing or not a number. GetInt64 throws for non-integer
        /// numbers such as 1.5, and the callers' try blocks then drop the push.
        /// </summary>
        private static long Long(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;
        /// <summary>
        /// A missing or non-string value makes TryParse fail and yields null. AssumeUniversal
        /// treats text without an offset as UTC, and AdjustToUniversal converts text with an offset
        /// to UTC, so every result has Kind Utc.
        /// </summary>
        private static DateTime? Date(JsonElement e, string name)
            => DateTime.TryParse(Str(e, name), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;
    }
}
