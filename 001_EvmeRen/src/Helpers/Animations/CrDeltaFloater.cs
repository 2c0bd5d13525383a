using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace EvmeRen.Helpers.Animations;

/// <summary>
/// Floating number badges that rise and fade above an element — "+4 CR" when
/// Crystals are earned, "-25 CR" when they are spent, "+N GS" for a Game
/// Score gain.
///
/// <para>
/// Rendering uses the per-material numeral brushes (CrMetalGreenTextBrush /
/// CrMetalRedTextBrush for CR, GsMetalGoldTextBrush for GS), with metal
/// gradient fallbacks when the resources are missing.
/// </para>
///
/// <para>
/// <see cref="Show"/> places a hit-test invisible adorner on the target
/// element's adorner layer, sitting just above the target.
/// </para>
/// </summary>
public static class CrDeltaFloater
{
    /// <summary>Font size used for every badge.</summary>
    internal const double BadgeFontSize = 24.0;   // bigger — readable at HUD distance

    /// <summary>
    /// Show a "±N CR" float above the target when <paramref name="delta"/> is
    /// non-zero. Positive renders green + "+", negative renders red + "-".
    ///
    /// <para>A zero <paramref name="delta"/> is a no-op, so callers don't
    /// need to pre-check.</para>
    /// </summary>
    /// <param name="target">
    /// Element to attach the badge to. <see cref="AdornerLayer.GetAdornerLayer"/>
    /// walks up the visual tree looking for the first adorner layer; without
    /// one the call does nothing.
    /// </param>
    /// <param name="delta">Positive → coin earned. Negative → coin spent. Zero → no-op.</param>
    /// <param name="fontSize">Requested text size.</param>
    public static void Show(UIElement target, long delta, double fontSize)
    {
        // Zero returns before any brush lookup or adorner is created.
        if (delta == 0) return;

        var positive = delta > 0;
        // "N0" uses the current culture's group separator. Example: -1250 becomes "-1,250 CR" in
        // en-US. For long.MinValue, Math.Abs throws OverflowException.
        var text = (positive ? "+" : "-") + Math.Abs(delta).ToString("N0") + " CR";

        // CR badges render in the per-material numeral color so the floats
        // feel of a piece with the scoreboard they punctuate.
        var brush = positive
            ? Resolve("CrMetalGreenTextBrush", GainFallbackBrush)
            : Resolve("CrMetalRedTextBrush", SpendFallbackBrush);

        Float(target, text, brush, fontSize);
    }

    /// <summary>
    /// Floats a positive GS change (e.g. +N GS) above the target. Zero /
    /// negative GS changes are a no-op, guarded like <see cref="Show"/>.
    /// </summary>
    public static void ShowGameScore(UIElement target, long delta, double fontSize)
    {
        if (delta <= 0) return;
        var brush = Resolve("GsMetalGoldTextBrush", GsGoldFallbackBrush);
        // Example: 3400 becomes "+3,400 GS".
        Float(target, "+" + delta.ToString("N0") + " GS", brush, fontSize);
    }

    // ---- internal: actually places the adorner and animates it ----------

    private static void Float(UIElement target, string text, Brush brush, double fontSize)
    {
        if (target == null || string.IsNullOrEmpty(text)) return;
        try
        {
            var layer = AdornerLayer.GetAdornerLayer(target);
            // The target has no adorner layer above it, for example when it is not yet in a
            // window, so no badge is shown.
            if (layer == null) return;

            // Size the badge a bit larger than a body-text badge so it's
            // readable at HUD distance. BadgeFontSize provides a single
            // hook for future tweaks.
            var badgeFontSize = BadgeFontSize;

            var adorner = new DeltaAdorner(target, text, brush, badgeFontSize);
            layer.Add(adorner);
            // Removal waits for the fade to finish. Until then the adorner stays in the layer and
            // holds a reference to the target.
            adorner.Run(() =>
            {
                try { layer.Remove(adorner); } catch { /* adorner may already have been removed */ }
            });
        }
        catch (Exception ex)
        {
            // Never let a cosmetic badge crash the app.
            try { CrashLogger.Breadcrumb($"CrDeltaFloater.Float failed: {ex.Message}"); } catch { /* best effort */ }
        }
    }

    private static Brush Resolve(string key, Brush fallback)
    {
        try
        {
            // A resource that exists but is not a Brush, such as a Color, also falls back.
            if (Application.Current?.TryFindResource(key) is Brush b)
                return b;
        }
        catch { /* outside a WPF app context (tests, designer) — fall through */ }
        return fallback;
    }

    // Metal-gradient fallbacks. These only render if the numeral brush
    // resources cannot be found.
    private static readonly Brush GainFallbackBrush  = MakeMetal(0x69_F0_AE, 0x00_E0_60, 0x00_A3_44, 0x0A_7A_34);
    /// <summary>
    /// Each value is 0xRRGGBB. The two stops at offset 0.5 make a hard colour break at mid-height
    /// instead of a smooth blend.
    /// </summary>
    private static readonly Brush SpendFallbackBrush = MakeMetal(0xFF_8A_80, 0xFF_52_52, 0xD3_2F_2F, 0x8E_1B_1B);
    private static readonly Brush GsGoldFallbackBrush = MakeMetal(0xFF_E9_A8, 0xFF_D5_4A, 0xE6_A8_1E, 0xA9_74_1A);

