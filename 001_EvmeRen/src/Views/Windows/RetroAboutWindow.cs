using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;

namespace EvmeRen.Views.Windows;

/// <summary>
/// The hidden about box that three quick clicks on the About title open: name and version in an
/// old terminal look. Any key or click closes it.
/// </summary>
public sealed class RetroAboutWindow : Window
{
    public RetroAboutWindow()
    {
        Title = "EvmeRen";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.Black;
        string version;
        try { version = new UpdateService().GetCurrentVersion(); }
        catch { version = "?"; }
        var green = new SolidColorBrush(Color.FromRgb(0x33, 0xFF, 0x66));
        var text = new TextBlock
        {
            Text = "EVMEREN\n\n" + LocalizationManager.Tr("Version ") + version + "\n\n" + LocalizationManager.Tr("PRESS ANY KEY"),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 16,
            Foreground = green,
            TextAlignment = TextAlignment.Center
        };
        Content = new Border { BorderBrush = green, BorderThickness = new Thickness(2), Padding = new Thickness(40, 28, 40, 28), Child = text };
        KeyDown += (_, _) => Close();
        MouseLeftButtonUp += (_, _) => Close();
    }
}
