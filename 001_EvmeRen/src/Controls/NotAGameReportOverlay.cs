using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.ViewModels.Dialogs;

namespace EvmeRen.Controls;

public partial class NotAGameReportOverlay : UserControl
{
    /// <summary>
    /// Set while the hide animation runs, and cleared only by the completion handler of the current
    /// generation.
    /// </summary>
    private NotAGameReportViewModel? _vm;
    private bool _dismissing;
    /// <summary>
    /// Bumped by every Show and Hide, so a pending hide completion can tell that a newer Show has
    /// replaced it.
    /// </summary>
    private int _generation;

    public static NotAGameReportOverlay? Current { get; private set; }

    public NotAGameReportOverlay()
    {
        InitializeComponent();
        // Current is set only once the control has loaded, so it stays null until the first
        // instance is in the tree.
        Loaded += (_, _) => Current = this;
    }

    /// <summary>
    /// A null view model does nothing. A second Show during a hide cancels the teardown by bumping
    /// the generation.
    /// </summary>
    public void Show(NotAGameReportViewModel viewModel)
    {
        if (viewModel == null) return;

        _dismissing = false;
        _generation++;

        // Unhook the old view model first so an earlier dialog's CloseRequested cannot hide this
        // one.
        if (_vm != null) _vm.CloseRequested -= OnCloseRequested;
        _vm = viewModel;
        _vm.CloseRequested += OnCloseRequested;

        Card.DataContext = _vm;
        Visibility = Visibility.Visible;

        // First layout pass after becoming visible, so the pane size is real. Before the first
        // layout, fallbacks of 1200 by 800 are used.
        UpdateLayout();

        var paneW = ActualWidth > 0 ? ActualWidth : 1200d;
        var paneH = ActualHeight > 0 ? ActualHeight : 800d;

        // Cap the card height to the pane so any panel size fits.
        Card.MaxHeight = Math.Max(320, paneH - 48);

        // Lay out at the capped height so the size is real before we center it.
        UpdateLayout();

        // Fallback sizes cover a card that has not been measured yet, e.g. a 500-wide card in a
        // 1200 pane gives left = 350.
        var cardW = Card.ActualWidth > 0 ? Card.ActualWidth :
                    (Card.Width > 0 ? Card.Width : 500);
        var cardH = Card.ActualHeight > 0 ? Card.ActualHeight :
                    (Card.DesiredSize.Height > 0 ? Card.DesiredSize.Height : Math.Min(520, paneH - 56));

        // The minimum margins of 12 and 24 keep the card on screen when it is larger than the
        // pane.
        var left = Math.Max(12, (paneW - cardW) / 2);
        var top = Math.Max(24, (paneH - cardH) / 2);
        Canvas.SetLeft(Card, left);
        Canvas.SetTop(Card, top);

        Card.RenderTransformOrigin = new Point(0.5, 0.5);
        AnimateIn();
    }

    private void AnimateIn()
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var opacity = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)) { EasingFunction = ease };
        var scale = new DoubleAnimation(0.92, 1, TimeSpan.FromMilliseconds(170)) { EasingFunction = ease };
        Card.BeginAnimation(OpacityProperty, opacity);
        CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
        CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
    }

    public void Hide()
    {
        // Re-entrant guard: Hide() is called by both the close button and the
        // VM's CloseRequested event. Collapse immediately when already hiding
        // or fully hidden so only the first caller animates.
        if (_dismissing || Visibility != Visibility.Visible)
        {
            Visibility = Visibility.Collapsed;
            return;
        }
        _dismissing = true;
        var gen = ++_generation;

        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        // Starts from the current opacity so a hide during the fade-in does not jump to full
        // opacity first.
        var opacity = new DoubleAnimation(Card.Opacity, 0, TimeSpan.FromMilliseconds(120)) { EasingFunction = ease };
        var scale = new DoubleAnimation(1, 0.94, TimeSpan.FromMilliseconds(120)) { EasingFunction = ease };
        opacity.Completed += (_, _) =>
        {
            // A newer Show() has taken over — don't tear the card down under it.
            if (gen != _generation) return;

            // Drop the fill-behavior animations so the programmatically set
            // Opacity/Scale values take effect (otherwise they stay at 0.94).
            Card.BeginAnimation(OpacityProperty, null);
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            Card.Opacity = 0;
            CardScale.ScaleX = 0.92;
            CardScale.ScaleY = 0.92;

            Visibility = Visibility.Collapsed;
            _dismissing = false;
        };
        Card.BeginAnimation(OpacityProperty, opacity);
        CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
        CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
    }

    private void OnCloseRequested(object? sender, EventArgs e) => Hide();

    private void Card_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks inside the card must not bubble to anything behind it.
        e.Handled = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Hide();
}
