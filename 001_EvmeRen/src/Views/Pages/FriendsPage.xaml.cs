using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Helpers.Social;
using EvmeRen.Services.Social;
using EvmeRen.ViewModels.Social;

namespace EvmeRen.Views.Pages
{
    /// <summary>
    /// The Friends &amp; Messages page over <see cref="FriendsPageViewModel"/>: friend lists,
    /// requests, blocked people, search, and the open conversation. Without the social services
    /// the page stays empty and every call does nothing.
    /// </summary>
    public partial class FriendsPage : UserControl
    {
        private readonly FriendsPageViewModel? _viewModel;
        private bool _stickToBottom = true;

        public FriendsPage()
        {
            InitializeComponent();
            var friends = App.Services?.GetService<IFriendService>();
            var presence = App.Services?.GetService<IPresenceService>();
            var messaging = App.Services?.GetService<IMessagingService>();
            if (friends != null && presence != null && messaging != null)
            {
                _viewModel = new FriendsPageViewModel(friends, presence, messaging);
                DataContext = _viewModel;
            }
        }

        /// <summary>Reloads friends and conversations; called each time the page is shown.</summary>
        public void RefreshData()
        {
            if (_viewModel == null) return;
            _ = LoadAsync(_viewModel);
        }

        private static async Task LoadAsync(FriendsPageViewModel vm)
        {
            try { await vm.LoadAsync(); }
            catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("FriendsPage.RefreshData (suppressed): " + ex.Message); }
        }

        /// <summary>Shows a tab by name; names the page has no tab for show the friend list.</summary>
        public void SelectTab(string tab)
        {
            _viewModel?.SelectTab(tab is "Requests" or "Blocked" ? tab : "Friends");
        }

        /// <summary>Opens the conversation with a friend by public id.</summary>
        public void OpenConversation(string publicId)
        {
            _viewModel?.OpenConversationByPublicId(publicId);
        }

        // Pinned to the newest message while the reader is at the bottom; user scrolls move the pin.
        private void MessageThread_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (sender is not ScrollViewer scroll) return;
            if (e.ExtentHeightChange == 0) _stickToBottom = scroll.VerticalOffset >= scroll.ScrollableHeight - 1;
            else if (_stickToBottom) scroll.ScrollToBottom();
            if (scroll.DataContext is ConversationViewModel cvm)
                cvm.ReportScrollDistanceFromBottom(scroll.ScrollableHeight - scroll.VerticalOffset);
        }

        // The thread's DataContext is the shown conversation; a jump unpins it, so the older pages it loads stay put.
        private void MessageThread_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
            => MessageJumpScroller.Follow(e, OnScrollToMessageRequested);

        private void OnScrollToMessageRequested(long messageId)
        {
            _stickToBottom = false;
            MessageJumpScroller.BringIntoView(MessageThreadItems, messageId);
        }

        // Enter sends; Shift+Enter is a newline.
        private async void Composer_PreviewKeyDown(object sender, KeyEventArgs e)
            => await ComposerKeyHandler.HandleAsync(sender, e);

        private void ComposerEmoji_Click(object sender, RoutedEventArgs e)
            => ComposerEmojiInserter.OpenFromButton(sender);

        private async void ImageAttach_Click(object sender, RoutedEventArgs e)
            => await DmImageComposer.PickAndSendAsync(ComposerKeyHandler.ResolveConversation(sender));

        private void JumpToLatest_Click(object sender, RoutedEventArgs e)
        {
            _stickToBottom = true;
            MessageThread.ScrollToBottom();
            (MessageThread.DataContext as ConversationViewModel)?.NotifyJumpedToLatest();
        }
    }
}
