using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvmeRen.Controls;

/// <summary>
/// Inline sparkline. Renders a Polyline within a Canvas, normalized so the
/// bottom of the visual corresponds to min(values) and the top to
/// max(values). Reads its points from the <see cref="Values"/>
/// dependency property.
/// </summary>
public partial class MiniSparkline : UserControl
{
    public static readonly DependencyProperty ValuesProperty =
        DependencyProperty.Register(
            nameof(Values),
            typeof(IEnumerable<int>),
            typeof(MiniSparkline),
            new PropertyMetadata(null, OnValuesChanged));

    /// <summary>
    /// Half of the polyline stroke width. The Canvas draws the stroke
    /// centered on the geometry, so without an inset of this many DIPs the
    /// outer half of the stroke leaks 1 px past the Canvas top and bottom
    /// — clipping the min/max peaks at high DPI.
    /// </summary>
    private const double StrokeHalf = 1.0;

    /// <summary>
    /// Live reference to the INotifyCollectionChanged source so the
    /// polyline can re-draw when the caller mutates the list in-place.
    /// Cleared on reassignment of <see cref="Values"/> and on Unloaded.
    /// </summary>
    private INotifyCollectionChanged? _observed;

    public IEnumerable<int> Values
    {
        get => (IEnumerable<int>)GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public MiniSparkline()
    {
        InitializeComponent();
        // Loaded re-attaches after an unload and redraw once the canvas has a real size.
        Loaded += OnLoadedHandler;
        Unloaded += OnUnloadedHandler;
        SizeChanged += OnSizeChangedHandler;
    }

    private void OnLoadedHandler(object sender, RoutedEventArgs e)
    {
        EnsureAttached();
        Redraw();
    }

    /// <summary>
    /// Dropping the subscription on unload stops a longer-lived collection from holding this
    /// control alive; Loaded re-attaches it.
    /// </summary>
    private void OnUnloadedHandler(object sender, RoutedEventArgs e) => Detach();

    private void OnSizeChangedHandler(object sender, SizeChangedEventArgs e) => Redraw();

    private static void OnValuesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not MiniSparkline self) return;
        // Re-point the collection-changed subscription at the new value
        // before drawing; the old collection is no longer authoritative.
        self.Detach();
        self.EnsureAttached();
        self.Redraw();
    }

    /// <summary>
    /// Subscribes to <see cref="INotifyCollectionChanged.CollectionChanged"/>
    /// if the current <see cref="Values"/> implements it. Idempotent.
    /// </summary>
    private void EnsureAttached()
    {
        // Guards against subscribing twice when Loaded fires after OnValuesChanged has already
        // attached.
        if (_observed != null) return;
        if (Values is INotifyCollectionChanged observed)
        {
            _observed = observed;
            observed.CollectionChanged += OnSourceCollectionChanged;
        }
    }

    /// <summary>Unsubscribes from the previously observed collection.</summary>
    private void Detach()
    {
        if (_observed == null) return;
        _observed.CollectionChanged -= OnSourceCollectionChanged;
        _observed = null;
    }

    private void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Redraw();

    private void Redraw()
    {
        // Copies the source once so Min, Max and indexing all see the same snapshot and a lazy
        // sequence is enumerated only once.
        var values = Values == null ? new List<int>() : new List<int>(Values);
        if (values.Count == 0)
        {
            SparklineLine.Points = [];
            return;
        }

        var width = SparklineCanvas.ActualWidth > 0 ? SparklineCanvas.ActualWidth : ActualWidth;
        var height = SparklineCanvas.ActualHeight > 0 ? SparklineCanvas.ActualHeight : ActualHeight;
        // Before layout both sizes can be zero; the draw is skipped and the Loaded or SizeChanged
        // redraw fills it in later.
        if (width <= 0 || height <= 0) return;

        // Inset the vertical band by the stroke's outer half on each side
        // so peaks may exactly touch the Canvas top/bottom edges without
        // the polyline's outer half stroking past them and clipping at
        // high DPI
        var topInset = StrokeHalf;
        var bottomInset = StrokeHalf;
        // On a canvas shorter than 2 DIPs the band is held at 1 so the points stay finite, though
        // they then spill past the edge.
        var usableHeight = Math.Max(1.0, height - topInset - bottomInset);

        var min = values.Min();
        var max = values.Max();
        var range = max - min;

        var points = new PointCollection();
        // A flat series would make range zero and divide by it below, so it takes this branch.
        if (values.Count == 1 || range <= 0)
        {
            // Single value or flat series: draw a constant midline rather
            // than a trend the data doesn't support
            var mid = topInset + usableHeight / 2.0;
            points.Add(new Point(0, mid));
            points.Add(new Point(width, mid));
            SparklineLine.Points = points;
            return;
        }

        for (int i = 0; i < values.Count; i++)
        {
            // X: index → [0, width], Y: invert so higher values sit higher,
            // banded into [topInset, topInset + usableHeight]
            double x = (double)i / (values.Count - 1) * width;
            // Example: values 10, 20, 30 with height 40 give usableHeight 38, so 10 maps to y 39,
            // 20 to y 20 and 30 to y 1.
            double y = topInset + (usableHeight - ((values[i] - min) / (double)range) * usableHeight);
            points.Add(new Point(x, y));
        }
        SparklineLine.Points = points;
    }
}
