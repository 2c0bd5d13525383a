using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Social;
using EvmeRen.Models.Social;

namespace EvmeRen.ViewModels.Social;

public sealed partial class MessageBubbleViewModel : SocialObservableObject
{
    /// <summary>
    /// Age limits in seconds, measured from CreatedUtc: unsend within 2 minutes, edit within 15
    /// minutes.
    /// </summary>
    public const int UnsendWindowSeconds = 120;
    public const int EditWindowSeconds = 900;
    /// <summary>
    /// Edits allowed while EditCount is below this, so the fifth edit is the last one CanEditNow
    /// permits.
    /// </summary>
    public const int MaxEdits = 5;

    private const double BubbleCorner = 16;
    private const double TailCorner = 4;
    /// <summary>
    /// Content of more than three emoji glyphs renders at normal text size instead of the big-emoji
    /// sizes.
    /// </summary>
    private const int MaxBigEmoji = 3;

    private DateTime? _unsentUtc;
    private bool _sendFailed;
    private bool _isFlashing;
    private string _content;
    private bool _hasEmoji;
    private string? _imageLocalPath;
    private bool _imageFailed;

    /// <summary>
    /// Lazily resolved theme brushes shared by every bubble; they stay null until a lookup on the
    /// Dispatcher thread succeeds.
    /// </summary>
    private static Brush? _mineBrush;
    private static Brush? _mineRimBrush;

    private static readonly Brush MineFallbackBrush = Freeze("#06040B");
    private static readonly Brush MineRimFallbackBrush = Freeze("#6A4AA8");
    private static readonly Brush TheirsBrush = Freeze("#3B3B3D");
    private static readonly Effect TextOutlineEffect = FreezeOutline();

    // ---- State -----------------------------------------------------------

    public bool IsFlashing
    {
        get => _isFlashing;
        internal set => SetField(ref _isFlashing, value);
    }

    // ---- Section-1 surfaces ------------------------------------------------
    /// <summary>Back-reference to the owning convo. Exists so a bubble's context-menu actions can
    /// reach the send/hub pipeline (React, Reply, Retry, Delete for me...) without each bubble
    /// holding its own dependency path.</summary>
    public ConversationViewModel? Owner { get; internal set; }

    /// <summary>Id of the message this one replies to. Null when this isn't a reply.</summary>
    public long? ReplyToMessageId { get; }

    /// <summary>Snapshot of the replied-to message's content, taken from the message itself.</summary>
    public string? ReplyToPreview { get; }

    public string? ReplyToSenderName { get; }

    /// <summary>
    /// The "is &gt; 0" pattern treats a null id and a zero or negative id alike as "not a reply".
    /// </summary>
    public bool IsReply => ReplyToMessageId is > 0;
    /// <summary>
    /// Blank previews and names fall back to a generic localized label so the reply strip never
    /// renders empty.
    /// </summary>
    public string ReplyPreviewText => string.IsNullOrWhiteSpace(ReplyToPreview) ? Tr("Message") : ReplyToPreview!;
    public string ReplySenderName => string.IsNullOrWhiteSpace(ReplyToSenderName) ? Tr("Message") : ReplyToSenderName!;

    /// <summary>True when at least one reaction has anyone on it. Drives the pill's visibility.</summary>
    public bool HasReactions => Reactions.Count > 0;

    // ---- Edited / unsent / delivery state ---------------------------------

    private DateTime? _editedUtc;
    private int _editCount;

    /// <summary>When this message was last edited (UTC), or null if never edited. Edits are applied
    /// in place to the already-rendered bubble, so nothing gets reordered.</summary>
    public DateTime? EditedUtc => _editedUtc;

    public int EditCount => _editCount;

    /// <summary>
    /// An unsent message hides its edited marker even though _editedUtc stays set.
    /// </summary>
    public bool IsEdited => _editedUtc.HasValue && !IsUnsent;

    /// <summary>Localized "edited" marker text.</summary>
    public string EditedMarkerText => Tr("Edited");

    // Edit-in-place state. Draft initialised on entry to edit mode so the inline TextBox has
    // something to display.
    private bool _isEditing;
    private string _editDraft = "";

