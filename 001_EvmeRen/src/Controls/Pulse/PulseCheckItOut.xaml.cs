/*
 * Shows recommendations as a strip of up to six tiles and remembers which ones the user has
 * wishlisted across list updates. Setting Items calls ApplyItems. ApplyItems wraps each
 * recommendation in a WishlistAwareRow, drops duplicates by key, and copies over the wishlist flag
 * from the previous rows or from WishlistService. It also keeps earlier wishlisted rows that the
 * new list no longer contains, then rebuilds _rowsByKey from the merged result. The whole control
 * stays collapsed unless it has at least one merged row and a non-blank heading. Button handlers
 * mark their click handled so the tile underneath does not also activate, then raise an event for
 * the owner.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Data;

namespace EvmeRen.Controls.Pulse
{
    /// <summary>
    /// "Check it out" spotlight row. Merges incoming recommendations with rows the user
    /// wishlisted earlier, dismisses on X, and quick-wishlists from the tile shortcut.
    /// </summary>
    public partial class PulseCheckItOut : UserControl
    {
        /// <summary>
        /// Forwards the recommendation's display fields and adds a wishlist flag that raises
        /// PropertyChanged, so a tile's wishlist button can change state without rebuilding the
        /// list.
        /// </summary>
        private sealed class WishlistAwareRow : INotifyPropertyChanged
        {
            private bool _isWishlisted;

            public event PropertyChangedEventHandler? PropertyChanged;

            public PulseRecommendation Source { get; }

            public WishlistAwareRow(PulseRecommendation source, bool isWishlisted)
            {
                Source = source;
                _isWishlisted = isWishlisted;
            }

            public string Title => Source.Title;
            public string ImagePath => Source.ImagePath;
            public string? ArtTitle => Source.ArtTitle;
            public int ArtIndex => Source.ArtIndex;
            public string Reason => Source.Reason;
            public string PriceText => Source.PriceText;
            public bool HasPrice => Source.HasPrice;
            /// <summary>
            /// A row counts as free when it has a price and its price text equals exactly the text
            /// PulseMoney.FromCents(0) produces.
            /// </summary>
            public bool IsFree => Source.HasPrice && Source.PriceText == PulseMoney.FromCents(0);
            public string Url => Source.Url;
            public string StoreDisplay => Source.StoreDisplay;
            public bool IsOwned => Source.IsOwned;
            public string? OwnedChipText => Source.OwnedChipText;
            /// <summary>
            /// For example, an owned row with a price, or a free one, hides its price.
            /// </summary>
            public bool ShowPrice => HasPrice && !IsOwned && !IsFree;

            public bool IsWishlisted
            {
                get => _isWishlisted;
                set
                {
                    // Returns early on an unchanged value so bindings are not notified for
                    // nothing.
                    if (_isWishlisted == value) return;
                    _isWishlisted = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsWishlisted)));
                }
            }
        }

        public PulseCheckItOut()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only this many rows reach TilesHost; any extra rows stay in _currentRows.
        /// </summary>
        private const int MaxVisibleTiles = 6;

        /// <summary>
        /// Maps each key to its row from the last merge, using ordinal, case-sensitive comparison;
        /// ApplyItems reads it to carry wishlist state forward.
        /// </summary>
        private readonly Dictionary<string, WishlistAwareRow> _rowsByKey =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Counts the full merged list, not the visible slice; UpdateVisibility relies on it.
        /// </summary>
        private int _mergedRowCount;
        private List<WishlistAwareRow> _currentRows = new();

        /// <summary>
        /// Uses NormalizedTitle when it is non-blank, otherwise Title, and an empty string if Title
        /// is null; ApplyItems skips empty keys.
        /// </summary>
        private static string KeyOf(PulseRecommendation r) =>
            !string.IsNullOrWhiteSpace(r.NormalizedTitle) ? r.NormalizedTitle : r.Title ?? string.Empty;

        /// <summary>
        /// A missing service container, a missing service, or any exception all give false, so a
        /// failed lookup only shows the row as not wishlisted.
        /// </summary>
        private static bool IsAlreadyWishlisted(string title)
        {
            try
            {
                var wishlist = App.Services?.GetService<WishlistService>();
                return wishlist?.Contains(title) == true;
            }
            catch
            {
                return false;
            }
        }

        #region Dependency properties

        /// <summary>
        /// The callback runs only when the value changes, so the owner must assign a new list to
        /// refresh the tiles.
        /// </summary>
        public static readonly DependencyProperty ItemsProperty =
            DependencyProperty.Register(nameof(Items), typeof(IReadOnlyList<PulseRecommendation>),
                typeof(PulseCheckItOut), new PropertyMetadata(null, OnItemsChanged));

        /// <summary>Recommendations to spotlight.</summary>
        public IReadOnlyList<PulseRecommendation>? Items
        {
            get => (IReadOnlyList<PulseRecommendation>?)GetValue(ItemsProperty);
            set => SetValue(ItemsProperty, value);
        }

        /// <summary>
        /// The default is empty, so the control stays collapsed until a non-blank heading is set.
        /// </summary>
        public static readonly DependencyProperty HeadingTextProperty =
            DependencyProperty.Register(nameof(HeadingText), typeof(string), typeof(PulseCheckItOut),
                new PropertyMetadata(string.Empty, OnHeadingChanged));

        public string HeadingText
        {
            get => (string)GetValue(HeadingTextProperty);
            set => SetValue(HeadingTextProperty, value);
        }

        #endregion

        #region Events

        /// <summary>Raised when a game tile is activated.</summary>
        public event EventHandler<PulseRecommendation>? GameActivated;

        /// <summary>Raised when the user clicks Wishlist on a feed tile (quick save).</summary>
        public event EventHandler<PulseRecommendation>? WishlistRequested;

        /// <summary>Raised when the user clicks the X on a tile.</summary>
        public event EventHandler<PulseRecommendation>? DismissRequested;

        #endregion

        #region Property changed

        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PulseCheckItOut card) return;
            card.ApplyItems(e.NewValue as IReadOnlyList<PulseRecommendation>);
        }

        /// <summary>
        /// Applies the incoming recommendations first, then keeps rows the user wishlisted
        /// earlier that the new set no longer contains.
        /// </summary>
        private void ApplyItems(IReadOnlyList<PulseRecommendation>? incoming)
        {
            var merged = new List<WishlistAwareRow>();
            var seenKeys = new HashSet<string>(StringComparer.Ordinal);

            // A null list is treated as empty, which leaves only the carried-over wishlisted rows.
            foreach (var source in incoming ?? System.Array.Empty<PulseRecommendation>())
            {
                if (source == null) continue;
                var key = KeyOf(source);
                // The first recommendation with a given key wins; later duplicates and items with
                // empty keys are dropped.
                if (key.Length == 0 || !seenKeys.Add(key)) continue;

                // Always builds a new wrapper around the new source, but keeps the flag if the
                // earlier row with that key was wishlisted or the service already lists the title.
                var isWishlisted = (_rowsByKey.TryGetValue(key, out var existing) && existing.IsWishlisted)
                    || IsAlreadyWishlisted(source.Title);
                merged.Add(new WishlistAwareRow(source, isWishlisted));
            }

            // Earlier wishlisted rows that the new list lacks are added after the incoming ones.
            // They can therefore land beyond the six-tile cap.
            foreach (var kv in _rowsByKey)
            {
                if (seenKeys.Contains(kv.Key)) continue;
                if (!kv.Value.IsWishlisted) continue;
                merged.Add(kv.Value);
                seenKeys.Add(kv.Key);
            }

            // Rebuilding the map forgets rows that are neither in the new list nor wishlisted;
            // keys are unique because seenKeys filtered them.
            _rowsByKey.Clear();
            foreach (var row in merged)
                _rowsByKey[KeyOf(row.Source)] = row;

            _currentRows = merged;
            _mergedRowCount = merged.Count;

            ApplyVisibleSlice();
            UpdateVisibility();
        }

        /// <summary>Shows at most <see cref="MaxVisibleTiles"/>; full list stays in <see cref="_currentRows"/>.</summary>
        private void ApplyVisibleSlice()
        {
            // With 9 rows, GetRange(0, 6) shows rows 0 to 5; with 4 rows, the list itself is
            // bound; with none, the source is cleared.
            TilesHost.ItemsSource = _currentRows.Count == 0
                ? null
                : _currentRows.Count > MaxVisibleTiles
                    ? _currentRows.GetRange(0, MaxVisibleTiles)
                    : _currentRows;
        }

        private static void OnHeadingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PulseCheckItOut card) return;
            // Visibility is recomputed here because it depends on the heading as well as the rows.
            card.Heading.Text = e.NewValue as string ?? string.Empty;
            card.UpdateVisibility();
        }

        private void UpdateVisibility()
        {
            // Both conditions must hold for the root to show.
            var hasTiles = _mergedRowCount > 0;
            var hasHeading = !string.IsNullOrWhiteSpace(HeadingText);
            Root.Visibility = hasTiles && hasHeading ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion

        /// <summary>Wishlist from the tile hover shortcut — flips { Wishlist ⇄ ✓ Wishlisted }.</summary>
        private void Wishlist_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true; // keep it from also activating the tile
            // Only a Button whose DataContext is a row is handled; any other sender is ignored.
            if (sender is not Button { DataContext: WishlistAwareRow row }) return;

            // Already saved elsewhere — just mark it instead of saving it twice.
            if (IsAlreadyWishlisted(row.Source.Title))
            {
                // Marks the row without raising WishlistRequested, so the title is not requested a
                // second time.
                row.IsWishlisted = true;
                return;
            }

            row.IsWishlisted = true; // flip {Wishlist ⇄ ✓ Wishlisted} immediately, no wait
            // Saving is left to subscribers; the row stays marked even if no one handles the
            // event.
            WishlistRequested?.Invoke(this, row.Source);
        }

        /// <summary>Opens the game's page to purchase.</summary>
        private void Buy_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true; // keep it from also activating the tile
            if (sender is not Button { DataContext: WishlistAwareRow row }) return;
            // A blank URL makes the button do nothing.
            if (string.IsNullOrWhiteSpace(row.Url)) return;
            AppLinkRouter.Open(row.Url);
        }

        /// <summary>A tile raises its own event; the panel just forwards it outward.</summary>
        private void Tile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception thrown by a GameActivated handler is swallowed by the catch below.
                if (sender is FrameworkElement { DataContext: WishlistAwareRow row })
                    GameActivated?.Invoke(this, row.Source);
            }
            catch
            {
                // Never crash on activation
            }
        }

        /// <summary>Forgets the tile's row, then raises <see cref="DismissRequested"/>.</summary>
        private void Dismiss_Click(object sender, RoutedEventArgs e)
        {
            // Keep this off the tile click.
            e.Handled = true;
            if (sender is not Button { DataContext: WishlistAwareRow row }) return;

            // Dropping the key stops the next ApplyItems from carrying this row over as a
            // wishlisted leftover; it can still come back if the next incoming list contains it.
            _rowsByKey.Remove(KeyOf(row.Source));
            DismissRequested?.Invoke(this, row.Source);
        }
    }
}
