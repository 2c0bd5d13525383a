using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Models.Profile;
using Microsoft.Web.WebView2.Wpf;

namespace EvmeRen.Controls.PublicProfile;

/// <summary>
/// The main window's shared video player for profile embeds: a dimmed backdrop with the embed's
/// player page in a 16:9 frame. An embed with no player page opens in the browser instead. A click
/// on the backdrop, the close button or Escape closes it and stops the video.
/// </summary>
public sealed class ProfileVideoOverlay : Grid
{
    private readonly Border _frame;
    private WebView2? _web;

    public ProfileVideoOverlay()
    {
        Visibility = Visibility.Collapsed;
        Background = new SolidColorBrush(Color.FromArgb(0xCC, 0, 0, 0));
        Focusable = true;
        MouseLeftButtonDown += (_, e) => { if (ReferenceEquals(e.OriginalSource, this)) Hide(); };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Hide(); };

        var close = new Button
        {
            Content = "✕",
            Width = 36,
            Height = 36,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -44, 0, 0),
        };
        close.Click += (_, _) => Hide();
        _frame = new Border
        {
            Width = 960,
            Height = 540,
            Background = Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var holder = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        holder.Children.Add(_frame);
        holder.Children.Add(close);
        Children.Add(holder);
    }

    public void Show(ProfileEmbed embed)
    {
        if (embed == null) return;
        if (string.IsNullOrWhiteSpace(embed.PlayerUrl) || !Uri.TryCreate(embed.PlayerUrl, UriKind.Absolute, out var uri))
        {
            ProfileLinksBlock.Open(embed.Url);
            return;
        }
        _web ??= new WebView2();
        _frame.Child = _web;
        _web.Source = uri;
        Visibility = Visibility.Visible;
        Focus();
    }

    public void Hide()
    {
        Visibility = Visibility.Collapsed;
        if (_web != null)
        {
            // Dropping the web view stops playback; the next Show builds a fresh one.
            _frame.Child = null;
            try { _web.Dispose(); } catch { }
            _web = null;
        }
    }
}
