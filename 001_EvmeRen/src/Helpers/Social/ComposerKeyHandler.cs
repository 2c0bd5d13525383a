using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Models.Social;
using EvmeRen.ViewModels.Overlay;
using EvmeRen.ViewModels.Social;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// Centralised composer keystroke semantics for floating DMs and in-game
/// overlay DMs. Keep TextBox code-behind thin: the async image paste path
/// still lives in <see cref="DmImageComposer"/>, while this handler performs
/// the non-blocking key work.
/// </summary>
public static class ComposerKeyHandler
{
    public static Task HandleAsync(object sender, KeyEventArgs e)
    {
        var conversation = ResolveConversation(sender);
        // Only floating conversation and overlay contexts are handled; other senders pass through
        // untouched.
        if (conversation == null || e == null) return Task.CompletedTask;

        var modifiers = Keyboard.Modifiers;

        // Ctrl+V is intercepted only when the clipboard holds an image; text paste stays with the
        // TextBox.
        if (e.Key == Key.V && modifiers.HasFlag(ModifierKeys.Control) &&
            DmImageComposer.ClipboardHasImage())
        {
            e.Handled = true;
            return DmImageComposer.PasteAndSendAsync(conversation);
        }

        // Escape is consumed only while a reply is pending; otherwise it bubbles to the host
        // window.
        if (e.Key == Key.Escape && conversation.IsReplying)
        {
            e.Handled = true;
            conversation.ReplyingTo = null;
            return Task.CompletedTask;
        }

        // Ctrl+Enter and Shift+Enter are left unhandled for the TextBox.
        if ((e.Key == Key.Enter || e.Key == Key.Return) &&
            !modifiers.HasFlag(ModifierKeys.Control) &&
            !modifiers.HasFlag(ModifierKeys.Shift))
        {
            // Plain Enter is always consumed, even when sending is not allowed, so no newline gets
            // inserted.
            e.Handled = true;
            var command = conversation.SendCommand;
            if (command != null && command.CanExecute(null)) command.Execute(null);
        }

        return Task.CompletedTask;
    }

    public static ConversationViewModel? ResolveConversation(object sender)
    {
        object? dataContext = (sender as FrameworkElement)?.DataContext;
        // The overlay exposes the open thread through OverlayThread, which may itself be null.
        return dataContext switch
        {
            ConversationViewModel floating => floating,
            InGameOverlayViewModel overlay => overlay.OverlayThread,
            _ => null
        };
    }
}
