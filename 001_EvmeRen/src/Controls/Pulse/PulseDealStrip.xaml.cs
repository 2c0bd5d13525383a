using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Core;
using EvmeRen.Services.Pulse;
using EvmeRen.Services.Server;

namespace EvmeRen.Controls.Pulse;

/// <summary>
/// Cross-store deals strip of the Pulse panel: a brand bar, a header row
/// (title, unseen-count badge, notify toggle, saved-this-year line, "See all"
/// and refresh buttons) and a side-scrolling row of deal tiles. Tiles that are
/// inside the viewport are reported through VisibleDealsChanged.
/// </summary>
public partial class PulseDealStrip : UserControl
{
    public const int ExpandedTileCap = 20;

    /// <summary>
    /// Number of tiles in the collapsed strip: the configured tile cap rounded
    /// up to whole rows of FillColumns.
    /// </summary>
    public int CollapsedRowCapacity
    {
        get
        {
            // Collapsed capacity is never below one full row; with the default cap of 6 and 3
            // columns it is 6, a cap of 7 gives 9, and a cap of 1 gives 3.
            var c = Math.Max(_tileCap, FillColumns);
            // Integer ceiling division: (c + 2) / 3 counts partial rows as whole ones.
            var rows = (c + FillColumns - 1) / FillColumns;
            return rows * FillColumns;
        }
    }

    /// <summary>
    /// Default tile cap, used when the pulse.deals.tile_count setting is absent; the constructor
    /// clamps the configured value to 1..12.
    /// </summary>
    private int _tileCap = 6;
    private const int FillColumns = 3;

    private ScrollViewer? _ancestorScrollViewer;

    // Debounce between visibility checks; ScrollChanged can fire in bursts.
    private static readonly TimeSpan VisibilityCheckDelay = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// Created lazily on the first schedule and reused, so a burst of requests keeps restarting one
    /// timer instead of piling up checks.
    /// </summary>
    private DispatcherTimer? _visibilityTimer;

    // Fixed brand key (lowercase) and display name for the brand logo lookup.
    private const string BrandKey = "isthereanydeal";
    private const string BrandDisplayName = "IsThereAnyDeal";

    public PulseDealStrip()
    {
        InitializeComponent();
        Loaded += PulseDealStrip_Loaded;
        Unloaded += PulseDealStrip_Unloaded;
        SizeChanged += PulseDealStrip_SizeChanged;

        // A failing settings read leaves the toggle at its XAML default; setting IsChecked here
        // raises Checked, so Notify_Changed also runs during construction.
        try { NotifyToggle.IsChecked = SettingsService.GetPulseNotifyDeals(); } catch { /* defaults from XAML */ }

        ApplyShippedHeading();
        // Re-applies the heading on language change so the translated default follows the new
        // language.
        LocalizationRefresh.OnLanguageChanged(this, ApplyShippedHeading);

        // Read after InitializeComponent; CollapsedRowCapacity depends on this value.
        _tileCap = PulseConfig.GetInt("pulse.deals.tile_count", _tileCap, 1, 12);
    }

    /// <summary>
    /// Fills the heading unless an explicit TitleText is set: the configured
    /// heading wins, otherwise the translated default heading is shown.
    /// </summary>
    private void ApplyShippedHeading()
    {
        // An explicit TitleText always wins, both here and on language change.
        if (!string.IsNullOrEmpty(TitleText)) return;
        try
        {
            const string baseline = "DEALS PICKED FOR YOUR LIBRARY";
            var english = LocalizationManager.Tr(baseline);
            var effective = PulseConfig.GetText("pulse.deals.heading", english);
            // When the configured heading still equals the untranslated English baseline, the
            // translated text is shown instead, so the default stays localized.
            StripTitle.Text = string.Equals(effective, baseline, System.StringComparison.Ordinal)
                ? english
                : effective;
        }
        catch { /* keep XAML heading */ }
    }

    private static string Tr(string english) => LocalizationManager.Tr(english);

    // ---- Notify preference --------------------------------------------------
    public event EventHandler<bool>? NotifyPreferenceChanged;

    private void Notify_Changed(object sender, RoutedEventArgs e)
    {
        // A null (indeterminate) toggle state counts as off.
        bool on = NotifyToggle.IsChecked ?? false;
        // A failed save still raises NotifyPreferenceChanged so the host sees the user's choice.
        try { SettingsService.SetPulseNotifyDeals(on); } catch { /* mirrors */ }
        NotifyPreferenceChanged?.Invoke(this, on);
    }

