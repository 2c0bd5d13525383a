/*
 * Builds small fixed-size WPF diagrams out of frozen solid-colour brushes and simple Border,
 * TextBlock, Ellipse and Grid elements. A caller gets a blank screen from NewScreen and places
 * boxes, pills, labels, bars and numbered markers on it by absolute Canvas coordinates. It then
 * passes the screen to Frame, which puts it in a bordered tile beside a title and a numbered
 * legend. Each Add method appends to the canvas's Children, so later elements paint over earlier
 * ones unless a z-index is set, as AddMarker does. Several methods take alias flags that are
 * folded into one main flag before anything is drawn.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using EvmeRen.Services.Core;

namespace EvmeRen.Controls.Help.Diagrams;

/// <summary>
/// A small hand-rolled drawing kit shared by the help diagrams. Building
/// fixed-size Canvas graphics keeps them crisp at any size without
/// shipping or decoding bitmaps.
/// </summary>
public static class HelpDiagramPrimitives
{
    // Fixed drawing colours.
    private static readonly Color Accent = Color.FromRgb(0x00, 0xC8, 0x53);
    private static readonly Color Gold = Color.FromRgb(0xC9, 0xA8, 0x4C);
    private static readonly Color Surface = Color.FromRgb(0x14, 0x17, 0x14);
    private static readonly Color SurfaceHi = Color.FromRgb(0x1E, 0x24, 0x1E);
    private static readonly Color Stroke = Color.FromRgb(0x33, 0x3A, 0x33);
    private static readonly Color FgMuted = Color.FromRgb(0xB8, 0xC0, 0xB8);
    private static readonly Color FgDim = Color.FromRgb(0x80, 0x88, 0x80);

    /// <summary>
    /// Every NewScreen canvas has this size, and builders place elements in this 560 by 320 space
    /// by hand. Because the canvas clips to its bounds, anything placed past these edges is cut
    /// off.
    /// </summary>
    public const double ScreenW = 560;
    public const double ScreenH = 320;

    /// <summary>
    /// A new brush is made on each call, so no two elements share one instance. Freezing makes the
    /// brush immutable, which lets WPF skip change tracking for it.
    /// </summary>
    private static SolidColorBrush B(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    /// <summary>
    /// Keeps the colour's RGB and replaces only its alpha byte. For example, 0x22 (34 of 255) gives
    /// the faint tint used for accent and gold box fills.
    /// </summary>
    private static SolidColorBrush Alpha(Color c, byte a) => B(Color.FromArgb(a, c.R, c.G, c.B));

    /// <summary>A fixed-size canvas that mimics a dark app window.</summary>
    public static Canvas NewScreen()
    {
        // ClipToBounds stops boxes and markers that overhang the screen from drawing outside the
        // tile.
        var c = new Canvas { Width = ScreenW, Height = ScreenH, Background = B(Color.FromRgb(0x0B, 0x0E, 0x0B)), ClipToBounds = true };
        return c;
    }

    public static Border AddBox(Canvas c, double x, double y, double w, double h, string? label = null, bool accent = false, bool gold = false,
        bool emphasized = false, bool hi = false, bool highlight = false, bool muted = false)
    {
        // emphasized, hi and highlight can only switch accent on, never off. Accent is tested
        // before gold, so a box with both flags set gets the accent colours.
        accent |= emphasized || hi || highlight;
        var box = new Border
        {
            Width = w, Height = h,
            Background = accent ? Alpha(Accent, 0x22) : gold ? Alpha(Gold, 0x22) : B(Surface),
            BorderBrush = accent ? B(Accent) : gold ? B(Gold) : B(Stroke),
            BorderThickness = new Thickness(accent || gold ? 1.4 : 1),
            CornerRadius = new CornerRadius(6),
        };
        // A null, empty or whitespace label leaves the box without a child, which builders use for
        // plain placeholder rectangles and menu backgrounds.
        if (!string.IsNullOrWhiteSpace(label))
        {
            box.Child = new TextBlock
            {
                Text = label, Foreground = B(muted ? FgDim : FgMuted), FontSize = FontScaleService.Scaled(11),
                Margin = new Thickness(8, 4, 8, 4), TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
            };
        }
        // Position is set through Canvas attached properties, and the box is appended last, so it
        // draws above everything added before it.
        Canvas.SetLeft(box, x); Canvas.SetTop(box, y);
        c.Children.Add(box);
        return box;
    }

    public static Border AddPill(Canvas c, double x, double y, string text, bool accent = true, bool? raised = null, bool? isActive = null)
    {
        // raised wins, then isActive, then accent. For example, raised null, isActive false and
        // accent true gives a plain, unfilled pill.
        accent = raised ?? isActive ?? accent;
        var pill = new Border
        {
            Background = accent ? B(Accent) : B(SurfaceHi),
            CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 3, 8, 3),
            Child = new TextBlock
            {
                Text = text,
                Foreground = accent ? B(Color.FromRgb(3, 33, 15)) : B(FgMuted),
                FontSize = FontScaleService.Scaled(10), FontWeight = FontWeights.SemiBold,
            },
        };
        Canvas.SetLeft(pill, x); Canvas.SetTop(pill, y);
        c.Children.Add(pill);
        return pill;
    }

    public static TextBlock AddLabel(Canvas c, double x, double y, string text, double size = 11, bool bold = false, bool dim = false,
        bool muted = false, double? fontSize = null)
    {
        // fontSize overrides size when it is given. Unlike the other text here, this size is used
        // as given and is not passed through FontScaleService.Scaled.
        size = fontSize ?? size;
        // muted is an alias that can only turn dim on.
        dim |= muted;
        var t = new TextBlock { Text = text, Foreground = B(dim ? FgDim : FgMuted), FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal };
        Canvas.SetLeft(t, x); Canvas.SetTop(t, y);
        c.Children.Add(t);
        return t;
    }

    /// <summary>A small progress bar filled to the given fraction (0 to 1).</summary>
    public static void AddBar(Canvas c, double x, double y, double w, double fill01, bool gold = false, bool useAccent = true)
    {
        // Gold is used when either gold is true or useAccent is false. useAccent cannot override
        // gold = true.
        gold |= !useAccent;
        var track = new Border { Width = w, Height = 8, Background = B(SurfaceHi), CornerRadius = new CornerRadius(4) };
        Canvas.SetLeft(track, x); Canvas.SetTop(track, y); c.Children.Add(track);
        // fill01 is clamped to 0..1 and the width has a floor of 4, so an empty bar still shows a
        // small nub. With w = 200: 1.3 gives 200, 0.5 gives 100, and 0 gives 4. The fill is added
        // after the track so it paints on top of it.
        var fill = new Border { Width = Math.Max(4, w * Math.Max(0, Math.Min(1, fill01))), Height = 8, Background = B(gold ? Gold : Accent), CornerRadius = new CornerRadius(4) };
        Canvas.SetLeft(fill, x); Canvas.SetTop(fill, y); c.Children.Add(fill);
    }

    /// <summary>Draws an annotation marker — a filled ring with a number.</summary>
    public static void AddMarker(Canvas c, double x, double y, int n)
    {
        // The ellipse and the number share the Grid's single cell, so the text is centred over the
        // 20 by 20 circle.
        var ring = new Grid { Width = 20, Height = 20 };
        ring.Children.Add(new Ellipse { Fill = B(Accent), Stroke = B(Color.FromRgb(3, 33, 15)), StrokeThickness = 1.5 });
        ring.Children.Add(new TextBlock
        {
            Text = n.ToString(), Foreground = B(Color.FromRgb(3, 33, 15)),
            FontSize = FontScaleService.Scaled(11), FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        });
        Canvas.SetLeft(ring, x); Canvas.SetTop(ring, y);
        // The z-index of 50 keeps markers above boxes and labels added after them, which stay at
        // the default of 0.
        Panel.SetZIndex(ring, 50);
        c.Children.Add(ring);
    }

    /// <summary>
    /// The cast sends the array to the IEnumerable overload. Without it, overload resolution would
    /// choose this same method again and it would recurse.
    /// </summary>
    public static FrameworkElement Frame(string title, Canvas screen, params (int n, string text)[] legend)
        => Frame(title, screen, (IEnumerable<(int n, string text)>)legend);

    /// <summary>Wraps the shared screen in a bordered tile with a numbered legend on its right.</summary>
    public static FrameworkElement Frame(string title, Canvas screen, IEnumerable<(int n, string text)> legend)
    {
        var grid = new Grid();
        // The Auto column sizes to the shell, which is the screen plus 6 px padding on each side.
        // The star column takes whatever width is left for the legend.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var shell = new Border
        {
            Background = B(Color.FromRgb(0x0B, 0x0E, 0x0B)),
            BorderBrush = Alpha(Accent, 0x66),
            BorderThickness = new Thickness(1.2),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6),
            VerticalAlignment = VerticalAlignment.Top,
            Child = screen,
        };
        Grid.SetColumn(shell, 0);
        grid.Children.Add(shell);

        var legendPanel = new StackPanel { Margin = new Thickness(14, 2, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        legendPanel.Children.Add(new TextBlock
        {
            Text = title, Foreground = B(Accent), FontSize = FontScaleService.Scaled(13),
            FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap, MaxWidth = 220,
        });
        // Entries are shown in the order given. n is only rendered as text and is never checked
        // against the markers drawn on the screen.
        foreach (var (n, text) in legend)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            var badge = new Grid { Width = 18, Height = 18, Margin = new Thickness(0, 1, 7, 0) };
            badge.Children.Add(new Ellipse { Fill = B(Accent) });
            badge.Children.Add(new TextBlock
            {
                Text = n.ToString(), Foreground = B(Color.FromRgb(3, 33, 15)),
                FontSize = FontScaleService.Scaled(10), FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            });
            row.Children.Add(badge);
            row.Children.Add(new TextBlock
            {
                Text = text, Foreground = B(FgMuted), FontSize = FontScaleService.Scaled(11.5),
                TextWrapping = TextWrapping.Wrap, MaxWidth = 200, VerticalAlignment = VerticalAlignment.Center,
            });
            legendPanel.Children.Add(row);
        }
        Grid.SetColumn(legendPanel, 1);
        grid.Children.Add(legendPanel);

        return grid;
    }
}
