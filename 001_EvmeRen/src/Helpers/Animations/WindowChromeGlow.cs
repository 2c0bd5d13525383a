/*
 * Adds an animated glowing border to a Window or Border through the AnimatedBorder attached
 * property. Setting it to true sends the element to AttachToWindow or AttachToBorder, which wait
 * for Loaded if needed. They then call ApplyWindowChrome or ApplyBorderChrome. Each one assigns a
 * fresh DrawingBrush holding two radial sparks and starts or stops
 * AnimationUtilities.StartCWCCWSparks. The choice follows window activation or border visibility,
 * plus PerformanceSettings. The returned stop action lives in a closure, and the static
 * PerformanceSettings.Changed subscription is removed on Closed or Unloaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvmeRen.Helpers.Animations
{
    public static class WindowChromeGlow
    {
        // ── Brand tokens ─────────────────────────────────────────────────────
        private static readonly Color AccentColor = Color.FromRgb(0x00, 0xC8, 0x53); // #00C853

        // Dark base the sparks are drawn over.
        private static readonly Color BaseColor = Color.FromArgb(0xFF, 0x00, 0x16, 0x0A); // #00160A

        // ── Attached properties ──────────────────────────────────────────────

        public static readonly DependencyProperty AnimatedBorderProperty =
            DependencyProperty.RegisterAttached(
                "AnimatedBorder", typeof(bool), typeof(WindowChromeGlow),
                new PropertyMetadata(false, OnAnimatedBorderChanged));

        /// <summary>
        /// Private guard flag, registered as "IsChromeGlowApplied" and read only through
        /// GetIsApplied and SetIsApplied, so each element is set up at most once.
        /// </summary>
        private static readonly DependencyProperty IsAppliedProperty =
            DependencyProperty.RegisterAttached(
                "IsChromeGlowApplied", typeof(bool), typeof(WindowChromeGlow),
                new PropertyMetadata(false));

        public static bool GetAnimatedBorder(DependencyObject obj) =>
            (bool)obj.GetValue(AnimatedBorderProperty);

        public static void SetAnimatedBorder(DependencyObject obj, bool value) =>
            obj.SetValue(AnimatedBorderProperty, value);

        // ── Callbacks ────────────────────────────────────────────────────────

        private static void OnAnimatedBorderChanged(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A false value returns here, so turning the property off leaves existing sparks and
            // handlers in place. Targets that are neither Window nor Border are ignored.
            if ((bool)e.NewValue is false) return;

            // The property can be attached either to a Window or to a Border.
            if (d is Window window)
            {
                AttachToWindow(window);
            }
            else if (d is Border border)
            {
                AttachToBorder(border);
            }
        }

        private static void AttachToWindow(Window window)
        {
            if (window.IsLoaded)
            {
                ApplyWindowChrome(window);
            }
            else
            {
                // The handler is declared as null first so the lambda can refer to itself and
                // unsubscribe, making it run once on the first Loaded.
                RoutedEventHandler? handler = null;
                handler = (_, _) =>
                {
                    window.Loaded -= handler;
                    ApplyWindowChrome(window);
                };
                window.Loaded += handler;
            }
        }

        private static void AttachToBorder(Border border)
        {
            if (border.IsLoaded)
            {
                ApplyBorderChrome(border);
            }
            else
            {
                // Same one-shot Loaded pattern as for windows.
                RoutedEventHandler? handler = null;
                handler = (_, _) =>
                {
                    border.Loaded -= handler;
                    ApplyBorderChrome(border);
                };
                border.Loaded += handler;
            }
        }

        // ── Apply / wire up ──────────────────────────────────────────────────

        private static void ApplyWindowChrome(Window window)
        {
            // Setting the property false and then true again calls this again. The flag stops a
            // second brush and a duplicate set of event handlers.
            if (GetIsApplied(window)) return;
            SetIsApplied(window, true);

            // Give windows without a border a visible one for the glow.
            if (IsZeroThickness(window.BorderThickness))
            {
                // Only applies when all four sides are 0; a window with any nonzero side keeps its
                // own thickness.
                window.BorderThickness = new Thickness(2);
            }

            // Each call builds new spark brushes, so two windows never share the brushes their
            // animations drive.
            var (cw, ccw, chromeBrush) = CreateChromeBrushPair();
            window.BorderBrush = chromeBrush;

            // Animate only while the window is active and animations are allowed.
            Action? stop = null;
            // Queues UpdateAnimation on the window's dispatcher instead of running it where
            // Changed was raised. Any exception from BeginInvoke is swallowed.
            Action onPerfChanged = () =>
            {
                try { window.Dispatcher.BeginInvoke(() => UpdateAnimation()); } catch { }
            };

            // The ??= keeps at most one running spark animation. For example, two Activated events
            // in a row find stop already set, so nothing restarts. Any false condition runs stop
            // and clears it, so the next true starts afresh.
            void UpdateAnimation()
            {
                bool shouldAnimate = window.IsActive
                    && !PerformanceSettings.DisableAnimations
                    && !PerformanceSettings.ReduceBackground;
                if (shouldAnimate)
                {
                    stop ??= AnimationUtilities.StartCWCCWSparks(cw, ccw);
                }
                else
                {
                    stop?.Invoke();
                    stop = null;
                }
            }

            // Both events funnel into UpdateAnimation, which reads IsActive to decide instead of
            // trusting which event fired.
            window.Activated += (_, _) => UpdateAnimation();
            window.Deactivated += (_, _) => UpdateAnimation();
            window.Closed += (_, _) =>
            {
                stop?.Invoke();
                stop = null;
                // Drops the static subscription so a closed window's callback is no longer queued
                // on every settings change.
                PerformanceSettings.Changed -= onPerfChanged;
            };

            PerformanceSettings.Changed += onPerfChanged;
            // Sets the initial state right away, because an already-active window raises no
            // Activated event.
            UpdateAnimation();
        }

        private static void ApplyBorderChrome(Border border)
        {
            if (GetIsApplied(border)) return;
            SetIsApplied(border, true);

            var (cw, ccw, chromeBrush) = CreateChromeBrushPair();
            border.BorderBrush = chromeBrush;

            // Animate only while the border is visible and animations are allowed.
            Action? stop = null;
            Action onPerfChanged = () =>
            {
                try { border.Dispatcher.BeginInvoke(() => UpdateAnimation()); } catch { }
            };

            void UpdateAnimation()
            {
                // Uses IsVisible where the window version uses IsActive; the rest of the logic
                // matches ApplyWindowChrome.
                bool shouldAnimate = border.IsVisible
                    && !PerformanceSettings.DisableAnimations
                    && !PerformanceSettings.ReduceBackground;
                if (shouldAnimate)
                {
                    stop ??= AnimationUtilities.StartCWCCWSparks(cw, ccw);
                }
                else
                {
                    stop?.Invoke();
                    stop = null;
                }
            }

            border.IsVisibleChanged += (_, _) => UpdateAnimation();
            // Restores the static subscription and the sparks when the border returns to the tree.
            border.Loaded += (_, _) =>
            {
                // Removing before adding keeps exactly one subscription even if Loaded fires while
                // the handler is still attached.
                PerformanceSettings.Changed -= onPerfChanged;
                PerformanceSettings.Changed += onPerfChanged;
                UpdateAnimation();
            };
            // Paired with the Loaded handler above: removal from the tree stops the sparks and
            // unsubscribes, and reloading restores both.
            border.Unloaded += (_, _) =>
            {
                stop?.Invoke();
                stop = null;
                PerformanceSettings.Changed -= onPerfChanged;
            };

            PerformanceSettings.Changed += onPerfChanged;
            UpdateAnimation();
        }

        /// <summary>
        /// Builds a frozen DrawingBrush of a dark base with two radial green sparks, one at the
        /// top center and one at the bottom center. Returns the two spark brushes (for
        /// AnimationUtilities.StartCWCCWSparks) and the enclosing DrawingBrush.
        /// </summary>
        private static (RadialGradientBrush cw, RadialGradientBrush ccw, DrawingBrush chromeBrush) CreateChromeBrushPair()
        {
            // The fully transparent stop keeps the accent's RGB, so the gradient fades in opacity
            // only instead of blending toward black.
            Color transparent = Color.FromArgb(0x00, 0x00, 0xC8, 0x53);
            Color dimGreen = Color.FromArgb(0x44, 0x00, 0xC8, 0x53);
            Color brightGreen = Color.FromArgb(0xCC, 0x00, 0xEE, 0x66);
            Color sparkCore = Color.FromArgb(0xEE, 0xCC, 0xFF, 0xDD);

            // Centers are relative to the brush bounds: (0.5, 0.0) is top center and (0.5, 1.0) is
            // bottom center. They are passed to StartCWCCWSparks in that order.
            var cw = MakeSpark(sparkCore, brightGreen, dimGreen, transparent, 0.5, 0.0);
            var ccw = MakeSpark(sparkCore, brightGreen, dimGreen, transparent, 0.5, 1.0);

            // A unit rectangle with Stretch.Fill scales the drawing to whatever area the border
            // paints. Children draw in order: the dark base first, then the two sparks over it.
            var baseRect = new RectangleGeometry(new Rect(0, 0, 1, 1));
            var drawingGroup = new DrawingGroup();
            drawingGroup.Children.Add(new GeometryDrawing(new SolidColorBrush(BaseColor), null, baseRect));
            drawingGroup.Children.Add(new GeometryDrawing(cw, null, baseRect));
            drawingGroup.Children.Add(new GeometryDrawing(ccw, null, baseRect));

            var chromeBrush = new DrawingBrush(drawingGroup)
            {
                Stretch = Stretch.Fill,
            };
            chromeBrush.Freeze();
            return (cw, ccw, chromeBrush);
        }

        private static RadialGradientBrush MakeSpark(
            Color core, Color bright, Color dim, Color clear, double centerX, double centerY)
        {
            // The radius is relative to the bounding box, so the spark is elliptical on non-square
            // areas. For example, a 400×300 border gives radii of 0.055×400 = 22 and 0.055×300 =
            // 16.5 units.
            var rad = new RadialGradientBrush
            {
                MappingMode = BrushMappingMode.RelativeToBoundingBox,
                GradientOrigin = new Point(centerX, centerY),
                Center = new Point(centerX, centerY),
                RadiusX = 0.055,
                RadiusY = 0.055,
            };
            // The core sits at the center, bright green reaches 30% of the radius, dim green 65%,
            // and the edge fades to clear.
            rad.GradientStops = new GradientStopCollection
            {
                new GradientStop(core, 0.0),
                new GradientStop(bright, 0.30),
                new GradientStop(dim, 0.65),
                new GradientStop(clear, 1.0),
            };
            return rad;
        }

        // ── Helpers ──────────────────────────────────────────────────────────

        private static bool IsZeroThickness(Thickness thickness)
            => thickness.Left == 0 && thickness.Top == 0
            && thickness.Right == 0 && thickness.Bottom == 0;

        private static bool GetIsApplied(DependencyObject obj) =>
            (bool)obj.GetValue(IsAppliedProperty);

        private static void SetIsApplied(DependencyObject obj, bool value) =>
            obj.SetValue(IsAppliedProperty, value);
    }
}
