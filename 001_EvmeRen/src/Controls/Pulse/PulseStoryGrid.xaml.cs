using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Controls.Pulse;

/// <summary>
/// Pulse headline grid: story cards in a wrapping layout, a MORE STORIES / VIEW LESS toggle,
/// a refresh header control with its bubble, and a wishlist action in each card's context menu.
/// </summary>
public partial class PulseStoryGrid : UserControl
{
    public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(
        nameof(Items), typeof(IReadOnlyList<Models.Pulse.PulseStoryCard>), typeof(PulseStoryGrid),
        new PropertyMetadata(null, OnItemsChanged));

    private bool _isExpanded;
    private bool _isFetchingMore;
    private bool _isRefreshing;
    private IReadOnlyList<Models.Pulse.PulseStoryCard> _collapsedItems = Array.Empty<Models.Pulse.PulseStoryCard>();

    public PulseStoryGrid()
    {
        InitializeComponent();
        // Re-reads the label text when the language changes, since it is set in code rather than
        // bound.
        LocalizationRefresh.OnLanguageChanged(this, UpdateMoreStoriesLabel);
    }

    public IReadOnlyList<Models.Pulse.PulseStoryCard> Items
    {
        get => (IReadOnlyList<Models.Pulse.PulseStoryCard>)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    /// <summary>Carries the card's id (empty when it has none).</summary>
    public event EventHandler<string>? StoryActivated;

    /// <summary>
    /// Carries the card's game title (the resolved art title when there is one).
    /// </summary>
    public event EventHandler<string>? WishlistToggleRequested;

    /// <summary>Raised when the user asks for more stories while the grid is collapsed.</summary>
    public event EventHandler? MoreStoriesRequested;

    private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PulseStoryGrid grid) return;
        // Any new Items value, including the collapse in MoreStories_Click and the expanded batch
        // set in ConfirmMoreStoriesExpanded, clears both flags here, so callers that need a
        // different state must set it after assigning Items.
        grid._isFetchingMore = false;
        grid._isExpanded = false;
        grid.UpdateMoreStoriesLabel();
        grid.ApplyCards();
    }

    private void ApplyCards()
    {
        CardsHost.ItemsSource = Items;
    }

    private void Card_Click(object sender, RoutedEventArgs e)
    {
        // Cards without an id still raise the event, with an empty string.
        if (sender is Button button && button.DataContext is Models.Pulse.PulseStoryCard card)
            StoryActivated?.Invoke(this, card.Id ?? string.Empty);
    }

    /// <summary>Raised when the user clicks the refresh header control.</summary>
    public event EventHandler? RefreshRequested;

    public bool IsRefreshing
    {
        get => _isRefreshing;
        set
        {
            _isRefreshing = value;
            // Any exception from the spin helper is swallowed, so the flag changes even if the
            // icon does not.
            try { PulseStripRefreshSpin.SetIsSpinning(RefreshButton, value); }
            catch { }
        }
    }
    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Repeat clicks while a refresh is marked in progress raise no event; the host clears this
        // through IsRefreshing.
        if (_isRefreshing) return;
        RefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    public void ShowRefreshBubble(string text) => RefreshBubble.Show(text);
    public void SwapRefreshBubble(string text) => RefreshBubble.Swap(text);
    public void HideRefreshBubbleAfter(TimeSpan hold) => RefreshBubble.HideAfter(hold);

    private void MoreStories_Click(object sender, RoutedEventArgs e)
    {
        if (_isFetchingMore) return;
        // When expanded, _collapsedItems holds the batch captured on the last expand; assigning it
        // resets the grid to collapsed through OnItemsChanged.
        if (_isExpanded)
        {
            // Collapse to the held batch straight away — no fetch needed.
            Items = _collapsedItems;
        }
        else
        {
            // Keep the current batch so VIEW LESS can restore it later.
            _collapsedItems = Items ?? Array.Empty<Models.Pulse.PulseStoryCard>();
            // Held until the host calls ConfirmMoreStoriesExpanded or CancelMoreStoriesExpand;
            // while set, further toggle clicks are ignored, and a new Items value drops it, which
            // makes a late confirm return false.
            _isFetchingMore = true;
            MoreStoriesRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Called by the host once the expanded batch is ready; returns false if the grid cancelled in the meantime.</summary>
    public bool ConfirmMoreStoriesExpanded(IReadOnlyList<Models.Pulse.PulseStoryCard> shown)
    {
        if (!_isFetchingMore) return false;
        // Items is assigned before the flags because OnItemsChanged resets them; setting
        // _isExpanded first would be undone.
        Items = shown;
        _isFetchingMore = false;
        _isExpanded = true;
        UpdateMoreStoriesLabel();
        return true;
    }

    /// <summary>Called by the host when the next-batch fetch fails — drop the lock so the user can retry.</summary>
    public void CancelMoreStoriesExpand()
    {
        if (!_isFetchingMore) return;
        _isFetchingMore = false;
        UpdateMoreStoriesLabel();
    }

    private void UpdateMoreStoriesLabel()
        => MoreStoriesLabel.Text = LocalizationManager.Tr(_isExpanded ? "VIEW LESS" : "MORE STORIES");

    /// <summary>Drops the expanded state without collapsing.</summary>
    public void ResetExpansion()
    {
        // Unlike collapsing, Items is left as it is, so the expanded cards stay shown under a MORE
        // STORIES label and _collapsedItems is not restored.
        if (!_isExpanded) return;
        _isExpanded = false;
        UpdateMoreStoriesLabel();
    }

    private void CardWishlist_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem item && item.DataContext is Models.Pulse.PulseStoryCard card)
        {
            // Prefer the resolved game title when there is one,
            // so the wishlist search targets the actual game rather than a headline string.
            var title = string.IsNullOrWhiteSpace(card.ArtTitle) ? card.Title : card.ArtTitle;
            WishlistToggleRequested?.Invoke(this, title ?? string.Empty);
        }
    }
}
