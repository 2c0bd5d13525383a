using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Controls;

/// <summary>
/// The one-time notice that a signed-in account's games are coming down from the server. While
/// locked (the games page is still empty) its button waits; Unlock lets it be dismissed.
/// </summary>
public sealed class AccountSyncNoticeOverlay : UserControl
{
    private readonly Button _dismiss;

    public event EventHandler? Dismissed;

    public AccountSyncNoticeOverlay()
    {
        Background = new SolidColorBrush(Color.FromArgb(204, 0, 0, 0));
        var card = new StackPanel { Width = 420, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        card.Children.Add(OverlayCard.Title(LocalizationManager.Tr("YOUR LIBRARY IS ON ITS WAY")));
        card.Children.Add(new TextBlock
        {
            Text = LocalizationManager.Tr("EvmeRen is bringing the games saved to your account onto this PC. They appear on the games page as they arrive."),
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA)),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 10, 0, 16)
        });
        _dismiss = new Button { Content = LocalizationManager.Tr("GOT IT"), HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(18, 6, 18, 6) };
        _dismiss.Click += (_, _) => Dismissed?.Invoke(this, EventArgs.Empty);
        card.Children.Add(_dismiss);
        Content = OverlayCard.Frame(card);
    }

    // Locked while the sync is still filling the games page.
    public void Lock()
    {
        _dismiss.IsEnabled = false;
        _dismiss.Content = LocalizationManager.Tr("SYNCING...");
    }

    public void Unlock()
    {
        _dismiss.IsEnabled = true;
        _dismiss.Content = LocalizationManager.Tr("GOT IT");
    }
}
