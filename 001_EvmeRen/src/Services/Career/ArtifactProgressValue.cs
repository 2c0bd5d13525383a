/*
 * Keeps a progress fraction clamped to 0..1 and raises change notifications for Value and
 * IsComplete, posting them to the application dispatcher when Set runs off its thread.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace EvmeRen.Services.Career;

/// <summary>
/// Small observable holder for one artifact's progress fraction.
/// </summary>
public sealed class ArtifactProgressValue : INotifyPropertyChanged
{
    private double _value;

    public double Value => _value;
    public bool IsComplete => _value >= 1.0;

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void Set(double value)
    {
        double clamped = Math.Clamp(value, 0.0, 1.0);
        // Changes under 0.0001 are ignored, so going from 0.5 to 0.50005 stores and raises
        // nothing.
        if (Math.Abs(clamped - _value) < 0.0001) return;
        _value = clamped;

        var handler = PropertyChanged;
        if (handler == null) return;

        // With no current Application or dispatcher, handlers run synchronously on the caller's
        // thread.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke(new Action(() =>
            {
                handler(this, new PropertyChangedEventArgs(nameof(Value)));
                handler(this, new PropertyChangedEventArgs(nameof(IsComplete)));
            }));
        else
        {
            handler(this, new PropertyChangedEventArgs(nameof(Value)));
            handler(this, new PropertyChangedEventArgs(nameof(IsComplete)));
        }
    }
}
