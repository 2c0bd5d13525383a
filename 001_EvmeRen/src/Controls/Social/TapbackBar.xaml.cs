using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Social;
using EvmeRen.ViewModels.Social;

using Brushes = System.Windows.Media.Brushes;

namespace EvmeRen.Controls.Social;

/// <summary>
/// The quick reaction capsule that pops up above a message bubble. Like
/// <see cref="EmojiPicker"/> this is a single shared overlay: one instance
/// lives in the MainWindow chrome and chat surfaces open it on demand, so it
/// can sit above any view.
///
/// Unlike the picker this is anchored ABOVE the bubble rather than placed at a
/// raw click point, and it has no search box - you only react with one of the
/// fixed quick reactions here; everything else lives behind the trailing "+".
///
/// The capsule's open/close transitions are driven entirely in code.
/// </summary>
public partial class TapbackBar : System.Windows.Controls.UserControl
{
    /// <summary>The single shared instance - bound to MainWindow's Tapback host.</summary>
    public static TapbackBar? Current { get; private set; }

    private MessageBubbleViewModel? _bubble;
    private Window? _hostWindow;
    private bool _dismissing;

    // Bumped on every Show/Hide so a stale Completed handler from an earlier
    // close can't reset the fade of a capsule that has since been reopened.
    private int _generation;

    // Geometry mirrors the XAML so the capsule can be anchored above a bubble
    // without waiting for an ActualSize we don't have yet.
    private const double ButtonSize = 34.0;
    private const double CapsuleGap = 8.0;
    private const double EdgePadding = 12.0;

