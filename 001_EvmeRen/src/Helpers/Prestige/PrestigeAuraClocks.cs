using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvmeRen.Helpers.Prestige;

/// <summary>
/// The shared clocks of every prestige aura: one brush or transform per tier and layer, started
/// once and reused by every badge of that tier, so all badges on screen move in step and a
/// rebuild costs no new animation. Band transforms turn about the band's centre (the band images
/// carry RenderTransformOrigin 0.5,0.5).
/// </summary>
public sealed class PrestigeAuraClocks
{
    public static PrestigeAuraClocks Current { get; } = new();

    private readonly Dictionary<string, object> _cache = new();

    private T Get<T>(string key, System.Func<T> make) where T : class
    {
        if (_cache.TryGetValue(key, out var hit) && hit is T t) return t;
        var made = make();
        _cache[key] = made;
        return made;
    }

    private static Duration Secs(double s) => new(System.TimeSpan.FromSeconds(s > 0 ? s : 1));

    private static Color WithAlpha(Color c, double a) => Color.FromArgb((byte)System.Math.Clamp(a * 255, 0, 255), c.R, c.G, c.B);

    /// <summary>Pulses the brush's opacity from DimAlpha up to Alpha and back over Seconds; a double beat pulses twice.</summary>
    private static void Pulse(Brush b, PrestigeAuraLayerSpec layer)
    {
        var dim = System.Math.Min(layer.DimAlpha, layer.Alpha);
        var anim = new DoubleAnimationUsingKeyFrames { Duration = Secs(layer.Seconds), RepeatBehavior = RepeatBehavior.Forever };
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(dim, KeyTime.FromPercent(0)));
        if (layer.DoubleBeat)
        {
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(layer.Alpha, KeyTime.FromPercent(0.15)));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(dim, KeyTime.FromPercent(0.3)));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(layer.Alpha, KeyTime.FromPercent(0.45)));
        }
        else
        {
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(layer.Alpha, KeyTime.FromPercent(0.5)));
        }
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(dim, KeyTime.FromPercent(1)));
        b.BeginAnimation(Brush.OpacityProperty, anim);
    }

    private static RotateTransform Spin(double seconds, bool clockwise, double cx = 0.5, double cy = 0.5)
    {
        var rot = new RotateTransform(0, cx, cy);
        rot.BeginAnimation(RotateTransform.AngleProperty,
            new DoubleAnimation(0, clockwise ? 360 : -360, Secs(seconds)) { RepeatBehavior = RepeatBehavior.Forever });
        return rot;
    }

    public Brush Halo(int tier, int index, PrestigeAuraLayerSpec layer) => Get<Brush>($"halo{tier}.{index}", () =>
    {
        var b = new RadialGradientBrush();
        b.GradientStops.Add(new GradientStop(WithAlpha(layer.Color, 1), 0.55));
        b.GradientStops.Add(new GradientStop(WithAlpha(layer.Color2 == default ? layer.Color : layer.Color2, 0.5), 0.78));
        b.GradientStops.Add(new GradientStop(WithAlpha(layer.Color, 0), 1));
        Pulse(b, layer);
        return b;
    });

    public Brush Orbit(int tier, int index, PrestigeAuraLayerSpec layer) => Get<Brush>($"orbit{tier}.{index}", () =>
    {
        var b = new LinearGradientBrush { StartPoint = new Point(0.5, 0), EndPoint = new Point(0.5, 1), Opacity = layer.Alpha };
        b.GradientStops.Add(new GradientStop(WithAlpha(layer.Color, 1), 0));
        b.GradientStops.Add(new GradientStop(WithAlpha(layer.Color, 0), 0.5));
        b.GradientStops.Add(new GradientStop(WithAlpha(layer.Color, 0), 1));
        b.RelativeTransform = Spin(layer.Seconds, layer.Clockwise);
        return b;
    });

    public Brush Gloss(int tier, int index, PrestigeAuraLayerSpec layer) => Get<Brush>($"gloss{tier}.{index}", () =>
    {
        var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1), Opacity = layer.Alpha };
        var clear = WithAlpha(layer.Color, 0);
        var lead = new GradientStop(clear, 0);
        var peak = new GradientStop(WithAlpha(layer.Color, 1), 0);
        var tail = new GradientStop(clear, 0);
        b.GradientStops.Add(lead);
        b.GradientStops.Add(peak);
        b.GradientStops.Add(tail);
        // The sheen crosses the disc in the first half of each cycle and rests for the second.
        void Sweep(GradientStop s, double from)
        {
            var a = new DoubleAnimationUsingKeyFrames { Duration = Secs(layer.Seconds), RepeatBehavior = RepeatBehavior.Forever };
            a.KeyFrames.Add(new LinearDoubleKeyFrame(from, KeyTime.FromPercent(0)));
            a.KeyFrames.Add(new LinearDoubleKeyFrame(from + 1.4, KeyTime.FromPercent(0.5)));
            a.KeyFrames.Add(new DiscreteDoubleKeyFrame(from + 1.4, KeyTime.FromPercent(1)));
            s.BeginAnimation(GradientStop.OffsetProperty, a);
        }
        Sweep(lead, -0.4);
        Sweep(peak, -0.2);
        Sweep(tail, 0.0);
        return b;
    });

    public Brush Ring(int tier, int index, PrestigeAuraLayerSpec layer) => Get<Brush>($"ring{tier}.{index}", () =>
    {
        var b = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5), Opacity = layer.Alpha };
        b.GradientStops.Add(new GradientStop(layer.Color, 0));
        b.GradientStops.Add(new GradientStop(layer.Color2 == default ? layer.Color : layer.Color2, 1));
        b.RelativeTransform = Spin(layer.Seconds, layer.Clockwise);
        return b;
    });

    public Brush Rainbow(int tier, int index, PrestigeAuraLayerSpec layer) => Get<Brush>($"rainbow{tier}.{index}", () =>
    {
        var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1), Opacity = layer.Alpha };
        Color[] hues =
        {
            Color.FromRgb(255, 86, 86), Color.FromRgb(255, 196, 64), Color.FromRgb(120, 230, 96),
            Color.FromRgb(64, 200, 255), Color.FromRgb(150, 110, 255), Color.FromRgb(255, 86, 200),
        };
        for (var i = 0; i < hues.Length; i++) b.GradientStops.Add(new GradientStop(hues[i], i / (double)(hues.Length - 1)));
        b.RelativeTransform = Spin(layer.Seconds, layer.Clockwise);
        return b;
    });

    /// <summary>One star's twinkle; the stars of a layer twinkle in turn, offset by their place in it.</summary>
    public Brush Spark(int tier, int index, PrestigeAuraLayerSpec layer, int n, int count) => Get<Brush>($"spark{tier}.{index}.{n}", () =>
    {
        var b = new SolidColorBrush(layer.Color) { Opacity = 0 };
        var period = layer.Seconds > 0 ? layer.Seconds : 1;
        var anim = new DoubleAnimationUsingKeyFrames
        {
            Duration = Secs(period),
            RepeatBehavior = RepeatBehavior.Forever,
            BeginTime = System.TimeSpan.FromSeconds(count > 0 ? period * n / count : 0),
        };
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(layer.Alpha, KeyTime.FromPercent(0.2)));
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0.45)));
        anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromPercent(1)));
        b.BeginAnimation(Brush.OpacityProperty, anim);
        return b;
    });

    /// <summary>The tier's breathing scale: up by BreathScale and back over BreathSeconds, about the centre (the root sets its origin).</summary>
    public ScaleTransform Breath(int tier, PrestigeAuraSpec spec) => Get($"breath{tier}", () =>
    {
        var s = new ScaleTransform(1, 1);
        if (spec.BreathSeconds > 0 && spec.BreathScale > 0)
        {
            var a = new DoubleAnimation(1, 1 + spec.BreathScale, Secs(spec.BreathSeconds / 2))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };
            s.BeginAnimation(ScaleTransform.ScaleXProperty, a);
            s.BeginAnimation(ScaleTransform.ScaleYProperty, a);
        }
        return s;
    });

    public Transform BandTransform(int tier, PrestigeAuraSpec spec) => Get($"band1.{tier}", () =>
        Band(spec.BandMotion, spec.SpinSeconds, spec.SpinClockwise, spec.BandMinScale, spec.BandSteps, spec.BandSharp));

    public Transform Band2Transform(int tier, PrestigeAuraSpec spec) => Get($"band2.{tier}", () =>
        Band(spec.Band2Motion, spec.Band2Seconds, spec.Band2Clockwise, spec.Band2MinScale, spec.Band2Steps, spec.Band2Sharp));

    private static Transform Band(PrestigeBandMotion motion, double seconds, bool clockwise, double minScale, int steps, bool sharp)
    {
        switch (motion)
        {
            case PrestigeBandMotion.Turn:
                return Spin(seconds, clockwise, 0, 0);
            case PrestigeBandMotion.Tick:
            {
                var rot = new RotateTransform();
                var n = steps > 0 ? steps : 12;
                var a = new DoubleAnimationUsingKeyFrames { Duration = Secs(seconds), RepeatBehavior = RepeatBehavior.Forever };
                for (var i = 0; i < n; i++)
                    a.KeyFrames.Add(new DiscreteDoubleKeyFrame((clockwise ? 360.0 : -360.0) * i / n, KeyTime.FromPercent(i / (double)n)));
                rot.BeginAnimation(RotateTransform.AngleProperty, a);
                return rot;
            }
            case PrestigeBandMotion.Retract:
            {
                var s = new ScaleTransform(1, 1);
                var a = new DoubleAnimation(1, minScale, Secs(seconds / 2))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = sharp ? new ExponentialEase { EasingMode = EasingMode.EaseIn } : new SineEase { EasingMode = EasingMode.EaseInOut },
                };
                s.BeginAnimation(ScaleTransform.ScaleXProperty, a);
                s.BeginAnimation(ScaleTransform.ScaleYProperty, a);
                return s;
            }
            default:
                return Transform.Identity;
        }
    }

    /// <summary>An opacity mask that sweeps a band in from the top over one spin, then clears and starts again.</summary>
    public Brush RevealMask(int tier, int band, double seconds) => Get<Brush>($"reveal{tier}.{band}", () =>
    {
        var b = new LinearGradientBrush { StartPoint = new Point(0.5, 0), EndPoint = new Point(0.5, 1) };
        var edge = new GradientStop(Colors.Black, 0);
        var fade = new GradientStop(Colors.Transparent, 0);
        b.GradientStops.Add(edge);
        b.GradientStops.Add(fade);
        var a = new DoubleAnimation(0, 1.1, Secs(seconds)) { RepeatBehavior = RepeatBehavior.Forever };
        edge.BeginAnimation(GradientStop.OffsetProperty, a);
        fade.BeginAnimation(GradientStop.OffsetProperty, new DoubleAnimation(0.1, 1.2, Secs(seconds)) { RepeatBehavior = RepeatBehavior.Forever });
        return b;
    });
}
