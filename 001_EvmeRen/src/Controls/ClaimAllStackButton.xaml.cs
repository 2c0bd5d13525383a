/*
 * A user control that holds a Count value for display and raises a parameterless Clicked event
 * when its root element is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace EvmeRen.Controls;

public partial class ClaimAllStackButton : UserControl
{
    public static readonly DependencyProperty CountProperty =
        DependencyProperty.Register(nameof(Count), typeof(int), typeof(ClaimAllStackButton),
            new PropertyMetadata(0));

    public int Count
    {
        get => (int)GetValue(CountProperty);
        set => SetValue(CountProperty, value);
    }

    public event Action? Clicked;

    public ClaimAllStackButton()
    {
        InitializeComponent();
    }

    public void SetCount(int count)
    {
        Count = count;
    }

    private void Root_Click(object sender, RoutedEventArgs e)
    {
        // Exceptions thrown by Clicked subscribers are swallowed here, so they never propagate
        // back into WPF's event routing.
        try { Clicked?.Invoke(); } catch { }
    }
}
