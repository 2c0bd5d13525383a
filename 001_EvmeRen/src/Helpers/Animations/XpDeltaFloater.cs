using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using EvmeRen.Controls;
using EvmeRen.Resources.Converters;

namespace EvmeRen.Helpers.Animations;

/// <summary>
/// "+N XP" floating reward cue on earning: a mini XP ring that fills from
/// the old XP percent to the new one, plus the gain text, perched above the
/// target in its adorner layer. The cue is an ordinary child element
/// (<c>StackPanel</c>) of the adorner, moved with a <c>TranslateTransform</c>.
/// It pops in, drifts upward, holds, fades out and then removes itself.
/// Without motion the ring shows the final percent and only the fade runs.
/// </summary>
public static class XpDeltaFloater
{
    // Donut arc stroke as a fraction of the donut's own outer diameter (18%,
    // floored at 3px).
    private const double DonutThicknessRatio = 0.18;
    private const double MinDonutThickness = 3;
    // Horizontal gap between the ring and the gain text.
    private const double GapToText = 7;

    // Percent fill time and the moment it starts (a tick after pop-in).
    private const int FillMs = 1000;
    private const int FillDelayMs = 700;
    // When the hold ends; the whole cue fades right after.
    private const int HoldUntilMs = 4200;
    private const int FadeOutMs = 450;

    /// <summary>
    /// Does nothing for a null target or a zero or negative delta. Any failure is logged as a
    /// breadcrumb and swallowed, so a missing cue never reaches the caller.
    /// </summary>
    public static void Show(UIElement target, long delta, double fromPercent,
                            double toPercent, int level)
    {
        if (target is null || delta <= 0) return;
        try
        {
            var layer = AdornerLayer.GetAdornerLayer(target);
            // A target outside any AdornerDecorator has no adorner layer; the cue is then skipped.
            if (layer is null) return;
            var adorner = new XpDeltaAdorner(target, delta, fromPercent, toPercent, level);
            layer.Add(adorner);
            // The adorner removes itself from the layer only when the fade completes, so the layer
            // must stay alive for roughly 4.65 s.
            adorner.Run(() =>
            {
                try { layer.Remove(adorner); } catch { /* best-effort */ }
            });
        }
        catch (Exception e)
        {
            try { CrashLogger.Breadcrumb($"XpDeltaFloater.Show failed: {e.Message}"); } catch { /* best-effort */ }
        }
    }

    /// <summary>
    /// Adorner holding a StackPanel child, offset upward off the target's
    /// midpoint, with the ring + text.
    /// </summary>
    private sealed class XpDeltaAdorner : Adorner
    {
        private readonly VisualCollection _children;
        private readonly StackPanel _panel;
        private readonly XpProgressDonut _donut;
        private readonly TranslateTransform _shift;
        private readonly double _from;
        private readonly double _to;

        public XpDeltaAdorner(UIElement adornedElement, long delta,
                              double fromPercent, double toPercent, int level)
            : base(adornedElement)
        {
            _children = new VisualCollection(this);
            IsHitTestVisible = false;
            _shift = new TranslateTransform(0, 0);
            _from = Clamp(fromPercent);
            _to = Clamp(toPercent);

            var tb = new TextBlock
            {
                Text = "+" + delta.ToString("N0", CultureInfo.CurrentCulture) + " XP",
                Foreground = LevelMetalBrushConverter.BrushForLevel(level, false),
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Segoe UI"),
                VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black, BlurRadius = 5,
                    ShadowDepth = 0, Opacity = 0.75
                },
                // Hi-DPI crispness: cached at 2x with grayscale AA.
                CacheMode = new BitmapCache
                {
                    RenderAtScale = 2, EnableClearType = false,
                    SnapsToDevicePixels = false
                },
            };
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double textHeight = tb.DesiredSize.Height;
            // Fallback height when the measure gives no size: 24 * 1.35 = 32.4px, about one line
            // of 24px bold text.
            if (double.IsNaN(textHeight) || textHeight <= 0) textHeight = 24 * 1.35;

