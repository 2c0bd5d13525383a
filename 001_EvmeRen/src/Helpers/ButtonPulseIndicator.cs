using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace EvmeRen.Helpers;

/// <summary>
/// Points at a button for a moment: its pointer popup opens above it, the button pulses, and both
/// settle again after the given time. Show again restarts the time.
/// </summary>
public sealed class ButtonPulseIndicator
{
    private readonly FrameworkElement _target;
    private readonly Popup _pointer;
    private readonly DispatcherTimer _timer;

    public ButtonPulseIndicator(FrameworkElement target, Popup pointer, TimeSpan duration)
    {
        _target = target;
        _pointer = pointer;
        _timer = new DispatcherTimer { Interval = duration };
        _timer.Tick += (_, _) => Hide();
    }

    public void Show()
    {
        if (_target == null || _pointer == null) return;
        _timer.Stop();
        _pointer.PlacementTarget ??= _target;
        _pointer.IsOpen = true;
        // Three soft beats of the button while the pointer is up.
        var beat = new DoubleAnimation(1.0, 0.45, TimeSpan.FromMilliseconds(420))
        {
            AutoReverse = true,
            RepeatBehavior = new RepeatBehavior(3),
            FillBehavior = FillBehavior.Stop
        };
        _target.BeginAnimation(UIElement.OpacityProperty, beat);
        _timer.Start();
    }

    public void Hide()
    {
        _timer.Stop();
        if (_pointer != null) _pointer.IsOpen = false;
        _target?.BeginAnimation(UIElement.OpacityProperty, null);
    }
}
