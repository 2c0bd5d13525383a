/*
 * Turns a colour list, plus a direction name and a spread name, into a LinearGradientBrush. Build
 * sets the start and end points and the spread method first, then places the colour stops evenly
 * from 0 to 1. BuildSimpleHorizontal uses only the first and last colours, running left to right.
 * A direction or spread name that is not recognized falls back to horizontal and Pad.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace EvmeRen.Helpers;

/// <summary>
/// Single source of truth for "turn selected colour(s) + direction + spread into a
/// LinearGradientBrush".
/// </summary>
public static class GradientPreviewBuilder
{
    public static LinearGradientBrush Build(IList<Color> colors, string? direction, string? spread)
    {
        var brush = new LinearGradientBrush();
        ApplyDirection(brush, direction);
        ApplySpread(brush, spread);

        // One colour gets two identical stops at 0 and 1, which gives a solid fill. The loop below
        // would compute its offset as 0/0, which is NaN.
        if (colors.Count == 1)
        {
            brush.GradientStops.Add(new GradientStop(colors[0], 0));
            brush.GradientStops.Add(new GradientStop(colors[0], 1));
            return brush;
        }

        for (int i = 0; i < colors.Count; i++)
        {
            // Offsets are evenly spaced. With three colours, i = 0, 1 and 2 give 0, 0.5 and 1. An
            // empty list adds no stops.
            double offset = i / (double)(colors.Count - 1);
            brush.GradientStops.Add(new GradientStop(colors[i], offset));
        }
        return brush;
    }

    // A horizontal gradient from the first to the last colour.
    public static LinearGradientBrush BuildSimpleHorizontal(IList<Color> colors)
    {
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        if (colors.Count == 0)
            return brush;
        brush.GradientStops.Add(new GradientStop(colors[0], 0));
        // With one colour, only a single stop at 0 is added, which paints that colour across the
        // whole brush.
        if (colors.Count > 1)
            brush.GradientStops.Add(new GradientStop(colors[^1], 1));
        return brush;
    }

    private static void ApplyDirection(LinearGradientBrush brush, string? direction)
    {
        switch (direction)
        {
            case "Vertical":
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(0, 1);
                break;
            case "Diagonal":
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(1, 1);
                break;
            // Starts at the top-right corner and ends at the bottom-left, mirroring Diagonal.
            case "DiagonalReverse":
                brush.StartPoint = new Point(1, 0);
                brush.EndPoint = new Point(0, 1);
                break;
            default:
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(1, 0);
                break;
        }
    }

    private static void ApplySpread(LinearGradientBrush brush, string? spread)
    {
        switch (spread)
        {
            case "Reflect":
                brush.SpreadMethod = GradientSpreadMethod.Reflect;
                break;
            case "Repeat":
                brush.SpreadMethod = GradientSpreadMethod.Repeat;
                break;
            default:
                brush.SpreadMethod = GradientSpreadMethod.Pad;
                break;
        }
    }
}
