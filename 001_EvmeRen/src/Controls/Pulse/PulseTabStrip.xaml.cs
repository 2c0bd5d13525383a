using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Controls.Pulse;

/// <summary>
/// The Pulse browser's tab strip: shows the open tabs and raises select and close events.
/// </summary>
public partial class PulseTabStrip : UserControl
{
    public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(
        nameof(Items), typeof(IEnumerable), typeof(PulseTabStrip),
        new PropertyMetadata(null, OnItemsChanged));

    public PulseTabStrip()
    {
        InitializeComponent();
    }

    public IEnumerable Items
    {
        get => (IEnumerable)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public event EventHandler<PulseBrowserTab>? TabSelected;
    public event EventHandler<PulseBrowserTab>? TabClosed;

    private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // A value that is not an IEnumerable, or null, empties the strip.
        if (d is PulseTabStrip strip) strip.TabsHost.ItemsSource = e.NewValue as IEnumerable;
    }

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose DataContext is a PulseBrowserTab raise the event; anything else is
        // ignored.
        if (sender is Button button && button.DataContext is PulseBrowserTab tab)
            TabSelected?.Invoke(this, tab);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // The × sits inside the tab button — stop the click there from ALSO taking the select path.
        e.Handled = true;
        // Tabs with CanClose false hide the × through the template binding; this check also blocks
        // the event if the button is clicked anyway.
        if (sender is Button button && button.DataContext is PulseBrowserTab tab && tab.CanClose)
            TabClosed?.Invoke(this, tab);
    }
}
