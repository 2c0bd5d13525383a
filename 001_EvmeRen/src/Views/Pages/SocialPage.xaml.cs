using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Helpers.Social;
using EvmeRen.Services.Social;
using EvmeRen.ViewModels.Social;

namespace EvmeRen.Views.Pages
{
    /// <summary>
    /// Code-behind para XAML Social (sem lógica: só wiring + handlers de eventos de UI).
    /// </summary>
    public partial class SocialPage : UserControl
    {
        /// <summary>
        /// Stays null when any of the four social services cannot be resolved, and is null while the
        /// page is unloaded; every handler below then does nothing.
        /// </summary>
        private SocialPageViewModel? _viewModel;
        // Builds a fresh view model on the same services when an unloaded page is loaded again.
        private Func<SocialPageViewModel>? _newViewModel;
        private System.Windows.Threading.DispatcherTimer? _ageTimer;
        private bool _stickToBottom = true;

        public SocialPage()
        {
            InitializeComponent();

            // Resolve the social stack from the app's services.
            var friendService = App.Services?.GetService<IFriendService>();
            var presenceService = App.Services?.GetService<IPresenceService>();
            var messagingService = App.Services?.GetService<IMessagingService>();
            var apiClient = App.Services?.GetService<ISocialApiClient>();

            if (friendService != null && presenceService != null && messagingService != null && apiClient != null)
            {
                _newViewModel = () => new SocialPageViewModel(friendService, presenceService, messagingService, apiClient);
                AttachNewViewModel();
            }

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void AttachNewViewModel()
        {
            _viewModel = _newViewModel!();
            DataContext = _viewModel;
            _viewModel.ViewAllBoardsRequested += OnViewAllBoardsRequested;
        }

        // v0.5.31: auto-stick the thread to the newest message while stuck to the bottom.
        // Only extent-unchanged scrolls (user scrolls) update the pin; growth passes re-pin
        // to the bottom while stuck.
        private void SocialThreadScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (sender is not ScrollViewer scroll)
            {
                return;
            }

            if (e.ExtentHeightChange == 0)
            {
                // A scroll with no change in content height came from the user, so only it may
                // move the pin; being within 1 px of the end counts as the bottom, which absorbs
                // fractional offsets.
                _stickToBottom = scroll.VerticalOffset >= scroll.ScrollableHeight - 1;
            }
            else if (_stickToBottom)
            {
                // Content grew while pinned, such as a new message or a loaded image, so follow it
                // down; when unpinned the user's reading position is left alone.
                scroll.ScrollToBottom();
            }

            // Report how far the user is from the bottom of the thread.
            if (scroll.DataContext is ConversationViewModel cvm)
            {
                // Zero means at the bottom; the value rises as the user scrolls up into older
                // messages.
                cvm.ReportScrollDistanceFromBottom(scroll.ScrollableHeight - scroll.VerticalOffset);
            }
        }

        // The thread's DataContext is the shown conversation; its jump requests follow it.
        private void SocialThreadScroll_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
            => MessageJumpScroller.Follow(e, OnScrollToMessageRequested);

        // Unpin first, so the older pages the jump loaded don't snap the thread back to the bottom.
        private void OnScrollToMessageRequested(long messageId)
        {
            _stickToBottom = false;
            MessageJumpScroller.BringIntoView(SocialThreadItems, messageId);
        }

        // Enter sends; Shift+Enter is newline.
        private async void SocialComposer_PreviewKeyDown(object sender, KeyEventArgs e)
            => await ComposerKeyHandler.HandleAsync(sender, e);

        // v0.5.12: emoji picker for the conversation composer.
        private void SocialComposerEmoji_Click(object sender, RoutedEventArgs e)
            => ComposerEmojiInserter.OpenFromButton(sender);

        // v0.5.36: attach an image to the open conversation.
        private async void SocialImageAttach_Click(object sender, RoutedEventArgs e)
        {
            var conversation = ComposerKeyHandler.ResolveConversation(sender);
            await DmImageComposer.PickAndSendAsync(conversation);
        }

        // v0.7.2: snap to the newest message + clear the new-messages divider (pill click).
        private void SocialJumpToLatest_Click(object sender, RoutedEventArgs e)
        {
            // Re-pin first, so the height growth that follows the jump keeps the thread at the
            // newest message.
            _stickToBottom = true;
            SocialThreadScroll?.ScrollToBottom();
            ((SocialThreadScroll?.DataContext) as ConversationViewModel)?.NotifyJumpedToLatest();
        }

        // v0.5.37: "View all boards" jumps to the rankings page.
        private void OnViewAllBoardsRequested()
        {
            try
            {
                (System.Windows.Application.Current?.MainWindow as MainWindow)?.Rankings_Click(this, null);
            }
            catch
            {
                // Nothing worth surfacing.
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unloaded disposed the last view model, so a page that is loaded again gets a new one.
            if (_viewModel == null && _newViewModel != null) AttachNewViewModel();

            if (_viewModel == null)
            {
                return;
            }

            // Bring the social services online.
            _viewModel.LoadAsync();

            // v0.5.14: timestamps refresh live — a 1-minute UI DispatcherTimer,
            // running only while the page is loaded.
            _ageTimer ??= new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(60)
            };
            // Unloaded removes this handler, so a page that is loaded again subscribes once rather
            // than stacking duplicate ticks.
            _ageTimer.Tick += OnAgeTick;
            _ageTimer.Start();
        }

        private void OnAgeTick(object? sender, EventArgs e)
        {
            _viewModel?.RefreshTimestamps();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_ageTimer != null)
            {
                _ageTimer.Stop();
                _ageTimer.Tick -= OnAgeTick;
            }

            if (_viewModel == null)
            {
                return;
            }

            // Unsubscribe before disposing so a request raised during teardown cannot reach this
            // page.
            _viewModel.ViewAllBoardsRequested -= OnViewAllBoardsRequested;
            _viewModel.Dispose();
            _viewModel = null;
        }

        /// <summary>
        /// Safe to call before the page loads or when the services were missing, because the view
        /// model may be null.
        /// </summary>
        public void RefreshData()
        {
            _viewModel?.RefreshAsync();
        }

        /// <summary>v0.5.22: select a feed tab from outside (dashboard chip / Alerts action → Feed tab).</summary>
        public void SelectTab(string tab)
        {
            _viewModel?.SelectTab(tab);
        }

        /// <summary>v0.7.4: open + select a conversation thread by recipient publicId (Friends + Chats).</summary>
        public void OpenConversation(string publicId)
        {
            _viewModel?.OpenConversationByPublicId(publicId);
        }

        private void SearchClear_Click(object sender, RoutedEventArgs e)
            => Helpers.SearchBoxClear.ClearSibling(sender);
    }
}