    // ---- Refresh spinner ------------------------------------------------------
    // The host flips IsRefreshing while a fetch runs; the refresh icon spins
    // through PulseStripRefreshSpin.
    public bool IsRefreshing
    {
        get => (bool)GetValue(IsRefreshingProperty);
        set => SetValue(IsRefreshingProperty, value);
    }

    public static readonly DependencyProperty IsRefreshingProperty =
        DependencyProperty.Register(
            nameof(IsRefreshing),
            typeof(bool),
            typeof(PulseDealStrip),
            new PropertyMetadata(false, OnIsRefreshingChanged));

    private static void OnIsRefreshingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PulseDealStrip strip) return;
        // The spinner may be toggled before the template exists; failures are swallowed.
        try { PulseStripRefreshSpin.SetIsSpinning(strip.RefreshButton, (bool)e.NewValue); }
        catch { /* control not initialized yet; ignore */ }
    }

    /// <summary>Fires on a refresh-button Click when IsRefreshing is false.</summary>
    public event EventHandler? RefreshRequested;

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Ignore re-clicks while a fetch is already in flight.
        if (IsRefreshing) return;
        // Only raised when idle; the host is expected to set IsRefreshing while its fetch runs.
        RefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Shows, swaps and hides the refresh-step bubble; the host supplies the text.
    /// </summary>
    public void ShowRefreshBubble(string text) => RefreshBubble.Show(text);
    public void SwapRefreshBubble(string text) => RefreshBubble.Swap(text);
    public void HideRefreshBubbleAfter(TimeSpan hold) => RefreshBubble.HideAfter(hold);

    // ---- Content setters --------------------------------------------------------
    public IReadOnlyList<PulseDealTile> Items
    {
        get => (IReadOnlyList<PulseDealTile>)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public bool IsExpanded
    {
        get => (bool)GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    public string SavedThisYearText
    {
        get => (string)GetValue(SavedThisYearTextProperty);
        set => SetValue(SavedThisYearTextProperty, value);
    }

    public string SeeAllLabel
    {
        get => (string)GetValue(SeeAllLabelProperty);
        set => SetValue(SeeAllLabelProperty, value);
    }

    public string TitleText
    {
        get => (string)GetValue(TitleTextProperty);
        set => SetValue(TitleTextProperty, value);
    }

    /// <summary>
    /// Count of deals not yet seen. Painted as a badge in the header
    /// ("9+" past nine); collapsed at zero.
    /// </summary>
    public int UnseenCount
    {
        get => (int)GetValue(UnseenCountProperty);
        set => SetValue(UnseenCountProperty, value);
    }

    public static readonly DependencyProperty UnseenCountProperty =
        DependencyProperty.Register(
            nameof(UnseenCount),
            typeof(int),
            typeof(PulseDealStrip),
            new PropertyMetadata(0, OnUnseenCountChanged));

    private static void OnUnseenCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PulseDealStrip strip) strip.ApplyUnseenBadge();
    }

    // Past nine the badge reads "9+".
    private void ApplyUnseenBadge()
    {
        try
        {
            // The callback can fire before InitializeComponent has built the named parts.
            if (UnseenBadge is null || UnseenBadgeText is null) return;
            int n = UnseenCount;
            // Zero and negative counts both hide the badge.
            if (n <= 0) { UnseenBadge.Visibility = Visibility.Collapsed; return; }
            // Counts above nine are capped at "9+" to keep the badge narrow.
            UnseenBadgeText.Text = n > 9 ? "9+" : n.ToString(System.Globalization.CultureInfo.CurrentCulture);
            UnseenBadge.Visibility = Visibility.Visible;
        }
        catch { /* control not initialized yet; ignore */ }
    }

    // ---- Events -----------------------------------------------------------------
    public event EventHandler<string>? DealActivated;   // tile deal id click
    public event EventHandler? SeeAllRequested;    // "See all" click
    public event EventHandler<PulseDealTile>? BuyRequested;   // "Buy" click
    public event EventHandler<PulseDealTile>? WishlistToggleRequested;   // tile wishlist toggle
    // Fires with the tiles currently inside the viewport.
    public event EventHandler<IReadOnlyList<PulseDealTile>>? VisibleDealsChanged;

    public static readonly DependencyProperty ItemsProperty =
        DependencyProperty.Register(
            nameof(Items),
            typeof(IReadOnlyList<PulseDealTile>),
            typeof(PulseDealStrip),
            new PropertyMetadata(null, OnItemsChanged));

    private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PulseDealStrip strip) return;
        var newList = e.NewValue as IReadOnlyList<PulseDealTile>;
        var cap = strip.IsExpanded ? ExpandedTileCap : strip.CollapsedRowCapacity;
        IReadOnlyList<PulseDealTile>? visible = newList;
        if (newList != null && newList.Count > cap)
        {
            var trimmed = new List<PulseDealTile>(cap);
            for (int i = 0; i < cap; i++) trimmed.Add(newList[i]);
            visible = trimmed;
        }
        // A null list is published as-is; both null and empty hide the tile row and show the empty
        // line.
        strip.TilesHost.ItemsSource = visible;
        bool isEmpty = visible == null || visible.Count == 0;
        strip.TilesHost.Visibility = isEmpty ? Visibility.Collapsed : Visibility.Visible;
        strip.EmptyLine.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
        // Apply seen state to the just-published tiles, then once more after
        // the dispatcher has gone idle.
        strip.ApplySeenStateFromStore(newList);
        // A second pass at ApplicationIdle re-reads the store after tiles are realized and other
        // queued work has run; it reads ItemsSource at that time, so a newer list replacing this
        // one is the one updated.
        strip.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            strip.ApplySeenStateFromStore(strip.TilesHost.ItemsSource as IEnumerable<PulseDealTile>)));
        // New items change which tiles are on screen, so a rescan is scheduled.
        strip.ScheduleVisibilityCheck();
    }

    /// <summary>
    /// Reads the seen state of each tile from PulseSeenItemStore and updates
    /// PulseDealTile.IsNew. Tiles with an empty key are left untouched.
    /// </summary>
    private void ApplySeenStateFromStore(IEnumerable<PulseDealTile>? tiles)
    {
        if (tiles is null) return;
        foreach (var tile in tiles)
        {
            if (tile is null) continue;
            // The seen key is built from title and store name, not the deal id.
            string key = PulseSeenItemStore.MakeKey(tile.Title, tile.StoreDisplay);
            // Tiles without a usable key keep whatever IsNew they already had.
            if (string.IsNullOrEmpty(key))
            {
                continue;
            }
            bool isSeen = PulseSeenItemStore.Instance.IsSeen("deal", key);
            tile.IsNew = !isSeen;
        }
    }

    // Hooks the ancestor scroll viewer, the tiles scroller and size changes
    // so the visibility check re-runs.
    private void PulseDealStrip_Loaded(object sender, RoutedEventArgs e)
    {
        // Hooks only on the first Loaded; Loaded can fire again after re-parenting, and the
        // lambdas below cannot be unsubscribed.
        if (_ancestorScrollViewer is null)
        {
            // Walks up the visual tree to the nearest ScrollViewer; it stays null when there is
            // none, which disables the visibility scan.
            var node = VisualTreeHelper.GetParent(this);
            while (node != null && node is not ScrollViewer) node = VisualTreeHelper.GetParent(node);
            _ancestorScrollViewer = node as ScrollViewer;
            if (_ancestorScrollViewer is not null)
                _ancestorScrollViewer.ScrollChanged += (s, args) => ScheduleVisibilityCheck();
            if (TilesScroller is not null)
                TilesScroller.ScrollChanged += (s, args) => ScheduleVisibilityCheck();
            SizeChanged += (s, args) => ScheduleVisibilityCheck();
        }

        // Subscribe to the brand-logo refresh before the cache read.
        BrandLogoClient.Refreshed -= OnBrandLogoArrived;
        BrandLogoClient.Refreshed += OnBrandLogoArrived;
        // Read after subscribing so a logo that arrives between the cache miss and the
        // subscription is not lost.
        UpdateBrandMark();
        ScheduleVisibilityCheck();
    }

    // Shows the cached brand logo, else hides the image and requests the logo
    // in the background; the brand text is the fallback.
    private void UpdateBrandMark()
    {
        try
        {
            if (BrandMarkImage is null) return;
            var logo = BrandLogoClient.TryGetCached(BrandKey);
            if (logo is not null)
            {
                BrandMarkImage.Source = logo;
                BrandMarkImage.Visibility = Visibility.Visible;
                return;
            }
            BrandMarkImage.Visibility = Visibility.Collapsed;
            // Only a cache miss triggers a request; the arrival comes back through Refreshed and
            // re-runs this method.
            BrandLogoClient.RequestInBackground(BrandKey, BrandDisplayName);
        }
        catch { /* decline: the brand text below IS the fallback */ }
    }

    private void PulseDealStrip_Unloaded(object sender, RoutedEventArgs e)
    {
        // Detaches from the static event so an unloaded strip is not kept alive by it.
        BrandLogoClient.Refreshed -= OnBrandLogoArrived;
    }

    // Refreshed may be raised off the UI thread, so marshal to the dispatcher.
    private void OnBrandLogoArrived(object? sender, EventArgs e)
    {
        try
        {
            // Posts UpdateBrandMark instead of calling it, because Refreshed may be raised off the
            // UI thread.
            Dispatcher.BeginInvoke(new Action(UpdateBrandMark));
        }
        catch { /* BrandLogoClient contract: handlers must not throw */ }
    }

    /// <summary>Host hook: re-runs the visibility check.</summary>
    public void RequestVisibilityRescan() => ScheduleVisibilityCheck();

    /// <summary>Re-applies the seen state from the store to the shown tiles.</summary>
    public void RefreshSeenState() => ApplySeenStateFromStore(TilesHost.ItemsSource as IEnumerable<PulseDealTile>);

    // ---- Visibility scan ------------------------------------------------------
    // Debounced check: walks the realized tile containers, tests them against
    // the ancestor scroll viewport (and the tiles scroller viewport once it is
    // measured) and raises VisibleDealsChanged with the tiles that intersect.
    private void ScheduleVisibilityCheck()
    {
        if (_visibilityTimer is null)
        {
            _visibilityTimer = new DispatcherTimer { Interval = VisibilityCheckDelay };
            _visibilityTimer.Tick += (s, e) =>
            {
                // One-shot: stops itself so each schedule produces at most one scan.
                _visibilityTimer.Stop();
                RunVisibilityCheck();
            };
        }
        // Stop then Start restarts the interval, so only the last request within 200 ms leads to a
        // scan.
        _visibilityTimer.Stop();
        _visibilityTimer.Start();
    }

    private void RunVisibilityCheck()
    {
        try
        {
            var ancestor = _ancestorScrollViewer;
            if (ancestor is null || TilesHost is null) return;

            // Falls back to ActualHeight when the ancestor has not reported a viewport yet.
            double viewportHeight = ancestor.ViewportHeight > 0
                ? ancestor.ViewportHeight
                : ancestor.ActualHeight;
            // No scan while the ancestor is unmeasured; a later scroll or size change reschedules.
            if (ancestor.ActualWidth <= 0 || viewportHeight <= 0) return;

            // The horizontal scroller test is applied only once it has a size; before that only
            // the ancestor viewport is checked.
            bool tileVisible = TilesScroller != null
                && TilesScroller.ActualWidth > 0
                && TilesScroller.ActualHeight > 0;
            Rect tilesViewport = tileVisible
                ? new Rect(0, 0, TilesScroller!.ActualWidth, TilesScroller.ActualHeight)
                : Rect.Empty;

            Rect ancestorViewport = new Rect(0, 0, ancestor.ActualWidth, viewportHeight);

            List<PulseDealTile>? visible = null;
            foreach (var item in TilesHost.Items)
            {
                if (item is not PulseDealTile tile) continue;
                // Unrealized items have no container and are skipped.
                if (TilesHost.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement container) continue;
                if (container.ActualWidth <= 0 || container.ActualHeight <= 0) continue;

                Rect tileBounds;
                try
                {
                    var t = container.TransformToAncestor(ancestor);
                    tileBounds = t.TransformBounds(new Rect(0, 0, container.ActualWidth, container.ActualHeight));
                }
                catch (InvalidOperationException)
                {
                    continue; // disconnected visual tree, skip
                }

                // A tile must intersect both the ancestor viewport and, when measured, the
                // horizontal scroller viewport.
                if (!tileBounds.IntersectsWith(ancestorViewport)) continue;
                if (tileVisible)
                {
                    Rect tilesRect;
                    try
                    {
                        var t = container.TransformToAncestor(TilesScroller!);
                        tilesRect = t.TransformBounds(new Rect(0, 0, container.ActualWidth, container.ActualHeight));
                    }
                    catch (InvalidOperationException)
                    {
                        continue;
                    }
                    if (!tilesRect.IntersectsWith(tilesViewport)) continue;
                }

                (visible ??= new List<PulseDealTile>()).Add(tile);
            }

            // An empty result raises nothing, so listeners never get a zero-length list and keep
            // the previous set.
            if (visible != null && visible.Count > 0)
                VisibleDealsChanged?.Invoke(this, visible);
        }
        catch
        {
            // The scan records nothing this tick; the next check recovers.
        }
    }

    // Sizes the tiles scroller to the strip height left over after the
    // border, brand bar, hairline, margins and header row.
    private void PulseDealStrip_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        try
        {
            if (TilesScroller is null || BrandBar is null || BrandBarHairline is null || RootStack is null
                || HeaderRow is null || OuterBorder is null) return;
            if (ActualHeight <= 0) return;

            // Sums every fixed row above the tiles: border top and bottom, brand bar, hairline,
            // RootStack margins and header row with its bottom margin.
            double reservedRows = (OuterBorder.BorderThickness.Top + OuterBorder.BorderThickness.Bottom)
                + BrandBar.ActualHeight
                + BrandBarHairline.ActualHeight
                + RootStack.Margin.Top + RootStack.Margin.Bottom
                + HeaderRow.ActualHeight + HeaderRow.Margin.Bottom;
            double desiredTilesHeight = ActualHeight - reservedRows;
            // Clamped so a strip shorter than its chrome gets zero height, not a negative value.
            if (desiredTilesHeight < 0) desiredTilesHeight = 0;
            // Half-pixel tolerance avoids re-setting Height on rounding noise, which would trigger
            // another layout pass.
            if (Math.Abs(desiredTilesHeight - TilesScroller.Height) >= 0.5)
                TilesScroller.Height = desiredTilesHeight;
        }
        catch { /* layout settle pass; ignore */ }
    }

    public void SetDealsAnimated(IReadOnlyList<PulseDealTile> items, bool expanded)
    {
        // IsExpanded is set before Items so OnItemsChanged runs with the new expanded state.
        IsExpanded = expanded;
        Items = items;
    }

    // ---- Dependency property ----------------------------------------------------
    public static readonly DependencyProperty IsExpandedProperty =
        DependencyProperty.Register(
            nameof(IsExpanded),
            typeof(bool),
            typeof(PulseDealStrip),
            new PropertyMetadata(false));

    public static readonly DependencyProperty SavedThisYearTextProperty =
        DependencyProperty.Register(
            nameof(SavedThisYearText),
            typeof(string),
            typeof(PulseDealStrip),
            new PropertyMetadata(string.Empty, OnSavedTextChanged));

    public static readonly DependencyProperty SeeAllLabelProperty =
        DependencyProperty.Register(
            nameof(SeeAllLabel),
            typeof(string),
            typeof(PulseDealStrip),
            new PropertyMetadata(string.Empty, OnSeeAllLabelChanged));

    public static readonly DependencyProperty TitleTextProperty =
        DependencyProperty.Register(
            nameof(TitleText),
            typeof(string),
            typeof(PulseDealStrip),
            new PropertyMetadata(string.Empty, OnTitleTextChanged));

    private static void OnTitleTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PulseDealStrip strip) return;
        var newTitle = e.NewValue as string ?? string.Empty;
        // An empty TitleText leaves the current heading in place.
        if (newTitle.Length > 0) strip.StripTitle.Text = newTitle;
    }

    private static void OnSavedTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PulseDealStrip strip) return;
        var newText = e.NewValue as string ?? string.Empty;
        strip.SavedLine.Text = newText;
        // An empty string hides the line.
        strip.SavedLine.Visibility = newText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void OnSeeAllLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PulseDealStrip strip) return;
        var newLabel = e.NewValue as string ?? string.Empty;
        strip.SeeAllBtn.Content = newLabel;
        // An empty label hides the See all button.
        strip.SeeAllBtn.Visibility = newLabel.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- Template button handlers -----------------------------------------------
    private void Tile_Click(object sender, RoutedEventArgs e)
    {
        // A tile with a null id still raises the event, with an empty string.
        if (sender is Button b && b.DataContext is PulseDealTile tile) DealActivated?.Invoke(this, tile.Id ?? string.Empty);
    }

    // Handled=true so the outer tile Button does not also fire.
    private void Buy_Click(object sender, RoutedEventArgs e)
    {
        // Set before raising so the click does not bubble to the enclosing tile Button.
        e.Handled = true;
        if (sender is Button b && b.DataContext is PulseDealTile tile) BuyRequested?.Invoke(this, tile);
    }

    private void SeeAll_Click(object sender, RoutedEventArgs e)
    {
        SeeAllRequested?.Invoke(this, EventArgs.Empty);
    }

    // The tile context-menu wishlist toggle.
    private void TileWishlist_Click(object sender, RoutedEventArgs e)
    {
        // A ContextMenu lives in its own visual tree, so the tile comes from the inherited
        // DataContext, not the tree.
        if (sender is System.Windows.Controls.MenuItem mi && mi.DataContext is PulseDealTile tile)
            WishlistToggleRequested?.Invoke(this, tile);
    }

    // ---- New-tag hover hook -----------------------------------------------------
    // The tile art forwards its MouseEnter here; PulseNewBadgeHover clears the
    // tile's New state.
    private void TileArt_MouseEnter(object sender, MouseEventArgs e) => PulseNewBadgeHover.ClearNewFor(sender);
}
