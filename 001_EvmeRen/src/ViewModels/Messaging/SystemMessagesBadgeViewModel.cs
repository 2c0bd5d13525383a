#nullable enable
using EvmeRen.Services.Server;
using EvmeRen.ViewModels.Social;

namespace EvmeRen.ViewModels.Messaging
{
    /// <summary>The unread count on the Messages button.</summary>
    public sealed class SystemMessagesBadgeViewModel : SocialObservableObject, IDisposable
    {
        private readonly ISystemMessageService _service;
        private int _unreadCount;

        public SystemMessagesBadgeViewModel(ISystemMessageService service)
        {
            _service = service;
            _service.Changed += Recount;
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
            var n = Math.Max(0, _service.Unread);
            MessagesInboxViewModel.OnUi(() => UnreadCount = n);
        }

        public void Dispose() => _service.Changed -= Recount;
    }
}
