using System.Windows;
using System.Windows.Controls;

namespace EvmeRen.Controls.Speedrun;

/// <summary>
/// Subtle "live now" sign — a small red pulse dot plus the platform name,
/// rendered next to a friend's identity tag in the MyStats leaderboard.
/// Collapses to nothing when the player isn't live, so it can sit
/// unconditionally next to the name.
/// </summary>
public partial class OnAirSign : UserControl
{
    public static readonly DependencyProperty IsLiveProperty =
        DependencyProperty.Register(nameof(IsLive), typeof(bool), typeof(OnAirSign),
            new PropertyMetadata(false, OnVisualChanged));

    public static readonly DependencyProperty PlatformTextProperty =
        DependencyProperty.Register(nameof(PlatformText), typeof(string), typeof(OnAirSign),
            new PropertyMetadata(string.Empty, OnVisualChanged));

    public OnAirSign()
    {
        InitializeComponent();
        // IsLive defaults to false without raising the callback, so the initial collapsed state is
        // applied here.
        UpdateState();
    }

    public bool IsLive
    {
        get => (bool)GetValue(IsLiveProperty);
        set => SetValue(IsLiveProperty, value);
    }

    public string PlatformText
    {
        get => (string)GetValue(PlatformTextProperty);
        set => SetValue(PlatformTextProperty, value);
    }

    private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((OnAirSign)d).UpdateState();

    private void UpdateState()
    {
        Root.Visibility = IsLive ? Visibility.Visible : Visibility.Collapsed;
        // With no platform name, only the pulse dot shows.
        PlatformPanel.Visibility = string.IsNullOrWhiteSpace(PlatformText)
            ? Visibility.Collapsed : Visibility.Visible;
    }
}