    public bool IsEditing
    {
        get => _isEditing;
        private set
        {
            // The dependent Show* flags are raised only when the value really changes.
            if (!SetField(ref _isEditing, value)) return;
            OnPropertyChanged(nameof(ShowTextWhenNotEditing));
            OnPropertyChanged(nameof(ShowPlainTextWhenNotEditing));
            OnPropertyChanged(nameof(ShowEmojiTextWhenNotEditing));
        }
    }

    /// <summary>
    /// Draft text while a bubble is in edit mode. Setter intentionally NOT `private` - WPF's
    /// binding framework ignores non-public setters even when the property looks bindable.
    /// </summary>
    public string EditDraft
    {
        get => _editDraft;
        set => SetField(ref _editDraft, value ?? "");
    }

    /// <summary>
    /// The text block and the inline edit box are mutually exclusive; each of these flags is false
    /// while editing.
    /// </summary>
    public bool ShowTextWhenNotEditing   => ShowText && !_isEditing;
    public bool ShowPlainTextWhenNotEditing => ShowTextWhenNotEditing && !HasEmoji;
    public bool ShowEmojiTextWhenNotEditing => ShowTextWhenNotEditing && HasEmoji;

    public bool IsUnsent => _unsentUtc.HasValue;

    public string UnsentText => IsMine
        ? Tr("You unsent a message")
        : string.Format(Tr("{0} unsent a message"), Owner?.DisplayName ?? Tr("They"));

    /// <summary>True when this outgoing message timed out / failed to send.</summary>
    public bool SendFailed
    {
        get => _sendFailed;
        internal set
        {
            if (!SetField(ref _sendFailed, value)) return;
            OnPropertyChanged(nameof(SendFailedText));
            RaiseActionAvailability();
        }
    }

    public string SendFailedText => Tr("Not delivered");

    /// <summary>Re-checked against the clock on every evaluation (never a stored "can edit" flag) -
    /// stops allowing edits after the window closes.</summary>
    private double AgeSeconds => (DateTime.UtcNow - CreatedUtc).TotalSeconds;

    /// <summary>
    /// Id &gt; 0 excludes bubbles without a positive id, which therefore can't be edited, unsent,
    /// reacted to or replied to. AgeSeconds is read on every call, so the flag changes with time
    /// without a property change; bindings see it only when RaiseActionAvailability runs.
    /// </summary>
    public bool CanEditNow => IsMine && Id > 0 && !IsUnsent && !IsImage
                               && _editCount < MaxEdits
                               && AgeSeconds <= EditWindowSeconds;

    /// <summary>
    /// Unlike editing, unsend isn't blocked for images and has no count limit.
    /// </summary>
    public bool CanUnsendNow => IsMine && Id > 0 && !IsUnsent
                                 && AgeSeconds <= UnsendWindowSeconds;

    public bool CanReactNow => Id > 0 && !IsUnsent;

    public bool CanCopyNow => !IsImage && !IsUnsent && !string.IsNullOrWhiteSpace(Content);

    public bool CanReplyNow => Id > 0 && !IsUnsent;

    // ---- Commands ---------------------------------------------------------

    public ICommand ToggleReactionCommand { get; private set; } = null!;
    public ICommand ReplyCommand { get; private set; } = null!;
    public ICommand CopyCommand { get; private set; } = null!;
    public ICommand BeginEditCommand { get; private set; } = null!;
    public ICommand SaveEditCommand { get; private set; } = null!;
    public ICommand CancelEditCommand { get; private set; } = null!;
    public ICommand UnsendCommand { get; private set; } = null!;
    public ICommand DeleteForMeCommand { get; private set; } = null!;
    public ICommand MessageInfoCommand { get; private set; } = null!;
    public ICommand JumpToRepliedCommand { get; private set; } = null!;
    public ICommand RetryCommand { get; private set; } = null!;
    public ICommand DeleteFailedCommand { get; private set; } = null!;

    // ---- Reactions -------------------------------------------------------

