using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Controls.Pulse
{
    /// <summary>The board's wishlist card: one row per wishlist entry; a click opens that entry's game sheet.</summary>
    public partial class PulseWishlistCard : UserControl
    {
        public static readonly DependencyProperty EntriesProperty =
            DependencyProperty.Register(nameof(Entries), typeof(IReadOnlyList<PulseWishlistRow>), typeof(PulseWishlistCard),
                new PropertyMetadata(null, OnEntriesChanged));

        public PulseWishlistCard()
        {
            InitializeComponent();
            Visibility = Visibility.Collapsed;
        }

        /// <summary>Raised with the entry's id.</summary>
        public event EventHandler<string>? EntryActivated;

        public IReadOnlyList<PulseWishlistRow>? Entries
        {
            get => (IReadOnlyList<PulseWishlistRow>?)GetValue(EntriesProperty);
            set => SetValue(EntriesProperty, value);
        }

        /// <summary>The card hides while the wishlist is empty.</summary>
        private static void OnEntriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PulseWishlistCard card) return;
            var rows = e.NewValue as IReadOnlyList<PulseWishlistRow>;
            card.EntriesHost.ItemsSource = rows;
            card.Visibility = rows == null || rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Entry_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is PulseWishlistRow row && !string.IsNullOrWhiteSpace(row.Id))
                EntryActivated?.Invoke(this, row.Id);
        }
    }
}
