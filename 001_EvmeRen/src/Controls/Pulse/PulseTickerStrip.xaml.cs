using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Controls.Pulse
{
    /// <summary>The headline ticker above the Pulse front page; a click opens the item's story.</summary>
    public partial class PulseTickerStrip : UserControl
    {
        public static readonly DependencyProperty ItemsProperty =
            DependencyProperty.Register(nameof(Items), typeof(IReadOnlyList<PulseTickerItem>), typeof(PulseTickerStrip),
                new PropertyMetadata(null, OnItemsChanged));

        public PulseTickerStrip()
        {
            InitializeComponent();
        }

        public event EventHandler<PulseTickerItem>? ItemActivated;

        public IReadOnlyList<PulseTickerItem>? Items
        {
            get => (IReadOnlyList<PulseTickerItem>?)GetValue(ItemsProperty);
            set => SetValue(ItemsProperty, value);
        }

        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PulseTickerStrip strip)
                strip.ItemsHost.ItemsSource = e.NewValue as IReadOnlyList<PulseTickerItem>;
        }

        private void Item_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is PulseTickerItem item)
                ItemActivated?.Invoke(this, item);
        }
    }
}
