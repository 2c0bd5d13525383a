using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers.Animations;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Controls.Speedrun;

/// <summary>
/// TextBlock whose <see cref="DeltaKind"/> dependency property drives the
/// delta foreground colour and plays the settle transition when the value
/// kind changes. Used by the info window so the delta line reacts the same
/// in the embedded sidecar and in the expanded container.
/// </summary>
public sealed class SpeedrunDeltaText : TextBlock
{
    public static readonly DependencyProperty DeltaKindProperty =
        DependencyProperty.Register(
            nameof(DeltaKind),
            typeof(SpeedrunDeltaKind),
            typeof(SpeedrunDeltaText),
            new PropertyMetadata(SpeedrunDeltaKind.None, OnDeltaKindChanged));

    public SpeedrunDeltaKind DeltaKind
    {
        get => (SpeedrunDeltaKind)GetValue(DeltaKindProperty);
        set => SetValue(DeltaKindProperty, value);
    }

    public SpeedrunDeltaText()
    {
        FontFamily = new FontFamily("Consolas");
        FontWeight = FontWeights.SemiBold;
        // Sets the neutral brush before any binding changes DeltaKind.
        Apply(DeltaKind);
    }

    private static void OnDeltaKindChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not SpeedrunDeltaText t) return;
        t.Apply((SpeedrunDeltaKind)e.NewValue);

        if (!Motion.Enabled) return;
        // Pulses only on a real kind change, and only when motion is enabled.
        if ((SpeedrunDeltaKind)e.OldValue == (SpeedrunDeltaKind)e.NewValue) return;

        t.PlaySettle();
    }

    private void Apply(SpeedrunDeltaKind kind)
    {
        string key = kind switch
        {
            SpeedrunDeltaKind.AheadGaining => "DeltaAheadGainBrush",
            SpeedrunDeltaKind.AheadLosing => "DeltaAheadLoseBrush",
            SpeedrunDeltaKind.BehindGaining => "DeltaBehindGainBrush",
            SpeedrunDeltaKind.BehindLosing => "DeltaBehindLoseBrush",
            SpeedrunDeltaKind.Gold => "SpeedrunGoldBrush",
            _ => "DeltaNeutralBrush"
        };
        // A dynamic resource reference, so a theme swap recolours the text without resetting
        // DeltaKind.
        SetResourceReference(ForegroundProperty, key);
    }

    /// <summary>Settles the colour swap with a quick opacity pulse.</summary>
    private void PlaySettle()
    {
        try
        {
            // Clear any previous pulse first.
            BeginAnimation(OpacityProperty, null);

            var pulse = new DoubleAnimation(0.5, 1.0, MotionTokens.Quick)
            {
                EasingFunction = MotionTokens.Decelerate(),
                FillBehavior = FillBehavior.Stop
            };
            Timeline.SetDesiredFrameRate(pulse, 120);
            // FillBehavior.Stop hands opacity back to the local value; setting it to 1.0 makes
            // sure the text ends fully opaque.
            pulse.Completed += (_, _) => Opacity = 1.0;
            BeginAnimation(OpacityProperty, pulse);
        }
        catch
        {
            // If the animation fails, the text is left fully visible.
            Opacity = 1.0;
        }
    }
}
