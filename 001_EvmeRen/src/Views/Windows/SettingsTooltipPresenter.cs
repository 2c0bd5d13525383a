using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Windows;

/// <summary>
/// Short-lived notices of the settings window's folder list: the duplicate and added-folder
/// popups under the path box, and a text notice that hides itself after a few seconds.
/// </summary>
internal static class SettingsTooltipPresenter
{
    private const double PopupSeconds = 2.5;

    public static void ShowDuplicatePathTooltip(Popup popup) => ShowFor(popup, PopupSeconds);

    public static void ShowSuccessTooltip(Popup popup, TextBlock text, string path)
    {
        text.Text = string.Format(LocalizationManager.Tr("Added {0}"), path);
        ShowFor(popup, PopupSeconds);
    }

    public static void ShowTransientNotice(TextBlock target, string message, double seconds)
    {
        target.Text = message;
        target.Visibility = Visibility.Visible;
        // A newer notice replaces the text, so only the timer of the notice still shown hides it.
        After(target.Dispatcher, seconds, () =>
        {
            if (target.Text == message) target.Visibility = Visibility.Collapsed;
        });
    }

    private static void ShowFor(Popup popup, double seconds)
    {
        popup.IsOpen = false;
        popup.IsOpen = true;
        After(popup.Dispatcher, seconds, () => popup.IsOpen = false);
    }

    private static void After(Dispatcher dispatcher, double seconds, Action action)
    {
        var timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = TimeSpan.FromSeconds(seconds) };
        timer.Tick += (_, _) => { timer.Stop(); action(); };
        timer.Start();
    }
}
