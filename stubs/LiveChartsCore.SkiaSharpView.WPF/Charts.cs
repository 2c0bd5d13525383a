// Stand-in for the WPF chart controls of LiveChartsCore.SkiaSharpView.WPF, which no registry here
// serves. The chart renderer is not rebuilt: these are plain WPF controls that hold the settings
// the project's pages give them and draw nothing.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Painting;

namespace LiveChartsCore.SkiaSharpView.WPF;

/// <summary>The look settings the project's pages give every chart.</summary>
public abstract class ChartControl : Control
{
    public Paint? TooltipBackgroundPaint { get; set; }
    public Paint? TooltipTextPaint { get; set; }
    public Paint? LegendTextPaint { get; set; }
    public Paint? LegendBackgroundPaint { get; set; }
    public TimeSpan AnimationsSpeed { get; set; }
    public Func<float, float>? EasingFunction { get; set; }

    // Bindable as in the package; the stand-in holds them and draws nothing.
    public static readonly DependencyProperty SeriesProperty =
        DependencyProperty.Register(nameof(Series), typeof(IEnumerable<ISeries>), typeof(ChartControl));
    public IEnumerable<ISeries>? Series { get => (IEnumerable<ISeries>?)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }

    public static readonly DependencyProperty DataPointerDownCommandProperty =
        DependencyProperty.Register(nameof(DataPointerDownCommand), typeof(ICommand), typeof(ChartControl));
    public ICommand? DataPointerDownCommand { get => (ICommand?)GetValue(DataPointerDownCommandProperty); set => SetValue(DataPointerDownCommandProperty, value); }
}

public class CartesianChart : ChartControl
{
    public static readonly DependencyProperty XAxesProperty =
        DependencyProperty.Register(nameof(XAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart));
    public IEnumerable<ICartesianAxis>? XAxes { get => (IEnumerable<ICartesianAxis>?)GetValue(XAxesProperty); set => SetValue(XAxesProperty, value); }

    public static readonly DependencyProperty YAxesProperty =
        DependencyProperty.Register(nameof(YAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart));
    public IEnumerable<ICartesianAxis>? YAxes { get => (IEnumerable<ICartesianAxis>?)GetValue(YAxesProperty); set => SetValue(YAxesProperty, value); }
}

public class PieChart : ChartControl { }
