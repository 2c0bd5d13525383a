using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EvmeRen.Commands;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Social;
using EvmeRen.Services.Social;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.ViewModels.Social;

/// <summary>
/// Chat view model for one friend conversation. Server pushes may arrive off the UI thread, so
/// every change to Messages and the bubble flags goes through OnUi.
/// </summary>
public sealed class ConversationViewModel : SocialObservableObject
{
    private string _pendingImageExt = "png";

    private string _draft = "";

    // ---- Level badge (gamification v2). Defaults to 1 (shows "Lv.1").
    public int Level { get; set; } = 1;

    /// <summary>
    /// A null publicId becomes an empty string. A blank display name falls back to the public id. A
    /// null or empty presence is treated as "offline".
    /// </summary>
    public ConversationViewModel(
        IMessagingService messaging,
        string publicId,
        string displayName,
        string? avatarPath,
        string? presence)
    {
        _messaging = messaging;
        // With no image transfer service registered, _p2p stays null. Photo and voice sending then
        // return early, and CanAttachImage and CanAttachVoice read false.
        _p2p = App.Services?.GetService<IP2pImageTransferService>();
        PublicId = publicId ?? "";
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? PublicId : displayName!;
        AvatarPath = avatarPath;
        _presence = string.IsNullOrEmpty(presence) ? "offline" : presence!;

        // Send is enabled by non-blank text or a staged photo. Draft changes call
        // InvalidateRequerySuggested and attachment changes raise CanExecuteChanged directly, so
        // both refresh this.
        SendCommand = new AsyncRelayCommand(_ => SendAsync(), _ => !string.IsNullOrWhiteSpace(_draft) || HasPendingImage);
        // InitAttachment must run before anything reads ClearAttachmentCommand, which starts out
        // null.
        InitAttachment();
        // The can-execute reads the raw fields, so it blocks a second page request while one is in
        // flight or after the server reported no more history.
        LoadOlderCommand = new AsyncRelayCommand(_ => LoadOlderAsync(), _ => _hasMore && !_isLoadingOlder);
        InitSearchCommands();

        // Profile navigation used by the chat avatar (left column) and the header
        // (right of the avatar) — same destination as Explore/Friends. This
        // conversation belongs to the Friends page, so that's what we tell the
        // profile to mark active and where the back button returns to.
        ViewProfileCommand = new RelayCommand(p =>
            EvmeRen.Helpers.Profile.ProfileOpener.Open(PublicId, p as string ?? "Friends"));
    }

    public string PublicId { get; }
    public string DisplayName { get; }
    public string? AvatarPath { get; }

    // ---- Gamification identity badges. Free/self conversations stay false ⇒
    // zero pixel change in the chat page for those.
    public bool IsPro { get; set; }
    public bool IsFounder { get; set; }
    public bool IsAdmin { get; set; }
    public bool IsModerator { get; set; }
    public int Prestige { get; set; }

    public ObservableCollection<MessageBubbleViewModel> Messages { get; } = new();

    public ICommand SendCommand { get; }
    public ICommand LoadOlderCommand { get; }
    public ICommand ViewProfileCommand { get; }

    /// <summary>The user sent a message from this conversation — the active chat
    /// should jump to the bottom even if they had scrolled up reading history.
    /// Raised only from local send paths; pushes never raise it.</summary>
    public event Action? LocalMessageSent;

    /// <summary>First letter of each word, max 2 — the avatar fallback.</summary>
    public string Initials
    {
        get
        {
            // Split on spaces, hyphens and underscores. For example "dark-knight" gives "DK", and
            // a single word like "Zed" gives its first two letters, "ZE".
            var t = DisplayName.Trim();
            if (t.Length == 0) return "?";
            var parts = t.Split(new[] { ' ', '-', '_' },
                StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2) return (parts[0][0].ToString() + parts[1][0]).ToUpperInvariant();
            return t.Substring(0, Math.Min(2, t.Length)).ToUpperInvariant();
        }
    }

    // ---- Peer presence (online/away/offline) -----------------------------

    public string Presence
    {
        get => _presence;
        set
        {
            // Null or empty input is stored as "offline". The brush and text are re-raised only
            // when the stored value actually changed.
            if (SetField(ref _presence, string.IsNullOrEmpty(value) ? "offline" : value))
            {
                OnPropertyChanged(nameof(PresenceBrush));
                OnPropertyChanged(nameof(PresenceText));
            }
        }
    }

    /// <summary>Green / gold / grey status dot. Untranslatable color, frozen.</summary>
    public Brush PresenceBrush
    {
        get
        {
            // Any presence other than "online" or "away" uses the grey dot, matching
            // PresenceText's fallback to "Offline".
            var hex = _presence switch
            {
                "online" => "#00C853",
                "away" => "#C9A84C",
                _ => "#777777",
            };
            // A new frozen brush is built on every read. A frozen brush can be shared across
            // threads and is not change-tracked.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
            b.Freeze();
            return b;
        }
    }

    public string PresenceText => _presence switch
    {
        "online" => LocalizationManager.Tr("Online"),
        "away" => LocalizationManager.Tr("Away"),
        _ => LocalizationManager.Tr("Offline"),
    };

    // ---- Paging / drafts -------------------------------------------------

    private const int PageSize = 50;
    /// <summary>
    /// Consecutive bubbles from the same side, less than 60 seconds apart on the same local day,
    /// are grouped tightly together.
    /// </summary>
    private const int GroupWindowSeconds = 60;

    private readonly IMessagingService _messaging;
    private readonly IP2pImageTransferService? _p2p;

    /// <summary>
    /// Zero means not yet known. It is filled in once from history, a push or a send result, and is
    /// never reset afterwards.
    /// </summary>
    private long _conversationId;
    private bool _hasMore;
    private bool _isLoading;
    private bool _isLoadingOlder;
    private string? _composerError;
    private string? _presence;

    // ---- "Jump to latest" pill state ------------------------------------

    /// <summary>Distance (in viewport pixels) from the live bottom that hides the pill.</summary>
    private const double JumpPillThresholdPixels = 200;

    private bool _isScrolledUp;
    private int _unreadWhileScrolled;

