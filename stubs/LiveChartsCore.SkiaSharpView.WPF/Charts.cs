// Stand-in for the WPF chart controls of LiveChartsCore.SkiaSharpView.WPF, which no registry here
// serves. The chart renderer is not rebuilt: these are plain WPF controls that hold the settings
// the project's pages give them and draw nothing.
using System.Windows.Controls;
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
}

public class CartesianChart : ChartControl { }

public class PieChart : ChartControl { }
