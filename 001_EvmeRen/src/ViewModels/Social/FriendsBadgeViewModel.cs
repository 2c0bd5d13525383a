#nullable enable
using EvmeRen.Services.Social;

namespace EvmeRen.ViewModels.Social
{
    /// <summary>
    /// The count on the Friends button: unread messages from friends plus friend requests waiting
    /// on an answer. Follows the friend service and new messages.
    /// </summary>
    public sealed class FriendsBadgeViewModel : SocialObservableObject, IDisposable
    {
        private readonly IFriendService _friends;
        private readonly IMessagingService _messaging;
        private int _unreadCount;

        public FriendsBadgeViewModel(IFriendService friends, IMessagingService messaging)
        {
            _friends = friends;
            _messaging = messaging;
            _friends.FriendsChanged += Recount;
            _messaging.ConversationsChanged += Recount;
            Recount();
        }

        public int UnreadCount
        {
            get => _unreadCount;
            private set
            {
                if (SetField(ref _unreadCount, value)) OnPropertyChanged(nameof(HasUnread));
            }
        }

        public bool HasUnread => _unreadCount > 0;

        private void Recount()
        {
            int n = Math.Max(0, _friends.TotalUnread) + Math.Max(0, _friends.PendingRequestCount);
            var d = System.Windows.Application.Current?.Dispatcher;
            if (d is null || d.CheckAccess()) UnreadCount = n;
            else d.BeginInvoke(new Action(() => UnreadCount = n));
        }

        public void Dispose()
        {
            _friends.FriendsChanged -= Recount;
            _messaging.ConversationsChanged -= Recount;
        }
    }
}
