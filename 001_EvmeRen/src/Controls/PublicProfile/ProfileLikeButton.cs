using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EvmeRen.Controls.PublicProfile;

/// <summary>What a like on a visited profile is for.</summary>
public enum ProfileLikeTarget { Rig, Video }

/// <summary>
/// The heart and count beside a profile surface's heading. A click on a heart not yet liked
/// raises <see cref="LikeRequested"/>; the panel fills it, counts it and sends the like.
/// </summary>
public sealed class ProfileLikeButton : Border
{
    private readonly TextBlock _heart = new() { FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _count = new() { FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private long _countValue;
    private bool _liked;

    public ProfileLikeButton()
    {
        Cursor = Cursors.Hand;
        Padding = new Thickness(10, 4, 10, 4);
        CornerRadius = new CornerRadius(12);
        Background = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF));
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(_heart);
        row.Children.Add(_count);
        Child = row;
        MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            if (!_liked) LikeRequested?.Invoke();
        };
        Refresh();
    }

    public event Action? LikeRequested;

    public ProfileLikeTarget Target { get; set; }

    public long Count
    {
        get => _countValue;
        set { _countValue = Math.Max(0, value); Refresh(); }
    }

    public bool LikedByMe
    {
        get => _liked;
        set { _liked = value; Refresh(); }
    }

    private void Refresh()
    {
        _heart.Text = _liked ? "♥" : "♡";
        _heart.Foreground = _liked ? new SolidColorBrush(Color.FromRgb(0xFF, 0x4D, 0x6D)) : Brushes.White;
        _count.Foreground = Brushes.White;
        _count.Text = _countValue.ToString("N0");
        ToolTip = EvmeRen.Helpers.Localization.LocalizationManager.Tr(_liked ? "You liked this" : "Like");
    }
}
