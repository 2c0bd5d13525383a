using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// The empty slot tiles of the colour picker's saved colours and gradients: a dark tile that a
    /// saved colour or gradient paints over, and goes back to when the slot is cleared.
    /// </summary>
    public static class ColorSwatchBuilder
    {
        private static readonly Brush PlaceholderFill = Frozen(new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E)));
        private static readonly Brush PlainEdge = Frozen(new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3A)));

        /// <summary>A 32 x 32 empty tile; with <paramref name="wheelBorder"/> its edge runs through the wheel's hues.</summary>
        public static Border CreatePlaceholderSwatch(bool wheelBorder = false)
        {
            var border = new Border
            {
                Width = 32,
                Height = 32,
                Margin = new Thickness(0, 0, 6, 6),
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1.5),
                BorderBrush = wheelBorder ? WheelEdge() : PlainEdge,
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            ResetToPlaceholder(border);
            return border;
        }

        public static void ResetToPlaceholder(Border border)
        {
            if (border == null) return;
            border.Background = PlaceholderFill;
        }

        private static Brush WheelEdge()
        {
            var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
            for (int i = 0; i <= 6; i++)
                brush.GradientStops.Add(new GradientStop(ColorMathHelper.HsvToColor(i * 60, 0.75, 0.85), i / 6d));
            return Frozen(brush);
        }

        private static Brush Frozen(Brush b) { b.Freeze(); return b; }
    }
}
