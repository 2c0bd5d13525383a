/*
 * Shows a full-window announcement card for one feature, animates it in and out, and dismisses it
 * on presses outside the card or through its action buttons. Show builds a view model from the
 * feature id, sizes and centers the card on its canvas, then starts the entrance animation. Hide
 * plays a fade-scale out and raises Closed only if no later Show or Hide has run, which a
 * generation counter tracks. While loaded, the control hooks the host window's PreviewMouseDown so
 * outside presses call Hide. A static Current reference and a one-time blocker registration let
 * PopupTrafficController ask whether the overlay is visible.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers.Animation;
using EvmeRen.Services.Core;
using EvmeRen.ViewModels;

namespace EvmeRen.Controls
{
    /// <summary>
    /// Cinematic announcement for a New-or-Revamped feature: an aurora
    /// background, a hero shield, and a frosted card.
    /// </summary>
    public partial class FeatureSpotlightOverlay : UserControl
    {
        /// <summary>The live instance, so the popup blocker can check whether the
        /// cinematic is on screen.</summary>
        public static FeatureSpotlightOverlay? Current { get; private set; }

        /// <summary>
        /// Raised only when the animated hide finishes for the latest generation, not when Hide
        /// collapses the control at once through its early return.
        /// </summary>
        public event EventHandler? Closed;

        private FeatureSpotlightViewModel? _vm;
        /// <summary>
        /// True from the start of the fade-out until its completion handler runs; it makes a second
        /// Hide collapse immediately and makes the window hook ignore presses.
        /// </summary>
        private bool _dismissing;
        /// <summary>
        /// Bumped by both Show and Hide so a stale fade-out can tell it was superseded: Hide
        /// captures 3, a Show within 120 ms makes it 4, and the completion handler holding 3 then
        /// leaves the reshown card alone.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Remembers which window holds the PreviewMouseDown handler so it can be detached from
        /// that same window.
        /// </summary>
        private System.Windows.Window? _hostWindow;

        public FeatureSpotlightOverlay()
        {
            InitializeComponent();

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Current = this;
            // Hook PreviewMouseDown on the host window so presses outside the
            // card close the cinematic.
            var win = Window.GetWindow(this);
            // Loaded can fire again after the control is re-parented; comparing with the stored
            // window avoids a double subscription and detaches from the old window before
            // attaching to the new one.
            if (!ReferenceEquals(win, _hostWindow))
            {
                if (_hostWindow != null)
                    _hostWindow.PreviewMouseDown -= HostWindow_PreviewMouseDown;
                _hostWindow = win;
                if (_hostWindow != null)
                    _hostWindow.PreviewMouseDown += HostWindow_PreviewMouseDown;
            }
        }

        /// <summary>
        /// Detaches the window hook but leaves Current pointing at this instance.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_hostWindow != null)
            {
                _hostWindow.PreviewMouseDown -= HostWindow_PreviewMouseDown;
                _hostWindow = null;
            }
        }

        /// <summary>Shows the cinematic for the given feature.</summary>
        public void Show(string featureId)
        {
            // Clearing the flag and bumping the generation lets a Show during a pending fade-out
            // take over, because the old completion handler then returns early.
            _dismissing = false;
            _generation++;
            EnsureBlockerRegistered();
            _vm = new FeatureSpotlightViewModel(featureId ?? string.Empty);
            Card.DataContext = _vm;
            Visibility = Visibility.Visible;
            // Forces a layout pass so ActualWidth and ActualHeight reflect the host; if they are
            // still zero, 1200 by 800 is assumed.
            UpdateLayout();

            // Responsive canvas placement: size the card to the canvas and center it.
            double hostW = ActualWidth > 0 ? ActualWidth : 1200;
            double hostH = ActualHeight > 0 ? ActualHeight : 800;
            // Width is host minus 64, kept within 360 to 1180: host 1000 gives 936, host 300 gives
            // 360 and host 1400 gives 1180. Max height is host minus 40, within 480 to 960, so
            // host 800 gives 760.
            double cardW = Math.Min(1180, Math.Max(360, hostW - 64));
            Card.Width = cardW;
            Card.MaxHeight = Math.Min(960, Math.Max(480, hostH - 40));
            // A second layout pass lets the card's height reflect its new width before it is
            // centered.
            UpdateLayout();
            SizeProgressFill();

            // Falls back to the desired height, then to host height minus 56 capped at 820, when
            // no measured height exists.
            double cardH = Card.ActualHeight > 0 ? Card.ActualHeight
                : (Card.DesiredSize.Height > 0 ? Card.DesiredSize.Height : Math.Min(820, hostH - 56));
            // Centers the card with floors of 12 and 20: host 1000 and card 936 give left 32,
            // while host 300 and card 360 give minus 30, clamped to 12.
            double left = Math.Max(12, (hostW - cardW) / 2);
            double top = Math.Max(20, (hostH - cardH) / 2);
            Canvas.SetLeft(Card, left);
            Canvas.SetTop(Card, top);
            // Centering the transform origin makes the scale animations grow and shrink the card
            // around its middle.
            Card.RenderTransformOrigin = new Point(0.5, 0.5);
            AnimateIn();
        }

        private void AnimateIn()
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)) { EasingFunction = ease };
            var scale = new DoubleAnimation(0.92, 1, TimeSpan.FromMilliseconds(170)) { EasingFunction = ease };

            SmoothMotion.HoldFor(Card, 170, 1.0);

            // Opacity goes from 0 to 1 over 150 ms; one scale animation of 0.92 to 1 over 170 ms
            // drives both axes so they stay in step.
            Card.BeginAnimation(OpacityProperty, fade);
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
            StartGlowPulse();
        }

        /// <summary>Sets the cyan halo behind the card to its steady blur and opacity.</summary>
        private void StartGlowPulse()
        {
            try
            {
                if (CardGlow == null) return;
                // Removing any running animations first lets the local values set below take
                // effect.
                CardGlow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty, null);
                CardGlow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, null);
            CardGlow.BlurRadius = 30;
                CardGlow.Opacity = 0.78;
            }
            catch { }
        }

        private void StopGlowPulse()
        {
            try
            {
                if (CardGlow == null) return;
                // Only clears animations; the local blur and opacity set by StartGlowPulse remain.
                CardGlow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty, null);
                CardGlow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, null);
            }
            catch { }
        }

        private static void EnsureBlockerRegistered()
        {
            // Static, so registration happens once per process; the lambda reads Current each time
            // it runs, following whichever instance loaded last.
            if (_blockerRegistered) return;
            _blockerRegistered = true;
            PopupTrafficController.RegisterBlocker("FeatureSpotlight",
                () => Current is { } c && c.Visibility == Visibility.Visible);
        }

        private static bool _blockerRegistered;

        /// <summary>Closes the cinematic with a soft fade-scale.</summary>
        public void Hide()
        {
            // Already fading or not shown: collapse with no animation and without raising Closed.
            if (_dismissing || Visibility != Visibility.Visible)
            {
                Visibility = Visibility.Collapsed;
                return;
            }

            _dismissing = true;
            int gen = ++_generation;
            var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
            // Fading from the current opacity avoids a jump to full opacity when Hide interrupts
            // the entrance.
            var fadeOut = new DoubleAnimation(Card.Opacity, 0, TimeSpan.FromMilliseconds(120)) { EasingFunction = ease };
            var scaleOut = new DoubleAnimation(1, 0.94, TimeSpan.FromMilliseconds(120)) { EasingFunction = ease };
            fadeOut.Completed += (_, _) =>
            {
                if (gen != _generation) return;
                // Animations are cleared because their held end values would override local
                // values; the card is then reset to the entrance start state of opacity 0 and
                // scale 0.92.
                Card.BeginAnimation(OpacityProperty, null);
                CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                Card.Opacity = 0;
                CardScale.ScaleX = 0.92;
                CardScale.ScaleY = 0.92;
                StopGlowPulse();
                Visibility = Visibility.Collapsed;
                _dismissing = false;
                // Raised after every reset, so a handler may call Show again right away.
                Closed?.Invoke(this, EventArgs.Empty);
            };
            Card.BeginAnimation(OpacityProperty, fadeOut);
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleOut);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleOut);
        }

        // ------------------------------------------------------------------
        // Click routing
        // ------------------------------------------------------------------

        private void HostWindow_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (Visibility != Visibility.Visible || _dismissing) return;
            // Ignore presses whose original source lies inside the card.
            if (e.OriginalSource is System.Windows.DependencyObject src && IsDescendantOf(src, Card))
                return;
            Hide();
        }

        /// <summary>
        /// The window's PreviewMouseDown tunnels before this bubbling handler runs, so marking it
        /// handled does not stop the outside-press check, which relies on IsDescendantOf instead.
        /// </summary>
        private void Card_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Swallow inside-card clicks so they never bubble to the overlay.
            e.Handled = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Hide();

        /// <summary>Sizes the progress fill to the view model's progress fraction.</summary>
        private void SizeProgressFill()
        {
            try
            {
                if (ProgressFill == null || _vm == null) return;
                // Fraction 0.25 gives 40; a fraction above 1 clamps to 160 and a negative one to
                // 0.
                double clipW = 160; // the rail's fixed width.
                ProgressFill.Width = Math.Max(0, Math.Min(clipW, clipW * _vm.ProgressFraction));
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Actions: a store tile's own item, the Artifacts store shelf, and
        // the trophy-artifact room.
        // ------------------------------------------------------------------

        /// <summary>Store tile: opens the store item named by the button's Tag.</summary>
        private void StoreTile_Click(object sender, RoutedEventArgs e)
        {
            // A missing, non-string or empty Tag does nothing.
            string id = (sender as Button)?.Tag as string ?? string.Empty;
            if (id.Length == 0) return;
            OpenStoreItem(id);
        }

        /// <summary>"Store" action: closes the cinematic and opens the Store on
        /// its Artifacts category.</summary>
        private void OpenStoreShelf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Prefers the window containing this control, falling back to the first MainWindow
                // open in the application.
                var main = Window.GetWindow(this) as MainWindow
                    ?? System.Windows.Application.Current?.Windows
                        .OfType<MainWindow>().FirstOrDefault();
                // Hide only starts the fade, so navigation happens while the card is still fading
                // out.
                Hide();
                main?.NavigateToStoreCategory("Artifacts");
            }
            catch { }
        }

        /// <summary>"Room" action: closes the cinematic and reveals the trophy
        /// artifact.</summary>
        private void OpenArtifactsRoom_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var main = Window.GetWindow(this) as MainWindow
                    ?? System.Windows.Application.Current?.Windows
                        .OfType<MainWindow>().FirstOrDefault();
                Hide();
                main?.RestoreAndRevealTrophyObject(string.Empty);
            }
            catch { }
        }

        /// <summary>Dismisses the cinematic and opens the given store item's page.</summary>
        private void OpenStoreItem(string storeItemId)
        {
            try
            {
                var main = Window.GetWindow(this) as MainWindow
                    ?? System.Windows.Application.Current?.Windows
                        .OfType<MainWindow>().FirstOrDefault();
                Hide();
                main?.NavigateToStorePage(storeItemId);
            }
            catch { }
        }

        /// <summary>
        /// Uses the visual parent for Visual and Visual3D nodes and the logical parent otherwise,
        /// since content elements such as text runs are not visuals; reaching a null parent returns
        /// false.
        /// </summary>
        private static bool IsDescendantOf(System.Windows.DependencyObject node, System.Windows.DependencyObject ancestor)
        {
            while (node != null)
            {
                if (ReferenceEquals(node, ancestor)) return true;
                node = node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                    : System.Windows.LogicalTreeHelper.GetParent(node);
            }
            return false;
        }
    }
}
