/*
 * Backs a compact social tile that lists up to MaxFriends online or away friends and the
 * MaxMessages most recent conversations, and can embed one ConversationViewModel in place of the
 * lists. The friend, messaging and presence services are each optional and resolved from
 * App.Services. Friend and conversation changes, new messages and language changes all funnel into
 * Rebuild, which runs RebuildCore on the UI thread with at most one queued callback. New messages,
 * receipts and presence changes are also forwarded to the open conversation when its PublicId
 * matches. The commands switch between list and chat mode, pop a friend out into a
 * DirectMessageWindow, or pass the id to the caller's full-conversation callback.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Social;
using EvmeRen.Models.Social;
using EvmeRen.Models.StatsInsights;
using EvmeRen.Services.Social;
using EvmeRen.ViewModels.Social;

namespace EvmeRen.ViewModels.StatsInsights;

/// <summary>Compact social tile for Stats & Insights.</summary>
public sealed class FriendsTabViewModel : StatsInsightsObservableObject
{
    private const int MaxFriends = 10;
    private const int MaxMessages = 6;

    private readonly IFriendService? _friends;
    private readonly IMessagingService? _messaging;
    private readonly IPresenceService? _presence;
    /// <summary>
    /// Optional; when null, both go-to-full commands do nothing.
    /// </summary>
    private readonly Action<string>? _onOpenFullConversation;
    /// <summary>
    /// Created only when messaging is available; the lambda reads ActiveConversation each time it
    /// is invoked, not just the value at construction.
    /// </summary>
    private readonly MessageActionPushRouter? _actionPushes;

    private int _totalUnread;
    private ConversationViewModel? _activeConversation;
    private bool _hasOnlineFriends;
    private bool _hasRecentMessages;
    private bool _friendsRebuildQueued;

    public FriendsTabViewModel(Action<string>? onOpenFullConversation)
    {
        _onOpenFullConversation = onOpenFullConversation;
        _friends = App.Services?.GetService<IFriendService>();
        _messaging = App.Services?.GetService<IMessagingService>();
        _presence = App.Services?.GetService<IPresenceService>();

        OpenFriendCommand = new RelayCommand(p =>
        {
            // Any parameter other than an OnlineFriendRow is ignored.
            if (p is OnlineFriendRow r) OpenConversation(r.PublicId);
        });
        OpenMessageCommand = new RelayCommand(p =>
        {
            if (p is RecentMessageRow r) OpenConversation(r.PublicId);
        });
        // Clearing the conversation returns the tile to list mode.
        BackCommand = new RelayCommand(() => ActiveConversation = null);
        // Pop the embedded conversation out into a standalone direct-message window.
        PopOutCommand = new RelayCommand(() =>
        {
            var id = _activeConversation?.PublicId;
            if (!string.IsNullOrWhiteSpace(id)) EvmeRen.Views.Windows.DirectMessageWindow.Open(id!);
        });
        // Pop out a friend without requiring an open conversation first: open the window on that
        // friend. Accepts an OnlineFriendRow or a RecentMessageRow (both carry PublicId).
        PopOutFriendCommand = new RelayCommand(p =>
        {
            var id = p switch
            {
                OnlineFriendRow r => r.PublicId,
                RecentMessageRow m => m.PublicId,
                string s => s,
                _ => null
            };
            if (!string.IsNullOrWhiteSpace(id)) EvmeRen.Views.Windows.DirectMessageWindow.Open(id!);
        });
        // Resolves the id the same way as PopOutFriendCommand, but passes it to the caller's
        // callback instead of opening a window.
        GoToFullFriendCommand = new RelayCommand(p =>
        {
            var id = p switch
            {
                OnlineFriendRow r => r.PublicId,
                RecentMessageRow m => m.PublicId,
                string s => s,
                _ => null
            };
            if (!string.IsNullOrWhiteSpace(id)) _onOpenFullConversation?.Invoke(id);
        });
        GoToFullConversationCommand = new RelayCommand(() =>
        {
            var id = _activeConversation?.PublicId;
            if (!string.IsNullOrWhiteSpace(id)) _onOpenFullConversation?.Invoke(id);
        });

        if (_friends != null)
            _friends.FriendsChanged += Rebuild;
        if (_messaging != null)
        {
            _messaging.ConversationsChanged += Rebuild;
            _messaging.NewMessageReceived += OnNewMessage;
            _messaging.ReceiptUpdated += OnReceiptUpdated;
            _actionPushes = new MessageActionPushRouter(_messaging, () => ActiveConversation);
        }
        if (_presence != null)
            _presence.FriendPresenceChanged += OnFriendPresenceChanged;

        // Rebuilt on a language change because the preview times come from localized strings.
        LanguageChangeListener.Attach(this, () => Rebuild());
        Rebuild();
    }

    public ObservableCollection<OnlineFriendRow> OnlineFriends { get; } = [];
    public ObservableCollection<RecentMessageRow> RecentMessages { get; } = [];

    public ICommand OpenFriendCommand { get; }
    public ICommand OpenMessageCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand PopOutCommand { get; }
    public ICommand PopOutFriendCommand { get; }
    public ICommand GoToFullFriendCommand { get; }
    public ICommand GoToFullConversationCommand { get; }

    // ── Header bell ─────────────────────────────────────────────────────
    public int TotalUnread
    {
        get => _totalUnread;
        private set
        {
            // HasUnread and TotalUnreadText are derived, so they are re-announced only when the
            // count actually changes.
            if (SetField(ref _totalUnread, value))
            {
                OnPropertyChanged(nameof(HasUnread));
                OnPropertyChanged(nameof(TotalUnreadText));
            }
        }
    }

    public bool HasUnread => _totalUnread > 0;
    /// <summary>
    /// For example, 150 unread shows "99+" and 42 shows "42".
    /// </summary>
    public string TotalUnreadText => _totalUnread > 99 ? "99+" : _totalUnread.ToString();

    public ConversationViewModel? ActiveConversation
    {
        get => _activeConversation;
        private set
        {
            // Both mode flags are derived from the conversation, so they must be re-raised
            // whenever it is swapped or cleared.
            if (SetField(ref _activeConversation, value))
            {
                OnPropertyChanged(nameof(IsChatOpen));
                OnPropertyChanged(nameof(IsListMode));
            }
        }
    }

    public bool IsChatOpen => _activeConversation != null;
    public bool IsListMode => _activeConversation == null;

    private void OpenConversation(string publicId)
    {
        // Without messaging, no conversation can be built; reopening the friend that is already
        // open (ignoring case) keeps the existing view model.
        if (string.IsNullOrWhiteSpace(publicId) || _messaging == null) return;
        if (_activeConversation != null &&
            string.Equals(_activeConversation.PublicId, publicId, StringComparison.OrdinalIgnoreCase))
            return;

        // An unknown friend still opens: the public id becomes the name, presence is "offline",
        // level is 1 and prestige is 0.
        var friend = _friends?.TryGet(publicId);
        var vm = new ConversationViewModel(
            _messaging, publicId, friend?.DisplayName ?? publicId, friend?.AvatarPath, friend?.Presence ?? "offline")
        {
            IsPro = friend?.IsPro ?? false,
            IsFounder = friend?.IsFounder ?? false,
            IsAdmin = friend?.IsAdmin ?? false,
            IsModerator = friend?.IsModerator ?? false,
            Level = friend?.Level ?? 1,
            Prestige = friend?.Prestige ?? 0
        };
        ActiveConversation = vm;
        // The conversation is shown before its first load is awaited; the load task is not
        // observed here.
        _ = vm.LoadInitialAsync();
    }

    private void OnNewMessage(DirectMessage m)
    {
        var convo = _activeConversation;
        // Only a message from the open friend is appended to the chat, but the lists are rebuilt
        // for every message so previews and unread counts update.
        if (convo != null && string.Equals(convo.PublicId, m?.FromPublicId, StringComparison.OrdinalIgnoreCase))
            convo.AppendIncoming(m!);
        Rebuild();
    }

    private void OnReceiptUpdated(long conversationId, long upToMessageId, bool isRead)
    {
        // Forwarded to whichever conversation is open, with the ids left for it to match.
        _activeConversation?.ApplyReceipt(conversationId, upToMessageId, isRead);
    }

    private void OnFriendPresenceChanged(string publicId, string status, DateTime? lastSeen)
    {
        // Only the open conversation's presence is updated here; the online list is not rebuilt by
        // this event.
        if (_activeConversation != null &&
            string.Equals(_activeConversation.PublicId, publicId, StringComparison.OrdinalIgnoreCase))
            _activeConversation.UpdatePresence(status);
    }

    public bool HasOnlineFriends
    {
        get => _hasOnlineFriends;
        private set => SetField(ref _hasOnlineFriends, value);
    }

    public bool HasRecentMessages
    {
        get => _hasRecentMessages;
        private set => SetField(ref _hasRecentMessages, value);
    }

    public void Refresh() => Rebuild();

    // May be raised from a background thread; marshals the rebuild onto the UI thread and
    // coalesces back-to-back requests.
    private void Rebuild()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            RebuildCore();
            return;
        }

        // While a callback is pending, further off-thread requests are dropped, since RebuildCore
        // reads the services' current state when it runs.
        if (_friendsRebuildQueued) return;
        _friendsRebuildQueued = true;
        try
        {
            dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                _friendsRebuildQueued = false;
                try
                {
                    RebuildCore();
                }
                catch { /* best-effort */ }
            }));
        }
        catch
        {
            _friendsRebuildQueued = false;
        }
    }

    private void RebuildCore()
    {
        // Both lists are emptied first, so a missing service leaves its list empty rather than
        // stale.
        OnlineFriends.Clear();
        RecentMessages.Clear();

        if (_friends?.Friends is { } friendList)
        {
            // Keeps accepted friends who are online or away, puts online before away, then orders
            // by DisplayName and takes ten; Zed online, Amy away and Bob online give Bob, Zed,
            // Amy.
            var online = friendList
                .Where(x => x is { Status: "accepted" } && (x.Presence == "online" || x.Presence == "away"))
                .OrderBy(x => x.Presence == "online" ? 0 : 1)
                .ThenBy(x => x.DisplayName)
                .Take(MaxFriends);

            foreach (var f in online)
            {
                OnlineFriends.Add(new OnlineFriendRow
                {
                    PublicId = f!.PublicId,
                    DisplayName = string.IsNullOrWhiteSpace(f.DisplayName) ? f.PublicId : f.DisplayName,
                    AvatarPath = f.AvatarPath,
                    Presence = f.Presence,
                    PresenceBrush = f.Presence == "online" ? OnlineBrush : AwayBrush,
                    UnreadCount = f.UnreadCount,
                    IsPro = f.IsPro,
                    IsFounder = f.IsFounder,
                    IsAdmin = f.IsAdmin,
                    IsModerator = f.IsModerator,
                    Level = f.Level,
                    Prestige = f.Prestige
                });
            }
        }

        if (_messaging?.Conversations is { } convos)
        {
            // Null conversations are skipped, and the six with the latest LastMessageUtc come
            // first.
            var recent = convos
                .Where(x => x != null)
                .OrderByDescending(x => x.LastMessageUtc)
                .Take(MaxMessages);
            foreach (var c in recent)
            {
                // Resolve the roles/level/prestige badge bundle from the friends list,
                // the same way OnlineFriends resolves it above.
                var friend = _friends?.Friends?.FirstOrDefault(x =>
                    x != null && string.Equals(x.PublicId, c.PublicId, StringComparison.OrdinalIgnoreCase));
                RecentMessages.Add(new RecentMessageRow
                {
                    PublicId = c.PublicId,
                    DisplayName = string.IsNullOrWhiteSpace(c.DisplayName) ? c.PublicId : c.DisplayName,
                    Preview = c.DisplayPreview ?? string.Empty,
                    WhenText = FormatWhen(c.LastMessageUtc),
                    UnreadCount = c.UnreadCount,
                    IsPro = friend?.IsPro ?? false,
                    IsFounder = friend?.IsFounder ?? false,
                    IsAdmin = friend?.IsAdmin ?? false,
                    IsModerator = friend?.IsModerator ?? false,
                    Level = friend?.Level ?? 1,
                    Prestige = friend?.Prestige ?? 0
                });
            }
        }

        HasOnlineFriends = OnlineFriends.Count > 0;
        HasRecentMessages = RecentMessages.Count > 0;
        // Taken from the friend service's own total, not summed from the rows shown.
        TotalUnread = _friends?.TotalUnread ?? 0;
    }

    /// <summary>
    /// Gives a relative label for a conversation's last message time; the default DateTime gives an
    /// empty string.
    /// </summary>
    private static string FormatWhen(DateTime utc)
    {
        if (utc == default) return string.Empty;
        var local = utc.ToLocalTime();
        var now = DateTime.Now;
        var span = now - local;
        var loc = LocalizationManager.Instance;
        // Traced examples: 30 seconds ago gives "just now"; 45 minutes gives the localized "{0}m"
        // with 45; 3 hours earlier today gives the short time; 23:00 yesterday seen at 01:00 is
        // under 24 hours but on another date, so it gives the weekday; 10 days gives DayMonth.
        if (span.TotalMinutes < 1) return loc["just now"];
        if (span.TotalMinutes < 60) return string.Format(loc["{0}m"], (int)span.TotalMinutes);
        if (span.TotalHours < 24 && local.Date == now.Date) return local.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
        if (span.TotalDays < 7) return local.ToString("ddd", System.Globalization.CultureInfo.CurrentCulture);
        return DateDisplayHelper.DayMonth(local);
    }

    /// <summary>
    /// Shared by every row; frozen WPF brushes cannot be modified and can be used from any thread.
    /// </summary>
    private static readonly Brush OnlineBrush = Frozen(Color.FromRgb(0x00, 0xC8, 0x53));
    private static readonly Brush AwayBrush = Frozen(Color.FromRgb(0xC9, 0xA8, 0x4C));

    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}
