/*
 * Shows a centered welcome card over the host window for a given gate version, with a
 * fade-and-scale entrance and exit. While loaded, the overlay publishes itself as Current, and a
 * blocker registered once per process lets PopupTrafficController ask whether it is showing. A
 * click anywhere in the host window outside the card dismisses it, as does the close button. When
 * the exit animation finishes, the card is reset and Closed is raised. A generation counter ties
 * each exit animation to the Hide that started it, so a completion left over from an earlier Hide
 * does nothing.
 */
using EvmeRen.Helpers.Animation;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Helpers;
using EvmeRen.Services.Core;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.ViewModels;

namespace EvmeRen.Controls;

public partial class WelcomeOverlay : UserControl {
    private const string DiscordInviteUrl = "https://discord.gg/example-invite";

    private WelcomeWindowViewModel _vm;

    /// <summary>
    /// True while the exit animation runs. Outside clicks are ignored during it, and a second Hide
    /// collapses the overlay at once.
    /// </summary>
    private bool _dismissing;

    /// <summary>
    /// Bumped by every Show and animated Hide. An exit completion acts only if no newer Show or
    /// Hide has run since it started.
    /// </summary>
    private int _generation;

    private Window _hostWindow;

    /// <summary>
    /// Static, so the blocker is registered once for all instances.
    /// </summary>
    private static bool _blockerRegistered;

    /// <summary>
    /// Set in OnLoaded and not cleared on unload, so it names the most recently loaded instance.
    /// </summary>
    public static WelcomeOverlay Current {
        get;
        private set;
    }
    /// <summary>
    /// Raised only after an animated exit completes, not when Hide collapses the overlay
    /// immediately.
    /// </summary>
    public event EventHandler Closed;
    public WelcomeOverlay() {
        try {
            // A theme setup failure is swallowed so the overlay can still be built.
            PulseThemeManager.Initialize();
        }
        catch {
        }
        this.InitializeComponent();
        base.Loaded += new System.Windows.RoutedEventHandler(OnLoaded);
        base.Unloaded += new System.Windows.RoutedEventHandler(OnUnloaded);
    }

    private void OnLoaded(object sender, System.Windows.RoutedEventArgs e) {
        WelcomeOverlay.Current = this;
        // Moves the preview-mouse subscription to the window now holding the control, removing it
        // from any previous window so clicks are not handled twice.
        Window win = System.Windows.Window.GetWindow(this);
        if ((object)win != this._hostWindow) {
            if ((object)this._hostWindow != null) {
                ((System.Windows.UIElement)this._hostWindow).PreviewMouseDown -= this.HostWindow_PreviewMouseDown;
            }
            this._hostWindow = win;
            if ((object)this._hostWindow != null) {
                ((System.Windows.UIElement)this._hostWindow).PreviewMouseDown += this.HostWindow_PreviewMouseDown;
            }
        }
    }

    private void OnUnloaded(object sender, System.Windows.RoutedEventArgs e) {
        if ((object)this._hostWindow != null) {
            ((System.Windows.UIElement)this._hostWindow).PreviewMouseDown -= this.HostWindow_PreviewMouseDown;
            this._hostWindow = null;
        }
    }

    /// <summary>
    /// A null gate version becomes empty. A new view model is created on every call and bound to
    /// the card.
    /// </summary>
    public void Show(string gateVersion) {
        this._dismissing = false;
        // Invalidates any pending exit completion, so a Hide still fading out cannot collapse this
        // new Show.
        this._generation++;
        WelcomeOverlay.EnsureBlockerRegistered();
        this._vm = new WelcomeWindowViewModel(gateVersion ?? string.Empty);
        ((System.Windows.FrameworkElement)this.Card).DataContext = this._vm;
        base.Visibility = System.Windows.Visibility.Visible;
        // Forces a layout pass so ActualWidth and ActualHeight are valid before the card is sized;
        // without it they can still be 0.
        base.UpdateLayout();
        double hostW = ((base.ActualWidth > 0.0) ? base.ActualWidth : 1200.0);
        double hostH = ((base.ActualHeight > 0.0) ? base.ActualHeight : 800.0);
        // The card width keeps a 32-pixel margin each side, clamped to the range 360 to 780. A
        // 1200-wide host gives 780; a 400-wide host gives 360 even though 336 would fit.
        double cardW = Math.Min(780.0, Math.Max(360.0, hostW - 64.0));
        ((System.Windows.FrameworkElement)this.Card).Width = cardW;
        ((System.Windows.FrameworkElement)this.Card).MaxHeight = Math.Max(480.0, hostH * 0.62);
        base.UpdateLayout();
        // Uses the measured height if it exists, else the desired height, else an estimate capped
        // at 700.
        double cardH = ((((System.Windows.FrameworkElement)this.Card).ActualHeight > 0.0) ? ((System.Windows.FrameworkElement)this.Card).ActualHeight : (((System.Windows.UIElement)this.Card).DesiredSize.Height > 0.0) ? ((System.Windows.UIElement)this.Card).DesiredSize.Height : Math.Min(700.0, hostH - 56.0));
        // Centers the card, but never closer than 12 to the left edge or 24 to the top. For a
        // 1200-wide host and a 780-wide card, left is 210.
        double left = Math.Max(12.0, (hostW - cardW) / 2.0);
        double top = Math.Max(24.0, (hostH - cardH) / 2.0);
        System.Windows.Controls.Canvas.SetLeft((System.Windows.UIElement)this.Card, left);
        System.Windows.Controls.Canvas.SetTop((System.Windows.UIElement)this.Card, top);
        ((System.Windows.UIElement)this.Card).RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
        this.AnimateIn();
    }