    /// <summary>Aggregated reaction pills (emoji + count, the viewer's own pill outlined).
    /// Mutated in place so bindings stay alive.</summary>
    public ObservableCollection<MessageReactionEntry> Reactions { get; } = new();

    private void InitActionCommands()
    {
        // Raises HasReactions on every add/remove/clear so the pill hides itself when the last
        // reaction goes.
        Reactions.CollectionChanged += OnReactionsChanged;

        // A non-string parameter becomes an empty emoji string rather than an exception. With no
        // Owner the command does nothing and completes at once.
        ToggleReactionCommand = new AsyncRelayCommand(
            p => Owner?.ToggleReactionAsync(this, p as string ?? "") ?? Task.CompletedTask,
            _ => CanReactNow && Owner != null);

        ReplyCommand = new RelayCommand(
            _ => { Owner?.BeginReplyTo(this); },
            _ => CanReplyNow && Owner != null);

        CopyCommand = new RelayCommand(
            _ => CopyToClipboard(),
            _ => CanCopyNow);

        BeginEditCommand = new RelayCommand(
            _ => BeginEdit(),
            _ => CanEditNow && Owner != null);
        SaveEditCommand = new AsyncRelayCommand(
            _ => Owner?.CommitEditAsync(this) ?? Task.CompletedTask,
            _ => _isEditing && Owner != null && !string.IsNullOrWhiteSpace(_editDraft));
        CancelEditCommand = new RelayCommand(
            _ => CancelEdit(),
            _ => _isEditing);
        UnsendCommand = new AsyncRelayCommand(
            _ => Owner?.UnsendAsync(this) ?? Task.CompletedTask,
            _ => CanUnsendNow && Owner != null);

        DeleteForMeCommand = new RelayCommand(
            _ => { Owner?.DeleteForMe(this); },
            _ => Owner != null);
        MessageInfoCommand = new AsyncRelayCommand(
            _ => Owner?.ShowMessageInfoAsync(this) ?? Task.CompletedTask,
            _ => Owner != null);
        JumpToRepliedCommand = new AsyncRelayCommand(
            _ => Owner?.JumpToMessageAsync(ReplyToMessageId ?? 0) ?? Task.CompletedTask,
            _ => IsReply && Owner != null);

        RetryCommand = new AsyncRelayCommand(
            _ => Owner?.RetryFailedAsync(this) ?? Task.CompletedTask,
            _ => _sendFailed && Owner != null);
        // Shares DeleteForMe with the menu action but is offered only on failed sends.
        DeleteFailedCommand = new RelayCommand(
            _ => { Owner?.DeleteForMe(this); },
            _ => _sendFailed && Owner != null);
    }

    private void OnReactionsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => OnPropertyChanged(nameof(HasReactions));

    private void CopyToClipboard()
    {
        // The second argument keeps the text on the clipboard after the app exits. If that call
        // throws, a plain SetText is tried, and a second failure is swallowed so copying never
        // crashes the UI.
        try { Clipboard.SetDataObject(Content ?? "", true); }
        catch { try { Clipboard.SetText(Content ?? ""); } catch { } }
    }

    private void BeginEdit()
    {
        // The draft starts from the current content, so a draft that is saved unchanged still
        // reaches CommitEditAsync.
        EditDraft = Content ?? "";
        IsEditing = true;
    }

    internal void CancelEdit()
    {
        IsEditing = false;
        EditDraft = "";
    }

    /// <summary>Applies an edit (remote-delivered, or committed locally) to this already-rendered
    /// bubble, IN PLACE - never removes it from the conversation or reorders it.</summary>
    internal void ApplyEdit(string newContent, DateTime editedUtc, int editCount)
    {
        _editedUtc = editedUtc;
        // Envelope's own count wins when present (it's authoritative); else just +1.
        _editCount = editCount > 0 ? editCount : _editCount + 1;
        IsEditing = false;
        EditDraft = "";
        // Content is assigned after the edit state resets, so its property change sees IsEditing
        // false when it re-raises the Show* flags.
        Content = newContent ?? "";
        OnPropertyChanged(nameof(EditedUtc));
        OnPropertyChanged(nameof(EditCount));
        OnPropertyChanged(nameof(IsEdited));
        RaiseActionAvailability();
    }

