using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EvmeRen.ViewModels.Social;

namespace EvmeRen.Helpers.Social;

/// <summary>Brings a jumped-to message into view in a conversation thread (Social, Friends, direct-message window).</summary>
public static class MessageJumpScroller
{
    /// <summary>Moves <paramref name="onJump"/> from a thread's old conversation to the one its DataContext now shows.</summary>
    public static void Follow(DependencyPropertyChangedEventArgs e, Action<long> onJump)
    {
        if (e.OldValue is ConversationViewModel old) old.ScrollToMessageRequested -= onJump;
        if (e.NewValue is ConversationViewModel shown) shown.ScrollToMessageRequested += onJump;
    }

    /// <summary>
    /// Runs at Loaded priority, after the layout pass that realizes the bubbles of any older pages
    /// the jump just loaded; a message with no bubble is left alone.
    /// </summary>
    public static void BringIntoView(ItemsControl thread, long messageId)
        => thread.Dispatcher.BeginInvoke(new Action(() =>
        {
            var bubble = thread.Items.OfType<MessageBubbleViewModel>().FirstOrDefault(m => m.Id == messageId);
            if (bubble != null && thread.ItemContainerGenerator.ContainerFromItem(bubble) is FrameworkElement item) item.BringIntoView();
        }), DispatcherPriority.Loaded);
}