    public bool HasMore
    {
        get => _hasMore;
        private set => SetField(ref _hasMore, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        // IsEmpty depends on _isLoading, so the empty state is re-evaluated whenever loading
        // starts or stops.
        private set { if (SetField(ref _isLoading, value)) OnPropertyChanged(nameof(IsEmpty)); }
    }

    public bool IsLoadingOlder
    {
        get => _isLoadingOlder;
        private set => SetField(ref _isLoadingOlder, value);
    }

    public bool IsEmpty => !_isLoading && Messages.Count == 0;

    public string Draft
    {
        get => _draft;
        set
        {
            // An unchanged value stops here, so rebinding the same text sends no typing ping and
            // makes no draft store write.
            if (!SetField(ref _draft, value)) return;
            ComposerError = null;
            CommandManager.InvalidateRequerySuggested();
            NotifyTyping();
            // Every keystroke is written through, so the text survives a crash before the message
            // is sent.
            DraftStore.Set(PublicId, _draft);   // crash-recovery backup
        }
    }

    public string? ComposerError
    {
        // The stored value is a localization key and is translated on read. Both null and "" mean
        // no error is shown.
        get => string.IsNullOrEmpty(_composerError) ? null : LocalizationManager.Tr(_composerError);
        private set { if (SetField(ref _composerError, value)) OnPropertyChanged(nameof(HasComposerError)); }
    }

    public bool HasComposerError => !string.IsNullOrEmpty(_composerError);

    /// <summary>Whether the viewport is parked away from the live bottom — drives the floating "jump to latest"
    /// pill. The VM doesn't own the scroll itself (the pill scrolls via code-behind), it just watches distance.</summary>
    public bool IsScrolledUp
    {
        get => _isScrolledUp;
        private set { if (SetField(ref _isScrolledUp, value)) OnPropertyChanged(nameof(ShowJumpPillCount)); }
    }

    public int UnreadWhileScrolled
    {
        get => _unreadWhileScrolled;
        private set
        {
            if (SetField(ref _unreadWhileScrolled, value))
            {
                OnPropertyChanged(nameof(ShowJumpPillCount));
                OnPropertyChanged(nameof(UnreadWhileScrolledText));
            }
        }
    }

    /// <summary>True only when at least one new message arrived while scrolled up — the badge needs this to pulse.</summary>
    public bool ShowJumpPillCount => _isScrolledUp && _unreadWhileScrolled > 0;

    public string UnreadWhileScrolledText => _unreadWhileScrolled > 99 ? "99+" : _unreadWhileScrolled.ToString();

    /// <summary>Called by the pill's code-behind from <c>ScrollViewer.ScrollChanged</c>. Clearing the
    /// unread counter while at/near the bottom keeps the badge from re-pulsing at the threshold edge.</summary>
    public void ReportScrollDistanceFromBottom(double pixelsFromBottom)
    {
        var shouldShowPill = pixelsFromBottom > JumpPillThresholdPixels;
        // Inside the 200 px threshold the new-message count is reset, so the badge does not
        // re-pulse after scrolling back down.
        if (!shouldShowPill && _unreadWhileScrolled != 0) UnreadWhileScrolled = 0;   // nothing to report once back at the bottom
        IsScrolledUp = shouldShowPill;
    }

    /// <summary>Called after a pill-click jump to the latest message.</summary>
    public void NotifyJumpedToLatest()
    {
        UnreadWhileScrolled = 0;
        IsScrolledUp = false;
    }

    public async Task LoadInitialAsync()
    {
        // Only guards against re-entry while a load is running. Calling it again after completion
        // reloads and replaces the list.
        if (_isLoading) return;
        // The draft is restored before the network call, so saved text appears even if loading
        // history fails.
        RestoreDraft();
        IsLoading = true;
        try
        {
            // A null cursor asks for the newest page of up to 50 messages.
            var (messages, hasMore) = await _messaging.GetHistoryAsync(PublicId, null, PageSize);
            LatchConversationId(messages);
            OnUi(() =>
            {
                Messages.Clear();
                foreach (var m in messages) Messages.Add(NewBubble(m));
                HasMore = hasMore;
                RecomputeBubbleLayout();
                // Must run before MarkReadToLatestAsync. Otherwise the incoming messages would
                // already count as read and no divider would show.
                MarkUnreadDivider(); // before the read below clears the incoming flags
            });
            // Marks the newest incoming message read. The unread divider already placed above
            // stays visible for this session.
            await MarkReadToLatestAsync(messages);
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    public async Task LoadOlderAsync()
    {
        // Needs at least one loaded message, because the cursor is taken from the oldest id shown.
        if (_isLoadingOlder || !_hasMore || Messages.Count == 0) return;
        IsLoadingOlder = true;
        try
        {
            // Uses the smallest confirmed id, skipping optimistic bubbles that still have Id 0.
            long oldestId = Messages.Where(m => m.Id > 0).Select(m => m.Id).DefaultIfEmpty(0).Min();
            if (oldestId <= 0) return;
            var (messages, hasMore) = await _messaging.GetHistoryAsync(PublicId, oldestId, PageSize);
            LatchConversationId(messages);
            OnUi(() =>
            {
                int at = 0;
                // The older page is inserted at the top, keeping the server's order, so the oldest
                // ends up first.
                foreach (var m in messages) Messages.Insert(at++, NewBubble(m));
                HasMore = hasMore;
                RecomputeBubbleLayout();
            });
        }
        finally
        {
            IsLoadingOlder = false;
        }
    }

    public async Task SendAsync()
    {
        var text = (_draft ?? "").Trim();
        // A staged photo is sent before any text. When the draft is blank, sending the photo alone
        // is the whole send.
        if (HasPendingImage) await SendPendingImageAsync();   // photo goes out first
        if (text.Length == 0) return;                          // …then any typed text
        // Clearing Draft also clears the error and sends a typing check. It runs before the await
        // so the composer frees up at once.
        Draft = "";

        // The reply target is kept locally because ReplyingTo is cleared now and restored only if
        // the send fails.
        var replyTo = ReplyingTo;                              // captured before clearing
        ReplyingTo = null;
        // Id 0 marks the bubble as local-only. It is excluded from receipts, replies, reactions
        // and the status tail until it is swapped for the confirmed one.
        var optimistic = NewBubble(new DirectMessage
        {
            Id = 0, Mine = true, Content = text, CreatedUtc = DateTime.UtcNow,
            ReplyToMessageId = replyTo?.Id,
            ReplyToPreview = replyTo == null ? null : QuotePreviewOf(replyTo),
            ReplyToSenderName = replyTo == null ? null : (replyTo.IsMine ? Tr("You") : DisplayName),
        });
        OnUi(() => { Messages.Add(optimistic); RecomputeBubbleLayout(); OnPropertyChanged(nameof(IsEmpty)); });
        // Raised only by local sends, so the view jumps to the bottom for the user's own messages
        // and not for pushes.
        LocalMessageSent?.Invoke();

        var result = await _messaging.SendAsync(PublicId, text, replyTo?.Id);
        if (result == null || !result.Ok)
        {
            OnUi(() =>
            {
                // A failed bubble keeps Id 0 and SendFailed, and RetryFailedAsync can resend it
                // later.
                optimistic.SendFailed = true;                  // stays visible, marked failed
                if (replyTo != null) ReplyingTo = replyTo;     // keep the quote context for retry
                RecomputeBubbleLayout();                       // restores edge/spacing on the failed bubble
                OnPropertyChanged(nameof(IsEmpty));
            });
            // A null result (no response) falls into the same connection message as any unknown
            // error code.
            ComposerError = result?.Error switch
            {
                "content_too_long" => "Message is too long.",
                "rate_limited" => "You're sending a little too fast — try again in a moment.",
                _ => "Couldn't send — check your connection.",
            };
            return;
        }

        OnUi(() => optimistic.SendFailed = false);
        Helpers.Sfx.MessageSent();
        // The saved draft is cleared only after the server accepts the message. On failure it
        // stays, though the composer text is already gone.
        ClearDraftStore();   // sent — the crash-recovery draft is now redundant
        // If the server returns no id, the optimistic bubble stays with Id 0 and is not replaced.
        if (result.MessageId > 0)
        {
            OnUi(() =>
            {
                if (_conversationId == 0 && result.ConversationId != 0) _conversationId = result.ConversationId;
                int idx = Messages.IndexOf(optimistic);
                // The bubble may already be gone, for example deleted locally during the await.
                // Then there is nothing left to replace.
                if (idx < 0) return;
                // The bubble is replaced rather than updated in place, so its Id changes from 0 to
                // the server id.
                Messages[idx] = NewBubble(new DirectMessage
                {
                    Id = result.MessageId,
                    ConversationId = result.ConversationId != 0 ? result.ConversationId : _conversationId,
                    Mine = true,
                    Content = text,
                    CreatedUtc = optimistic.CreatedUtc,
                    DeliveredUtc = optimistic.DeliveredUtc,
                    ReadUtc = optimistic.ReadUtc,
                    // Carry the quote across the real-id swap — otherwise the
                    // reply preview vanishes the instant the server confirms.
                    ReplyToMessageId = optimistic.ReplyToMessageId,
                    ReplyToPreview = optimistic.ReplyToPreview,
                    ReplyToSenderName = optimistic.ReplyToSenderName,
                });
                RecomputeBubbleLayout();
            });
        }
    }

    // ---- Photo attachment ------------------------------------------------

    private const int AttachmentPreviewPixels = 96;

    private byte[]? _pendingImageBytes;
    private int _pendingImageWidth;
    private int _pendingImageHeight;
    private ImageSource? _pendingImagePreview;

    /// <summary>
    /// An empty byte array counts as no attachment, the same as null.
    /// </summary>
    public bool HasPendingImage => _pendingImageBytes != null && _pendingImageBytes.Length != 0;

    /// <summary>Small thumbnail of the staged photo shown above the composer.</summary>
    public ImageSource? PendingImagePreview
    {
        get => _pendingImagePreview;
        private set => SetField(ref _pendingImagePreview, value);
    }

    public string PendingImageText => LocalizationManager.Tr("Photo ready to send");

    public ICommand ClearAttachmentCommand { get; private set; } = null!;

    private void InitAttachment()
    {
        ClearAttachmentCommand = new RelayCommand(_ => ClearAttachment());
    }

    /// <summary>Stage a photo; it goes out with the next send.</summary>
    public void AttachImage(byte[] bytes, string ext, int width, int height)
    {
        if (bytes == null || bytes.Length == 0) return;
        _pendingImageBytes = bytes;
        // A blank extension falls back to "png".
        _pendingImageExt = string.IsNullOrWhiteSpace(ext) ? "png" : ext;
        _pendingImageWidth = width;
        _pendingImageHeight = height;
        PendingImagePreview = BuildPreview(bytes);
        // An empty string clears the error the same way null does, because both read as no error.
        ComposerError = "";
        RaiseAttachmentChanged();
    }

    public void ClearAttachment()
    {
        // Returns when nothing is staged, so no change notification is raised needlessly.
        if (!HasPendingImage && PendingImagePreview == null) return;
        _pendingImageBytes = null;
        _pendingImageWidth = 0;
        _pendingImageHeight = 0;
        PendingImagePreview = null;
        RaiseAttachmentChanged();
    }

    private void RaiseAttachmentChanged()
    {
        OnPropertyChanged(nameof(HasPendingImage));
        (SendCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The staged fields are copied into locals before ClearAttachment wipes them, and the upload
    /// uses those copies.
    /// </summary>
    private async Task SendPendingImageAsync()
    {
        var bytes = _pendingImageBytes;
        if (bytes == null || bytes.Length == 0) return;
        var ext = _pendingImageExt;
        int w = _pendingImageWidth;
        int h = _pendingImageHeight;
        // The attachment is cleared before the upload, so a second Send during the upload cannot
        // send the same photo twice.
        ClearAttachment();   // the composer is free again while the photo uploads
        await SendImageAsync(bytes, ext, w, h);
    }

    private static ImageSource? BuildPreview(byte[] bytes)
    {
        ImageSource? result = null;
        try
        {
            // Decoding goes through the shared decode gate. On any failure the preview is simply
            // null.
            EvmeRen.Helpers.Imaging.ImageDecodeGate.Run(() =>
            {
                using var stream = new System.IO.MemoryStream(bytes);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // Ignoring the color profile and loading on init means the stream can be disposed
                // right after EndInit. The decode width is limited to 96 px.
                bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.DecodePixelWidth = AttachmentPreviewPixels;
                bmp.StreamSource = stream;
                bmp.EndInit();
                // Freezing lets the preview be used on other threads without owning the
                // dispatcher.
                if (bmp.CanFreeze) bmp.Freeze();
                result = bmp;
            });
        }
        catch { result = null; }
        return result;
    }

    /// <summary>True when the current account can exchange files.</summary>
    public bool CanAttachImage => _p2p != null;

    /// <summary>Send a photo: stage it locally, then announce the offer in the chat.</summary>
    public async Task SendImageAsync(byte[] imageBytes, string ext, int width, int height)
    {
        if (_p2p == null || imageBytes == null || imageBytes.Length == 0) return;

        // The image bubble starts with Id 0 and no local path. The path is filled in after the
        // transfer service stages the file.
        var optimistic = NewBubble(new DirectMessage
        {
            Id = 0, Mine = true, IsImage = true, Content = "",
            ImageWidth = width, ImageHeight = height, CreatedUtc = DateTime.UtcNow,
        });
        OnUi(() => { Messages.Add(optimistic); RecomputeBubbleLayout(); OnPropertyChanged(nameof(IsEmpty)); });
        LocalMessageSent?.Invoke();

        P2pSendResult? send;
        // A thrown exception or a null result both mark the bubble failed and show one shared
        // error.
        try { send = await _p2p.BeginSendAsync(imageBytes, ext, width, height); }
        catch { send = null; }
        if (send == null)
        {
            OnUi(() => optimistic.ImageFailed = true);
            ComposerError = "Couldn't send the photo.";
            return;
        }
        OnUi(() => optimistic.ImageLocalPath = send.LocalPath);

        // Only the offer marker goes through the messaging service. The image bytes travel through
        // the p2p transfer service.
        var wire = ImageMessageProtocol.BuildWire(send.Offer);   // compact marker; body stays free text
        var result = await _messaging.SendAsync(PublicId, wire);
        if (result == null || !result.Ok)
        {
            OnUi(() => optimistic.ImageFailed = true);
            ComposerError = "Couldn't send the photo.";
            return;
        }
        if (result.MessageId > 0)
        {
            OnUi(() =>
            {
                if (_conversationId == 0 && result.ConversationId != 0) _conversationId = result.ConversationId;
                int idx = Messages.IndexOf(optimistic);
                if (idx < 0) return;
                // The confirmed bubble carries the offer token and local path, so the sender's
                // copy can still show the image.
                Messages[idx] = NewBubble(new DirectMessage
                {
                    Id = result.MessageId,
                    ConversationId = result.ConversationId != 0 ? result.ConversationId : _conversationId,
                    Mine = true,
                    IsImage = true,
                    ImageToken = send.Offer.Token,
                    ImageLocalPath = send.LocalPath,
                    ImageWidth = width,
                    ImageHeight = height,
                    Content = "",
                    CreatedUtc = optimistic.CreatedUtc,
                    DeliveredUtc = optimistic.DeliveredUtc,
                    ReadUtc = optimistic.ReadUtc,
                });
                RecomputeBubbleLayout();
            });
        }
    }

    /// <summary>Append a pushed message to the viewport when it belongs here.</summary>
    public void AppendIncoming(DirectMessage m)
    {
        if (m == null) return;
        // The first push with a conversation id fixes this view's id, if it was not known yet.
        if (_conversationId == 0 && m.ConversationId != 0) _conversationId = m.ConversationId;
        OnUi(() =>
        {
            // The duplicate check runs on the UI thread, so a push that races the send swap cannot
            // add the same id twice. Pushes with Id 0 are never deduplicated.
            if (m.Id > 0 && System.Linq.Enumerable.Any(Messages, x => x.Id == m.Id)) return; // dedupe
            Messages.Add(NewBubble(m));
            RecomputeBubbleLayout();
            OnPropertyChanged(nameof(IsEmpty));
            // Scrolled back? Count incoming pushes so the jump pill can show "X new".
            if (_isScrolledUp) UnreadWhileScrolled = _unreadWhileScrolled + 1;
        });
        // This window is showing the message, so surfacing it as read is truthful.
        if (m.Id > 0) _ = _messaging.MarkConversationReadAsync(PublicId, m.Id);
    }

    /// <summary>Apply a delivery/read push (messaging.receipt) to outgoing bubbles.</summary>
    public void ApplyReceipt(long conversationId, long upToMessageId, bool isRead)
    {
        // Zero on either side counts as a match, so receipts are accepted before the id is
        // latched.
        if (_conversationId != 0 && conversationId != 0 && conversationId != _conversationId) return;
        OnUi(() =>
        {
            // Every confirmed outgoing message up to the given id is stamped. Optimistic bubbles
            // with Id 0 are skipped.
            foreach (var b in Messages.Where(x => x.IsMine && x.Id > 0 && x.Id <= upToMessageId))
            {
                // ??= keeps the first stamp, so a repeat receipt does not move the shown time
                // forward. The time is the local clock when the receipt arrived, not the server's
                // time.
                b.DeliveredUtc ??= DateTime.UtcNow;
                if (isRead) b.ReadUtc ??= DateTime.UtcNow;
            }
        });
    }

    public void UpdatePresence(string presence) => OnUi(() => Presence = presence);

    private void LatchConversationId(System.Collections.Generic.IEnumerable<DirectMessage> messages)
    {
        // Latches only once. The first message with a nonzero conversation id wins.
        if (_conversationId != 0 || messages == null) return;
        foreach (var m in messages)
        {
            if (m.ConversationId != 0) { _conversationId = m.ConversationId; return; }
        }
    }

    private async Task MarkReadToLatestAsync(System.Collections.Generic.IReadOnlyList<DirectMessage> messages)
    {
        // DefaultIfEmpty(0) keeps Max from throwing on an empty or all-outgoing page. A result of
        // 0 skips the read call.
        var latestTheirs = messages.Where(m => !m.Mine).Select(m => m.Id).DefaultIfEmpty(0).Max();
        if (latestTheirs > 0) await _messaging.MarkConversationReadAsync(PublicId, latestTheirs);
    }

    // ---- Reply / reactions / edit / unsend -------------------------------

    private const int FlashMilliseconds = 1200;
    private const int QuotePreviewLength = 80;
    private const int MaxJumpPages = 20;

    private MessageBubbleViewModel? _replyingTo;
    private ICommand? _cancelReplyCommand;

    /// <summary>The message the composer is currently quoting, or null.</summary>
    public MessageBubbleViewModel? ReplyingTo
    {
        get => _replyingTo;
        set
        {
            if (!SetField(ref _replyingTo, value)) return;
            OnPropertyChanged(nameof(IsReplying));
            OnPropertyChanged(nameof(ReplyStripSender));
            OnPropertyChanged(nameof(ReplyStripPreview));
        }
    }

    public bool IsReplying => _replyingTo != null;

    public string ReplyStripSender => _replyingTo == null ? "" : (_replyingTo.IsMine ? Tr("You") : DisplayName);

    public string ReplyStripPreview => _replyingTo == null ? "" : QuotePreviewOf(_replyingTo);

    public ICommand CancelReplyCommand =>
        _cancelReplyCommand ??= new RelayCommand(_ => ReplyingTo = null, _ => _replyingTo != null);

    public void BeginReplyTo(MessageBubbleViewModel bubble)
    {
        // Optimistic, failed and unsent bubbles cannot be quoted, because a reply needs a server
        // id.
        if (bubble == null || bubble.Id <= 0 || bubble.IsUnsent) return;
        ReplyingTo = bubble;
    }

    /// <summary>Single-line quote text for a reply, capped at <see cref="QuotePreviewLength"/> characters.</summary>
    private static string QuotePreviewOf(MessageBubbleViewModel b)
    {
        if (b == null) return "";
        if (b.IsUnsent) return Tr("Message unsent");
        if (b.IsImage) return Tr("Photo");
        // Line breaks become spaces, so the quote stays on one line. Longer text is cut to 80
        // characters plus "…".
        var text = (b.Content ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        if (text.Length == 0) return Tr("Message");
        return text.Length <= QuotePreviewLength ? text : text.Substring(0, QuotePreviewLength) + "…";
    }

    /// <summary>Toggle the user's reaction: shown optimistically, then replaced by the
    /// server's list, or rolled back on failure.</summary>
    public async Task ToggleReactionAsync(MessageBubbleViewModel bubble, string emoji)
    {
        // Reactions need a server id, so optimistic and unsent bubbles are ignored.
        if (bubble == null || bubble.Id <= 0 || bubble.IsUnsent || string.IsNullOrWhiteSpace(emoji)) return;

        // A deep copy of the current reactions. It is the rollback state, and it keeps
        // PredictToggle from changing live entries.
        var before = bubble.Reactions
            .Select(r => new MessageReactionEntry { Emoji = r.Emoji, Count = r.Count, Mine = r.Mine })
            .ToList();
        OnUi(() => bubble.ApplyReactions(PredictToggle(before, emoji)));

        var result = await _messaging.ReactAsync(bubble.Id, emoji);
        OnUi(() =>
        {
            if (result != null && result.Ok) bubble.ApplyReactions(result.Reactions);
            else
            {
                bubble.ApplyReactions(before);
                // Reaction failures are shown in the composer error slot, using the shared error
                // table.
                ComposerError = FriendlyActionError(result?.Error);
            }
        });
    }

    /// <summary>One reaction per user: the previous one is removed, and picking the same emoji again just clears it.</summary>
    private static List<MessageReactionEntry> PredictToggle(List<MessageReactionEntry> current, string emoji)
    {
        // Works on a copy, so the caller's list is never changed.
        var next = current
            .Select(r => new MessageReactionEntry { Emoji = r.Emoji, Count = r.Count, Mine = r.Mine })
            .ToList();
        var mine = next.FirstOrDefault(r => r.Mine);
        // For example, with {👍 2 mine, ❤ 1}, toggling ❤ gives {👍 1, ❤ 2 mine}, and toggling 👍
        // gives {👍 1}.
        bool removingSame = mine != null && mine.Emoji == emoji;
        if (mine != null)
        {
            mine.Mine = false;
            mine.Count--;
            // An entry whose count drops to zero is removed, so no chip with a 0 count is shown.
            if (mine.Count <= 0) next.Remove(mine);
        }
        if (!removingSame)
        {
            var existing = next.FirstOrDefault(r => r.Emoji == emoji);
            if (existing == null) next.Add(new MessageReactionEntry { Emoji = emoji, Count = 1, Mine = true });
            else
            {
                existing.Count++;
                existing.Mine = true;
            }
        }
        return next;
    }

    public void ApplyReactionUpdate(long conversationId, long messageId, IReadOnlyList<MessageReactionEntry> reactions)
    {
        // A message id is only looked up after the conversation check, so a push for another
        // thread with the same id does not touch this list.
        if (!BelongsToThisThread(conversationId)) return;
        OnUi(() => Messages.FirstOrDefault(m => m.Id == messageId)?.ApplyReactions(reactions));
    }

    public async Task CommitEditAsync(MessageBubbleViewModel bubble)
    {
        if (bubble == null || bubble.Id <= 0) return;
        var text = (bubble.EditDraft ?? "").Trim();
        // Emptying the text does not delete or close the edit. It is simply ignored, and the
        // editor stays open.
        if (text.Length == 0) return;
        // Compared after trimming, so a whitespace-only change closes the editor without a server
        // call.
        if (text == (bubble.Content ?? ""))
        {
            OnUi(bubble.CancelEdit);   // unchanged — just close the editor
            return;
        }

        var result = await _messaging.EditMessageAsync(bubble.Id, text);
        OnUi(() =>
        {
            if (result != null && result.Ok)
            {
                // The local edit count and timestamp are estimated here. A later push replaces
                // them with the server's values.
                bubble.ApplyEdit(text, DateTime.UtcNow, bubble.EditCount + 1);
                RecomputeBubbleLayout();
            }
            else ComposerError = FriendlyActionError(result?.Error);
        });
    }

    public void ApplyEditedPush(long conversationId, long messageId, string content, DateTime editedUtc, int editCount)
    {
        if (!BelongsToThisThread(conversationId)) return;
        OnUi(() =>
        {
            var bubble = Messages.FirstOrDefault(m => m.Id == messageId);
            if (bubble == null) return;
            bubble.ApplyEdit(content, editedUtc, editCount);
            RecomputeBubbleLayout();
        });
    }

    public async Task UnsendAsync(MessageBubbleViewModel bubble)
    {
        if (bubble == null || bubble.Id <= 0 || bubble.IsUnsent) return;
        var answer = DarkMessageBox.Show(
            Tr("Unsend this message? It will be removed for both of you."),
            Tr("Unsend message"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        // Any answer other than Yes, including closing the dialog, cancels.
        if (answer != MessageBoxResult.Yes) return;

        var result = await _messaging.UnsendMessageAsync(bubble.Id);
        OnUi(() =>
        {
            if (result != null && result.Ok)
            {
                bubble.ApplyUnsent(DateTime.UtcNow);
                RecomputeBubbleLayout();
            }
            else ComposerError = FriendlyActionError(result?.Error);
        });
    }

    public void ApplyUnsentPush(long conversationId, long messageId, DateTime unsentUtc)
    {
        if (!BelongsToThisThread(conversationId)) return;
        OnUi(() =>
        {
            var bubble = Messages.FirstOrDefault(m => m.Id == messageId);
            if (bubble == null) return;
            bubble.ApplyUnsent(unsentUtc);
            RecomputeBubbleLayout();
        });
    }

    /// <summary>Local-only removal from this view.</summary>
    public void DeleteForMe(MessageBubbleViewModel bubble)
    {
        if (bubble == null) return;
        OnUi(() =>
        {
            // Local only. The server copy remains, and reloading history brings it back.
            Messages.Remove(bubble);
            RecomputeBubbleLayout();
            OnPropertyChanged(nameof(IsEmpty));
        });
    }

    /// <summary>Resend a failed text bubble, keeping its quote; the bubble is swapped for the confirmed one.</summary>
    public async Task RetryFailedAsync(MessageBubbleViewModel bubble)
    {
        if (bubble == null || !bubble.SendFailed) return;
        var text = bubble.Content ?? "";
        // A failed bubble with no text, such as an image or voice bubble, is removed instead of
        // resent.
        if (string.IsNullOrWhiteSpace(text))
        {
            DeleteForMe(bubble);
            return;
        }

        // No optimistic state changes here. On failure the bubble stays as it was and only the
        // error is shown.
        var result = await _messaging.SendAsync(PublicId, text, bubble.ReplyToMessageId);
        OnUi(() =>
        {
            if (result == null || !result.Ok)
            {
                ComposerError = FriendlyActionError(result?.Error);
                return;
            }
            int idx = Messages.IndexOf(bubble);
            if (idx < 0) return;
            // The replacement omits SendFailed, so the new bubble shows as sent.
            Messages[idx] = NewBubble(new DirectMessage
            {
                Id = result.MessageId,
                ConversationId = result.ConversationId != 0 ? result.ConversationId : _conversationId,
                Mine = true,
                Content = text,
                CreatedUtc = bubble.CreatedUtc,
                ReplyToMessageId = bubble.ReplyToMessageId,
                ReplyToPreview = bubble.ReplyToPreview,
                ReplyToSenderName = bubble.ReplyToSenderName,
            });
            RecomputeBubbleLayout();
        });
    }

    /// <summary>Sent / delivered / read times, plus the edit history for edited messages.</summary>
    public async Task ShowMessageInfoAsync(MessageBubbleViewModel bubble)
    {
        if (bubble == null) return;
        // The timestamp pattern is fixed rather than taken from the user's locale.
        const string stampFormat = "MM/dd/yyyy h:mm tt";

        var lines = new List<string>
        {
            Tr("Sent") + ": " + bubble.CreatedUtc.ToLocalTime().ToString(stampFormat),
        };
        if (bubble.DeliveredUtc.HasValue)
            lines.Add(Tr("Delivered") + ": " + bubble.DeliveredUtc.Value.ToLocalTime().ToString(stampFormat));
        if (bubble.ReadUtc.HasValue)
            lines.Add(Tr("Read") + ": " + bubble.ReadUtc.Value.ToLocalTime().ToString(stampFormat));

        if (bubble.IsEdited && bubble.Id > 0)
        {
            // The edit history is only fetched for edited messages that have a server id.
            var history = await _messaging.GetEditHistoryAsync(bubble.Id);
            if (history != null && history.Count > 0)
            {
                lines.Add("");
                lines.Add(Tr("Edit history"));
                foreach (var h in history)
                    lines.Add(h.EditedUtc.ToLocalTime().ToString(stampFormat) + " — " + h.Content);
            }
        }

        DarkMessageBox.Show(string.Join(Environment.NewLine, lines), Tr("Message info"),
            MessageBoxButton.OK, MessageBoxImage.None);
    }

    /// <summary>Asks the page to bring the given message into view.</summary>
    public event Action<long>? ScrollToMessageRequested;

    /// <summary>Scroll to a message, paging older history in (up to <see cref="MaxJumpPages"/> pages) until it is loaded, then flash it.</summary>
    public async Task JumpToMessageAsync(long messageId)
    {
        if (messageId <= 0) return;
        // Pages in at most 20 older pages, which is up to 1000 messages at 50 per page, before
        // giving up.
        for (int pages = 0; pages < MaxJumpPages; pages++)
        {
            var target = Messages.FirstOrDefault(m => m.Id == messageId);
            if (target != null)
            {
                OnUi(() => ScrollToMessageRequested?.Invoke(messageId));
                await FlashAsync(target);
                return;
            }
            if (!_hasMore) break;
            // If a load is already running, LoadOlderAsync returns at once and this pass adds
            // nothing new.
            await LoadOlderAsync();
        }
        // Reached after running out of pages or hitting the page cap.
        ComposerError = "That message isn't loaded yet.";
    }

    private static async Task FlashAsync(MessageBubbleViewModel target)
    {
        OnUi(() => target.IsFlashing = true);
        // The highlight stays on for 1.2 seconds.
        await Task.Delay(FlashMilliseconds);
        OnUi(() => target.IsFlashing = false);
    }

    private bool BelongsToThisThread(long conversationId)
        => conversationId == 0 || _conversationId == 0 || conversationId == _conversationId;

    private static string FriendlyActionError(string? code) => code switch
    {
        "edit_window_expired" => "You can no longer edit this message.",
        "unsend_window_expired" => "You can no longer unsend this message.",
        "edit_limit_reached" => "This message has been edited the maximum number of times.",
        "not_owner" => "You can only edit your own messages.",
        "already_unsent" => "This message has already been unsent.",
        "reactions_disabled" => "Reactions are unavailable right now.",
        "content_too_long" => "Message is too long.",
        "not_friends" => "You can only message friends.",
        "blocked" => "You can't message this person.",
        "rate_limited" => "You're sending a little too fast — try again in a moment.",
        _ => "Couldn't send — check your connection.",
    };

    private static string Tr(string key) => LocalizationManager.Tr(key);

    // ---- Bubble helpers -------------------------------------------------

    /// <summary>Wire a new bubble back to this conversation — the photo UI needs
    /// a way to request a fetch without the bubble knowing the VM internals.</summary>
    private MessageBubbleViewModel NewBubble(DirectMessage m)
    {
        // Owner lets the bubble call back into this view model. Every bubble is built here, so
        // missing media is always checked.
        var bubble = new MessageBubbleViewModel(m) { Owner = this };
        TryCollectMissingMedia(m, bubble);
        return bubble;
    }

    /// <summary>A persisted media offer whose local copy is missing: fetch it in
    /// the background and adopt it on the bubble once it arrives.</summary>
    private void TryCollectMissingMedia(DirectMessage m, MessageBubbleViewModel bubble)
    {
        if (_p2p == null || string.IsNullOrEmpty(m.MediaOfferWire)) return;
        // Only media that was persisted but marked failed is fetched again. Bubbles that are fine
        // or still optimistic are skipped.
        if (!((m.IsImage && m.ImageFailed) || (m.IsVoice && m.VoiceFailed))) return;

        var wire = m.MediaOfferWire;
        bool isImage = m.IsImage;
        // The download runs on the thread pool. The bubble is updated later through OnUi.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            string? path = null;
            try
            {
                if (isImage)
                {
                    var offer = ImageMessageProtocol.TryParse(wire);
                    if (offer != null) path = await _p2p.DownloadAsync(offer).ConfigureAwait(false);
                }
                else
                {
                    var offer = VoiceMessageProtocol.TryParse(wire);
                    if (offer != null) path = await _p2p.DownloadVoiceAsync(offer).ConfigureAwait(false);
                }
            }
            catch { path = null; } // bubble stays marked failed
            if (string.IsNullOrEmpty(path)) return;

            OnUi(() =>
            {
                if (isImage) { bubble.ImageLocalPath = path; bubble.ImageFailed = false; }
                else { bubble.VoiceLocalPath = path; bubble.VoiceFailed = false; }
            });
        });
    }

    /// <summary>Header date chip computed against the previous message — one pass
    /// keeps the separator logic in lockstep with group spacing.</summary>
    private void RecomputeBubbleLayout()
    {
        // Dates and grouping are recomputed over the whole list on every change, so any insert,
        // swap or removal leaves the layout consistent.
        MessageBubbleViewModel? prev = null;
        foreach (var b in Messages)
        {
            bool crossesDay = prev == null || b.LocalDate != prev.LocalDate;
            b.ShowDateSeparator = crossesDay;
            bool tightWithPrev = prev != null && !crossesDay && prev.IsMine == b.IsMine
                                 && (b.CreatedUtc - prev.CreatedUtc).TotalSeconds < GroupWindowSeconds;
            b.IsFirstOfGroup = !tightWithPrev;
            // Only set once the next bubble is known. The newest bubble is reset to last just
            // below.
            if (prev != null) prev.IsLastOfGroup = !tightWithPrev;
            b.IsLastOfGroup = true; // the newest is always last until proven otherwise
            prev = b;
        }
        // The status tail lives on the single most recent confirmed outgoing
        // bubble only.
        MessageBubbleViewModel? newestOutgoing = null;
        // Scans in order, so the last match is the newest confirmed outgoing bubble. Optimistic
        // bubbles never get the status tail.
        foreach (var b in Messages) if (b.IsMine && b.Id > 0) newestOutgoing = b;
        foreach (var b in Messages) b.IsLastOutgoing = ReferenceEquals(b, newestOutgoing);
    }

    /// <summary>Put the "N NEW MESSAGES" separator on the oldest unread incoming
    /// message when history is loaded. Runs before MarkReadToLatestAsync clears
    /// the incoming flags, so unread == already reached the client when the
    /// conversation was opened.</summary>
    private void MarkUnreadDivider()
    {
        MessageBubbleViewModel? firstUnread = null;
        int unread = 0;
        foreach (var b in Messages)
        {
            // Clearing every divider first means a reload cannot leave an old divider behind.
            b.ShowUnreadDivider = false; // recompute on every load/refresh
            // An incoming message counts as unread while its ReadUtc is null. The count includes
            // every such message, even ones not next to each other.
            if (b.IsMine || b.ReadUtc != null) continue;
            firstUnread ??= b;
            unread++;
        }
        if (firstUnread == null || unread == 0) return;
        firstUnread.UnreadDividerText = unread == 1
            ? LocalizationManager.Tr("1 NEW MESSAGE")
            : string.Format(LocalizationManager.Tr("{0} NEW MESSAGES"), unread);
        firstUnread.ShowUnreadDivider = true;
    }

    private static void OnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Runs inline when there is no application dispatcher, or when already on the UI thread.
        // Otherwise it waits synchronously for the UI thread.
        if (dispatcher == null || dispatcher.CheckAccess()) action();
        else dispatcher.Invoke(action);
    }

    // ================= Search + "is typing" + drafts =============
    //
    // Search is per-conversation: a debounced query runs
    // SearchMessagesAsync(query, PublicId) and renders the hits in a panel;
    // selecting a hit calls JumpToMessageAsync(hit.MessageId), which asks the
    // page to scroll via ScrollToMessageRequested. Inbound "is typing": a
    // typing push from PublicId shows the row on a 5 s auto-hide timer.
    // Outbound typing is piggybacked on the Draft setter (max one send per 3 s).
    //
    // Drafts: every Draft set writes through DraftStore.Set so a crash before
    // SendAsync still leaves the typed text behind; LoadInitialAsync calls
    // RestoreDraft, which only fills an empty in-VM draft.
    private const int DebounceMilliseconds = 300;
    private const int MinSearchLength = 2;
    private const int SearchPageSize = 30;

    private bool _isSearchOpen;
    private string _searchQuery = "";
    private bool _isSearching;
    private int _currentHitIndex = -1; // -1 = no hit selected
    private bool _searchTruncated;
    private System.Threading.CancellationTokenSource? _searchCts;

    /// <summary>Whether the search panel is open; closing it drops the search state.</summary>
    public bool IsSearchOpen
    {
        get => _isSearchOpen;
        set
        {
            if (!SetField(ref _isSearchOpen, value)) return;
            // Closing cancels any search still running and clears the hits.
            if (!value) ClearSearchState();   // closing the panel drops any in-flight search and highlight
            OnPropertyChanged(nameof(ShowSearchButton));
            OnPropertyChanged(nameof(HitCountText));
            OnPropertyChanged(nameof(ShowNoResults));
        }
    }

    /// <summary>Two-way bound from the search box; every change starts a debounced search.</summary>
    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            if (!SetField(ref _searchQuery, value ?? "")) return;
            OnPropertyChanged(nameof(ShowNoResults));
            // Not awaited. Each call cancels the previous one through _searchCts.
            RunSearchDebouncedAsync();   // fire-and-forget, cancellable
        }
    }

    /// <summary>Index of the current hit in <see cref="SearchResults"/>, or -1 when no navigation has happened yet.</summary>
    public int CurrentHitIndex
    {
        get => _currentHitIndex;
        private set { if (SetField(ref _currentHitIndex, value)) OnPropertyChanged(nameof(HitCountText)); }
    }

    public ObservableCollection<MessageSearchHit> SearchResults { get; } = new();

    public bool IsSearching
    {
        get => _isSearching;
        private set { if (SetField(ref _isSearching, value)) OnPropertyChanged(nameof(ShowNoResults)); }
    }

    public bool HasSearchResults => SearchResults.Count > 0;
    /// <summary>Shown while the panel is closed — the top-bar 🔍 icon toggles search open and this collapses.</summary>
    public bool ShowSearchButton => !_isSearchOpen;
    public bool ShowNoResults => _isSearchOpen && !_isSearching
                                 && _searchQuery.Trim().Length >= MinSearchLength
                                 && SearchResults.Count == 0;
    /// <summary>Shown when the server cut off a match scan at its safety cap — hits beyond the window exist but weren't read.</summary>
    public bool SearchTruncated
    {
        get => _searchTruncated;
        private set => SetField(ref _searchTruncated, value);
    }
    public string SearchTruncatedText => LocalizationManager.Tr("Older messages weren't searched");

    /// <summary>The "3 of 7" pill text. Empty when there are no results.</summary>
    public string HitCountText
    {
        get
        {
            if (SearchResults.Count == 0) return "";
            // With results but no selection, the pill reads as hit 1.
            int oneBased = _currentHitIndex < 0 ? 1 : _currentHitIndex + 1;
            return string.Format(LocalizationManager.Tr("{0} of {1}"), oneBased, SearchResults.Count);
        }
    }

    public ICommand OpenSearchCommand { get; private set; } = null!;
    public ICommand CloseSearchCommand { get; private set; } = null!;
    public ICommand NextHitCommand { get; private set; } = null!;
    public ICommand PrevHitCommand { get; private set; } = null!;
    public ICommand SelectHitCommand { get; private set; } = null!;

    private void InitSearchCommands()
    {
        OpenSearchCommand = new RelayCommand(() => IsSearchOpen = true);
        CloseSearchCommand = new RelayCommand(CloseSearch);
        NextHitCommand = new RelayCommand(() => _ = StepHitAsync(+1));
        PrevHitCommand = new RelayCommand(() => _ = StepHitAsync(-1));
        SelectHitCommand = new AsyncRelayCommand(async p =>
        {
            if (p is not MessageSearchHit hit) return;
            var index = SearchResults.IndexOf(hit);
            // A hit that is no longer in the list still triggers the jump, but the index is left
            // unchanged.
            if (index >= 0) CurrentHitIndex = index;
            await JumpToMessageAsync(hit.MessageId);
        });
    }

    private void CloseSearch()
    {
        // The setter clears the results. Resetting the query then starts a short-query path that
        // clears them again.
        IsSearchOpen = false;   // setter clears state; the rest of the panel reads back as not-visible
        SearchQuery = "";
    }

    private void ClearSearchState()
    {
        // Cancel can throw if the source was already disposed. The exception is swallowed.
        try { _searchCts?.Cancel(); } catch { }
        OnUi(() =>
        {
            SearchResults.Clear();
            CurrentHitIndex = -1;
            SearchTruncated = false;
            OnPropertyChanged(nameof(HasSearchResults));
            OnPropertyChanged(nameof(HitCountText));
            OnPropertyChanged(nameof(ShowNoResults));
        });
    }

    /// <summary>Fire-and-forget with a 300 ms debounce — tracking the most recent query and running it against the server in the background. A rapid burst of keystrokes only ever produces one round-trip.</summary>
    private async Task RunSearchDebouncedAsync()
    {
        // The previous search is cancelled first, and this call becomes the current one.
        try { _searchCts?.Cancel(); } catch { }
        var cts = new System.Threading.CancellationTokenSource();
        _searchCts = cts;

        var query = _searchQuery.Trim();
        // Queries under two characters clear the results and never reach the server.
        if (query.Length < MinSearchLength)
        {
            ClearSearchState();
            return;
        }
        try
        {
            await System.Threading.Tasks.Task.Delay(DebounceMilliseconds, cts.Token);
            // A newer keystroke may have cancelled this one while it waited.
            if (cts.IsCancellationRequested) return;
            IsSearching = true;

            var result = await _messaging.SearchMessagesAsync(query, PublicId, SearchPageSize, null, cts.Token);
            // Results from a search that a newer one replaced are dropped and never rendered.
            if (cts.IsCancellationRequested) return;

            OnUi(() =>
            {
                SearchResults.Clear();
                foreach (var h in result.Hits) SearchResults.Add(h);
                // A new result set selects the first hit, if there is one.
                CurrentHitIndex = SearchResults.Count > 0 ? 0 : -1;
                SearchTruncated = result.ScanTruncated;
                OnPropertyChanged(nameof(HasSearchResults));
                OnPropertyChanged(nameof(HitCountText));
                OnPropertyChanged(nameof(ShowNoResults));
            });
        }
        catch (OperationCanceledException)
        {
            // A newer keystroke replaced this one — let the newer one render.
        }
        catch
        {
            // Swallow non-cancel failures: the panel simply stays empty until
            // the next keystroke arrives. A noisy toast per failed search would
            // be more annoying than a missed hit during a flaky network blip.
            OnUi(() =>
            {
                SearchResults.Clear();
                OnPropertyChanged(nameof(HasSearchResults));
                OnPropertyChanged(nameof(ShowNoResults));
            });
        }
        finally
        {
            // Only the current search clears the spinner, so an older cancelled call does not hide
            // a newer one's loading state.
            if (ReferenceEquals(_searchCts, cts)) IsSearching = false;
        }
    }

    /// <summary>Next/prev hit: sets the index and jumps to the message. Wraps around at the ends.</summary>
    private async Task StepHitAsync(int direction)
    {
        if (SearchResults.Count == 0) return;
        // Wraps around: stepping back from no selection (-1) or from 0 goes to the last hit, and
        // stepping past the end goes to 0.
        var next = _currentHitIndex + direction;
        if (next < 0) next = SearchResults.Count - 1;
        if (next >= SearchResults.Count) next = 0;
        CurrentHitIndex = next;
        await JumpToMessageAsync(SearchResults[next].MessageId);
    }

    // ---- "is typing" + draft persistence -------------------------------

    private const int TypingHideAfterSeconds = 5;
    private const int TypingSendEverySeconds = 3;

    private bool _isOtherTyping;
    private DateTime _lastTypingSentUtc = DateTime.MinValue;
    private System.Windows.Threading.DispatcherTimer? _typingHideTimer;

    /// <summary>Set by <see cref="ApplyTypingPush"/> and cleared by the hide timer.</summary>
    public bool IsOtherTyping
    {
        get => _isOtherTyping;
        private set { if (SetField(ref _isOtherTyping, value)) OnPropertyChanged(nameof(TypingText)); }
    }

    /// <summary>"{0} is typing" in the user's locale, with the display name filled in.</summary>
    public string TypingText => string.Format(LocalizationManager.Tr("{0} is typing"), DisplayName);

    /// <summary>Shows the typing row when a typing push comes from this conversation's peer (case-insensitive match). The hide timer is restarted on every push so a continuous burst keeps the row visible without flickering.</summary>
    public void ApplyTypingPush(string fromPublicId)
    {
        if (string.IsNullOrEmpty(fromPublicId)) return;
        // The id match ignores case, so differently cased ids from a push still match.
        if (!string.Equals(fromPublicId, PublicId, StringComparison.OrdinalIgnoreCase)) return;

        OnUi(() =>
        {
            IsOtherTyping = true;
            if (_typingHideTimer == null) _typingHideTimer = CreateHideTimer();
            // Stop and then Start restarts the five-second countdown.
            _typingHideTimer.Stop();
            _typingHideTimer.Start();
        });
    }

    private System.Windows.Threading.DispatcherTimer CreateHideTimer()
    {
        var t = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(TypingHideAfterSeconds),
        };
        t.Tick += (_, _) =>
        {
            t.Stop();
            IsOtherTyping = false;
        };
        return t;
    }

    /// <summary>Outbound typing indicator, called from the <see cref="Draft"/> setter. Throttled to one send per <see cref="TypingSendEverySeconds"/> — fire-and-forget.</summary>
    private void NotifyTyping()
    {
        // Deleting all the text sends no typing ping.
        if (string.IsNullOrEmpty(_draft)) return;
        var now = DateTime.UtcNow;
        // Pings are throttled to one every three seconds, for example pings at t=0s and t=3s but
        // not at t=2s.
        if ((now - _lastTypingSentUtc).TotalSeconds < TypingSendEverySeconds) return;
        _lastTypingSentUtc = now;
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try { await _messaging.SendTypingAsync(PublicId); } catch { }
        });
    }