    /// <summary>
    /// Fades the card in over 150 ms and grows it from 92% over 170 ms.
    /// </summary>
    private void AnimateIn() {
        CubicEase ease = new CubicEase {
            EasingMode = EasingMode.EaseOut
        };
        DoubleAnimation fadeIn = new DoubleAnimation(0.0, 1.0, System.TimeSpan.FromMilliseconds(150.0)) {
            EasingFunction = ease
        };
        DoubleAnimation scaleIn = new DoubleAnimation(0.92, 1.0, System.TimeSpan.FromMilliseconds(170.0)) {
            EasingFunction = ease
        };
        ((UIElement)this.Card).BeginAnimation(System.Windows.UIElement.OpacityProperty, fadeIn);
        ((Animatable)this.CardScale).BeginAnimation(ScaleTransform.ScaleXProperty, scaleIn);
        ((Animatable)this.CardScale).BeginAnimation(ScaleTransform.ScaleYProperty, scaleIn);
    }

    private static void EnsureBlockerRegistered() {
        if (!WelcomeOverlay._blockerRegistered) {
            WelcomeOverlay._blockerRegistered = true;
            // The lambda reads Current at query time, so it reports on whichever instance is
            // loaded then.
            PopupTrafficController.RegisterBlocker("WhatsNew", () => { WelcomeOverlay currentWelcomeOverlay = WelcomeOverlay.Current; return currentWelcomeOverlay != null && currentWelcomeOverlay.Visibility == System.Windows.Visibility.Visible; });
        }
    }

    public void Hide() {
        // A repeated Hide during the exit, or a Hide on an already hidden overlay, collapses it at
        // once without raising Closed.
        if (this._dismissing || base.Visibility != System.Windows.Visibility.Visible) {
            base.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }
        this._dismissing = true;
        int gen = ++this._generation;
        CubicEase easing = new CubicEase {
            EasingMode = EasingMode.EaseIn
        };
        DoubleAnimation fadeOut = new DoubleAnimation(((UIElement)this.Card).Opacity, 0.0, System.TimeSpan.FromMilliseconds(120.0)) {
            EasingFunction = easing
        };
        DoubleAnimation scaleOut = new DoubleAnimation(1.0, 0.94, System.TimeSpan.FromMilliseconds(120.0)) {
            EasingFunction = easing
        };
        ((Timeline)fadeOut).Completed += delegate {
            // A completion superseded by a newer Show or Hide skips the reset.
            if (gen == this._generation) {
                ((UIElement)this.Card).BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
                ((Animatable)this.CardScale).BeginAnimation(ScaleTransform.ScaleXProperty, null);
                ((Animatable)this.CardScale).BeginAnimation(ScaleTransform.ScaleYProperty, null);
                ((UIElement)this.Card).Opacity = 0.0;
                // Resets to the entrance start values, so the next Show begins from the same
                // state.
                this.CardScale.ScaleX = 0.92;
                this.CardScale.ScaleY = 0.92;
                ((UIElement)this).Visibility = System.Windows.Visibility.Collapsed;
                this._dismissing = false;
                EventHandler closed = this.Closed;
                closed?.Invoke(this, EventArgs.Empty);
            }
        };
        ((UIElement)this.Card).BeginAnimation(System.Windows.UIElement.OpacityProperty, fadeOut);
        ((Animatable)this.CardScale).BeginAnimation(ScaleTransform.ScaleXProperty, scaleOut);
        ((Animatable)this.CardScale).BeginAnimation(ScaleTransform.ScaleYProperty, scaleOut);
    }

    /// <summary>
    /// Runs for every mouse press in the host window before any control handles it.
    /// </summary>
    private void HostWindow_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
        if (base.Visibility == System.Windows.Visibility.Visible && !this._dismissing) {
            DependencyObject src = ((System.Windows.RoutedEventArgs)e).OriginalSource as DependencyObject;
            // A press with no identifiable source also counts as outside the card.
            if (src == null || !WelcomeOverlay.IsDescendantOf(src, this.Card)) {
                this.Hide();
            }
        }
    }

    /// <summary>
    /// Stops the bubbling MouseDown at the card. The window-level preview handler has already run
    /// by then and uses IsDescendantOf instead.
    /// </summary>
    private void Card_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
        ((System.Windows.RoutedEventArgs)e).Handled = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) {
        this.Hide();
    }

    private void JoinDiscord_Click(object sender, RoutedEventArgs e) {
        try {
            // Failures to open the invite link are swallowed, and the overlay stays open.
            AppLinkRouter.Open(WelcomeOverlay.DiscordInviteUrl);
        }
        catch {
        }
    }

    /// <summary>
    /// Walks upward using the visual parent for visuals and the logical parent otherwise, so a
    /// click on a Run inside the card's text still reaches the card.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject node, DependencyObject ancestor) {
        while (node != null) {
            if ((object)node == ancestor) {
                return true;
            }
            node = ((node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D) ? System.Windows.Media.VisualTreeHelper.GetParent(node) : System.Windows.LogicalTreeHelper.GetParent(node));
        }
        return false;
    }
}