    public TapbackBar()
    {
        InitializeComponent();

        // The host window is captured on Loaded rather than taken as a parameter
        // in the constructor because the shared instance is created in XAML -
        // there's no code path to pass one in.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Current = this;
        var window = Window.GetWindow(this);
        if (!ReferenceEquals(window, _hostWindow))
        {
            if (_hostWindow != null)
            {
                _hostWindow.PreviewMouseDown -= HostWindow_PreviewMouseDown;
            }
            _hostWindow = window;
            if (_hostWindow != null)
            {
                _hostWindow.PreviewMouseDown += HostWindow_PreviewMouseDown;
            }
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Leave the window we subscribed to (the window reference could have
        // changed via OnLoaded).
        if (_hostWindow != null)
        {
            _hostWindow.PreviewMouseDown -= HostWindow_PreviewMouseDown;
            _hostWindow = null;
        }
    }

    /// <summary>
    /// Opens the capsule anchored just above <paramref name="anchor"/> (the
    /// bubble that was clicked). <paramref name="bubble"/> is the exact same
    /// instance the clicked bubble renders, so its
    /// <c>ToggleReactionCommand</c> is used directly - no lookup or relay is needed.
    /// </summary>
    public void Show(MessageBubbleViewModel bubble, FrameworkElement anchor)
    {
        if (bubble == null) return;

        _bubble = bubble;
        _dismissing = false;
        // Bumping here invalidates any fade from an earlier Hide still running, so its Completed
        // handler won't collapse this reopen.
        _generation++;

        BuildButtons(bubble);

        Visibility = Visibility.Visible;
        // Forces a layout pass so the capsule's measured size is available to the placement below
        // in this same call.
        UpdateLayout();

        // Before the first layout pass ActualWidth is 0; 1200x800 is only a fallback frame so the
        // clamp below still has bounds.
        double w = ActualWidth > 0 ? ActualWidth : 1200;
        double h = ActualHeight > 0 ? ActualHeight : 800;

        // The capsule's size is only known once it has rendered - measure it
        // first so the centering below can account for its real width.
        double need = Capsule.ActualWidth > 0 ? Capsule.ActualWidth : Capsule.DesiredSize.Width;
        double needH = Capsule.ActualHeight > 0 ? Capsule.ActualHeight : Capsule.DesiredSize.Height;
        // Fallback of seven buttons wide, e.g. 7 * 34 = 238, and one button plus the 4+4 vertical
        // padding high, 42.
        if (need <= 0) need = 7 * ButtonSize;
        if (needH <= 0) needH = ButtonSize + 8;

        // Where the bubble is currently on screen, in this host's space.
        double x = (w - need) / 2;
        double y = (h - needH) / 2;
        if (anchor != null)
        {
            try
            {
                var gt = anchor.TransformToVisual(this);
                Point a = gt.Transform(new Point(0, 0));
                // Centres the capsule on the bubble: a bubble at x=100 and 200 wide with a
                // 238-wide capsule gives 100 + 100 - 119 = 81.
                x = a.X + anchor.RenderSize.Width / 2 - need / 2;
                y = a.Y - needH - CapsuleGap;

                // No room above the bubble else drop it below instead of
                // clipping it off the top edge.
                if (y < EdgePadding)
                {
                    y = a.Y + anchor.RenderSize.Height + CapsuleGap;
                }
            }
            catch { /* anchor not in this tree - fall back to the centered frame above */ }
        }

        // Clamps into the host with 12 of padding on each side; if the host is narrower than the
        // capsule plus 24, Max wins and it sits at the left edge.
        x = Math.Max(EdgePadding, Math.Min(x, w - need - EdgePadding));
        y = Math.Max(EdgePadding, Math.Min(y, h - needH - EdgePadding));

        System.Windows.Controls.Canvas.SetLeft(Capsule, x);
        System.Windows.Controls.Canvas.SetTop(Capsule, y);

        AnimateIn();
    }

    private void BuildButtons(MessageBubbleViewModel bubble)
    {
        // Rebuilt on every Show so the highlighted button follows the bubble's current reaction.
        ButtonRow.Children.Clear();

        string applied = bubble.MyReaction;

        foreach (string emoji in TapbackCatalog.Quick)
        {
            // At most one button is highlighted, the one matching the bubble's own reaction; if
            // none matches, none is.
            bool isApplied = emoji == applied;
            ButtonRow.Children.Add(BuildReactionButton(emoji, isApplied));
        }

        ButtonRow.Children.Add(BuildMoreButton());
    }

    private Border BuildReactionButton(string emoji, bool isApplied)
    {
        var face = new TextBlock
        {
            Text = emoji,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Emoji"),
            FontSize = 18,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var button = new Border
        {
            Width = ButtonSize,
            Height = ButtonSize,
            CornerRadius = new CornerRadius(17),
            Background = isApplied
                ? new SolidColorBrush(Color.FromRgb(0x14, 0x3A, 0x22))
                : Brushes.Transparent,
            Child = face,
            Cursor = System.Windows.Input.Cursors.Hand,
            RenderTransformOrigin = new Point(0.5, 0.5),
            ToolTip = isApplied
                ? LocalizationManager.Tr("Remove reaction")
                : LocalizationManager.Tr("React"),
        };

        // Per-button ScaleTransform drives the hover swell (1.0 -> 1.15).
        var scale = new ScaleTransform(1.0, 1.0);
        button.RenderTransform = scale;

        button.MouseEnter += (_, _) => AnimateScale(scale, 1.15);
        button.MouseLeave += (_, _) => AnimateScale(scale, 1.0);

        button.MouseLeftButtonUp += (_, e) =>
        {
            // Handled so the press doesn't also reach the host window's click-outside handling or
            // the bubble beneath.
            e.Handled = true;
            ApplyReaction(emoji);
        };

        return button;
    }

    private Border BuildMoreButton()
    {
        // A vector path sidesteps any icon-font codepoint mapping entirely.
        var plus = new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse(
                "M11,5 L13,5 L13,11 L19,11 L19,13 L13,13 L13,19 L11,19 L11,13 L5,13 L5,11 L11,11 Z"),
            Fill = new SolidColorBrush(Color.FromRgb(0xBB, 0xBB, 0xBB)),
            Stretch = System.Windows.Media.Stretch.Uniform,
            Width = 14,
            Height = 14,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var button = new Border
        {
            Width = ButtonSize,
            Height = ButtonSize,
            CornerRadius = new CornerRadius(17),
            Background = Brushes.Transparent,
            Child = plus,
            Cursor = System.Windows.Input.Cursors.Hand,
            RenderTransformOrigin = new Point(0.5, 0.5),
            ToolTip = LocalizationManager.Tr("More reactions"),
        };

        // Same per-button hover swell as BuildReactionButton above.
        var scale = new ScaleTransform(1.0, 1.0);
        button.RenderTransform = scale;

        button.MouseEnter += (_, _) => AnimateScale(scale, 1.15);
        button.MouseLeave += (_, _) => AnimateScale(scale, 1.0);

        button.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;

            // Close out THIS capsule first, then open the full picker.
            OpenFullPicker();
        };

        return button;
    }

    private void ApplyReaction(string emoji)
    {
        // Captured before Hide, because Hide's fade ends by clearing _bubble.
        var bubble = _bubble;
        Hide();

        if (bubble?.ToggleReactionCommand?.CanExecute(emoji) == true)
        {
            bubble.ToggleReactionCommand.Execute(emoji);
        }
    }

    private void OpenFullPicker()
    {
        var bubble = _bubble;
        // Read before Hide so the picker opens where the capsule was; the hide fade doesn't move
        // it, but the position must be read while the capsule still belongs to this open.
        double cx = System.Windows.Controls.Canvas.GetLeft(Capsule);
        double cy = System.Windows.Controls.Canvas.GetTop(Capsule);

        Hide();

        if (bubble == null) return;

        // The callback closes over the captured bubble, not _bubble, so a pick made after this
        // capsule has closed still reaches the right message.
        EmojiPicker.Current?.ShowAt(cx, cy, chosen =>
        {
            if (bubble.ToggleReactionCommand?.CanExecute(chosen) == true)
            {
                bubble.ToggleReactionCommand.Execute(chosen);
            }
        });
    }

    /// <summary>
    /// Shared by the per-button hover swell on the reaction buttons and the
    /// trailing "+" button.
    /// </summary>
    private static void AnimateScale(ScaleTransform scale, double to)
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var anim = new DoubleAnimation(to, TimeSpan.FromMilliseconds(120))
        {
            EasingFunction = ease,
        };

        // One animation drives both axes so the swell stays uniform; a new BeginAnimation takes
        // over from the running one at its current value, so a quick enter/leave doesn't jump.
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    /// <summary>
    /// Fade-in (130ms) + a small scale 0.92 -> 1.0 (150ms).
    /// </summary>
    private void AnimateIn()
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

        // Fade ONLY the small capsule card, never the whole control's Opacity.
        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(130)) { EasingFunction = ease };
        Capsule.BeginAnimation(UIElement.OpacityProperty, fade);

        var scale = new DoubleAnimation(0.92, 1, TimeSpan.FromMilliseconds(150)) { EasingFunction = ease };
        CapsuleScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
        CapsuleScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
    }