    /// <summary>Drop the persisted draft once the message has been sent.</summary>
    private void ClearDraftStore()
    {
        try { DraftStore.Clear(PublicId); } catch { }
    }

    /// <summary>Restore the persisted draft when the conversation reopens; an in-VM draft that is already filled is left alone.</summary>
    public void RestoreDraft()
    {
        try
        {
            // An existing draft in memory wins over the saved one.
            if (!string.IsNullOrEmpty(_draft)) return;
            var saved = DraftStore.Get(PublicId);
            if (string.IsNullOrEmpty(saved)) return;
            // Sets the field directly, so restoring does not write the draft back, send a typing
            // ping or clear the composer error.
            _draft = saved;
            OnPropertyChanged(nameof(Draft));
            CommandManager.InvalidateRequerySuggested();
        }
        catch { }
    }

    /// <summary>Stops the hide timer and clears the typing row, e.g. when the page unloads.</summary>
    public void StopTyping()
    {
        try { _typingHideTimer?.Stop(); _typingHideTimer = null; } catch { }
        IsOtherTyping = false;
    }

    // ---- Voice messages ---------------------------------------------------

    /// <summary>True when the account can exchange files and the voice feature is enabled.</summary>
    public bool CanAttachVoice => _p2p != null && VoiceFeatureEnabled;

