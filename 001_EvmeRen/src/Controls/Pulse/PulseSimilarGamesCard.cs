using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Controls.Pulse
{
    /// <summary>
    /// A "Games like the ones you play" row on a Pulse game page. Each tile
    /// shows the recommendation's <see cref="PulseRecommendation.Reason"/>
    /// line, a Buy deep-link button and a Wishlist button.
    /// </summary>
    public partial class PulseSimilarGamesCard : UserControl
    {
        public static readonly DependencyProperty SeedGameNameProperty =
            DependencyProperty.Register(
                nameof(SeedGameName), typeof(string), typeof(PulseSimilarGamesCard),
                new PropertyMetadata(string.Empty, OnSeedGameNameChanged));

        public static readonly DependencyProperty ItemsProperty =
            DependencyProperty.Register(
                nameof(Items), typeof(IReadOnlyList<PulseRecommendation>), typeof(PulseSimilarGamesCard),
                new PropertyMetadata(null, OnItemsChanged));

        /// <summary>
        /// Hard screen cap regardless of what a caller passes.
        /// </summary>
        private const int MaxVisibleTiles = 6;

        // Keyed by a normalized title, so a row's wishlist flag survives a
        // refresh of the incoming list.
        private readonly Dictionary<string, WishlistAwareRow> _rowsByKey =
            new Dictionary<string, WishlistAwareRow>(StringComparer.Ordinal);
        /// <summary>
        /// Rows in display order: newest batch first, then kept wishlisted rows. Only the first
        /// MaxVisibleTiles of these are bound.
        /// </summary>
        private List<WishlistAwareRow> _currentRows = new List<WishlistAwareRow>();

        public PulseSimilarGamesCard()
        {
            InitializeComponent();

            // The heading is rebuilt when the UI language changes.
            Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, () => ApplyHeadingText(SeedGameName));

            // Hidden until ApplyItems gets at least one usable row, so an empty card takes no
            // space.
            Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// False when TilesHost is null or has no items, because the lifted comparison with null is
        /// false.
        /// </summary>
        public bool HasItems => TilesHost?.Items?.Count > 0;

        private static string Tr(string english) => Helpers.Localization.LocalizationManager.Tr(english);

        /// <summary>
        /// Normalized-title key, falling back to the title when the
        /// normalized one is blank.
        /// </summary>
        private static string KeyOf(PulseRecommendation r) =>
            !string.IsNullOrWhiteSpace(r.NormalizedTitle) ? r.NormalizedTitle : (r.Title ?? string.Empty);

        /// <summary>
        /// Any failure looking up or querying the wishlist service reads as not wishlisted, so a
        /// broken service never blocks building rows.
        /// </summary>
        private static bool IsAlreadyWishlisted(string? title)
        {
            try
            {
                var wl = App.Services?.GetService<Services.Data.WishlistService>();
                return wl?.Contains(title) == true;
            }
            catch { return false; }
        }

        public string SeedGameName { get => (string)GetValue(SeedGameNameProperty); set => SetValue(SeedGameNameProperty, value); }

        public IReadOnlyList<PulseRecommendation>? Items
        {
            get => (IReadOnlyList<PulseRecommendation>?)GetValue(ItemsProperty);
            set => SetValue(ItemsProperty, value);
        }

        public event EventHandler<PulseRecommendation>? GameActivated;
        public event EventHandler<PulseRecommendation>? WishlistRequested;

        private static void OnSeedGameNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PulseSimilarGamesCard card) return;
            card.ApplyHeadingText(e.NewValue as string ?? string.Empty);
        }

        /// <summary>
        /// A blank seed name falls back to the generic heading.
        /// </summary>
        private void ApplyHeadingText(string? name)
        {
            HeadingText.Text = string.IsNullOrWhiteSpace(name)
                ? Tr("Games like the ones you play")
                : string.Format(Tr("You play {0} - here are similar games"), name);
        }

        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PulseSimilarGamesCard card) return;
            card.ApplyItems(e.NewValue as IReadOnlyList<PulseRecommendation>);
        }

        private void ApplyItems(IReadOnlyList<PulseRecommendation>? incoming)
        {
            // Ordinal keys, so titles that differ only in case count as different rows.
            var nextKeys = new HashSet<string>(StringComparer.Ordinal);
            var newest = new List<WishlistAwareRow>();

            // (1) Newest batch first. A previous row for the same title
            //     hands its wishlist flag on to the new row.
            foreach (var rec in incoming ?? Array.Empty<PulseRecommendation>())
            {
                // Null entries, blank keys and repeat keys are skipped. With duplicates the first
                // one in the incoming order wins.
                if (rec == null) continue;
                var key = KeyOf(rec);
                if (key.Length == 0 || !nextKeys.Add(key)) continue;

                // A flag already set on the old row wins. Only an unflagged row asks the wishlist
                // service, so a click the host hasn't handled yet isn't lost.
                bool wishlisted = _rowsByKey.TryGetValue(key, out var prev) && prev.IsWishlisted;
                if (!wishlisted) wishlisted = IsAlreadyWishlisted(rec.Title);

                newest.Add(new WishlistAwareRow(rec, wishlisted));
            }

            // (2) Backfill from wishlisted rows. A row the user just clicked
            //     Wishlist on stays in the list even when the new batch
            //     doesn't carry it.
            foreach (var kv in _rowsByKey)
            {
                // Rows that aren't wishlisted simply drop out. Wishlisted ones go after the new
                // batch, so they fill tiles only once the new items run short of six.
                if (nextKeys.Contains(kv.Key)) continue;
                if (!kv.Value.IsWishlisted) continue;
                newest.Add(kv.Value);
                nextKeys.Add(kv.Key);
            }

            // The map is rebuilt rather than merged, so a dropped non-wishlisted row forgets its
            // state; a later batch that brings it back asks the service again.
            _rowsByKey.Clear();
            foreach (var row in newest) _rowsByKey[KeyOf(row.Source)] = row;

            _currentRows = newest;
            ApplyVisibleSlice();
            // A null or all-invalid batch with nothing wishlisted hides the whole card.
            Visibility = newest.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Shows at most <see cref="MaxVisibleTiles"/> tiles.
        /// </summary>
        private void ApplyVisibleSlice()
        {
            // A null source clears the tiles instead of binding an empty list. With 9 rows,
            // GetRange binds rows 0 through 5.
            IEnumerable? src = _currentRows.Count > 0 ? _currentRows : null;
            if (src != null && _currentRows.Count > MaxVisibleTiles)
                src = _currentRows.GetRange(0, MaxVisibleTiles);
            TilesHost.ItemsSource = src;
        }

        private void Tile_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from a GameActivated handler is swallowed here, so it never
                // reaches the button's click dispatch.
                if (sender is FrameworkElement fe && fe.DataContext is WishlistAwareRow row)
                    GameActivated?.Invoke(this, row.Source);
            }
            catch { /* swallow */ }
        }

        private void Buy_Click(object? sender, RoutedEventArgs e)
        {
            // Stop the bubble reaching the parent tile: without this the click
            // also fires Tile_Click and navigates to game detail.
            e.Handled = true;
            if (sender is not Button btn || btn.DataContext is not WishlistAwareRow row) return;
            if (string.IsNullOrWhiteSpace(row.Url)) return;
            Helpers.AppLinkRouter.Open(row.Url);
        }

        private void Wishlist_Click(object? sender, RoutedEventArgs e)
        {
            // Handled for the same reason as in Buy_Click: the click must not also open the tile.
            e.Handled = true;
            if (sender is not Button btn || btn.DataContext is not WishlistAwareRow row) return;

            // (1) Already on the wishlist: mark the row, no new request.
            if (IsAlreadyWishlisted(row.Source.Title))
            {
                // Setting the flag raises PropertyChanged, so the button switches to "Wishlisted"
                // without rebuilding the list.
                row.IsWishlisted = true;
                return;
            }

            // (2) Mark the row for every store.
            row.IsWishlisted = true;

            // (3) Let the host add it.
            WishlistRequested?.Invoke(this, row.Source);
        }

        /// <summary>
        /// Binding wrapper that adds a live wishlist flag to a
        /// <see cref="PulseRecommendation"/>.
        /// </summary>
        private sealed class WishlistAwareRow : INotifyPropertyChanged
        {
            private bool _isWishlisted;

            public WishlistAwareRow(PulseRecommendation source, bool isWishlisted)
            {
                Source = source;
                _isWishlisted = isWishlisted;
            }

            public PulseRecommendation Source { get; }

            public string Title => Source.Title;
            public string? Reason => Source.Reason;
            public string? ImagePath => Source.ImagePath;
            public int ArtIndex => Source.ArtIndex;
            public string? ArtTitle => Source.ArtTitle;
            public bool IsOwned => Source.IsOwned;
            public string? OwnedChipText => Source.OwnedChipText;
            public string? PriceText => Source.PriceText;
            public bool HasPrice => Source.HasPrice;
            /// <summary>
            /// Free means the price text equals the formatted zero amount, so this depends on
            /// PulseMoney.FromCents producing exactly the same string the source uses.
            /// </summary>
            public bool IsFree => Source.HasPrice && Source.PriceText == PulseMoney.FromCents(0);
            public string? Url => Source.Url;

            /// <summary>
            /// The Buy button is hidden for owned, free or unpriced games.
            /// </summary>
            public bool ShowPrice => HasPrice && !IsOwned && !IsFree;

            public bool IsWishlisted
            {
                get => _isWishlisted;
                set
                {
                    // Raises no event when the value is unchanged, so setting the flag again is
                    // harmless.
                    if (_isWishlisted == value) return;
                    _isWishlisted = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsWishlisted)));
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }
    }
}
