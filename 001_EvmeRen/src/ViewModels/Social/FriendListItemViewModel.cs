#nullable enable
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Social;
using EvmeRen.Models.Social;

namespace EvmeRen.ViewModels.Social
{
    /// <summary>
    /// One row of the friend lists: a friend (who is also the conversation row), an incoming or
    /// outgoing request, a blocked user or a search result. Its commands hand the row back to the
    /// page through the callbacks it was built with.
    /// </summary>
    public sealed class FriendListItemViewModel : SocialObservableObject, IDisposable
    {
        /// <summary>Which list the row sits in. A friend row is the conversation row of the
        /// Friends and Chats list.</summary>
        public enum RowKind { Friend, Incoming, Outgoing, Blocked, SearchResult, Conversation = Friend }

        private enum AddState { Idle, Sending, Sent, Failed }

        private string _presence = "offline";
        private DateTime? _lastSeenUtc;
        private bool _isTyping;
        private AddState _addState;
        private bool _disposed;

        public FriendListItemViewModel(
            RowKind kind, string publicId, string displayName, string? avatarPath, string? countryCode,
            string presence, DateTime? lastSeenUtc, int unreadCount, string? relationship,
            Action<FriendListItemViewModel> onMessage, Action<FriendListItemViewModel> onAccept,
            Action<FriendListItemViewModel> onDecline, Action<FriendListItemViewModel> onCancel,
            Action<FriendListItemViewModel> onRemove, Action<FriendListItemViewModel> onBlock,
            Action<FriendListItemViewModel> onUnblock, Action<FriendListItemViewModel> onAdd)
        {
            Kind = kind;
            PublicId = publicId ?? "";
            DisplayName = displayName ?? "";
            AvatarPath = avatarPath;
            CountryCode = countryCode;
            Presence = string.IsNullOrEmpty(presence) ? "offline" : presence;
            LastSeenUtc = lastSeenUtc;
            UnreadCount = unreadCount;
            Relationship = relationship ?? "none";

            MessageCommand = new RelayCommand(() => onMessage?.Invoke(this));
            AcceptCommand = new RelayCommand(() => onAccept?.Invoke(this));
            DeclineCommand = new RelayCommand(() => onDecline?.Invoke(this));
            CancelCommand = new RelayCommand(() => onCancel?.Invoke(this));
            RemoveCommand = new RelayCommand(() => onRemove?.Invoke(this));
            BlockCommand = new RelayCommand(() => onBlock?.Invoke(this));
            UnblockCommand = new RelayCommand(() => onUnblock?.Invoke(this));
            AddCommand = new RelayCommand(() => onAdd?.Invoke(this));

            // Friend rows show the typing dots of their conversation.
            if (kind == RowKind.Friend) TypingRowTracker.Register(this);
        }

        /// <summary>A row for a friend-list entry, with the entry's badges and rank.</summary>
        public static FriendListItemViewModel FromFriend(
            FriendEntry e, RowKind kind,
            Action<FriendListItemViewModel> onMessage, Action<FriendListItemViewModel> onAccept,
            Action<FriendListItemViewModel> onDecline, Action<FriendListItemViewModel> onCancel,
            Action<FriendListItemViewModel> onRemove, Action<FriendListItemViewModel> onBlock,
            Action<FriendListItemViewModel> onUnblock, Action<FriendListItemViewModel> onAdd)
            => new(kind, e.PublicId, e.DisplayName, e.AvatarPath, e.CountryCode, e.Presence,
                   e.LastSeenUtc, e.UnreadCount, e.Status,
                   onMessage, onAccept, onDecline, onCancel, onRemove, onBlock, onUnblock, onAdd)
            {
                IsPro = e.IsPro,
                IsFounder = e.IsFounder,
                IsAdmin = e.IsAdmin,
                IsModerator = e.IsModerator,
                Level = e.Level,
                Prestige = e.Prestige,
            };

