#nullable enable
using System.Collections.ObjectModel;
using System.Linq;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Social;
using EvmeRen.Services.Social;

namespace EvmeRen.ViewModels.Social
{
    /// <summary>
    /// The friends dock beside the main window: a card per friend with new messages and per
    /// incoming friend request, newest first. Activating a card hands it to the window (which
    /// opens the conversation or the Requests tab) and removes it.
    /// </summary>
    public sealed class FriendsDockViewModel : SocialObservableObject, IDisposable
    {
        public const int MaxItems = 5;

        private readonly IFriendService _friends;
        private readonly IMessagingService _messaging;
        private readonly Action<FriendsDockItemViewModel> _onActivated;

        public FriendsDockViewModel(IFriendService friends, IMessagingService messaging, Action<FriendsDockItemViewModel> onActivated)
        {
            _friends = friends;
            _messaging = messaging;
            _onActivated = onActivated;
            _messaging.NewMessageReceived += OnNewMessage;
            _friends.RequestReceived += OnRequest;
        }

        public ObservableCollection<FriendsDockItemViewModel> Items { get; } = new();

        public bool HasItems => Items.Count > 0;

        private void OnNewMessage(DirectMessage m)
        {
            if (m == null || m.Mine || string.IsNullOrEmpty(m.FromPublicId)) return;
            var friend = _friends.TryGet(m.FromPublicId);
            Add("message", m.FromPublicId, friend?.DisplayName ?? m.FromPublicId, friend?.AvatarPath, m.Content);
        }

        private void OnRequest(FriendEntry e)
        {
            if (e == null || string.IsNullOrEmpty(e.PublicId)) return;
            Add("request", e.PublicId, e.DisplayName, e.AvatarPath, LocalizationManager.Tr("sent you a friend request"));
        }

        /// <summary>A second message from the same friend updates that friend's card and moves it
        /// to the top instead of adding another.</summary>
        private void Add(string kind, string publicId, string name, string? avatar, string preview)
        {
            OnUi(() =>
            {
                if (!SocialPreferences.DockEnabled) return;
                var existing = Items.FirstOrDefault(i => i.Kind == kind
                    && string.Equals(i.PublicId, publicId, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    existing.Preview = preview;
                    existing.Count++;
                    Items.Move(Items.IndexOf(existing), 0);
                    return;
                }
                Items.Insert(0, new FriendsDockItemViewModel(kind, publicId, name, avatar, preview, Activate, Dismiss));
                while (Items.Count > MaxItems) Items.RemoveAt(Items.Count - 1);
                OnPropertyChanged(nameof(HasItems));
            });
        }

        private void Activate(FriendsDockItemViewModel item)
        {
            Dismiss(item);
            _onActivated?.Invoke(item);
        }

        private void Dismiss(FriendsDockItemViewModel item)
        {
            if (Items.Remove(item)) OnPropertyChanged(nameof(HasItems));
        }

        private static void OnUi(Action action)
        {
            var d = System.Windows.Application.Current?.Dispatcher;
            if (d is null || d.CheckAccess()) action();
            else d.BeginInvoke(action);
        }

        public void Dispose()
        {
            _messaging.NewMessageReceived -= OnNewMessage;
            _friends.RequestReceived -= OnRequest;
        }
    }
}
