/*
 * Shows a list of story cards with an empty-state line, a refresh button with a message bubble,
 * and a MORE STORIES / VIEW LESS link. It reports user actions to the host through events and does
 * not change the data itself. Expanding works as a handshake: a click sets a loading state and
 * raises MoreStoriesRequested, and the host answers with ConfirmMoreStoriesExpanded or
 * CancelMoreStoriesExpand. Assigning Items resets the loading and expanded states. The row
 * scroller's height is kept at AvailableHeight minus the header's height and bottom margin.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Controls.Pulse;

public partial class PulseYourGamesList : UserControl
{
    public PulseYourGamesList()
    {
        InitializeComponent();
        // The header's size feeds into the scroller ceiling, so any header resize recomputes it.
        HeaderRow.SizeChanged += (_, _) => UpdateRowsScrollerCeiling();
        EvmeRen.Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, UpdateMoreStoriesLabel);
    }

    public double AvailableHeight
    {
        get => (double)GetValue(AvailableHeightProperty);
        set => SetValue(AvailableHeightProperty, value);
    }
    public static readonly DependencyProperty AvailableHeightProperty =
        DependencyProperty.Register(nameof(AvailableHeight), typeof(double), typeof(PulseYourGamesList),
            new PropertyMetadata(0d, OnAvailableHeightChanged));

    private static void OnAvailableHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PulseYourGamesList self) return;
        self.UpdateRowsScrollerCeiling();
    }

    private void UpdateRowsScrollerCeiling()
    {
        try
        {
            if (RowsScroller is null || HeaderRow is null) return;
            if (AvailableHeight <= 0) return;   // not measured yet
            var headerCeiling = HeaderRow.ActualHeight + HeaderRow.Margin.Bottom;
            // For example, AvailableHeight 400 with a 40-pixel header and an 8-pixel bottom margin
            // gives a 352-pixel scroller. A negative result is clamped to 0.
            var ceiling = AvailableHeight - headerCeiling;
            if (ceiling < 0) ceiling = 0;
            // Differences under half a pixel are ignored, so Height is not reassigned and no extra
            // layout pass runs for a change that cannot be seen.
            if (Math.Abs(ceiling - RowsScroller.Height) < 0.5) return;
            RowsScroller.Height = ceiling;
        }
        catch { }
    }

    public IReadOnlyList<Models.Pulse.PulseStoryCard>? Items
    {
        get => (IReadOnlyList<Models.Pulse.PulseStoryCard>?)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public static readonly DependencyProperty ItemsProperty =
        DependencyProperty.Register(nameof(Items), typeof(IReadOnlyList<Models.Pulse.PulseStoryCard>), typeof(PulseYourGamesList),
            new PropertyMetadata(null, OnItemsChanged));

    public event EventHandler<string>? RowActivated;
    public event EventHandler<string>? WishlistToggleRequested;

    private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PulseYourGamesList self) return;
        // Any new list ends a pending expansion and drops the expanded state. A caller that needs
        // the expanded state must therefore set it after assigning Items.
        self._isLoadingMore = false;
        self._isExpanded = false;
        self.UpdateMoreStoriesLabel();
        self.ApplyRows();
    }

    private void ApplyRows()
    {
        var items = Items;
        // A null list and an empty list are handled the same way: the rows are hidden and the
        // empty line is shown.
        var empty = (items?.Count ?? 0) == 0;
        RowsHost.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        EmptyLine.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        MoreLink.Visibility = Visibility.Visible;
        RowsHost.ItemsSource = empty ? null : items;
    }

    private void Row_Click(object sender, RoutedEventArgs e)
    {
        // Passes the card's Id, or an empty string when the Id is null.
        if (sender is Button { DataContext: Models.Pulse.PulseStoryCard sc })
            RowActivated?.Invoke(this, sc.Id ?? string.Empty);
    }

    private void RowWishlist_Click(object sender, RoutedEventArgs e)
    {
        // MenuItem inside the row's ContextMenu — its DataContext is the same Models.Pulse.PulseStoryCard the Button is
        if (sender is MenuItem { DataContext: Models.Pulse.PulseStoryCard sc })
        {
            // Uses ArtTitle, or Title when ArtTitle is blank.
            var title = string.IsNullOrWhiteSpace(sc.ArtTitle) ? sc.Title : sc.ArtTitle;
            WishlistToggleRequested?.Invoke(this, title ?? string.Empty);
        }
    }

    // ---- refresh affordance (spinning button + bubble) ----
    public event EventHandler? RefreshRequested;

    public bool IsRefreshing
    {
        get => _isRefreshing;
        set
        {
            _isRefreshing = value;
            try { EvmeRen.Helpers.Pulse.PulseStripRefreshSpin.SetIsSpinning(RefreshButton, value); }
            catch { }
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while a refresh is marked as in progress, and the host clears that
        // mark through IsRefreshing.
        if (_isRefreshing) return;
        RefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    public void ShowRefreshBubble(string text) => RefreshBubble.Show(text);
    public void SwapRefreshBubble(string text) => RefreshBubble.Swap(text);
    public void HideRefreshBubbleAfter(TimeSpan hold) => RefreshBubble.HideAfter(hold);

    // ---- "MORE STORIES" expansion (click → MoreStoriesRequested raised) ----
    public event EventHandler? MoreStoriesRequested;
    public event EventHandler? ViewLessRequested;
    private bool _isLoadingMore;
    private bool _isRefreshing;
    private bool _isExpanded;

    private void MoreStories_Click(object sender, RoutedEventArgs e)
    {
        if (_isLoadingMore) return;
        // When the list is expanded, the link acts as VIEW LESS: it collapses at once and leaves
        // it to the host to restore the shorter list.
        if (_isExpanded)
        {
            _isExpanded = false;
            UpdateMoreStoriesLabel();
            ViewLessRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Further clicks are ignored until the host confirms or cancels.
        _isLoadingMore = true;
        UpdateMoreStoriesLabel();
        MoreStoriesRequested?.Invoke(this, EventArgs.Empty);
    }

    public bool ConfirmMoreStoriesExpanded(IReadOnlyList<Models.Pulse.PulseStoryCard> shown)
    {
        // only act if we're actually mid-expand; ignores stray back-calls
        if (!_isLoadingMore) return false;
        Items = shown;                 // setter resets the flag + label + applies rows
        _isLoadingMore = false;        // belt-and-braces (setter already clears it)
        // This must come after the Items assignment, because OnItemsChanged clears _isExpanded.
        _isExpanded = true;
        UpdateMoreStoriesLabel();
        return true;
    }

    /// <summary>Back-call when the requested expansion turned out to be a no-op:
    /// drop the loading state without touching the rows.</summary>
    public void CancelMoreStoriesExpand()
    {
        if (!_isLoadingMore) return;
        _isLoadingMore = false;
        UpdateMoreStoriesLabel();
    }

    /// <summary>
    /// When choosing the label key, loading takes precedence over expanded.
    /// </summary>
    private void UpdateMoreStoriesLabel()
        => MoreStoriesLabel.Text = EvmeRen.Helpers.Localization.LocalizationManager.Tr(_isLoadingMore ? "LOADING..." : _isExpanded ? "VIEW LESS" : "MORE STORIES");
}
