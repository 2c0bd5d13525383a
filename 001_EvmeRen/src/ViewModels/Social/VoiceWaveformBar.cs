using System.Windows.Media;

namespace EvmeRen.ViewModels.Social;

/// <summary>
/// One bar of a voice note's waveform — its normalized height plus whether the
/// preview has played past it (<see cref="IsPlayed"/> drives Played/Pending green).
/// Implements INotifyPropertyChanged (via SocialObservableObject) so the preview
/// helper can flip individual bars as playback advances without rebuilding the
/// collection.
/// </summary>
public sealed class VoiceWaveformBar : SocialObservableObject
{
    // Pending/played fills, frozen once and shared.
    private static readonly Brush PlayedBrush  = Frozen("#00C853");  // green
    /// <summary>
    /// Both brushes are static, so all bars share the same two instances.
    /// </summary>
    private static readonly Brush PendingBrush = Frozen("#4A4A4A");

    private bool _isPlayed;

    public VoiceWaveformBar(double height) => Height = height;

    /// <summary>Bar height, a proportion of 0..1 the ItemsControl layout scales.</summary>
    public double Height { get; }

    /// <summary>True once playback has passed this bar — flips it to the green Played fill.</summary>
    public bool IsPlayed
    {
        get => _isPlayed;
        set
        {
            // SetField is expected to report whether the value changed; Fill is only re-raised
            // then, so replaying the same position fires no redundant brush updates.
            if (SetField(ref _isPlayed, value))
                OnPropertyChanged(nameof(Fill));
        }
    }

    public Brush Fill => _isPlayed ? PlayedBrush : PendingBrush;

    private static Brush Frozen(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // A frozen brush is read-only and can be shared across threads and across every bar
        // instance without per-bar copies.
        b.Freeze();
        return b;
    }
}
