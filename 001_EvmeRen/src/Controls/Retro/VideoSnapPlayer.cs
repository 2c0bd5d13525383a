using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EvmeRen.Controls.Retro;

/// <summary>
/// Plays a game's video snap muted and looping; without a playable video it shows the fallback
/// image (a screenshot). StopAndRelease stops playback and lets go of the file.
/// </summary>
public class VideoSnapPlayer : UserControl
{
    private readonly MediaElement _video = new() { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, IsMuted = true, Stretch = Stretch.Uniform };
    private readonly Image _fallback = new() { Stretch = Stretch.Uniform };
    private string? _videoPath;
    private string? _fallbackImagePath;

    public VideoSnapPlayer()
    {
        var grid = new Grid();
        grid.Children.Add(_fallback);
        grid.Children.Add(_video);
        Content = grid;
        _video.MediaEnded += (_, _) => { _video.Position = TimeSpan.Zero; _video.Play(); };
        _video.MediaFailed += (_, _) => ShowFallback();
        Unloaded += (_, _) => StopAndRelease();
    }

    public string? VideoPath
    {
        get => _videoPath;
        set
        {
            _videoPath = value;
            if (!string.IsNullOrEmpty(value) && File.Exists(value))
            {
                _fallback.Visibility = Visibility.Collapsed;
                _video.Visibility = Visibility.Visible;
                _video.Source = new Uri(value, UriKind.Absolute);
                _video.Play();
            }
            else
            {
                StopAndRelease();
                ShowFallback();
            }
        }
    }

    public string? FallbackImagePath
    {
        get => _fallbackImagePath;
        set
        {
            _fallbackImagePath = value;
            _fallback.Source = null;
            if (!string.IsNullOrEmpty(value) && File.Exists(value))
            {
                try { _fallback.Source = new BitmapImage(new Uri(value, UriKind.Absolute)); }
                catch { /* unreadable image: nothing shown */ }
            }
            if (_video.Source == null) ShowFallback();
        }
    }

    public void StopAndRelease()
    {
        try
        {
            _video.Stop();
            _video.Close();
            _video.Source = null;
        }
        catch { /* already released */ }
    }

    private void ShowFallback()
    {
        _video.Visibility = Visibility.Collapsed;
        _fallback.Visibility = Visibility.Visible;
    }
}
