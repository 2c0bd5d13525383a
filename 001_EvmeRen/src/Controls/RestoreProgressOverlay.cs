using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Controls;

/// <summary>
/// The progress card shown over the main window while a backup is restored: status line, bar and
/// percent, then a success or failure line before it goes away.
/// </summary>
public sealed class RestoreProgressOverlay : UserControl
{
    private const double BarWidth = 360;
    private readonly TextBlock _status;
    private readonly Border _bar;
    private readonly TextBlock _percent;

    /// <summary>The card on screen now, or null.</summary>
    public static RestoreProgressOverlay? Current { get; private set; }

    private RestoreProgressOverlay()
    {
        Background = new SolidColorBrush(Color.FromArgb(204, 0, 0, 0));
        var card = new StackPanel { Width = BarWidth };
        card.Children.Add(OverlayCard.Title(LocalizationManager.Tr("RESTORING BACKUP")));
        _status = new TextBlock
        {
            Text = LocalizationManager.Tr("Preparing..."),
            Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA)),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 10, 0, 12)
        };
        card.Children.Add(_status);
        _bar = new Border { Width = 0, HorizontalAlignment = HorizontalAlignment.Left, Background = new SolidColorBrush(Color.FromRgb(0, 200, 83)) };
        card.Children.Add(new Border { Height = 8, Background = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2A)), Child = _bar });
        _percent = new TextBlock { Text = "0%", Foreground = Brushes.White, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
        card.Children.Add(_percent);
        Content = OverlayCard.Frame(card);
    }

    /// <summary>Puts a new card over the host window's content; an earlier card is replaced.</summary>
    public static RestoreProgressOverlay Present(Window host)
    {
        Current?.Dismiss();
        var overlay = new RestoreProgressOverlay();
        if (host?.Content is Panel root)
        {
            if (root is Grid)
            {
                Grid.SetRowSpan(overlay, Math.Max(1, ((Grid)root).RowDefinitions.Count));
                Grid.SetColumnSpan(overlay, Math.Max(1, ((Grid)root).ColumnDefinitions.Count));
            }
            Panel.SetZIndex(overlay, int.MaxValue);
            root.Children.Add(overlay);
        }
        Current = overlay;
        return overlay;
    }

    /// <summary>Safe to call from any thread.</summary>
    public void UpdateProgress(string status, int percent)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => UpdateProgress(status, percent))); return; }
        int p = Math.Clamp(percent, 0, 100);
        if (!string.IsNullOrEmpty(status)) _status.Text = status;
        _bar.Width = BarWidth * p / 100.0;
        _percent.Text = p + "%";
    }

    public void MarkComplete()
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(MarkComplete)); return; }
        UpdateProgress(LocalizationManager.Tr("Restore complete."), 100);
        _ = DismissAfterAsync(1500);
    }

    public async Task MarkFailed(string message)
    {
        _status.Text = message;
        _status.Foreground = new SolidColorBrush(Color.FromRgb(200, 58, 58));
        await DismissAfterAsync(2500);
    }

    private async Task DismissAfterAsync(int milliseconds)
    {
        await Task.Delay(milliseconds);
        Dismiss();
    }

    public void Dismiss()
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(Dismiss)); return; }
        if (Parent is Panel panel) panel.Children.Remove(this);
        if (ReferenceEquals(Current, this)) Current = null;
    }
}
