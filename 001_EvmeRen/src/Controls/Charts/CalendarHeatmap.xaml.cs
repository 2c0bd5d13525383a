/*
 * Draws a year-long grid of day cells whose fill shows how many sessions were finished on each
 * day. Rebuild runs when ItemsSource is replaced and each time the control is loaded. It empties
 * WeeksPanel, sums the bound ChartDayCount entries per calendar date, and shows EmptyText instead
 * of the grid when there is nothing to draw. Otherwise it adds 53 columns of 7 cells, starting on
 * a Sunday, and RampBrush buckets each day's total against the busiest day.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Charts;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;

namespace EvmeRen.Controls.Charts;

/// <summary>
/// GitHub-contributions-style activity heatmap: 53 weeks × 7 weekdays, cell fill with
/// intensity = sessions played that day. Empty cells use the darkest ramp step, so the
/// day count → color ramp reads at a glance; hover gives the date + count.
/// </summary>
public partial class CalendarHeatmap : UserControl
{
    /// <summary>
    /// 53 columns cover 52 full past weeks plus the current, possibly partial, week.
    /// </summary>
    private const int WeeksBack = 53;
    private const double CellSize = 12;
    private const double CellGap = 3;

    /// <summary>
    /// Only a new ItemsSource value triggers Rebuild, because no collection-change events are
    /// watched; adding items to the same collection leaves the grid unchanged.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(CalendarHeatmap),
            new PropertyMetadata(null, OnItemsSourceChanged));

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((CalendarHeatmap)d).Rebuild();

    // 0 = none, 1-4 = progressively more sessions (same 5-step ramp as GitHub).
    private static readonly Brush[] Ramp =
    {
        Make("#161616"), Make("#16341F"), Make("#1F5A30"), Make("#2E8B47"), Make("#3FBF6F")
    };

    public CalendarHeatmap()
    {
        InitializeComponent();
        // Rebuilding on Loaded also re-reads DateTime.Today, so a reloaded control ends its last
        // column on the current date.
        Loaded += (s, e) => Rebuild();
    }

    private static Brush Make(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes these static brushes immutable, so every cell of every instance can share
        // them.
        b.Freeze();
        return b;
    }

    private void Rebuild()
    {
        // The guard skips building when the named parts of the XAML do not exist yet.
        if (WeeksPanel == null) return;
        WeeksPanel.Children.Clear();

        // Day -> count from the bound sessions.
        var counts = new Dictionary<DateTime, int>();
        int max = 0;
        if (ItemsSource != null)
        {
            foreach (var o in ItemsSource)
            {
                if (o is not ChartDayCount dc) continue;
                // Entries are keyed by date with the time dropped, and duplicates are summed;
                // entries of 2 and 3 for the same day become 5.
                var key = dc.Day.Date;
                counts.TryGetValue(key, out int c);
                counts[key] = c + dc.Count;
                // max is the largest daily total, and it is the denominator RampBrush uses for
                // every cell.
                if (counts[key] > max) max = counts[key];
            }
        }

        // Any ChartDayCount item counts, even one with Count 0, so a grid can show with every cell
        // at the empty colour.
        bool empty = counts.Count == 0;
        EmptyText.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        Scroller.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        if (empty) return;

        var today = DateTime.Today;
        // GitHub style ends on the current week: 53 columns, the last one holding today.
        var start = today.AddDays(-(7 * (WeeksBack - 1)));
        // DayOfWeek is 0 for Sunday. On a Wednesday, start is 364 days back, which is also a
        // Wednesday, and it snaps back 3 days. Column 52 then begins on this week's Sunday and
        // holds today in row 3.
        start = start.AddDays(-(int)start.DayOfWeek); // snap back to Sunday

        for (int w = 0; w < WeeksBack; w++)
        {
            var col = new StackPanel { Orientation = Orientation.Vertical };
            for (int d = 0; d < 7; d++)
            {
                var date = start.AddDays(w * 7 + d);
                var cell = new Border
                {
                    Width = CellSize, Height = CellSize, CornerRadius = new CornerRadius(2),
                    Margin = new Thickness(0, 0, CellGap, CellGap)
                };
                // Days after today in the last column get no colour and no tooltip.
                if (date > today)
                {
                    cell.Background = Brushes.Transparent; // future days inside the last column
                }
                else
                {
                    // A day with no entry gives c = 0 and the empty colour; entries older than
                    // start are never looked up.
                    counts.TryGetValue(date, out int c);
                    cell.Background = RampBrush(c, max);
                    cell.ToolTip = $"{DateDisplayHelper.Date(date)}  —  {c} finished";
                }
                col.Children.Add(cell);
            }
            WeeksPanel.Children.Add(col);
        }
    }

    private static Brush RampBrush(int count, int max)
    {
        // With max 8, a count of 2 gives t = 0.25 and Ramp[1], 3 gives 0.375 and Ramp[2], 6 gives
        // 0.75 and Ramp[3], and 8 gives Ramp[4].
        if (count <= 0 || max <= 0) return Ramp[0];
        double t = (double)count / max;
        if (t <= 0.25) return Ramp[1];
        if (t <= 0.50) return Ramp[2];
        if (t <= 0.75) return Ramp[3];
        return Ramp[4];
    }
}
