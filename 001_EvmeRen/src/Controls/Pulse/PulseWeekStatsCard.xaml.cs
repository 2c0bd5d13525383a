using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Controls.Pulse
{
    /// <summary>The digest's "last 7 days" card: one label and value per stat row.</summary>
    public partial class PulseWeekStatsCard : UserControl
    {
        public static readonly DependencyProperty ItemsProperty =
            DependencyProperty.Register(nameof(Items), typeof(IReadOnlyList<PulseWeekStatRow>), typeof(PulseWeekStatsCard),
                new PropertyMetadata(null, OnItemsChanged));

        public PulseWeekStatsCard()
        {
            InitializeComponent();
        }

        public IReadOnlyList<PulseWeekStatRow>? Items
        {
            get => (IReadOnlyList<PulseWeekStatRow>?)GetValue(ItemsProperty);
            set => SetValue(ItemsProperty, value);
        }

        /// <summary>The card hides while there are no rows.</summary>
        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PulseWeekStatsCard card) return;
            var rows = e.NewValue as IReadOnlyList<PulseWeekStatRow>;
            card.RowsHost.ItemsSource = rows;
            card.Visibility = rows == null || rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