        public RowKind Kind { get; }
        public string PublicId { get; }
        public string DisplayName { get; }
        public string? AvatarPath { get; }
        public string? CountryCode { get; }
        /// <summary>The server's presence name: online, away, offline. Updated in place by
        /// presence pushes.</summary>
        public string Presence
        {
            get => _presence;
            set
            {
                if (!SetField(ref _presence, string.IsNullOrEmpty(value) ? "offline" : value)) return;
                OnPropertyChanged(nameof(IsOnline));
                OnPropertyChanged(nameof(PresenceText));
            }
        }

        public DateTime? LastSeenUtc
        {
            get => _lastSeenUtc;
            set
            {
                if (SetField(ref _lastSeenUtc, value)) OnPropertyChanged(nameof(PresenceText));
            }
        }
        public int UnreadCount { get; }
        /// <summary>For search results: none, friends, pending_incoming, pending_outgoing, blocked.</summary>
        public string Relationship { get; }

        public bool IsPro { get; init; }
        public bool IsFounder { get; init; }
        public bool IsAdmin { get; init; }
        public bool IsModerator { get; init; }
        public int Level { get; init; } = 1;
        public int Prestige { get; init; }

        public bool HasUnread => UnreadCount > 0;
        public bool IsOnline => Presence == "online";

        public string PresenceText => Presence switch
        {
            "online" => LocalizationManager.Tr("Online"),
            "away" => LocalizationManager.Tr("Away"),
            _ => LastSeenText,
        };

        /// <summary>"Offline", or how long ago the friend was last seen.</summary>
        public string LastSeenText
        {
            get
            {
                if (LastSeenUtc is not DateTime seen) return LocalizationManager.Tr("Offline");
                var ago = DateTime.UtcNow - seen;
                if (ago.TotalMinutes < 1) return LocalizationManager.Tr("Last seen just now");
                if (ago.TotalHours < 1) return string.Format(LocalizationManager.Tr("Last seen {0}m ago"), (int)ago.TotalMinutes);
                if (ago.TotalDays < 1) return string.Format(LocalizationManager.Tr("Last seen {0}h ago"), (int)ago.TotalHours);
                return string.Format(LocalizationManager.Tr("Last seen {0}d ago"), (int)ago.TotalDays);
            }
        }

        /// <summary>Lit by inbound typing indicators for this friend's conversation.</summary>
        public bool IsTyping
        {
            get => _isTyping;
            set => SetField(ref _isTyping, value);
        }

        /// <summary>A search result that isn't already a friend, requested or blocked, and has no
        /// request in flight or sent from this row.</summary>
        public bool CanAdd => Kind == RowKind.SearchResult
            && Relationship is "none" or ""
            && _addState is AddState.Idle or AddState.Failed;

        public string AddLabel => _addState switch
        {
            AddState.Sending => LocalizationManager.Tr("Sending…"),
            AddState.Sent => LocalizationManager.Tr("Request sent"),
            AddState.Failed => LocalizationManager.Tr("Try again"),
            _ => Relationship switch
            {
                "friends" or "accepted" => LocalizationManager.Tr("Friends"),
                "pending_outgoing" => LocalizationManager.Tr("Request sent"),
                "pending_incoming" => LocalizationManager.Tr("Wants to be friends"),
                "blocked" => LocalizationManager.Tr("Blocked"),
                _ => LocalizationManager.Tr("Add friend"),
            },
        };

        public void MarkRequestSending() => SetAddState(AddState.Sending);
        public void MarkRequestSent() => SetAddState(AddState.Sent);
        public void MarkRequestFailed() => SetAddState(AddState.Failed);

        private void SetAddState(AddState state)
        {
            if (_addState == state) return;
            _addState = state;
            OnPropertyChanged(nameof(CanAdd));
            OnPropertyChanged(nameof(AddLabel));
        }

        public ICommand MessageCommand { get; }
        public ICommand AcceptCommand { get; }
        public ICommand DeclineCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand RemoveCommand { get; }
        public ICommand BlockCommand { get; }
        public ICommand UnblockCommand { get; }
        public ICommand AddCommand { get; }

        /// <summary>Safe to call twice: the lists share row instances and each disposes its own.</summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            IsTyping = false;
        }
    }
}