    /// <summary>Remote feature gate. The last-known value is cached in settings
    /// and used while the gate isn't available yet.</summary>
    private static bool VoiceFeatureEnabled
    {
        get
        {
            try
            {
                var gate = App.FeatureGate;
                if (gate != null)
                {
                    // Each read also caches the result, so a later start without a feature gate
                    // reuses the last value.
                    var enabled = gate.IsEnabled("friends.messages.voice_enabled");
                    RememberVoiceGate(enabled);
                    return enabled;
                }
            }
            catch { }
            return LastKnownVoiceGate;
        }
    }

    private static void RememberVoiceGate(bool enabled)
    {
        try
        {
            Services.Core.SettingsService.SetSetting(
                VoiceGateCacheKey, enabled ? "1" : "0");
        }
        catch { }
    }

    private static bool LastKnownVoiceGate
    {
        get
        {
            try
            {
                var v = Services.Core.SettingsService.GetSetting<string?>(
                    VoiceGateCacheKey, null);
                // With no cached value, or if reading the setting fails, voice is treated as
                // enabled.
                if (string.IsNullOrWhiteSpace(v)) return true; // nothing cached yet
                return v.Trim() == "1";
            }
            catch { return true; }
        }
    }

    private const string VoiceGateCacheKey = "FriendsVoiceGateLastKnown";

