/*
 * Builds the overlay's friends panel and its single inline conversation. InitFriends resolves the
 * friend, messaging and presence services, subscribes to their events, and builds the list and the
 * own-presence line once. Friends-changed and own-status events are moved onto the UI thread
 * through OnUi before anything is rebuilt. Each row can open one ConversationViewModel, held in
 * OverlayThread, whose setter switches the view between list and thread. Messages and presence
 * updates are forwarded to that thread only when they match its public id. DisposeFriends removes
 * every subscription and disposes the row view models.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Commands;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Social;
using EvmeRen.Services.Social;
using EvmeRen.ViewModels.Social;

namespace EvmeRen.ViewModels.Overlay
{
    public sealed partial class InGameOverlayViewModel
    {
        /// <summary>
        /// Colours for the user's own presence dot, parsed once when the type is initialised and
        /// turned into frozen brushes by Frozen.
        /// </summary>
        private static readonly System.Windows.Media.Color OnlineColor =
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#00C853");
        private static readonly System.Windows.Media.Color AwayColor =
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#C9A84C");
        private static readonly System.Windows.Media.Color OfflineColor =
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#777777");

        private IFriendService _friendSvc;
        private IMessagingService _msgSvc;
        private IPresenceService _presenceSvc;
        private ConversationViewModel _overlayThread;
        private Helpers.Social.MessageActionPushRouter _overlayActionPushes;

        public ObservableCollection<FriendListItemViewModel> OverlayFriends { get; } =
            new ObservableCollection<FriendListItemViewModel>();

        private bool _overlayFriendsEmpty = true;
        public bool OverlayFriendsEmpty
        {
            get => _overlayFriendsEmpty;
            private set { _overlayFriendsEmpty = value; Raise(); }
        }

        /// <summary>
        /// Starts at 0 / 0 so the summary has text before the first rebuild.
        /// </summary>
        private string _friendsSummaryText = string.Format(LocalizationManager.Tr("{0} / {1} online"), 0, 0);
        public string FriendsSummaryText
        {
            get => _friendsSummaryText;
            private set { _friendsSummaryText = value; Raise(); }
        }

        /// <summary>
        /// A do-nothing command so the property is never null. InitFriends, which the constructor
        /// calls, replaces it with one that clears OverlayThread.
        /// </summary>
        public System.Windows.Input.ICommand CloseOverlayThreadCommand { get; private set; }
            = new RelayCommand(() => { });

        public ConversationViewModel OverlayThread
        {
            get => _overlayThread;
            private set
            {
                // Raises the three derived properties as well, so setting this to null swaps the
                // view back to the friends list.
                _overlayThread = value;
                Raise();
                Raise(nameof(HasOverlayThread));
                Raise(nameof(FriendsListVisible));
                Raise(nameof(OverlayThreadVisible));
            }
        }

        public bool HasOverlayThread => _overlayThread != null;
        public Visibility FriendsListVisible => HasOverlayThread ? Visibility.Collapsed : Visibility.Visible;
        public Visibility OverlayThreadVisible => HasOverlayThread ? Visibility.Visible : Visibility.Collapsed;

        private string _ownPresenceText = LocalizationManager.Tr("You: Offline");
        public string OwnPresenceText
        {
            get => _ownPresenceText;
            private set { _ownPresenceText = value; Raise(); }
        }

        /// <summary>
        /// Starts with the offline brush until RefreshOwnPresence runs.
        /// </summary>
        private Brush _ownPresenceBrush = Frozen(OfflineColor);
        public Brush OwnPresenceBrush
        {
            get => _ownPresenceBrush;
            private set { _ownPresenceBrush = value; Raise(); }
        }

        private void InitFriends()
        {
            _friendSvc = App.Services?.GetService<IFriendService>();
            _msgSvc = App.Services?.GetService<IMessagingService>();
            _presenceSvc = App.Services?.GetService<IPresenceService>();

            CloseOverlayThreadCommand = new RelayCommand(() => OverlayThread = null);

            if (_friendSvc != null) _friendSvc.FriendsChanged += OnOverlayFriendsChanged;
            if (_msgSvc != null)
            {
                _msgSvc.NewMessageReceived += OnOverlayNewMessage;
                _msgSvc.ReceiptUpdated += OnOverlayReceipt;
                // The router receives a lambda that reads OverlayThread on each call, not the
                // thread open at this moment.
                _overlayActionPushes = new Helpers.Social.MessageActionPushRouter(
                    _msgSvc, () => OverlayThread);
            }
            if (_presenceSvc != null)
            {
                _presenceSvc.FriendPresenceChanged += OnOverlayFriendPresence;
                _presenceSvc.OwnStatusChanged += OnOverlayOwnStatus;
            }

            // Builds the list and own-presence line once; later changes arrive through the
            // subscribed events.
            RebuildOverlayFriends();
            RefreshOwnPresence();

            // PropertyChangedEventManager holds the handler weakly and filters on CurrentLanguage.
            // Rebuilding re-formats the localized summary and presence text in the new language.
            System.ComponentModel.PropertyChangedEventManager.AddHandler(
                LocalizationManager.Instance,
                OnFriendsLanguageChanged,
                nameof(LocalizationManager.CurrentLanguage));
        }

        private void OnFriendsLanguageChanged(object sender, PropertyChangedEventArgs e)
        {
            RebuildOverlayFriends();
            RefreshOwnPresence();
        }

        private void DisposeFriends()
        {
            // Each unsubscribe sits in its own try, so a failure in one does not skip the rest.
            try { if (_friendSvc != null) _friendSvc.FriendsChanged -= OnOverlayFriendsChanged; } catch { }
            try
            {
                if (_msgSvc != null)
                {
                    _msgSvc.NewMessageReceived -= OnOverlayNewMessage;
                    _msgSvc.ReceiptUpdated -= OnOverlayReceipt;
                }
                _overlayActionPushes?.Dispose();
                _overlayActionPushes = null;
            }
            catch { }
            try
            {
                if (_presenceSvc != null)
                {
                    _presenceSvc.FriendPresenceChanged -= OnOverlayFriendPresence;
                    _presenceSvc.OwnStatusChanged -= OnOverlayOwnStatus;
                }
            }
            catch { }
            try { foreach (var f in OverlayFriends) f.Dispose(); } catch { }
        }

        private void RebuildOverlayFriends()
        {
            // An exception after the clear leaves the collection partly built and the summary text
            // unchanged.
            try
            {
                var src = _friendSvc?.Friends;
                // Old rows are disposed before the collection is cleared; the list is rebuilt from
                // scratch each time rather than updated in place.
                foreach (var f in OverlayFriends) f.Dispose();
                OverlayFriends.Clear();
                int online = 0, total = 0;
                if (src != null)
                {
                    // Only "accepted" friends are listed. For example, two online friends and one
                    // away friend give "2 / 3 online": away friends count toward the total but not
                    // toward online, and they sort after online friends.
                    var accepted = src.Where(f => f.Status == "accepted");
                    foreach (var f in accepted.OrderByDescending(f => PresenceRank(f.Presence))
                                              .ThenBy(f => f.DisplayName, StringComparer.OrdinalIgnoreCase))
                    {
                        // Only the open-conversation callback does anything; every other row
                        // action is wired to NoOp.
                        OverlayFriends.Add(FriendListItemViewModel.FromFriend(
                            f, FriendListItemViewModel.RowKind.Friend,
                            OpenOverlayThread, NoOp, NoOp, NoOp, NoOp, NoOp, NoOp, NoOp));
                        total++;
                        if (f.Presence == "online") online++;
                    }
                }
                OverlayFriendsEmpty = total == 0;
                FriendsSummaryText = string.Format(
                    LocalizationManager.Tr("{0} / {1} online"), online, total);
            }
            catch { }
        }

        private void OpenOverlayThread(FriendListItemViewModel row)
        {
            if (row == null || _msgSvc == null) return;
            // Clicking the friend whose conversation is already open does nothing, so the loaded
            // history is not reset.
            if (_overlayThread != null &&
                string.Equals(_overlayThread.PublicId, row.PublicId, StringComparison.OrdinalIgnoreCase))
                return;

            // Badge, level and prestige values are copied from the row when the thread is created.
            var thread = new ConversationViewModel(_msgSvc, row.PublicId, row.DisplayName,
                                                   row.AvatarPath, row.Presence)
            {
                IsPro = row.IsPro,
                IsFounder = row.IsFounder,
                IsAdmin = row.IsAdmin,
                IsModerator = row.IsModerator,
                Level = row.Level,
                Prestige = row.Prestige
            };
            OverlayThread = thread;
            // The thread is shown first; its history load is started without being awaited.
            thread.LoadInitialAsync();
        }

        private static void NoOp(FriendListItemViewModel _) { }

        private void RefreshOwnPresence()
        {
            // With no presence service the user is shown as Invisible, not Offline. The Offline
            // text appears only for status values not listed below.
            var status = _presenceSvc?.CurrentStatus ?? PresenceStatus.Invisible;
            OwnPresenceText = status switch
            {
                PresenceStatus.Online => LocalizationManager.Tr("You: Online"),
                PresenceStatus.Away => LocalizationManager.Tr("You: Away"),
                PresenceStatus.Invisible => LocalizationManager.Tr("You: Invisible"),
                _ => LocalizationManager.Tr("You: Offline")
            };
            // Invisible shares the offline brush, so only Online and Away get their own colour.
            OwnPresenceBrush = status switch
            {
                PresenceStatus.Online => Frozen(OnlineColor),
                PresenceStatus.Away => Frozen(AwayColor),
                _ => Frozen(OfflineColor)
            };
        }

        private void OnOverlayFriendsChanged() => OnUi(RebuildOverlayFriends);

        private void OnOverlayNewMessage(Models.Social.DirectMessage m)
        {
            var thread = _overlayThread;
            // Messages from anyone other than the open thread's partner are ignored; the public
            // ids are compared case-insensitively.
            if (m != null && thread != null &&
                string.Equals(thread.PublicId, m.FromPublicId, StringComparison.OrdinalIgnoreCase))
                thread.AppendIncoming(m);
        }

        private void OnOverlayReceipt(long conversationId, long upToMessageId, bool isRead)
        {
            // Receipts are passed to the open thread without checking the conversation id here.
            _overlayThread?.ApplyReceipt(conversationId, upToMessageId, isRead);
        }

        private void OnOverlayFriendPresence(string publicId, string status, DateTime? lastSeen)
        {
            var thread = _overlayThread;
            // The thread is captured before the dispatch, so the update goes to the thread that
            // matched even if another opens in between.
            if (thread != null && string.Equals(thread.PublicId, publicId, StringComparison.OrdinalIgnoreCase))
                OnUi(() => thread.UpdatePresence(status));
        }

        private void OnOverlayOwnStatus(PresenceStatus status) => OnUi(RefreshOwnPresence);

        /// <summary>
        /// Higher ranks sort first: "online" is 2, "away" is 1, and anything else, including null,
        /// is 0.
        /// </summary>
        private static int PresenceRank(string presence) => presence switch
        {
            "online" => 2,
            "away" => 1,
            _ => 0
        };

        /// <summary>
        /// A frozen brush can be shared across threads. A new brush is created on every call.
        /// </summary>
        private static Brush Frozen(System.Windows.Media.Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }
    }
}
