using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.ViewModels.Dialogs;

namespace EvmeRen.Controls;

/// <summary>
/// Play-to-Add announcement host. <see cref="Show"/> hosts the VM, centres
/// the card and animates it in; the VM's CloseRequested runs the reverse
/// animation and collapses the overlay.
/// </summary>
public partial class PlayToAddOverlay : UserControl
{
    /// <summary>
    /// Set when an instance loads; with several overlays loaded, the last one loaded wins.
    /// </summary>
    public static PlayToAddOverlay Current { get; private set; }

    private PlayToAddDialogViewModel _vm;
    // Stale-callback guard: each Show() bumps _generation; Hide() captures it
    // and its Completed handler re-checks so only the current show/hide pair wins.
    private bool _dismissing;
    private int _generation;

    public PlayToAddOverlay()
    {
        InitializeComponent();
        Loaded += (_, _) => Current = this;
    }

    /// <summary>Host + fade/scale the card in.</summary>
    public void Show(PlayToAddDialogViewModel viewModel)
    {
        if (viewModel == null) return;
        _dismissing = false;
        _generation++;
        // Detach the previous VM so its CloseRequested can no longer hide a newer show.
        if (_vm != null) _vm.CloseRequested -= OnCloseRequested;
        _vm = viewModel;
        _vm.CloseRequested += OnCloseRequested;
        Card.DataContext = _vm;
        Visibility = Visibility.Visible;
        // Force a layout pass so ActualWidth/ActualHeight are real before centring.
        UpdateLayout();
        // Before first layout the size can be 0, so fall back to 1200x800.
        var aw = ActualWidth > 0 ? ActualWidth : 1200;
        var ah = ActualHeight > 0 ? ActualHeight : 800;
        // Keep a 48px margin but never shrink below 360, e.g. 800 high gives 752.
        Card.MaxHeight = System.Math.Max(360, ah - 48);
        // Second pass so the card measures against its new MaxHeight.
        UpdateLayout();
        double cardW = Card.ActualWidth > 0 ? Card.ActualWidth
            : Card.Width > 0 ? Card.Width : 460;
        double cardH = Card.ActualHeight > 0 ? Card.ActualHeight
            : Card.DesiredSize.Height > 0 ? Card.DesiredSize.Height : System.Math.Min(520, ah - 56);
        // Centre, clamped to 12px left and 24px top; a 460-wide card in 1200 sits at 370.
        double cl = System.Math.Max(12, (aw - cardW) / 2);
        double ct = System.Math.Max(24, (ah - cardH) / 2);
        Canvas.SetLeft(Card, cl);
        Canvas.SetTop(Card, ct);
        // Scale about the card centre so the grow/shrink stays centred.
        Card.RenderTransformOrigin = new Point(0.5, 0.5);
        AnimateIn();
    }

    private void AnimateIn()
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)) { EasingFunction = ease };
        var grow = new DoubleAnimation(0.92, 1, TimeSpan.FromMilliseconds(170)) { EasingFunction = ease };
        Card.BeginAnimation(OpacityProperty, fade);
        CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
    }

    public void Hide()
    {
        // Already hiding or not shown: collapse at once with no animation.
        if (_dismissing || Visibility != Visibility.Visible)
        {
            Visibility = Visibility.Collapsed;
            return;
        }
        _dismissing = true;
        // Bumping the generation also invalidates the Completed of any earlier hide.
        var gen = ++_generation; // supersede any in-flight show/hide
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        // Fade from the current opacity so a hide mid fade-in does not jump.
        var fade = new DoubleAnimation(Card.Opacity, 0, TimeSpan.FromMilliseconds(120))
        { EasingFunction = ease };
        var shrink = new DoubleAnimation(1, 0.94, TimeSpan.FromMilliseconds(120))
        { EasingFunction = ease };
        fade.Completed += (_, _) =>
        {
            // a newer Show() (fresh generation) supersedes this hide — only the
            // current pair may settle the overlay, else a stale Completed clobbers it.
            if (gen != _generation) return;
            // Clear animation holds first; otherwise the local values below stay masked.
            Card.BeginAnimation(OpacityProperty, null);
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            Card.Opacity = 0;
            // Reset to the fade-in start values so the next show begins from rest.
            CardScale.ScaleX = 0.92;
            CardScale.ScaleY = 0.92;
            Visibility = Visibility.Collapsed;
            _dismissing = false;
        };
        Card.BeginAnimation(OpacityProperty, fade);
        CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, shrink);
        CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, shrink);
    }

    private void OnCloseRequested(object sender, EventArgs e) => Hide();
    /// <summary>
    /// Swallow clicks on the card so they do not reach handlers beneath it.
    /// </summary>
    private void Card_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;
    private void Close_Click(object sender, RoutedEventArgs e) => Hide();
}
