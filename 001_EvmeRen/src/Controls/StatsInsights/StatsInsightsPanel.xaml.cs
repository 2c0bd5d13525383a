/*
 * Forwards the panel's visibility to its view model, refreshing it on each show, and keeps the
 * conversation thread pinned to the bottom unless the user scrolls up. It follows the Friends view
 * model and its ActiveConversation so it can listen for locally sent messages. The _stickToBottom
 * flag is shared by the scroll handler, jump-to-latest and local sends. The remaining handlers
 * pass their work to shared composer and search helpers.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Social;
using EvmeRen.ViewModels.Social;
using EvmeRen.ViewModels.StatsInsights;

namespace EvmeRen.Controls.StatsInsights;

/// <summary>
/// Right-rail Insights panel. Code-behind owns the conversation-thread
/// stick-to-bottom / "jump to latest" behaviour and forwards the panel's
/// visibility to its view model.
/// </summary>
public partial class StatsInsightsPanel : UserControl
{
    /// <summary>
    /// Held so its PropertyChanged handler can be removed when the DataContext changes; otherwise a
    /// replaced view model would keep calling into this panel.
    /// </summary>
    private FriendsTabViewModel? _friends;
    private ConversationViewModel? _subscribedConversation;
    /// <summary>
    /// Starts true so a freshly opened thread shows its latest messages.
    /// </summary>
    private bool _stickToBottom = true;

    public StatsInsightsPanel()
    {
        InitializeComponent();
        IsVisibleChanged += OnPanelIsVisibleChanged;
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Tell the view model when the panel is shown or hidden, and refresh it
    /// each time it becomes visible.
    /// </summary>
    private void OnPanelIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is not StatsInsightsViewModel vm) return;
        bool isVisible = e.NewValue is bool b && b;
        vm.SetPanelVisible(isVisible);
        if (isVisible)
            vm.RefreshOnShow();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_friends != null)
            _friends.PropertyChanged -= OnFriendsPropertyChanged;
        _friends = (DataContext as StatsInsightsViewModel)?.Friends;
        if (_friends != null)
            _friends.PropertyChanged += OnFriendsPropertyChanged;
    }

    private void OnFriendsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A different thread is always opened at the bottom, whatever the previous thread's scroll
        // position was.
        if (e.PropertyName != nameof(FriendsTabViewModel.ActiveConversation)) return;
        if (_subscribedConversation != null) _subscribedConversation.LocalMessageSent -= OnLocalMessageSent;
        _subscribedConversation = _friends?.ActiveConversation;
        if (_subscribedConversation != null) _subscribedConversation.LocalMessageSent += OnLocalMessageSent;
        _stickToBottom = true;
        // Defer the scroll until the new thread has been laid out.
        SnapToBottomWhenSettled();
    }

    private void InsightsThreadScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer sv) return;
        // A zero extent change means the user scrolled or the viewport moved. Within 1 px counts
        // as the bottom, so with ScrollableHeight 500 an offset of 499.5 sticks. Content growth
        // while stuck scrolls to the new bottom.
        if (e.ExtentHeightChange == 0)
            _stickToBottom = sv.VerticalOffset >= sv.ScrollableHeight - 1;
        else if (_stickToBottom)
            sv.ScrollToBottom();
        (sv.DataContext as ConversationViewModel)?.ReportScrollDistanceFromBottom(sv.ScrollableHeight - sv.VerticalOffset);
    }

    private void InsightsComposerEmoji_Click(object sender, RoutedEventArgs e) => ComposerEmojiInserter.OpenFromButton(sender);

    private void InsightsJumpToLatest_Click(object sender, RoutedEventArgs e)
    {
        _stickToBottom = true;
        InsightsThreadScroll?.ScrollToBottom();
        (InsightsThreadScroll?.DataContext as ConversationViewModel)?.NotifyJumpedToLatest();
    }

    /// <summary>
    /// A message the user sends always scrolls into view, even when they had scrolled up to read
    /// older ones.
    /// </summary>
    private void OnLocalMessageSent()
    {
        _stickToBottom = true;
        SnapToBottomWhenSettled();
    }

    /// <summary>
    /// Background priority runs after layout, so the scroll target includes the newly added content
    /// rather than the old extent.
    /// </summary>
    private void SnapToBottomWhenSettled()
        => Dispatcher.BeginInvoke(new Action(() => { InsightsThreadScroll?.ScrollToBottom(); }),
            System.Windows.Threading.DispatcherPriority.Background);

    private async void InsightsImageAttach_Click(object sender, RoutedEventArgs e)
    {
        var convo = (sender as FrameworkElement)?.DataContext as ConversationViewModel;
        await DmImageComposer.PickAndSendAsync(convo);
    }

    private async void InsightsComposer_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        await ComposerKeyHandler.HandleAsync(sender, e);
    }

    private void SearchClear_Click(object sender, RoutedEventArgs e) => SearchBoxClear.ClearSibling(sender);
}
