/*
 * Binds trending genre rows from Items into RowsHost, swapping to a one-line empty message when
 * the list is null or holds fewer than two rows, and forwards a clicked row's genre name through
 * GenreActivated.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Controls.Pulse
{
    /// <summary>
    /// Home card listing trending genres; shows a one-line empty message when fewer than
    /// two rows are available.
    ///
    /// Each row is a clickable pill that raises <see cref="GenreActivated"/>.
    /// </summary>
    public partial class PulseTrendingGenresCard : UserControl
    {
        public const int RisingThresholdPercent = 10;

        public static readonly DependencyProperty ShowChromeProperty =
            DependencyProperty.Register(nameof(ShowChrome), typeof(bool), typeof(PulseTrendingGenresCard),
                new PropertyMetadata(true));

        public static readonly DependencyProperty ItemsProperty =
            DependencyProperty.Register(nameof(Items), typeof(IReadOnlyList<PulseGenreTrendRow>), typeof(PulseTrendingGenresCard),
                new PropertyMetadata(null, OnItemsChanged));

        public PulseTrendingGenresCard()
        {
            InitializeComponent();
        }

        public bool ShowChrome
        {
            get => (bool)GetValue(ShowChromeProperty);
            set => SetValue(ShowChromeProperty, value);
        }

        public IReadOnlyList<PulseGenreTrendRow> Items
        {
            get => (IReadOnlyList<PulseGenreTrendRow>)GetValue(ItemsProperty);
            set => SetValue(ItemsProperty, value);
        }

        /// <summary>Raised with the genre name when a row pill is clicked.</summary>
        public event EventHandler<string>? GenreActivated;

        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PulseTrendingGenresCard card) return;
            var items = e.NewValue as IReadOnlyList<PulseGenreTrendRow>;
            card.RowsHost.ItemsSource = items;
            // Rows stay bound to RowsHost even when hidden; for example a list of exactly one row
            // counts as empty, so RowsHost collapses and EmptyLine shows, while null also clears
            // the ItemsSource.
            bool empty = items == null || items.Count < 2;
            card.RowsHost.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            card.EmptyLine.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Row_Click(object sender, RoutedEventArgs e)
        {
            // Only a Button whose DataContext is a genre row reacts; other senders are ignored,
            // and a row with a null Genre raises the event with an empty string.
            if (sender is Button { DataContext: PulseGenreTrendRow row })
                GenreActivated?.Invoke(this, row.Genre ?? string.Empty);
        }
    }
}
