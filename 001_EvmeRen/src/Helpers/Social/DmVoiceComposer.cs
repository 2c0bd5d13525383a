/*
 * Turns a button into a push-to-talk voice recorder for the conversation set on it. Pressing the
 * left mouse button, Space or Enter begins recording; releasing it ends the recording and sends
 * it; moving the pointer off or unloading the button cancels. The handlers are static and look up
 * the conversation from the sender on every event, so one set serves every button.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using EvmeRen.ViewModels.Social;

namespace EvmeRen.Helpers.Social;

public static class DmVoiceComposer
{
    public static readonly DependencyProperty ConversationProperty =
        DependencyProperty.RegisterAttached(
            "Conversation",
            typeof(ConversationViewModel),
            typeof(DmVoiceComposer),
            new PropertyMetadata(null, OnConversationChanged));

    public static void SetConversation(DependencyObject element, ConversationViewModel? value) =>
        element.SetValue(ConversationProperty, value);

    public static ConversationViewModel? GetConversation(DependencyObject element) =>
        element.GetValue(ConversationProperty) as ConversationViewModel;

    private static void OnConversationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only ButtonBase elements are wired; the property is ignored on anything else.
        if (d is not ButtonBase btn) return;

        // Handlers are always detached first so setting the property again never subscribes twice,
        // and setting it to null leaves the button unwired.
        btn.PreviewMouseLeftButtonDown -= OnPressed;
        btn.PreviewMouseLeftButtonUp -= OnReleased;
        btn.MouseLeave -= OnLeft;
        btn.PreviewKeyDown -= OnKeyPressed;
        btn.PreviewKeyUp -= OnKeyReleased;
        btn.Unloaded -= OnUnloaded;

        if (e.NewValue is not ConversationViewModel) return;

        btn.PreviewMouseLeftButtonDown += OnPressed;
        btn.PreviewMouseLeftButtonUp += OnReleased;
        btn.MouseLeave += OnLeft;
        btn.PreviewKeyDown += OnKeyPressed;
        btn.PreviewKeyUp += OnKeyReleased;
        btn.Unloaded += OnUnloaded;
    }

    private static ConversationViewModel? Convo(object sender) =>
        (sender as DependencyObject) is { } d ? GetConversation(d) : null;

    private static void OnPressed(object sender, MouseButtonEventArgs e)
    {
        ConversationViewModel? convo = Convo(sender);
        if (convo == null) return;
        // The press is marked handled only when recording actually starts; otherwise the button
        // behaves as usual.
        if (convo.BeginRecording()) e.Handled = true;
    }

    private static void OnReleased(object sender, MouseButtonEventArgs e)
    {
        ConversationViewModel? convo = Convo(sender);
        if (convo == null || !convo.IsRecording) return;
        e.Handled = true;
        // The send runs without being awaited, and its result or exception is not observed here.
        _ = convo.EndRecordingAndSendAsync();
    }

    private static void OnLeft(object sender, MouseEventArgs e)
    {
        // Cancels whether or not recording is active; the conversation decides what that means.
        Convo(sender)?.CancelRecording();
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        Convo(sender)?.CancelRecording();
    }

    private static void OnKeyPressed(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Space && e.Key != Key.Enter) return;
        ConversationViewModel? convo = Convo(sender);
        if (convo == null) return;
        // Holding a key repeats KeyDown; these repeats are swallowed so BeginRecording is not
        // called again mid-recording.
        if (convo.IsRecording)
        {
            e.Handled = true;
            return;
        }
        if (convo.BeginRecording()) e.Handled = true;
    }

    private static void OnKeyReleased(object sender, KeyEventArgs e)
    {
        // Only Space or Enter release ends a key-started recording; other keys pass through.
        if (e.Key != Key.Space && e.Key != Key.Enter) return;
        ConversationViewModel? convo = Convo(sender);
        if (convo == null || !convo.IsRecording) return;
        e.Handled = true;
        _ = convo.EndRecordingAndSendAsync();
    }
}
