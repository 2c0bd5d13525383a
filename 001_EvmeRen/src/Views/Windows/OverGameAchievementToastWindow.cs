using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Win32;

namespace EvmeRen.Views.Windows;

/// <summary>
/// A card drawn over the running game (top-right of the screen), topmost, click-through and never
/// activated, so the game keeps focus; it closes itself after a few seconds. One card at a time: a new one
/// replaces the card on screen.
/// </summary>
public sealed class OverGameAchievementToastWindow : Window
{
    private static readonly TimeSpan ShowTime = TimeSpan.FromSeconds(6);
    private static OverGameAchievementToastWindow? _current;

    private OverGameAchievementToastWindow(string header, string title, string detail, string? coverPath)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, MaxWidth = 300 };
        text.Children.Add(new TextBlock { Text = header, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xC8, 0x53)) });
        text.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis });
        if (!string.IsNullOrEmpty(detail))
            text.Children.Add(new TextBlock { Text = detail, FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(0xB8, 0xC2, 0xCC)) });

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var cover = LoadCover(coverPath);
        if (cover != null)
            row.Children.Add(new Image { Source = cover, Width = 48, Height = 48, Stretch = Stretch.UniformToFill, Margin = new Thickness(0, 0, 12, 0) });
        row.Children.Add(text);
        Content = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xF0, 0x0C, 0x14, 0x0C)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x1E, 0x33, 0x1E)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 10, 16, 10),
            Child = row
        };

        SourceInitialized += (_, _) =>
        {
            OverlayWindowInterop.MakeTopmostNoActivate(this);
            OverlayWindowInterop.SetClickThrough(this, true);
        };
        Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            Left = area.Right - ActualWidth - 24;
            Top = area.Top + 24;
        };
        var timer = new DispatcherTimer { Interval = ShowTime };
        timer.Tick += (_, _) => { timer.Stop(); Close(); };
        Closed += (_, _) => { timer.Stop(); if (_current == this) _current = null; };
        timer.Start();
    }

    /// <summary>A PC achievement unlocked in the running game, with the game's progress.</summary>
    public static void ShowForPcGame(string gameName, string? platform, int earned, int total, string? coverPath)
    {
        int percent = total > 0 ? (int)Math.Round((double)earned / total * 100d) : 0;
        string detail = $"{platform}   {earned} / {total}   {percent}%".Trim();
        Present(LocalizationManager.Tr("Achievement Unlocked"), gameName, detail, coverPath);
    }

    /// <summary>A game played outside the library: the Play-to-Add prompt waits in EvmeRen.</summary>
    public static void ShowForPlayToAdd(string gameName, string? coverPath)
        => Present(LocalizationManager.Tr("PLAY TO ADD"), string.Format(LocalizationManager.Tr("Add {0} to your library?"), gameName),
            LocalizationManager.Tr("Open EvmeRen to add the game you are playing."), coverPath);

    private static void Present(string header, string title, string detail, string? coverPath)
    {
        try
        {
            _current?.Close();
            _current = new OverGameAchievementToastWindow(header, title ?? string.Empty, detail, coverPath);
            _current.Show();
        }
        catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("over-game toast (suppressed): " + ex.Message); }
    }

    private static ImageSource? LoadCover(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            if (path.StartsWith("pack:", StringComparison.OrdinalIgnoreCase) || path.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return GatedBitmap.FromUri(path, 96, 0);
            return File.Exists(path) ? GatedBitmap.FromFile(path, 96, 0) : null;
        }
        catch { return null; }
    }
}