    private VoiceRecorder? _recorder;
    private System.Windows.Threading.DispatcherTimer? _recordingTimer;
    private bool _isRecording;
    private bool _voiceSendInFlight;
    private double _recordingLevel;
    private const int RecordingTickMilliseconds = 100;   // ~10 fps meter — smooth but cheap
    private string _recordingElapsedText = "0:00";

    public bool IsRecording
    {
        get => _isRecording;
        private set { if (SetField(ref _isRecording, value)) OnPropertyChanged(nameof(IsNotRecording)); }
    }

    public bool IsNotRecording => !_isRecording;

    /// <summary>Meter driver — fed 10×/s from the recorder's peak reader by a
    /// UI-thread timer; the bar width below is the rendered value.</summary>
    public double RecordingLevel
    {
        get => _recordingLevel;
        private set { if (SetField(ref _recordingLevel, value)) OnPropertyChanged(nameof(RecordingMeterWidth)); }
    }

    /// <summary>Rendered meter fill: peak (0..1 from the recorder) × the track
    /// width (90 px). Exposed so the XAML is plain binding.</summary>
    public double RecordingMeterWidth
        => Math.Clamp(_recordingLevel, 0, 1) * RecordingMeterTrackWidth;
    private const double RecordingMeterTrackWidth = 90;