    /// <summary>Switches this bubble to its permanent "Message unsent" render state. Content clears
    /// so a stale preview can't leak into a notification or an accidental copy.</summary>
    internal void ApplyUnsent(DateTime unsentUtc)
    {
        // Must be set before Content is cleared: the Content setter calls RecomputeContentDerived,
        // which checks IsUnsent to turn big-emoji rendering off.
        _unsentUtc = unsentUtc;
        IsEditing = false;
        EditDraft = "";
        // Reactions are dropped on unsend; this also raises HasReactions through the collection
        // handler.
        Reactions.Clear();
        Content = "";
        OnPropertyChanged(nameof(IsUnsent));
        OnPropertyChanged(nameof(UnsentText));
        OnPropertyChanged(nameof(IsEdited));
        OnPropertyChanged(nameof(ShowText));
        OnPropertyChanged(nameof(ShowTextWhenNotEditing));
        OnPropertyChanged(nameof(ShowPlainTextWhenNotEditing));
        OnPropertyChanged(nameof(ShowEmojiTextWhenNotEditing));
        RaiseActionAvailability();
    }

    /// <summary>Replaces the reaction roster wholesale.</summary>
    internal void ApplyReactions(IReadOnlyList<MessageReactionEntry>? reactions)
    {
        Reactions.Clear();
        if (reactions != null)
            foreach (var r in reactions.Where(r => r != null && !string.IsNullOrEmpty(r.Emoji)))
                Reactions.Add(r);
        OnPropertyChanged(nameof(HasReactions));
    }

    /// <summary>The viewer's own current reaction on this bubble, or null.</summary>
    public string? MyReaction => Reactions.FirstOrDefault(r => r.Mine)?.Emoji;

    internal void RaiseActionAvailability()
    {
        OnPropertyChanged(nameof(CanEditNow));
        OnPropertyChanged(nameof(CanUnsendNow));
        OnPropertyChanged(nameof(CanReactNow));
        OnPropertyChanged(nameof(CanCopyNow));
        OnPropertyChanged(nameof(CanReplyNow));
        OnPropertyChanged(nameof(MyReaction));
        // Makes WPF re-query every command's CanExecute, including the clock-based edit/unsend
        // windows.
        CommandManager.InvalidateRequerySuggested();
    }

    // ---- Construction and message content ----------------------------------

    public MessageBubbleViewModel(DirectMessage m)
    {
        Id = m.Id;
        IsMine = m.Mine;
        // Assigned to the field directly, so no change notifications fire during construction.
        _content = m.Content ?? "";
        CreatedUtc = m.CreatedUtc;
        _deliveredUtc = m.DeliveredUtc;
        _readUtc = m.ReadUtc;
        ReplyToMessageId = m.ReplyToMessageId;
        ReplyToPreview = m.ReplyToPreview;
        ReplyToSenderName = m.ReplyToSenderName;
        _editedUtc = m.EditedUtc;
        _editCount = m.EditCount;
        _unsentUtc = m.UnsentUtc;
        if (m.Reactions != null)
            foreach (var r in m.Reactions)
                Reactions.Add(r);
        // Must come after the reactions are copied in, so loading them doesn't fire the
        // CollectionChanged handler; HasReactions is still correct because it reads Count.
        InitActionCommands();
        IsImage = m.IsImage;
        _imageLocalPath = m.ImageLocalPath;
        ImageToken = m.ImageToken;
        _imageFailed = m.ImageFailed;
        ImagePixelWidth = m.ImageWidth;
        ImagePixelHeight = m.ImageHeight;
        OpenImageCommand = new RelayCommand(_ => OpenImage(), _ => CanOpenImage);
        InitVoice(m);
        // Runs last because it reads IsImage, IsVoice and IsUnsent, which are all set above it;
        // InitVoice must come first.
        RecomputeContentDerived();
    }

    public long Id { get; }
    public bool IsMine { get; }
    public DateTime CreatedUtc { get; }

