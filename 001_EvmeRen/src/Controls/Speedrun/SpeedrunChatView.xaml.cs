using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Speedrun;
using EvmeRen.ViewModels.Speedrun;

namespace EvmeRen.Controls.Speedrun;

/// <summary>
/// Embeddable chat for Twitch/Kick. The same control serves the
/// dashboard tab and the detached container. Its own view model is created
/// on Loaded and disposed on Unloaded when used standalone. When given a
/// shared view model (<see cref="UseSharedViewModel"/>) it is hosted and
/// never disposed — the dashboard owns the connection so the chat survives
/// tab hides/re-hosts and keeps receiving messages.
/// </summary>
public partial class SpeedrunChatView : UserControl
{
    public static readonly DependencyProperty ProviderProperty =
        DependencyProperty.Register(
            nameof(Provider),
            typeof(StreamProvider),
            typeof(SpeedrunChatView),
            new PropertyMetadata(StreamProvider.Twitch));

    public StreamProvider Provider
    {
        get => (StreamProvider)GetValue(ProviderProperty);
        set => SetValue(ProviderProperty, value);
    }

    /// <summary>
    /// Null until OnLoaded builds a self-owned model or UseSharedViewModel hands one in; OnUnloaded
    /// and Shutdown reset it to null only when it is self-owned.
    /// </summary>
    private SpeedrunChatViewModel? _vm;
    /// <summary>
    /// True once a shared model is hosted; from then on Unloaded and Shutdown never dispose it,
    /// because the owner does.
    /// </summary>
    private bool _shared;

    public SpeedrunChatView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Hosts an externally owned chat view model. Drop-in for Sidecar's
    /// chat: same visuals, but the platform connection stays wherever the
    /// owner created it (the dashboard's persistent chat).
    /// </summary>
    public void UseSharedViewModel(SpeedrunChatViewModel shared)
    {
        // Re-hosting the same instance is a no-op, so the CollectionChanged handler is never
        // attached twice.
        if (shared == null || ReferenceEquals(_vm, shared)) return;

        // Release any self-owned host so its handlers/connection are freed
        // (shared instance may be used by both sidecar and container).
        if (_vm != null && !_shared)
        {
            try { _vm.Messages.CollectionChanged -= OnMessagesChanged; } catch { }
            try { _vm.Dispose(); } catch { }
        }

        _vm = shared;
        _shared = true;
        DataContext = _vm;

        // Removing before adding keeps exactly one subscription even if this instance was hooked
        // up earlier.
        _vm.Messages.CollectionChanged -= OnMessagesChanged;
        _vm.Messages.CollectionChanged += OnMessagesChanged;

        // Make sure the connection is alive (no-op if the owner already
        // started it) so the sidecar gets messages too.
        try { _ = _vm.EnsureInitializedAsync(); } catch { }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A shared model given before Loaded is kept; a new model is built only when none exists,
        // so a hosted model is never replaced.
        if (_vm == null)
        {
            _vm = new SpeedrunChatViewModel(Provider);
            DataContext = _vm;
            _vm.Messages.CollectionChanged += OnMessagesChanged;
        }

        try
        {
            // A shared model uses the idempotent EnsureInitializedAsync so the owner's live
            // connection is not restarted.
            if (_shared) await _vm.EnsureInitializedAsync();
            else await _vm.InitializeAsync();
        }
        catch
        {
            /* in-chat state covers UI */
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Skipping disposal here lets the chat keep receiving messages while the tab is hidden or
        // re-hosted.
        if (_shared) return; // owner keeps the chat alive
        try { _vm?.Dispose(); } catch { }
        _vm = null;
    }

    /// <summary>
    /// Disposes a self-owned chat (XAML <c>Unloaded</c> does not fire when the
    /// speedrun tab is recreated because the shell was switched to another module).
    /// </summary>
    public void Shutdown()
    {
        if (_shared) return;
        try { _vm?.Dispose(); } catch { }
        _vm = null;
    }

    private void OnMessagesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Each change to the message collection pins the view to the newest line.
        try { ChatScroll?.ScrollToBottom(); }
        catch { /* ignore */ }
    }

    private void ChatInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        if (_vm?.SendCommand.CanExecute(null) == true)
            _vm.SendCommand.Execute(null);
        // Enter is always marked handled, even when the send command cannot run, so the key never
        // reaches the text box.
        e.Handled = true;
    }

    private void ChatInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (InputPlaceholder != null)
            InputPlaceholder.Visibility = string.IsNullOrEmpty(ChatInput.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
    }
}
