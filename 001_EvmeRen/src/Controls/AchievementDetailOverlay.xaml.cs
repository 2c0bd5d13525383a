/*
 * Shows a detail card for an achievement tile, placed next to that tile inside this overlay, and
 * animates it in and out. ShowForElement binds the tile to the card and colours its status pill.
 * It then makes the overlay visible, works out where the card goes and starts the entrance
 * animation. Hide plays a fade and shrink, then collapses the overlay. While the overlay is
 * loaded, a press anywhere in the host window outside the card calls Hide. A generation counter
 * shared by show and hide stops a stale hide from collapsing a card that was shown again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers.Animation;
using EvmeRen.ViewModels.Pages;
namespace EvmeRen.Controls;

public partial class AchievementDetailOverlay : UserControl
{
    /// <summary>
    /// Set to this instance on every Loaded; OnUnloaded does not clear it.
    /// </summary>
    public static AchievementDetailOverlay? Current { get; private set; }

    private bool _dismissing;
    /// <summary>
    /// Incremented by each show and each animated hide. A hide's completion handler finishes only
    /// if the value still matches, so a show that starts during a fade-out is not collapsed
    /// afterwards.
    /// </summary>
    private int _generation;
    private Window? _hostWindow;

    public AchievementDetailOverlay()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Current = this;
        
        var host = Window.GetWindow(this);
        // Rehooks only when the host window changed, so loading again into the same window does
        // not add a second handler.
        if (!ReferenceEquals(host, _hostWindow))
        {
            if (_hostWindow is not null)
                _hostWindow.PreviewMouseDown -= HostWindow_PreviewMouseDown;
            _hostWindow = host;
            if (_hostWindow is not null)
                _hostWindow.PreviewMouseDown += HostWindow_PreviewMouseDown;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_hostWindow is not null)
        {
            _hostWindow.PreviewMouseDown -= HostWindow_PreviewMouseDown;
            _hostWindow = null;
        }
    }

    public void ShowForElement(GameAchievementTileViewModel tile, FrameworkElement tileElement)
    {
        if (tile is null || tileElement is null) return;

        // A show during a fade-out takes over here: the flag is cleared and the generation bump
        // makes the pending fade completion return early.
        _dismissing = false;
        _generation++;
        this.Card.DataContext = tile;
        StyleStatusPill(tile.IsEarned);
        
        // Visibility and UpdateLayout must come first so that ActualWidth, ActualHeight and the
        // tile transform are valid below.
        this.Visibility = Visibility.Visible;
        this.UpdateLayout();

        Point tilePos;
        double tileWidth, tileHeight;
        try 
        {
            // TransformToVisual throws when the tile and overlay share no common ancestor. The
            // fallback centres the card on the overlay and treats the tile as having zero size.
            var transform = tileElement.TransformToVisual(this);
            tilePos = transform.Transform(new Point(0, 0));
            tileWidth = tileElement.RenderSize.Width;
            tileHeight = tileElement.RenderSize.Height;
        }
        catch 
        {
            tilePos = new Point(Math.Max(0, ActualWidth / 2), Math.Max(0, ActualHeight / 2));
            tileWidth = 0;
            tileHeight = 0;
        }

        var cardWidth = Card.ActualWidth > 0 ? Card.ActualWidth : Card.Width;
        var cardHeight = Card.ActualHeight;
        if (cardHeight <= 0)
        {
            Card.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            cardHeight = Card.DesiredSize.Height > 0 ? Card.DesiredSize.Height : 170;
            if (cardWidth <= 0)
                cardWidth = Card.DesiredSize.Width > 0 ? Card.DesiredSize.Width : 380;
        }

        var viewportWidth = this.ActualWidth > 0 ? this.ActualWidth : cardWidth + 40;
        var viewportHeight = this.ActualHeight > 0 ? this.ActualHeight : cardHeight + 40;

        // Example: a tile at (100,300) sized 80x60 with a 380x170 card gives targetX 140 and left
        // -50, which is clamped to 8, and top 300-170-8=122. A tile at y=100 gives top -78, so the
        // card moves below the tile at 100+60+8=168.
        var targetX = tilePos.X + (tileWidth / 2);
        var targetYLeft = targetX - (cardWidth / 2);
        var targetYTop = tilePos.Y - cardHeight - 8;

        if (targetYTop < 8)
            targetYTop = tilePos.Y + tileHeight + 8;

        // Math.Max keeps the range valid when the card is wider than the viewport, pinning it to
        // 8.
        var maxLeft = Math.Max(8, viewportWidth - cardWidth - 8);
        targetYLeft = Math.Min(Math.Max(targetYLeft, 8), maxLeft);

        var maxTop = Math.Max(8, viewportHeight - cardHeight - 8);
        targetYTop = Math.Min(Math.Max(targetYTop, 8), maxTop);

        Canvas.SetLeft(Card, targetYLeft);
        Canvas.SetTop(Card, targetYTop);

        // In the example, (140-8)/380≈0.35, so the card grows from the point along its bottom edge
        // nearest the tile's centre.
        var origX = cardWidth > 0 ? Clamp01((targetX - targetYLeft) / cardWidth) : 0.5;
        Card.RenderTransformOrigin = new Point(origX, 1.0); 

        AnimateIn();
    }

    private void StyleStatusPill(bool earned)
    {
        if (earned)
        {
            StatusPill.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#13301E"));
            StatusPill.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E5631"));
            StatusCaption.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CD07A"));
        }
        else
        {
            StatusPill.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1C1C1C"));
            StatusPill.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A2A2A"));
            StatusCaption.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9AA4AE"));
        }
    }

    private void AnimateIn()
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var opacityAnim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(130)) { EasingFunction = ease };
        var scaleAnim = new DoubleAnimation(0.88, 1.0, TimeSpan.FromMilliseconds(150)) { EasingFunction = ease };

        SmoothMotion.HoldFor(Card, 150, 1.0);

        Card.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
        CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
        CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);
    }

    public void Hide()
    {
        // If a hide is already running or the overlay is not shown, it collapses at once without
        // animating.
        if (_dismissing || this.Visibility != Visibility.Visible)
        {
            this.Visibility = Visibility.Collapsed;
            return;
        }
        _dismissing = true;
        int gen = ++_generation;
        
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        // Starting from the current opacity avoids a jump when a hide interrupts a fade-in.
        var opacityAnim = new DoubleAnimation(Card.Opacity, 0, TimeSpan.FromMilliseconds(110)) { EasingFunction = ease };
        var scaleAnim = new DoubleAnimation(1.0, 0.92, TimeSpan.FromMilliseconds(110)) { EasingFunction = ease };

        opacityAnim.Completed += (_, __) =>
        {
            if (gen != _generation) return; 
            // The held end values of the animations would override local values, so the animations
            // are removed first. The properties are then reset to AnimateIn's starting look.
            Card.BeginAnimation(UIElement.OpacityProperty, null);
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            
            Card.Opacity = 0;
            CardScale.ScaleX = 0.88;
            CardScale.ScaleY = 0.88;
            
            this.Visibility = Visibility.Collapsed;
            _dismissing = false;
        };

        Card.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
        CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
        CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);
    }

    private void HostWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (this.Visibility != Visibility.Visible || _dismissing) return;

        // Presses inside the card never dismiss it.
        if (e.OriginalSource is DependencyObject src && IsDescendantOf(src, Card))
            return;

        Hide();
    }

    private void Card_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    private static bool IsDescendantOf(DependencyObject node, DependencyObject ancestor)
    {
        while (node is not null)
        {
            if (ReferenceEquals(node, ancestor)) return true;
            // Elements that are not Visuals, such as text runs, make VisualTreeHelper.GetParent
            // throw, so the walk falls back to the logical parent.
            node = node is Visual || node is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }

    private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);
}