    /// <summary>
    /// Fades the capsule out and then collapses the control. Reentry-guarded
    /// via <see cref="_dismissing"/> so a second Hide() during the fade just
    /// collapses instead of starting another fade.
    /// </summary>
    public void Hide()
    {
        // Already closing or never shown: collapse at once with no fade. The leftover fade still
        // finishes and runs its reset, since the generation is unchanged.
        if (_dismissing || Visibility != Visibility.Visible)
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        _dismissing = true;
        var gen = ++_generation;

        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };

        // Fade ONLY the small capsule card, never the whole control's Opacity.
        var fade = new DoubleAnimation(Capsule.Opacity, 0, TimeSpan.FromMilliseconds(110))
        {
            EasingFunction = ease,
        };

        fade.Completed += (_, _) =>
        {
            // A Show() that landed mid-fade has bumped _generation - abandon,
            // so the stale handler can't yank a freshly reopened capsule shut.
            if (gen != _generation) return;

            // Clear the animations BEFORE re-hiding, so the Capsule reflects
            // its local assignments again rather than the finished animations'
            // held values.
            Capsule.BeginAnimation(UIElement.OpacityProperty, null);
            CapsuleScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            CapsuleScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            // Resets to the same starting state the XAML declares, so the next AnimateIn runs from
            // 0 and 0.92.
            Capsule.Opacity = 0;
            CapsuleScale.ScaleX = 0.92;
            CapsuleScale.ScaleY = 0.92;

            Visibility = Visibility.Collapsed;
            _dismissing = false;

            // Drop the captured bubble only once nothing reopened under us -
            // off the shared instance it must not linger for a later room.
            _bubble = null;
        };

        Capsule.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>
    /// Click-outside dismissal: any press in the host window that doesn't land
    /// inside the capsule closes it.
    /// </summary>
    private void HostWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Ignores presses while hidden or mid-fade, so one outside click can't start two hides.
        if (Visibility != Visibility.Visible || _dismissing) return;

        if (e.OriginalSource is DependencyObject source && IsDescendantOf(source, Capsule))
        {
            return;
        }

        Hide();
    }

    private void Capsule_MouseDown(object sender, MouseButtonEventArgs e)
        // Swallow clicks on the card itself so they don't bubble on to the
        // surfaces behind it.
        => e.Handled = true;

    private static bool IsDescendantOf(DependencyObject node, DependencyObject ancestor)
    {
        while (node != null)
        {
            if (ReferenceEquals(node, ancestor)) return true;

            // Content elements such as Run aren't Visuals, and VisualTreeHelper throws on them, so
            // those climb the logical tree instead.
            node = node is Visual || node is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }

        return false;
    }
}