    public string Content
    {
        get => _content;
        private set
        {
            // Null becomes "". An unchanged value returns early and raises nothing.
            if (!SetField(ref _content, value ?? "")) return;
            RecomputeContentDerived();
            OnPropertyChanged(nameof(ShowText));
            OnPropertyChanged(nameof(HasEmoji));
            OnPropertyChanged(nameof(ShowPlainTextWhenNotEditing));
            OnPropertyChanged(nameof(ShowEmojiTextWhenNotEditing));
            OnPropertyChanged(nameof(IsBigEmoji));
            OnPropertyChanged(nameof(EmojiFontSize));
            OnPropertyChanged(nameof(EffectiveBubbleBrush));
            OnPropertyChanged(nameof(BubbleBorderBrush));
            OnPropertyChanged(nameof(BubbleTextOutline));
            OnPropertyChanged(nameof(BubblePadding));
        }
    }

    /// <summary>Re-derives the emoji sizing and emoji presence from the current content.</summary>
    private void RecomputeContentDerived()
    {
        // Example: a thumbs-up plus a heart gives 2 and 36px. Four emoji, or any non-emoji
        // character, gives 0 and 13px normal text.
        var emojiCount = !IsImage && !IsVoice && !IsUnsent
                         && IsEmojiOnly(_content, out var counted) && counted <= MaxBigEmoji
            ? counted
            : 0;
        _isBigEmoji = emojiCount > 0;
        _emojiFontSize = emojiCount switch
        {
            1 => 48,
            2 => 36,
            3 => 28,
            _ => 13
        };
        // Checked separately from emoji-only, so mixed text like "gg 🎉" has HasEmoji true with
        // IsBigEmoji false and uses the emoji-capable text template.
        _hasEmoji = EmojiGlyphs.ContainsEmoji(_content);
    }

    public bool HasEmoji => _hasEmoji;

    // ---- Images ------------------------------------------------------------

    public bool IsImage { get; }
    public string? ImageToken { get; }
    public int ImagePixelWidth { get; }
    public int ImagePixelHeight { get; }

