using System.Windows;
using System.Windows.Media;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// The selection highlight follows the page background: on a solid colour background it becomes a lighter
    /// (on dark colours) or darker (on light ones) shade of that colour, set as the application's highlight
    /// brush; with no solid colour the system highlight comes back.
    /// </summary>
    public sealed class SelectionHighlight
    {
        public static SelectionHighlight Instance { get; } = new();

        private SelectionHighlight() { }

        public void SyncFromBackground(Brush? background)
        {
            var resources = Application.Current?.Resources;
            if (background is SolidColorBrush solid)
            {
                var (h, s, v) = ColorMathHelper.ColorToHsv(solid.Color);
                var shade = ColorMathHelper.HsvToColor(h, s, v < 0.5 ? Math.Min(1.0, v + 0.35) : Math.Max(0.0, v - 0.35));
                var brush = new SolidColorBrush(shade);
                brush.Freeze();
                if (resources != null) resources[SystemColors.HighlightBrushKey] = brush;
            }
            else
            {
                resources?.Remove(SystemColors.HighlightBrushKey);
            }
        }
    }
}