    public string RecordingElapsedText
    {
        get => _recordingElapsedText;
        private set => SetField(ref _recordingElapsedText, value);
    }

    public string RecordingHintText => LocalizationManager.Tr("Release to send, slide away to cancel");

    public bool BeginRecording()
    {
        // One recording at a time, and none while a voice clip is still uploading.
        if (!CanAttachVoice || IsRecording || _voiceSendInFlight) return false;

        var recorder = new VoiceRecorder();
        // The handler is detached again on every exit path, so a discarded recorder cannot call
        // back later.
        recorder.MaxDurationReached += OnRecorderHitMaxDuration;

        if (!recorder.Start())
        {
            recorder.MaxDurationReached -= OnRecorderHitMaxDuration;
            try { recorder.Dispose(); } catch { }
            ComposerError = "No microphone found. Connect one to send a voice message.";
            return false;
        }

        _recorder = recorder;
        ComposerError = "";
        RecordingLevel = 0;
        RecordingElapsedText = "0:00";
        IsRecording = true;

        // Level meter + elapsed clock tick on the UI thread.
        _recordingTimer ??= new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(RecordingTickMilliseconds),
        };
        // Removed before adding, because the timer is reused. Otherwise each recording would add
        // one more handler.
        _recordingTimer.Tick -= OnRecordingTick;
        _recordingTimer.Tick += OnRecordingTick;
        _recordingTimer.Start();
        return true;
    }

    private void OnRecordingTick(object? sender, EventArgs e)
    {
        var recorder = _recorder;
        if (recorder == null) { StopRecordingTimer(); return; }   // stale tick after stop/cancel
        RecordingLevel = Math.Clamp(recorder.ReadPeak(), 0f, 1f);
        var elapsed = recorder.Elapsed;
        // For example, 75 seconds shows as "1:15".
        RecordingElapsedText = $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
    }

    /// <summary>The recorder reached its maximum duration without the user releasing; the clip is sent the same way a normal release would send it.</summary>
    private void OnRecorderHitMaxDuration()
    {
        // Bounce onto the UI thread before we mutate IsRecording or call into Stop.
        OnUi(() => { if (IsRecording) EndRecordingAndSendAsync(); });
    }

    private void StopRecordingTimer()
    {
        try { _recordingTimer?.Stop(); } catch { }
    }

    /// <summary>Release path: stop capture, deliver the clip, reset. A clip the recorder rejects is discarded silently.</summary>
    public async Task EndRecordingAndSendAsync()
    {
        if (!IsRecording) return;
        // The flag is cleared first, so a concurrent max-duration callback or cancel returns
        // early.
        IsRecording = false;
        StopRecordingTimer();

        var recorder = _recorder;
        _recorder = null;
        if (recorder == null) return;

        (string Path, int DurationMs)? clip;
        try { clip = recorder.Stop(); }
        catch { clip = null; }
        // The handler is detached after Stop, because the max-duration event may still fire during
        // Stop.
        recorder.MaxDurationReached -= OnRecorderHitMaxDuration;
        try { recorder.Dispose(); } catch { }
        RecordingLevel = 0;

        if (clip == null) return;   // too short or capture failed — nothing to send

        byte[] bytes;
        try { bytes = System.IO.File.ReadAllBytes(clip.Value.Path); }
        catch { bytes = Array.Empty<byte>(); }
        // The temporary clip file is deleted whether or not reading it succeeded.
        try { if (System.IO.File.Exists(clip.Value.Path)) System.IO.File.Delete(clip.Value.Path); }
        catch { }

        if (bytes.Length == 0) { ComposerError = "Couldn't send the voice message."; return; }
        await SendVoiceAsync(bytes, clip.Value.DurationMs);
    }

    /// <summary>Cancel path: tear down without producing a clip (finger slid
    /// away from the mic).</summary>
    public void CancelRecording()
    {
        if (!IsRecording) return;
        IsRecording = false;
        StopRecordingTimer();

        var recorder = _recorder;
        _recorder = null;
        RecordingLevel = 0;
        if (recorder == null) return;
        recorder.MaxDurationReached -= OnRecorderHitMaxDuration;
        // Cancel drops the captured audio. No clip is produced.
        try { recorder.Cancel(); } catch { }
        try { recorder.Dispose(); } catch { }
    }

    public async Task SendVoiceAsync(byte[] wavBytes, int durationMs)
    {
        // Only one voice send at a time. A second call while one is running is dropped.
        if (_p2p == null || wavBytes == null || wavBytes.Length == 0 || _voiceSendInFlight) return;
        _voiceSendInFlight = true;
        try
        {
            var optimistic = NewBubble(new DirectMessage
            {
                Id = 0, Mine = true, IsVoice = true, Content = "",
                VoiceDurationMs = durationMs, CreatedUtc = DateTime.UtcNow,
            });
            OnUi(() => { Messages.Add(optimistic); RecomputeBubbleLayout(); OnPropertyChanged(nameof(IsEmpty)); });
            LocalMessageSent?.Invoke();

            P2pVoiceSendResult? send;
            try { send = await _p2p.BeginSendVoiceAsync(wavBytes, durationMs); }
            catch { send = null; }
            if (send == null)
            {
                OnUi(() => optimistic.VoiceFailed = true);
                ComposerError = "Couldn't send the voice message.";
                return;
            }
            OnUi(() => optimistic.VoiceLocalPath = send.LocalPath);

            // Only the offer marker goes through messaging. The audio bytes go through the p2p
            // transfer service.
            var wire = VoiceMessageProtocol.BuildWire(send.Offer);   // compact marker; body stays free text
            var result = await _messaging.SendAsync(PublicId, wire);
            if (result == null || !result.Ok)
            {
                OnUi(() => optimistic.VoiceFailed = true);
                ComposerError = "Couldn't send the voice message.";
                return;
            }
            if (result.MessageId > 0)
            {
                OnUi(() =>
                {
                    if (_conversationId == 0 && result.ConversationId != 0) _conversationId = result.ConversationId;
                    int idx = Messages.IndexOf(optimistic);
                    if (idx < 0) return;
                    Messages[idx] = NewBubble(new DirectMessage
                    {
                        Id = result.MessageId,
                        ConversationId = result.ConversationId != 0 ? result.ConversationId : _conversationId,
                        Mine = true,
                        IsVoice = true,
                        VoiceToken = send.Offer.Token,
                        VoiceLocalPath = send.LocalPath,
                        VoiceDurationMs = durationMs,
                        Content = "",
                        CreatedUtc = optimistic.CreatedUtc,
                        DeliveredUtc = optimistic.DeliveredUtc,
                        ReadUtc = optimistic.ReadUtc,
                    });
                    RecomputeBubbleLayout();
                });
            }
        }
        finally
        {
            // Reset in finally, so early failure returns still allow the next recording.
            _voiceSendInFlight = false;
        }
    }
}