    public string? ImageLocalPath
    {
        get => _imageLocalPath;
        set
        {
            if (!SetField(ref _imageLocalPath, value)) return;
            OnPropertyChanged(nameof(ShowImage));
            OnPropertyChanged(nameof(ShowImagePending));
            (OpenImageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public bool ImageFailed
    {
        get => _imageFailed;
        set
        {
            if (!SetField(ref _imageFailed, value)) return;
            OnPropertyChanged(nameof(ShowImage));
            OnPropertyChanged(nameof(ShowImagePending));
            OnPropertyChanged(nameof(ShowImageFailed));
            (OpenImageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// The three image states are exclusive: failure wins, otherwise an empty local path means the
    /// photo is still arriving.
    /// </summary>
    public bool ShowImage => IsImage && !_imageFailed && !string.IsNullOrEmpty(_imageLocalPath);
    public bool ShowImagePending => IsImage && !_imageFailed && string.IsNullOrEmpty(_imageLocalPath);
    public bool ShowImageFailed => IsImage && _imageFailed;

    /// <summary>
    /// Big-emoji content counts as "not text" here, so the plain bubble body hides and the enlarged
    /// emoji shows instead.
    /// </summary>
    public bool ShowText => !IsImage && !IsVoice && !IsBigEmoji && !IsUnsent;

    public string ImagePendingText => Tr("Receiving photo…");
    public string ImageFailedText => Tr("This photo is no longer available. Ask them to send it again.");

    public ICommand OpenImageCommand { get; }

    private bool CanOpenImage => IsImage && !_imageFailed && !string.IsNullOrEmpty(_imageLocalPath);

    private void OpenImage()
    {
        if (!CanOpenImage) return;
        ImageViewerLauncher.Open(_imageLocalPath);
    }

    // ---- Two-node reel bubble --------------------------------------------

    /// <summary>Content typography knobs. Emoji-only content renders at the emoji-reel
    /// sizes (1 -> 48px, 2 -> 36, 3 -> 28), normal sentences at 13px.</summary>
    private double _emojiFontSize = 13;

    /// <summary>True while the message body is emoji reel content.</summary>
    private bool _isBigEmoji;

    public bool IsBigEmoji => _isBigEmoji;

    public double EmojiFontSize => _emojiFontSize;

    public Brush EffectiveBubbleBrush => IsBigEmoji ? Brushes.Transparent : BubbleBrush;

    /// <summary>
    /// Big emoji are drawn without the bubble fill, so the padding shrinks to keep the glyphs
    /// hugging the row edge.
    /// </summary>
    public Thickness BubblePadding => IsBigEmoji ? new Thickness(2, 0, 2, 0) : new Thickness(12, 8, 12, 8);

    /// <summary>Group position. A first-of-group sits 3px from the one before it, a
    /// last-of-group 3px from the one after it, middles 1px.</summary>
    private bool _isFirstOfGroup = true;
    private bool _isLastOfGroup = true;

    public bool IsFirstOfGroup
    {
        get => _isFirstOfGroup;
        set
        {
            if (SetField(ref _isFirstOfGroup, value))
                OnPropertyChanged(nameof(BubbleMargin));
        }
    }

    public bool IsLastOfGroup
    {
        get => _isLastOfGroup;
        set
        {
            // Only the last-of-group flag changes the tail corner and the timestamp row;
            // first-of-group changes only the margin.
            if (!SetField(ref _isLastOfGroup, value)) return;
            OnPropertyChanged(nameof(BubbleMargin));
            OnPropertyChanged(nameof(CornerRadius));
            OnPropertyChanged(nameof(ShowTimestampRow));
        }
    }

    /// <summary>All four corners 16px, except on the bubble that closes its group: there the
    /// tail corner (bottom-right on sent, bottom-left on received) is 4px. Recomputed when
    /// <see cref="IsLastOfGroup"/> flips.</summary>
    public CornerRadius CornerRadius
        => !_isLastOfGroup   ? new CornerRadius(BubbleCorner) :
           IsMine            ? new CornerRadius(BubbleCorner, BubbleCorner, TailCorner, BubbleCorner) :
                               new CornerRadius(BubbleCorner, BubbleCorner, BubbleCorner, TailCorner);

    /// <summary>Own group-gap margin (the Border's Margin would fight the ListView's
    /// item stretching, so the shared template pads the CONTENT, not the border).</summary>
    public Thickness BubbleMargin
        => new(0, _isFirstOfGroup ? 3 : 1, 0, _isLastOfGroup ? 3 : 1);

    /// <summary>The time/ticks row only renders on the last bubble of a group.</summary>
    public bool ShowTimestampRow => _isLastOfGroup;

    // ---- "New messages" divider + Today/Yesterday/date separator ---------
    // Both are set from outside this model and rendered by the DataTemplate.
    private bool _showUnreadDivider;
    private string _unreadDividerText = "";

    /// <summary>Drives the "New messages" pill above this bubble.</summary>
    public bool ShowUnreadDivider
    {
        get => _showUnreadDivider;
        set => SetField(ref _showUnreadDivider, value);
    }

    /// <summary>Label for <see cref="ShowUnreadDivider"/>'s pill.</summary>
    public string UnreadDividerText
    {
        get => _unreadDividerText;
        set => SetField(ref _unreadDividerText, value);
    }

    public HorizontalAlignment BubbleAlignment => IsMine ? HorizontalAlignment.Right : HorizontalAlignment.Left;

    public Brush BubbleBrush => IsMine ? MineBrushOrFallback : TheirsBrush;

    /// <summary>Sent-bubble rim in the purple accent. Transparent on received bubbles and on
    /// big-emoji content.</summary>
    public Brush BubbleBorderBrush => (IsMine && !IsBigEmoji) ? MineRimOrFallback : Brushes.Transparent;

    /// <summary>Text outline applied to sent bubbles only.</summary>
    public Effect? BubbleTextOutline => (IsMine && !IsBigEmoji) ? TextOutlineEffect : null;

    private static Brush Freeze(string hex)
    {
        // Frozen brushes and effects can be shared across threads and by every bubble instance. A
        // hex string that doesn't parse throws during static initialisation.
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>Cached frozen drop-shadow used as a black text outline on sent bubbles.</summary>
    private static Effect FreezeOutline()
    {
        var e = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = System.Windows.Media.Colors.Black,
            ShadowDepth = 0,
            BlurRadius = 3,
            Opacity = 1,
            RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality
        };
        e.Freeze();
        return e;
    }

    // Hardcoded hex fallbacks for the two sent-bubble brushes, used when the theme resources
    // can't be resolved ("#06040B" fill / "#6A4AA8" rim).
    private static Brush MineBrushOrFallback => ResolveThemeBrush("GalaxySentBubbleBrush", ref _mineBrush, MineFallbackBrush);
    private static Brush MineRimOrFallback => ResolveThemeBrush("GalaxySentBubbleRimBrush", ref _mineRimBrush, MineRimFallbackBrush);

    private static Brush ResolveThemeBrush(string key, ref Brush? cache, Brush fallback)
    {
        // A found brush is cached forever; later theme changes aren't picked up by this instance
        // cache.
        if (cache != null) return cache;
        try
        {
            // Application resources can only be read on the Dispatcher thread; off-thread
            // accesses fall back without caching so a later on-thread access can still resolve.
            var app = Application.Current;
            if (app != null && app.CheckAccess() && app.TryFindResource(key) is Brush found)
                return cache = found;
        }
        catch (Exception ex)
        {
            // The logging call is itself wrapped, so a failing logger can't turn a brush lookup
            // into a crash.
            try { CrashLogger.Breadcrumb($"MessageBubbleViewModel brush '{key}' (suppressed): {ex.Message}"); } catch { }
        }
        return fallback;
    }

    private static string Tr(string key) => LocalizationManager.Tr(key);

    public string TimeText => CreatedUtc.ToLocalTime().ToString("h:mm tt");

    // ---- Hover-anchored time ------------------------------------------------
    public bool ShowDeliveryStatus => IsMine && _isLastOutgoing && (_deliveredUtc.HasValue || _readUtc.HasValue);
    /// <summary>
    /// Read status takes precedence over delivered. Example: read at 14:05 UTC shows "Read" with
    /// the local time in "h:mm tt" form.
    /// </summary>
    public string DeliveryStatusText => !ShowDeliveryStatus ? ""
        : !_readUtc.HasValue ? Tr("Delivered")
        : string.Format(Tr("Read {0}"), _readUtc.Value.ToLocalTime().ToString("h:mm tt"));

    /// <summary>True when the hover pill sits on the bubble's left side (outgoing bubbles).</summary>
    public bool HoverTimeOnLeft => IsMine;

    /// <summary>True when the hover pill sits on the bubble's right side (incoming bubbles).</summary>
    public bool HoverTimeOnRight => !IsMine;

    /// <summary>Local date of this message - drives the Today/Yesterday/date day-separator row.</summary>
    public DateTime LocalDate => CreatedUtc.ToLocalTime().Date;

    private bool _showDateSeparator;

    /// <summary>True when a day separator should render above this bubble.</summary>
    public bool ShowDateSeparator
    {
        get => _showDateSeparator;
        set => SetField(ref _showDateSeparator, value);
    }

    /// <summary>Label text for this bubble's own day separator.</summary>
    public string DateSeparatorText => FormatDaySeparator(LocalDate);

    private static string FormatDaySeparator(DateTime localDate)
    {
        var today = DateTime.Now.Date;
        // Compared against the local date at the time of the call, so a label computed yesterday
        // isn't refreshed by this model when midnight passes.
        if (localDate == today) return Tr("Today");
        if (localDate == today.AddDays(-1)) return Tr("Yesterday");
        var daysAgo = (today - localDate).TotalDays;
        // Two to six days ago shows the weekday name. Future dates and anything a week or older
        // fall through to the full date.
        if (daysAgo > 0 && daysAgo < 7)
            return CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(localDate.DayOfWeek);
        // The month name uses the invariant culture with English ordinals, e.g. "March 22nd,
        // 2024", while the weekday names use the current culture.
        var monthDay = localDate.ToString("MMMM", CultureInfo.InvariantCulture) + " " + localDate.Day + DayOrdinal(localDate.Day);
        return $"{monthDay}, {localDate.Year}";
    }

    private static string DayOrdinal(int day)
    {
        // 11, 12 and 13 take "th" even though they end in 1, 2 and 3.
        if (day is >= 11 and <= 13) return "th";
        return (day % 10) switch
        {
            1 => "st",
            2 => "nd",
            3 => "rd",
            _ => "th"
        };
    }

    /// <summary>True when this bubble is the most-recent outgoing (IsMine) bubble in its
    /// conversation - drives the delivered/read status line below it. Only the last one ever
    /// shows status, so older bubbles stay clean.</summary>
    private bool _isLastOutgoing;
    public bool IsLastOutgoing
    {
        get => _isLastOutgoing;
        set
        {
            if (!SetField(ref _isLastOutgoing, value)) return;
            OnPropertyChanged(nameof(ShowDeliveryStatus));
            OnPropertyChanged(nameof(DeliveryStatusText));
        }
    }
    private DateTime? _deliveredUtc;
    public DateTime? DeliveredUtc { get => _deliveredUtc; set { if (SetField(ref _deliveredUtc, value)) RaiseStatusChanged(); } }
    private DateTime? _readUtc;
    public DateTime? ReadUtc { get => _readUtc; set { if (SetField(ref _readUtc, value)) RaiseStatusChanged(); } }

    private void RaiseStatusChanged()
    {
        OnPropertyChanged(nameof(ShowDeliveryStatus));
        OnPropertyChanged(nameof(DeliveryStatusText));
    }

    /// <summary>True when <paramref name="text"/> is one or more emoji (and nothing but
    /// emoji and whitespace), with the glyph <paramref name="count"/>. Uses grapheme
    /// segmentation so multi-codepoint emoji (flags, ZWJ families) count as ONE glyph.</summary>
    private static bool IsEmojiOnly(string? text, out int count)
    {
        count = 0;
        // Whitespace between emoji is skipped, but any other non-emoji element makes the whole
        // text non-emoji and resets count to 0.
        if (string.IsNullOrWhiteSpace(text)) return false;
        var s = text.Trim();
        var en = StringInfo.GetTextElementEnumerator(s);
        while (en.MoveNext())
        {
            if (en.Current is not string elem) continue;
            if (string.IsNullOrWhiteSpace(elem)) continue;
            if (!IsEmojiElement(elem)) { count = 0; return false; }
            count++;
        }
        return count > 0;
    }

    /// <summary>True if the grapheme element starts with an emoji-range code point.</summary>
    private static bool IsEmojiElement(string element)
    {
        if (string.IsNullOrEmpty(element)) return false;
        int cp;
        // A lone surrogate throws here and is treated as not an emoji.
        try { cp = char.ConvertToUtf32(element, 0); }
        catch (ArgumentException) { return false; }
        // Only the first code point of each grapheme is tested, so a keycap or a ZWJ sequence is
        // judged by its base character.
        return (cp >= 0x1F000 && cp <= 0x1FAFF)   // pictographs, emoticons, transport, flags, supplemental symbols
            || (cp >= 0x2600 && cp <= 0x26FF)     // misc symbols
            || (cp >= 0x2700 && cp <= 0x27BF)     // dingbats
            || (cp >= 0x2B00 && cp <= 0x2BFF)     // misc symbols and arrows
            || (cp >= 0x2190 && cp <= 0x21FF)     // arrows
            || (cp >= 0x2934 && cp <= 0x2935)     // curved arrows
            || (cp >= 0x3030 && cp <= 0x303D)     // wavy dash range
            || (cp >= 0x3297 && cp <= 0x3299)     // circled ideographs
            || cp == 0x2049                       // !?
            || cp == 0x203C                       // !!
            || cp == 0x00A9 || cp == 0x00AE;       // © ®
    }
}
