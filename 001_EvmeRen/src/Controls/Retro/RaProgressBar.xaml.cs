/*
 * Shows an "earned/total" count and a fill bar whose width is the earned share of its parent
 * Border's width. A change to either dependency property runs UpdateDisplay through the shared
 * callback.
 */
namespace EvmeRen.Controls.Retro;

using System.Windows;
using System.Windows.Controls;
using EvmeRen.Services.Retro;

public partial class RaProgressBar : UserControl
{
    public static readonly DependencyProperty EarnedProperty =
        DependencyProperty.Register(nameof(Earned), typeof(int), typeof(RaProgressBar),
            new PropertyMetadata(0, OnProgressChanged));

    public static readonly DependencyProperty TotalProperty =
        DependencyProperty.Register(nameof(Total), typeof(int), typeof(RaProgressBar),
            new PropertyMetadata(0, OnProgressChanged));

    public int Earned
    {
        get => (int)GetValue(EarnedProperty);
        set => SetValue(EarnedProperty, value);
    }

    public int Total
    {
        get => (int)GetValue(TotalProperty);
        set => SetValue(TotalProperty, value);
    }

    public RaProgressBar()
    {
        InitializeComponent();
    }

    private static void OnProgressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is RaProgressBar bar)
            bar.UpdateDisplay();
    }

    private void UpdateDisplay()
    {
        // A Total of zero or less blanks both the text and the bar, which also avoids dividing by
        // zero.
        if (Total <= 0)
        {
            CountText.Text = string.Empty;
            FillBar.Width = 0;
            return;
        }

        CountText.Text = $"{Earned}/{Total}";

        // The width is read later, at Loaded priority, after layout has run. If the container
        // still has no width, the bar keeps its previous width.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var container = FillBar.Parent as Border;
            if (container == null) return;
            var totalWidth = container.ActualWidth;
            if (totalWidth <= 0) return;
            // The share is capped at 1, so Earned above Total fills the bar exactly. For example,
            // 12 of 48 in a 200 px container gives 50 px.
            var pct = Math.Min(1.0, (double)Earned / Total);
            FillBar.Width = totalWidth * pct;
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }
}