            // The ring's diameter matches the text height. For example, a 32px height gives an 18%
            // stroke of 5.76px; below about 16.7px the 3px floor applies.
            _donut = new XpProgressDonut
            {
                Size = textHeight,
                Thickness = Math.Max(MinDonutThickness, textHeight * DonutThicknessRatio),
                Level = level,
                // No center "32%" inside this mini ring: just the arc.
                ShowPercentText = false,
                Percent = _from,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, GapToText, 0),
            };

            // The panel starts invisible; only the fade timeline makes it show.
            var panel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Opacity = 0,
                RenderTransform = _shift
            };
            panel.Children.Add(_donut);
            panel.Children.Add(tb);

            _panel = panel;
            _children.Add(_panel);
        }

        /// <summary>
        /// NaN becomes 0 and anything else is held to 0..100, so the ring never gets an
        /// out-of-range percent. For example, -5 becomes 0 and 140 becomes 100.
        /// </summary>
        private static double Clamp(double pct) =>
            double.IsNaN(pct) ? 0 : Math.Clamp(pct, 0, 100);

        /// <summary>
        /// The null guard covers calls the base constructor can make before _children is assigned.
        /// </summary>
        protected override int VisualChildrenCount => _children?.Count ?? 0;
        protected override Visual GetVisualChild(int index) =>
            _children is null
                ? throw new ArgumentOutOfRangeException(nameof(index))
                : _children[index];

        // The panel sizes to its content; the adorner takes the target's size.
        protected override Size MeasureOverride(Size constraint)
        {
            // The measure is unbounded so the panel keeps its natural width even when it is wider
            // than the target.
            _panel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var size = _panel.DesiredSize;
            double left = (finalSize.Width - size.Width) / 2;   // straddle midpoint
            // A negative top draws the panel outside the adorner's bounds, 1px above the target's
            // top edge. Centering by width can also give a negative left for narrow targets.
            double top = -size.Height - 1;                      // perch above it
            _panel.Arrange(new Rect(new Point(left, top), size));
            return finalSize;
        }

        public void Run(Action onFinished)
        {
            // Motion can be turned off by either switch; without it the ring jumps to its final
            // percent.
            bool motion = Motion.Enabled && !PerformanceSettings.DisableAnimations;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

            if (motion)
            {
                var float_ = new DoubleAnimation
                {
                    From = 6,
                    To = -16,                    // net upward drift over 320 ms
                    Duration = TimeSpan.FromMilliseconds(320),
                    EasingFunction = ease
                };
                Fps(float_);
                _shift.BeginAnimation(TranslateTransform.YProperty, float_);

                var fill = new DoubleAnimation
                {
                    From = _from,
                    To = _to,
                    Duration = TimeSpan.FromMilliseconds(FillMs),
                    BeginTime = TimeSpan.FromMilliseconds(FillDelayMs),
                    EasingFunction = ease,
                    FillBehavior = FillBehavior.HoldEnd
                };
                Fps(fill);
                _donut.BeginAnimation(XpProgressDonut.PercentProperty, fill);
            }
            else
            {
                _donut.Percent = _to;   // static resting state
            }

            // Opacity pop in, hold, fade out.
            var fade = new DoubleAnimationUsingKeyFrames();
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            // Pop-in takes 90 ms. Full opacity holds until 4200 ms, and the fade ends at 4650 ms,
            // which is when the cue removes itself.
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90))));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(HoldUntilMs))));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(HoldUntilMs + FadeOutMs))));
            fade.Completed += (_, _) => onFinished?.Invoke();
            Fps(fade);
            _panel.BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>
        /// The 120 fps hint is applied best-effort; a failure keeps the default frame rate.
        /// </summary>
        private static void Fps(Timeline timeline)
        {
            try { Timeline.SetDesiredFrameRate(timeline, 120); }
            catch { /* best-effort */ }
        }
    }
}
