using System.Windows;
using System.Windows.Controls;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Controls.Speedrun;

/// <summary>
/// A scaled 16:9 mock of the stream canvas: the layout's side panes around the game box. The Stream
/// page draws the live game over the game box (a DWM thumbnail), so the box's screen rectangle is
/// exposed.
/// </summary>
public partial class SpeedrunStreamPreview : UserControl
{
    public static readonly DependencyProperty LayoutProperty =
        DependencyProperty.Register(nameof(Layout), typeof(SpeedrunStreamLayout), typeof(SpeedrunStreamPreview),
            new PropertyMetadata(null, (d, _) => ((SpeedrunStreamPreview)d).ApplyLayout()));

    public SpeedrunStreamPreview()
    {
        InitializeComponent();
    }

    public SpeedrunStreamLayout? Layout
    {
        get => (SpeedrunStreamLayout?)GetValue(LayoutProperty);
        set => SetValue(LayoutProperty, value);
    }

    private void ApplyLayout()
    {
        var l = Layout;
        if (l is null) return;
        LeftColumn.Width = new GridLength(l.ShowLeftSide ? Math.Max(0, l.LeftWidth) : 0);
        RightColumn.Width = new GridLength(l.ShowRightSide ? Math.Max(0, l.RightWidth) : 0);
        TopRow.Height = new GridLength(l.ShowTopSide ? Math.Max(0, l.TopHeight) : 0);
        BottomRow.Height = new GridLength(l.ShowBottomSide ? Math.Max(0, l.BottomHeight) : 0);
    }

    /// <summary>The game box's rectangle on screen, in device pixels; false before it is laid out.</summary>
    public bool TryGetGameBoxScreenRect(out double x, out double y, out double width, out double height)
    {
        x = y = width = height = 0;
        try
        {
            if (!IsVisible || GameBox.ActualWidth <= 0 || GameBox.ActualHeight <= 0
                || PresentationSource.FromVisual(GameBox) is null) return false;
            var tl = GameBox.PointToScreen(new Point(0, 0));
            var br = GameBox.PointToScreen(new Point(GameBox.ActualWidth, GameBox.ActualHeight));
            x = tl.X; y = tl.Y; width = br.X - tl.X; height = br.Y - tl.Y;
            return width > 0 && height > 0;
        }
        catch { return false; }
    }
}
