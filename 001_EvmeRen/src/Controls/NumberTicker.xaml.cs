using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animations;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Controls;

public partial class NumberTicker : UserControl
{
    private bool _initialized;
    /// <summary>
    /// Stays true once set. Only the first value ever shown counts as a baseline, and a Ready reset
    /// does not undo that.
    /// </summary>
    private bool _hasKnownPrevious;

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(
            nameof(Value),
            typeof(long),
            typeof(NumberTicker),
            new PropertyMetadata(0L, OnValueChanged));

    public static readonly DependencyProperty SuffixProperty =
        DependencyProperty.Register(
            nameof(Suffix),
            typeof(string),
            typeof(NumberTicker),
            new PropertyMetadata(string.Empty, (d, e) => ((NumberTicker)d).Render()));

    // Ready is the "has real data been measured yet" signal for a ticker whose
    // value legitimately resolves to 0 (e.g. today's playtime before the session
    // log is read). While false the ticker holds on a placeholder instead of
    // settling on a premature 0; once the real value is in and Ready flips on,
    // it is applied fresh. Defaults to true so every other ticker behaves
    // exactly as before.
    public static readonly DependencyProperty ReadyProperty =
        DependencyProperty.Register(
            nameof(Ready),
            typeof(bool),
            typeof(NumberTicker),
            new PropertyMetadata(true, OnReadyChanged));

    /// <summary>
    /// Each change animates from the value on screen. With ShowGsGainBadge, a rise can also show a
    /// floater.
    /// </summary>
    public long Value
    {
        get => (long)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public string Suffix
    {
        get => (string)GetValue(SuffixProperty);
        set => SetValue(SuffixProperty, value);
    }

    public bool Ready
    {
        get => (bool)GetValue(ReadyProperty);
        set => SetValue(ReadyProperty, value);
    }

    private static void OnReadyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not NumberTicker ticker)
        {
            return;
        }

        // The ready reset passes a delta of 0, so the value applied on becoming ready never shows
        // a floater.
        if (e.NewValue is true)
        {
            // Data just became ready: reset so the current (now real) Value
            // is applied fresh.
            ticker._initialized = false;
            // Removing the animation stops an old animation from holding its end value over the
            // fresh apply.
            ticker.BeginAnimation(AnimatedValueProperty, null);
            ticker.AnimateTo(ticker.Value);
        }
        else
        {
            // Hold on an empty placeholder until data is ready.
            ticker._initialized = false;
            ticker.BeginAnimation(AnimatedValueProperty, null);
            if (ticker.TickerText is not null)
            {
                ticker.TickerText.Text = string.Empty;
            }
        }
    }

    /// <summary>
    /// The double that is drawn. It holds fractional values during an animation, which Render
    /// rounds.
    /// </summary>
    private static readonly DependencyProperty AnimatedValueProperty =
        DependencyProperty.Register(
            nameof(AnimatedValue),
            typeof(double),
            typeof(NumberTicker),
            new PropertyMetadata(0d, (d, e) => ((NumberTicker)d).Render()));

    private double AnimatedValue
    {
        get => (double)GetValue(AnimatedValueProperty);
        set => SetValue(AnimatedValueProperty, value);
    }

    // Opt-in "+X" gain floater for tickers that read as a score. A step from
    // zero or below never shows a floater, and a first measure is treated as
    // baseline rather than a gain. Off by default.
    public static readonly DependencyProperty ShowGsGainBadgeProperty =
        DependencyProperty.Register(
            nameof(ShowGsGainBadge),
            typeof(bool),
            typeof(NumberTicker),
            new PropertyMetadata(false));

    public bool ShowGsGainBadge
    {
        get => (bool)GetValue(ShowGsGainBadgeProperty);
        set => SetValue(ShowGsGainBadgeProperty, value);
    }

    public NumberTicker()
    {
        InitializeComponent();
        LocalizationRefresh.OnLanguageChanged(this, Render);
    }

    private static void OnValueChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        if (d is not NumberTicker ticker ||
            e.NewValue is not long target)
        {
            return;
        }

        // Measure the gain against the previous value; without one the delta
        // is zero.
        long previous = e.OldValue is long old ? old : target;
        ticker.AnimateTo(target, target - previous);
    }

    private void AnimateTo(long target, long delta = 0)
    {
        // Changes while not ready are dropped. Only the Value current when Ready becomes true is
        // applied.
        if (!Ready)
        {
            // Data not in yet: hold the current placeholder. The value gets
            // (re)applied when Ready flips to true.
            return;
        }

        // Remember whether a value was shown before, so the first one is a
        // baseline rather than a gain.
        bool hadPrevious = _hasKnownPrevious;
        _hasKnownPrevious = true;

        AnimateToCore(target);

        // Floater on a real positive gain only: not the first display, and not
        // a step up from zero or below. Opt-in via ShowGsGainBadge.
        bool wasAtZero = (target - delta) <= 0;
        if (ShowGsGainBadge && hadPrevious && delta > 0 && !wasAtZero &&
            IsLoaded && VisualTreeFinder.IsOnScreen(this))
        {
            CrDeltaFloater.ShowGameScore(
                this,
                delta,
                FontSize);
        }
    }

    private void AnimateToCore(long target)
    {
        // With animations off, always snap, and skip the first-value handling.
        if (PerformanceSettings.DisableAnimations)
        {
            BeginAnimation(AnimatedValueProperty, null);
            AnimatedValue = target;

            Render();
            return;
        }

        if (!_initialized)
        {
            _initialized = true;

            // Start clean. No rogue initial value.
            BeginAnimation(AnimatedValueProperty, null);
            AnimatedValue = target;

            Render();
            return;
        }

        // Starts from the value on screen, so a change during an animation carries on from where
        // it is.
        var start = AnimatedValue;

        // Don't animate sub-unit drift: no visible integer changes, so snap
        // straight to the target.
        if (Math.Abs(start - target) < 0.5)
        {
            BeginAnimation(AnimatedValueProperty, null);
            AnimatedValue = target;
            Render();
            return;
        }

        // HoldEnd keeps the target value after the animation ends. Later direct sets must clear
        // the animation first, as done above.
        var animation = new DoubleAnimation(
            start,
            target,
            new Duration(
                TimeSpan.FromMilliseconds(650)))
        {
            EasingFunction = new CubicEase
            {
                EasingMode = EasingMode.EaseOut
            },

            FillBehavior = FillBehavior.HoldEnd
        };

        BeginAnimation(
            AnimatedValueProperty,
            animation);
    }

    private void Render()
    {
        if (TickerText is null)
        {
            return;
        }

        // Rounds away from zero, e.g. 2.5 shows as 3 and -2.5 as -3. N0 then adds culture group
        // separators.
        var rounded = (long)Math.Round(
            AnimatedValue,
            MidpointRounding.AwayFromZero);

        TickerText.Text = rounded.ToString(
            "N0",
            CultureInfo.CurrentCulture) + (Suffix ?? string.Empty);
    }
}
