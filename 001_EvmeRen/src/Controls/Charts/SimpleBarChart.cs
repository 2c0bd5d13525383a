using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using EvmeRen.Helpers.Charts;

namespace EvmeRen.Controls.Charts;

/// <summary>
/// Vertical bar chart of <see cref="ChartBar"/>s drawn with plain panels, no chart library: one
/// column per bar, its height in proportion to the largest value, the value above it and the
/// label below. Like <see cref="DonutChart"/>, the caller hands in ready-made bars.
/// </summary>
public class SimpleBarChart : UserControl
{
    private static readonly Brush BarFill = Frozen("#00C853");
    private static readonly Brush LabelText = Frozen("#B5B5B5");
    private static readonly Brush ValueText = Frozen("#FFFFFF");

    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(SimpleBarChart),
            new PropertyMetadata(null, (d, _) => ((SimpleBarChart)d).Rebuild()));

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public SimpleBarChart()
    {
        SizeChanged += (_, _) => Rebuild();
    }

    private static Brush Frozen(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    private void Rebuild()
    {
        var bars = ItemsSource?.OfType<ChartBar>().ToList() ?? new List<ChartBar>();
        var grid = new Grid();
        Content = grid;
        if (bars.Count == 0) return;

        // Room for the value above and the label below each bar.
        double plot = System.Math.Max(0, ActualHeight - 40);
        double max = bars.Max(b => b.Value);
        foreach (var bar in bars)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var column = new DockPanel { Margin = new Thickness(2, 0, 2, 0), LastChildFill = false };
            var label = new TextBlock
            {
                Text = bar.Label,
                Foreground = LabelText,
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            DockPanel.SetDock(label, Dock.Bottom);
            column.Children.Add(label);
            var rect = new Rectangle
            {
                Fill = BarFill,
                RadiusX = 2,
                RadiusY = 2,
                // A zero or negative maximum draws every bar flat.
                Height = max > 0 ? System.Math.Max(0, bar.Value) / max * plot : 0,
            };
            DockPanel.SetDock(rect, Dock.Bottom);
            column.Children.Add(rect);
            var value = new TextBlock
            {
                Text = bar.Value.ToString("0.#", CultureInfo.CurrentCulture),
                Foreground = ValueText,
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            DockPanel.SetDock(value, Dock.Bottom);
            column.Children.Add(value);
            Grid.SetColumn(column, grid.ColumnDefinitions.Count - 1);
            grid.Children.Add(column);
        }
    }
}
