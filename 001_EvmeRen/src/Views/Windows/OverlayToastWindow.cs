namespace EvmeRen.Views.Windows;

/// <summary>
/// A small toast in the corner of the screen; ShowGameClosed tells how long the closed game was
/// played and closes after five seconds.
/// </summary>
public sealed class OverlayToastWindow : System.Windows.Window
{
    public static void ShowGameClosed(string gameName, TimeSpan playTime)
    {
        var app = System.Windows.Application.Current;
        app?.Dispatcher.BeginInvoke(() =>
        {
            string played = playTime.TotalHours >= 1 ? $"{(int)playTime.TotalHours} h {playTime.Minutes} min" : $"{Math.Max(1, (int)playTime.TotalMinutes)} min";
            var toast = new OverlayToastWindow
            {
                WindowStyle = System.Windows.WindowStyle.None,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                ShowInTaskbar = false,
                Topmost = true,
                ShowActivated = false,
                SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
                Background = System.Windows.Media.Brushes.Black,
                Content = new System.Windows.Controls.TextBlock
                {
                    Text = $"{gameName}\n{EvmeRen.Helpers.Localization.LocalizationManager.Tr("Played")} {played}",
                    Foreground = System.Windows.Media.Brushes.White,
                    Margin = new System.Windows.Thickness(16, 12, 16, 12),
                },
            };
            toast.Loaded += (_, _) =>
            {
                var area = System.Windows.SystemParameters.WorkArea;
                toast.Left = area.Right - toast.ActualWidth - 16;
                toast.Top = area.Bottom - toast.ActualHeight - 16;
            };
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            timer.Tick += (_, _) => { timer.Stop(); toast.Close(); };
            toast.Show();
            timer.Start();
        });
    }
}
