using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Helpers.Social;
using EvmeRen.Models.Social;
using EvmeRen.Services.Social;
using EvmeRen.ViewModels.Social;

namespace EvmeRen.Views.Windows
{
    /// <summary>
    /// A conversation with one friend popped out into its own window. One window per friend:
    /// opening a friend whose window is up brings it forward.
    /// </summary>
    public partial class DirectMessageWindow : Window
    {
        private static readonly Dictionary<string, DirectMessageWindow> OpenWindows = new(StringComparer.OrdinalIgnoreCase);
        private readonly IMessagingService _messaging;
        private readonly ConversationViewModel _conversation;
        private bool _stickToBottom = true;

        private DirectMessageWindow(IMessagingService messaging, ConversationViewModel conversation)
        {
            InitializeComponent();
            _messaging = messaging;
            _conversation = conversation;
            DataContext = conversation;
            Title = conversation.DisplayName;
            _messaging.NewMessageReceived += OnNewMessage;
            _messaging.ReceiptUpdated += OnReceiptUpdated;
            // A jump unpins the thread, so the older pages it loads don't snap it back to the bottom.
            conversation.ScrollToMessageRequested += id => { _stickToBottom = false; MessageJumpScroller.BringIntoView(ThreadItems, id); };
            Closed += (_, _) =>
            {
                _messaging.NewMessageReceived -= OnNewMessage;
                _messaging.ReceiptUpdated -= OnReceiptUpdated;
                OpenWindows.Remove(conversation.PublicId);
            };
        }

        /// <summary>Opens (or brings forward) the conversation window for a friend's public id.</summary>
        public static void Open(string publicId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(publicId)) return;
                if (OpenWindows.TryGetValue(publicId, out var existing))
                {
                    if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
                    existing.Activate();
                    return;
                }
                var messaging = App.Services?.GetService<IMessagingService>();
                if (messaging == null) return;
                var friend = App.Services?.GetService<IFriendService>()?.TryGet(publicId);
                var vm = new ConversationViewModel(messaging, publicId, friend?.DisplayName ?? publicId, friend?.AvatarPath, friend?.Presence ?? "offline")
                {
                    IsPro = friend?.IsPro ?? false,
                    IsFounder = friend?.IsFounder ?? false,
                    IsAdmin = friend?.IsAdmin ?? false,
                    IsModerator = friend?.IsModerator ?? false,
                    Level = friend?.Level ?? 1,
                    Prestige = friend?.Prestige ?? 0,
                };
                var window = new DirectMessageWindow(messaging, vm);
                OpenWindows[vm.PublicId] = window;
                window.Show();
                _ = vm.LoadInitialAsync();
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("DirectMessageWindow.Open (suppressed): " + ex.Message);
            }
        }

        private void OnNewMessage(DirectMessage m)
        {
            if (m != null && string.Equals(m.FromPublicId, _conversation.PublicId, StringComparison.OrdinalIgnoreCase))
                _conversation.AppendIncoming(m);
        }

        private void OnReceiptUpdated(long conversationId, long upToMessageId, bool isRead)
            => _conversation.ApplyReceipt(conversationId, upToMessageId, isRead);

        private void ThreadScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.ExtentHeightChange == 0) _stickToBottom = ThreadScroll.VerticalOffset >= ThreadScroll.ScrollableHeight - 1;
            else if (_stickToBottom) ThreadScroll.ScrollToBottom();
            _conversation.ReportScrollDistanceFromBottom(ThreadScroll.ScrollableHeight - ThreadScroll.VerticalOffset);
        }

        private async void Composer_PreviewKeyDown(object sender, KeyEventArgs e)
            => await ComposerKeyHandler.HandleAsync(sender, e);

        private void ComposerEmoji_Click(object sender, RoutedEventArgs e)
            => ComposerEmojiInserter.OpenFromButton(sender);

        private async void ImageAttach_Click(object sender, RoutedEventArgs e)
            => await DmImageComposer.PickAndSendAsync(_conversation);
    }
}
