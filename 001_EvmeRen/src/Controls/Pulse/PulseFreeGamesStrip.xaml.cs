/*
 * A WPF user control that shows a strip of free-game tiles under a header with a heading, a notify
 * toggle, a refresh button, an unseen-count badge and a count line. Setting Items runs
 * ApplyFreeItems, which binds the list to TilesHost, swaps between the tiles and the empty line,
 * and marks each tile new or seen from PulseSeenItemStore. Scrolling, resizing and item changes
 * all go through one debounced timer. When it fires, the control reports which tiles are on screen
 * in both the outer ScrollViewer and the inner TilesScroller. Clicks, claims, wishlist toggles and
 * refreshes are raised as events for the host to handle.
 */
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
using EvmeRen.Services.Core;
using EvmeRen.Services.Pulse;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Controls.Pulse
{
    public partial class PulseFreeGamesStrip : UserControl
    {
        /// <summary>
        /// Nearest ScrollViewer up the visual tree, looked up on Loaded; RunVisibilityCheck does
        /// nothing while it is null.
        /// </summary>
        private ScrollViewer _ancestorScrollViewer;
        private static readonly TimeSpan VisibilityCheckDelay = TimeSpan.FromMilliseconds(200);
        /// <summary>
        /// Created on first use and reused, so repeated schedules only restart it rather than
        /// stacking timers.
        /// </summary>
        private DispatcherTimer _visibilityTimer;
        /// <summary>
        /// The list last applied from Items; EffectiveTileColumns and ShownItems read it rather
        /// than the dependency property.
        /// </summary>
        private IReadOnlyList<PulseFreeGameTile> _shownItems;

        private void TileArt_MouseEnter(object sender, MouseEventArgs e) => PulseNewBadgeHover.ClearNewFor(sender);

        public PulseFreeGamesStrip()
        {
            InitializeComponent();
            Loaded += PulseFreeGamesStrip_Loaded;
            // The scroller ceiling depends on both the strip's own height and the header's height,
            // so a change to either recomputes it.
            SizeChanged += (_, _) => UpdateTilesScrollerCeiling();
            HeaderRow.SizeChanged += (_, _) => UpdateTilesScrollerCeiling();
            // If reading the setting fails, the toggle keeps its XAML default.
            try { NotifyToggle.IsChecked = SettingsService.GetPulseNotifyFreeGames(); } catch { }
            ApplyHeadingText();
            LocalizationRefresh.OnLanguageChanged(this, ApplyHeadingText);
        }

        /// <summary>
        /// Gives TilesScroller whatever height remains after the border, root margins and header,
        /// so tiles scroll inside the strip. For example, height 300, border 1+1, margins 8+8 and
        /// header 40 plus margin 6 give overhead 64, so the scroller gets 236.
        /// </summary>
        private void UpdateTilesScrollerCeiling()
        {
            try
            {
                if (TilesScroller == null || RootStack == null || HeaderRow == null || OuterBorder == null) return;
                // Before the first layout ActualHeight is 0, and continuing would shrink the
                // scroller to nothing.
                if (ActualHeight <= 0) return;
                double overhead = OuterBorder.BorderThickness.Top + OuterBorder.BorderThickness.Bottom
                                 + RootStack.Margin.Top + RootStack.Margin.Bottom
                                 + HeaderRow.ActualHeight + HeaderRow.Margin.Bottom;
                double available = ActualHeight - overhead;
                if (available < 0) available = 0;
                // Changes under half a pixel are ignored, so rounding noise does not trigger
                // another layout pass.
                if (Math.Abs(available - TilesScroller.Height) < 0.5) return;
                TilesScroller.Height = available;
            }
            catch { }
        }

        private static string Tr(string english) => LocalizationManager.Tr(english);

        private void ApplyHeadingText()
        {
            try
            {
                // The translated English text is passed as the fallback. If the fetched value is
                // still the untranslated English heading, the translation is shown instead, so a
                // localized heading wins unless a different text is configured.
                string translated = Tr("FREE RIGHT NOW");
                string fetched = PulseConfig.GetText("pulse.free.heading", translated);
                HeadingRun.Text = string.Equals(fetched, "FREE RIGHT NOW", StringComparison.Ordinal)
                    ? translated
                    : fetched;
            }
            catch { }
        }

        public event EventHandler<bool> NotifyPreferenceChanged;

        private void Notify_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable; only an explicit true counts as on, and an indeterminate
            // state is off.
            bool on = NotifyToggle.IsChecked == true;
            // A failure to save does not stop listeners from hearing about the change.
            try { SettingsService.SetPulseNotifyFreeGames(on); } catch { }
            NotifyPreferenceChanged?.Invoke(this, on);
        }

        public static readonly DependencyProperty IsRefreshingProperty =
            DependencyProperty.Register(nameof(IsRefreshing), typeof(bool), typeof(PulseFreeGamesStrip),
                new PropertyMetadata(false, OnIsRefreshingChanged));

        public bool IsRefreshing
        {
            get => (bool)GetValue(IsRefreshingProperty);
            set => SetValue(IsRefreshingProperty, value);
        }

        private static void OnIsRefreshingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PulseFreeGamesStrip strip) return;
            // The refresh button spins for exactly as long as IsRefreshing is true.
            try { PulseStripRefreshSpin.SetIsSpinning(strip.RefreshButton, (bool)e.NewValue); }
            catch { }
        }

        public event EventHandler RefreshRequested;

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // While a refresh is running, clicks raise nothing, so the host never gets overlapping
            // requests from this button.
            if (IsRefreshing) return;
            RefreshRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The three bubble methods forward to RefreshBubble so the host can show, replace and then
        /// time out a status message.
        /// </summary>
        public void ShowRefreshBubble(string text) => RefreshBubble.Show(text);

        public void SwapRefreshBubble(string text) => RefreshBubble.Swap(text);

        public void HideRefreshBubbleAfter(TimeSpan hold) => RefreshBubble.HideAfter(hold);

        /// <summary>
        /// The requested column count, defaulting to 5; the layout uses EffectiveTileColumns
        /// instead.
        /// </summary>
        public static readonly DependencyProperty TileColumnsProperty =
            DependencyProperty.Register(nameof(TileColumns), typeof(int), typeof(PulseFreeGamesStrip),
                new PropertyMetadata(5, OnTileColumnsChanged));

        public int TileColumns
        {
            get => (int)GetValue(TileColumnsProperty);
            set => SetValue(TileColumnsProperty, value);
        }

        private static void OnTileColumnsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PulseFreeGamesStrip strip) return;
            strip.RecomputeEffectiveTileColumns();
        }

        public static readonly DependencyProperty EffectiveTileColumnsProperty =
            DependencyProperty.Register(nameof(EffectiveTileColumns), typeof(int), typeof(PulseFreeGamesStrip),
                new PropertyMetadata(1));

        public int EffectiveTileColumns
        {
            get => (int)GetValue(EffectiveTileColumnsProperty);
            private set => SetValue(EffectiveTileColumnsProperty, value);
        }

        /// <summary>
        /// Clamps the columns to the range from 1 to the number of tiles. For example, 5 requested
        /// with 3 tiles gives 3, with no tiles gives 1, and 0 or a negative request is treated as
        /// 1.
        /// </summary>
        private void RecomputeEffectiveTileColumns()
        {
            int desired = TileColumns > 0 ? TileColumns : 1;
            int shown = _shownItems?.Count ?? 0;
            EffectiveTileColumns = Math.Max(1, Math.Min(desired, shown));
        }

        public static readonly DependencyProperty ItemsProperty =
            DependencyProperty.Register(nameof(Items), typeof(IReadOnlyList<PulseFreeGameTile>), typeof(PulseFreeGamesStrip),
                new PropertyMetadata(null, OnItemsChanged));

        public IReadOnlyList<PulseFreeGameTile> Items
        {
            get => (IReadOnlyList<PulseFreeGameTile>)GetValue(ItemsProperty);
            set => SetValue(ItemsProperty, value);
        }

        /// <summary>
        /// Never null: before any items are set, or when Items is null, this is an empty array.
        /// </summary>
        public IReadOnlyList<PulseFreeGameTile> ShownItems => _shownItems ?? Array.Empty<PulseFreeGameTile>();

        public static readonly DependencyProperty CountLineTextProperty =
            DependencyProperty.Register(nameof(CountLineText), typeof(string), typeof(PulseFreeGamesStrip),
                new PropertyMetadata(string.Empty, OnCountLineChanged));

        public string CountLineText
        {
            get => (string)GetValue(CountLineTextProperty);
            set => SetValue(CountLineTextProperty, value);
        }

        public static readonly DependencyProperty UnseenCountProperty =
            DependencyProperty.Register(nameof(UnseenCount), typeof(int), typeof(PulseFreeGamesStrip),
                new PropertyMetadata(0, OnUnseenCountChanged));

        public int UnseenCount
        {
            get => (int)GetValue(UnseenCountProperty);
            set => SetValue(UnseenCountProperty, value);
        }

        private static void OnUnseenCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PulseFreeGamesStrip strip) strip.ApplyUnseenBadge();
        }

        private void ApplyUnseenBadge()
        {
            try
            {
                if (UnseenBadge == null || UnseenBadgeText == null) return;
                int n = UnseenCount;
                if (n <= 0)
                {
                    UnseenBadge.Visibility = Visibility.Collapsed;
                    return;
                }
                // Counts above 9 show as "9+", for example 12 becomes "9+"; counts of zero or less
                // hide the badge.
                UnseenBadgeText.Text = n > 9 ? "9+" : n.ToString(System.Globalization.CultureInfo.CurrentCulture);
                UnseenBadge.Visibility = Visibility.Visible;
            }
            catch { }
        }

        public event EventHandler<string> ClaimRequested;

        public event EventHandler<PulseFreeGameTile> WishlistToggleRequested;

        public event EventHandler<PulseFreeGameTile> GameActivated;

        /// <summary>
        /// Raised only with a non-empty list of the tiles found on screen by the last visibility
        /// check.
        /// </summary>
        public event EventHandler<IReadOnlyList<PulseFreeGameTile>> VisibleFreeGamesChanged;

        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PulseFreeGamesStrip strip) return;
            strip.ApplyFreeItems();
        }

        /// <summary>
        /// _shownItems is set before the column recompute so that it sees the new count.
        /// </summary>
        private void ApplyFreeItems()
        {
            IReadOnlyList<PulseFreeGameTile> shown = Items;
            _shownItems = shown;
            RecomputeEffectiveTileColumns();

            TilesHost.ItemsSource = shown;
            bool has = shown != null && shown.Count > 0;
            TilesHost.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            EmptyLine.Visibility = has ? Visibility.Collapsed : Visibility.Visible;

            // Seen flags are applied right away, and again once the dispatcher reaches Loaded
            // priority. The deferred pass reads TilesHost.ItemsSource at that point, so it works
            // on whatever list is bound then.
            ApplySeenStateFromStore(shown);
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                ApplySeenStateFromStore(TilesHost.ItemsSource as IEnumerable<PulseFreeGameTile>);
            }));

            ScheduleVisibilityCheck();
        }

        private void ApplySeenStateFromStore(IEnumerable<PulseFreeGameTile> tiles)
        {
            if (tiles == null) return;
            foreach (PulseFreeGameTile tile in tiles)
            {
                if (tile == null) continue;
                string key = PulseSeenItemStore.MakeKey(tile.Title, tile.StoreDisplay);
                // Tiles whose title and store give an empty key keep their current IsNew value.
                if (key.Length == 0) { continue; }
                bool seen = PulseSeenItemStore.Instance.IsSeen("freegame", key);
                // A tile counts as new unless the store already records its key under the
                // "freegame" category.
                tile.IsNew = !seen;
            }
        }

        private void PulseFreeGamesStrip_Loaded(object sender, RoutedEventArgs e)
        {
            // The ancestor lookup and the extra scroll and size subscriptions happen only while no
            // ancestor ScrollViewer has been found yet.
            if (_ancestorScrollViewer == null)
            {
                DependencyObject parent = VisualTreeHelper.GetParent(this);
                while (parent != null && parent is not ScrollViewer)
                    parent = VisualTreeHelper.GetParent(parent);
                _ancestorScrollViewer = parent as ScrollViewer;
                if (_ancestorScrollViewer != null)
                    _ancestorScrollViewer.ScrollChanged += (s, args) => ScheduleVisibilityCheck();
                if (TilesScroller != null)
                    TilesScroller.ScrollChanged += (s, args) => ScheduleVisibilityCheck();
                SizeChanged += (s, args) => ScheduleVisibilityCheck();
            }
            // A check is scheduled on every Loaded, so tiles are reported again when the control
            // is shown again.
            ScheduleVisibilityCheck();
        }

        public void RequestVisibilityRescan() => ScheduleVisibilityCheck();

        /// <summary>
        /// Lets the host re-read seen flags, for example after it has marked tiles as seen, without
        /// rebinding the list.
        /// </summary>
        public void RefreshSeenState() => ApplySeenStateFromStore(TilesHost.ItemsSource as IEnumerable<PulseFreeGameTile>);

        /// <summary>
        /// Debounce: each call restarts the 200 ms interval, so a burst of scroll events leads to a
        /// single check 200 ms after the last one.
        /// </summary>
        private void ScheduleVisibilityCheck()
        {
            if (_visibilityTimer == null)
            {
                _visibilityTimer = new DispatcherTimer { Interval = VisibilityCheckDelay };
                _visibilityTimer.Tick += (s, e) =>
                {
                    // The timer is stopped before the check runs, so each schedule produces at
                    // most one check.
                    _visibilityTimer.Stop();
                    RunVisibilityCheck();
                };
            }
            _visibilityTimer.Stop();
            _visibilityTimer.Start();
        }

        private void RunVisibilityCheck()
        {
            try
            {
                var sv = _ancestorScrollViewer;
                if (sv == null || TilesHost == null) return;
                // When ViewportHeight is not yet known, the ScrollViewer's rendered height is used
                // as the viewport.
                double viewportH = sv.ViewportHeight > 0 ? sv.ViewportHeight : sv.ActualHeight;
                double viewportW = sv.ActualWidth;
                if (viewportW <= 0 || viewportH <= 0) return;
                // The viewport as a rectangle at the ScrollViewer's origin; tile bounds are moved
                // into the same space before they are compared.
                var ancestorBounds = new Rect(0, 0, viewportW, viewportH);

                // The inner clip is tested only after TilesScroller has a real size; otherwise
                // only the outer viewport counts.
                bool hasInnerClip = TilesScroller != null
                                    && TilesScroller.ActualWidth > 0
                                    && TilesScroller.ActualHeight > 0;
                Rect innerBounds = hasInnerClip
                    ? new Rect(0, 0, TilesScroller.ActualWidth, TilesScroller.ActualHeight)
                    : default;

                List<PulseFreeGameTile> visible = null;
                foreach (object item in TilesHost.Items)
                {
                    if (item is not PulseFreeGameTile tile) continue;
                    // Tiles without a generated container yet, or with zero size, cannot be
                    // measured and are skipped.
                    if (TilesHost.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement fe) continue;
                    if (fe.ActualWidth <= 0 || fe.ActualHeight <= 0) continue;

                    Rect tileBoundsInScroller;
                    try
                    {
                        var tr = fe.TransformToAncestor(sv);
                        tileBoundsInScroller = tr.TransformBounds(new Rect(0, 0, fe.ActualWidth, fe.ActualHeight));
                    }
                    catch (System.InvalidOperationException) { continue; }

                    if (!tileBoundsInScroller.IntersectsWith(ancestorBounds)) continue;

                    if (hasInnerClip)
                    {
                        Rect tileBoundsInInner;
                        try
                        {
                            var tr = fe.TransformToAncestor(TilesScroller);
                            tileBoundsInInner = tr.TransformBounds(new Rect(0, 0, fe.ActualWidth, fe.ActualHeight));
                        }
                        catch (System.InvalidOperationException) { continue; }

                        // A tile inside the outer viewport can still be scrolled out of sight in
                        // the inner scroller, so it must pass both tests.
                        if (!tileBoundsInInner.IntersectsWith(innerBounds)) continue;
                    }

                    // The list is created only when a visible tile is found, so listeners never
                    // receive an empty list.
                    visible ??= new List<PulseFreeGameTile>();
                    visible.Add(tile);
                }

                if (visible != null && visible.Count > 0)
                    VisibleFreeGamesChanged?.Invoke(this, visible);
            }
            catch { }
        }

        private static void OnCountLineChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PulseFreeGamesStrip strip) return;
            // A null value becomes empty text, which hides the count line.
            string text = e.NewValue as string ?? string.Empty;
            strip.CountLine.Text = text;
            strip.CountLine.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Tile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The tile comes from the DataContext of the clicked element, which is the bound
                // PulseFreeGameTile.
                if (sender is FrameworkElement fe && fe.DataContext is PulseFreeGameTile tile)
                    GameActivated?.Invoke(this, tile);
            }
            catch { }
        }

        private void Claim_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.DataContext is PulseFreeGameTile tile)
                ClaimRequested?.Invoke(this, tile.Id ?? string.Empty);
        }

        private void TileWishlist_Click(object sender, RoutedEventArgs e)
        {
            // The wishlist action comes from a MenuItem whose DataContext is the tile; other
            // senders are ignored.
            if (sender is MenuItem mi && mi.DataContext is PulseFreeGameTile tile)
                WishlistToggleRequested?.Invoke(this, tile);
        }
    }
}
