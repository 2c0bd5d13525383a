/*
 * Fills a panel with one clickable swatch for each of the 40 Palette colors, replacing its current
 * children. A click passes that color's hex string to the callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EvmeRen.Helpers;

public static class JournalTextColorGridBuilder
{
    /// <summary>
    /// The array order is the display order. An entry that ColorConverter cannot parse shows as
    /// white.
    /// </summary>
    public static readonly string[] Palette = new[]
    {
        // Grayscale
        "#000000", "#222222", "#444444", "#666666", "#888888",
        "#AAAAAA", "#CCCCCC", "#EEEEEE", "#F5F5F5", "#FFFFFF",
        "#8B0000", "#F44336", "#FF5722", "#FF9800", "#FFC107",
        "#FFEB3B", "#FFF176", "#CDDC39", "#8BC34A", "#4CAF50",
        "#009688", "#00BCD4", "#03A9F4", "#2196F3", "#3F51B5",
        "#673AB7", "#9C27B0", "#E91E63", "#F48FB1", "#CE93D8",
        // Pastels + neons
        "#B3E5FC", "#C8E6C9", "#FFF9C4", "#FFCCBC", "#D7CCC8",
        "#CFD8DC", "#FF4081", "#7C4DFF", "#448AFF", "#18FFFF",
    };

    public static void Build(Panel target, Action<string> onSwatchClicked)
    {
        target.Children.Clear();
        // These two brushes are shared by every swatch built in this call.
        var hover = new SolidColorBrush(Color.FromRgb(255, 255, 255));
        var darkBorder = new SolidColorBrush(Color.FromRgb(68, 68, 68));
        foreach (var hex in Palette)
        {
            var swatch = new Border
            {
                Width = 18, Height = 18,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(1),
                Cursor = Cursors.Hand,
                Tag = hex,
            };
            try { swatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
            catch { swatch.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255)); }

            // Only black and #222222 count as dark. They keep a permanent 1px gray border, and all
            // other swatches start with no border.
            var isDark = hex == "#000000" || hex == "#222222";
            if (isDark) swatch.BorderBrush = darkBorder;
            swatch.BorderThickness = new Thickness(isDark ? 1 : 0);
            var capturedHex = hex;
            swatch.MouseLeftButtonDown += (s, ev) => { onSwatchClicked(capturedHex); ev.Handled = true; };
            swatch.MouseEnter += (s, ev) => swatch.BorderBrush = hover;
            // Leaving restores the gray brush on dark swatches, and sets the border thickness back
            // to zero on the rest.
            swatch.MouseLeave += (s, ev) => { if (isDark) swatch.BorderBrush = darkBorder; else swatch.BorderThickness = new Thickness(0); };
            target.Children.Add(swatch);
        }
    }
}