    /// <summary>
    /// Vertical gradient from top to bottom. The brush is frozen so that one shared static instance
    /// can be used by many badges.
    /// </summary>
    private static Brush MakeMetal(int top, int upper, int lower, int bottom)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0.0, 0.0),
            EndPoint = new Point(0.0, 1.0)
        };
        brush.GradientStops.Add(new GradientStop(FromHex(top), 0.0));
        brush.GradientStops.Add(new GradientStop(FromHex(upper), 0.5));
        brush.GradientStops.Add(new GradientStop(FromHex(lower), 0.5));
        brush.GradientStops.Add(new GradientStop(FromHex(bottom), 1.0));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Only the low 24 bits are read and alpha is always opaque. Example: 0xFF5252 gives R 255, G
    /// 82, B 82.
    /// </summary>
    private static Color FromHex(int rgb) => Color.FromRgb(
        (byte)((rgb >> 16) & 0xFF),
        (byte)((rgb >> 8) & 0xFF),
        (byte)(rgb & 0xFF));

    // ---- small inner adorner class --------------------------------------

    /// <summary>
    /// A TextBlock positioned above its adorned element with a vertical
    /// float + opacity fade, then removes itself. Uses
    /// <see cref="TranslateTransform"/> for the float.
    /// </summary>
    private sealed class DeltaAdorner : Adorner
    {
        private readonly VisualCollection _children;
        private readonly TextBlock _label;
        private readonly TranslateTransform _shift;

        public DeltaAdorner(UIElement adornedElement, string text, Brush foreground, double fontSize)
            : base(adornedElement)
        {
            _children = new VisualCollection(this);
            // Clicks pass through the badge to the target.
            IsHitTestVisible = false;   // badge never intercepts target clicks

            // Keep a direct reference so the animation targets the
            // TranslateTransform we apply to the label.
            _shift = new TranslateTransform(0, 0);

            var label = new TextBlock
            {
                Text = text,
                Foreground = foreground,
                FontSize = fontSize,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Segoe UI"),
                Opacity = 0.0,
                RenderTransform = _shift,
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 5,
                    ShadowDepth = 0,
                    Opacity = 0.75
                },
                // Cache the (text-stable) float badge bitmap so the per-frame
                // Y-shift + opacity fade reuses the cached bitmap.
                CacheMode = new BitmapCache { RenderAtScale = 2, EnableClearType = false, SnapsToDevicePixels = false },
            };

            _label = label;
            _children.Add(label);
        }

        protected override int VisualChildrenCount => _children?.Count ?? 0;

        protected override Visual GetVisualChild(int index)
        {
            // Only reachable if this is called during base construction, before _children is
            // assigned.
            if (_children == null) throw new ArgumentOutOfRangeException(nameof(index));
            return _children[index];
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // Infinite size lets the TextBlock measure at actual text
            // width; the adorner itself takes the adorned element's size.
            _label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The adorner takes the target's size so that ArrangeOverride can centre the label
            // over it.
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var desired = _label.DesiredSize;
            var x = (finalSize.Width - desired.Width) / 2.0;
            // A negative y places the label outside the adorner's bounds. Adorners do not clip by
            // default, so the label stays visible.
            var y = -desired.Height - 1.0;   // sit 1 px above target
            _label.Arrange(new Rect(new Point(x, y), desired));
            return finalSize;
        }

        /// <summary>
        /// Full float animation: ~1.85 s of total visibility with a 90 ms
        /// fade-in at the start and a fade-out at the end, plus (when motion
        /// is enabled) a 16 px upward float on
        /// <see cref="TranslateTransform.YProperty"/>. Runs the
        /// <paramref name="onFinished"/> callback after the fade-out completes.
        /// </summary>
        public void Run(Action onFinished)
        {
            // When either switch is off, only the fade runs. The badge still shows for 1.85 s, it
            // just does not float.
            bool effect = Motion.Enabled && !PerformanceSettings.DisableAnimations;
            double adornerHeight = effect ? -16.0 : 0.0;

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            if (effect)
            {
                // The badge rises from 6 px below its resting spot to 16 px above it, 22 px of
                // travel in the first 320 ms.
                var y = new DoubleAnimation(6, adornerHeight, TimeSpan.FromMilliseconds(320))
                {
                    EasingFunction = ease,
                };
                Fps(y);   // decelerate
                _shift.BeginAnimation(TranslateTransform.YProperty, y);
            }

            // Opacity keyframes: fade in over 90 ms, hold, then fade out
            // between 1500 ms and 1850 ms.
            var fade = new DoubleAnimationUsingKeyFrames();
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90))));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1500))));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1850))));
            // Completion is tied to the fade, not the float, because the fade is the longer of the
            // two (1850 ms against 320 ms).
            fade.Completed += (s, e) => onFinished?.Invoke();
            Fps(fade);

            _label.BeginAnimation(OpacityProperty, fade);
        }

        private static void Fps(Timeline timeline)
        {
            // 120 fps is a ceiling for the animation. The actual rate is still limited by the
            // display and the compositor.
            try { Timeline.SetDesiredFrameRate(timeline, 120); }
            catch { /* timeline already running or disposed - safe to ignore */ }
        }
    }
}
