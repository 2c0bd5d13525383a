/*
 * Runs the interactive uninstall: the user picks what to keep, the wipe runs off the UI thread,
 * and the window then lists what the returned report says was removed and kept. Options, progress
 * and finish are panels in one window, shown in that order.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRenSetup.Localization;
using EvmeRenSetup.Services;

namespace EvmeRenSetup.Views;

public partial class UninstallWindow : Window
{
    public UninstallWindow()
    {
        InitializeComponent();
        VersionText.Text = "v" + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0");
    }

    private void Drag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) try { DragMove(); } catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private async void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        // Checkboxes are read before the options panel is hidden; an unset or indeterminate box
        // counts as not kept.
        var opt = new UninstallOptions { KeepData = KeepDataCheck.IsChecked == true, KeepSettings = KeepSettingsCheck.IsChecked == true };

        OptionsPage.Visibility = Visibility.Collapsed;
        ProgressPage.Visibility = Visibility.Visible;
        // Hiding Cancel and Uninstall stops a second wipe from starting while one runs.
        CancelBtn.Visibility = Visibility.Collapsed;
        UninstallBtn.Visibility = Visibility.Collapsed;

        var svc = new UninstallService();
        // Closing the app and wiping run on a worker thread so the process waits don't freeze the
        // window; the status text goes through Dispatcher.Invoke because controls belong to the UI
        // thread.
        var report = await Task.Run(() =>
        {
            CloseRunningApp();
            Dispatcher.Invoke(() => WipeStatus.Text = InstallerLoc.T("Uninstall_StatusRemoving"));
            return svc.WipeEverything(opt);
        });

        // Execution is back on the UI thread here; the progress panel stays up 700 ms more before
        // the summary replaces it.
        await Task.Delay(700);
        ProgressPage.Visibility = Visibility.Collapsed;
        FinishPage.Visibility = Visibility.Visible;
        DoneBtn.Visibility = Visibility.Visible;
        BuildSummary(report);
        AnimateBadge();
    }

    /// <summary>
    /// Rebuilds the summary from scratch: each section appears only if its list is non-empty, and
    /// the thanks note is always appended last.
    /// </summary>
    private void BuildSummary(UninstallReport report)
    {
        SummaryHost.Children.Clear();
        if (report.Removed.Count > 0)
        {
            SummaryHost.Children.Add(SectionHeader(InstallerLoc.T("Uninstall_SummaryRemovedHeader")));
            foreach (var item in report.Removed)
                SummaryHost.Children.Add(SummaryRow("\uE738", "#E06A6A", item));
        }
        if (report.Kept.Count > 0)
        {
            SummaryHost.Children.Add(SectionHeader(InstallerLoc.T("Uninstall_SummaryKeptHeader")));
            foreach (var item in report.Kept)
                SummaryHost.Children.Add(SummaryRow("\uE73E", "#00C853", item));
        }

        SummaryHost.Children.Add(new TextBlock
        {
            Text = InstallerLoc.T("Uninstall_ThanksNote"),
            Foreground = Brush("#7A7E83"),
            FontSize = 12.5,
            Margin = new Thickness(0, 18, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
    }

    private static TextBlock SectionHeader(string text) => new()
    {
        Text = text,
        Foreground = Brush("#777777"),
        FontSize = 11,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 14, 0, 8)
    };

    private static FrameworkElement SummaryRow(string glyph, string color, string text) =>
        new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 7),
            Children =
            {
                new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 11, Foreground = Brush(color), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 10, 0) },
                new TextBlock { Text = text, Foreground = Brush("#C4C4C4"), FontSize = 13, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 460 }
            }
        };

    private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    private void AnimateBadge()
    {
        // An existing ScaleTransform is reused; otherwise one starting at zero size is added with
        // a centered origin so the badge grows from its middle.
        if (DoneBadge.RenderTransform is not ScaleTransform scale)
        {
            scale = new ScaleTransform(0, 0);
            DoneBadge.RenderTransform = scale;
            DoneBadge.RenderTransformOrigin = new Point(0.5, 0.5);
        }
        // One animation drives both axes, so the badge scales uniformly from 0 to 1 over 500 ms,
        // overshooting slightly before settling.
        var ease = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.7 };
        var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(500)) { EasingFunction = ease };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    private static void CloseRunningApp()
    {
        try
        {
            // Matches by process name only, so every process named EvmeRen is closed.
            foreach (var proc in Process.GetProcessesByName("EvmeRen"))
            {
                // Each process gets its own try so a failure on one does not stop the rest.
                try
                {
                    // If the close request is not posted or the process still runs after 3 s, its
                    // whole tree is killed, and the next wait allows 3 s more. A process that
                    // exits 1 s after CloseMainWindow is never killed.
                    if (!proc.CloseMainWindow() || !proc.WaitForExit(3000))
                        proc.Kill(entireProcessTree: true);
                    proc.WaitForExit(3000);
                }
                catch { }
            }
        }
        catch { }
    }
}
