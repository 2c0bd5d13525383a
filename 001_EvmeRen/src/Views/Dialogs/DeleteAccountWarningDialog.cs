using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Warns what deleting the account means. The deletion itself is done by the server, which
    /// then tells this program to wipe the local account (App's live "account wiped" event).
    /// </summary>
    public class DeleteAccountWarningDialog : Window
    {
        public DeleteAccountWarningDialog()
        {
            Title = LocalizationManager.Tr("DELETE ACCOUNT");
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14));
            Foreground = Brushes.White;

            var root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(new TextBlock
            {
                Text = LocalizationManager.Tr("Deleting your account removes your profile, levels, CR, GameScore, achievements and purchases for good. It cannot be undone. Once the deletion is confirmed, EvmeRen signs out and removes the account from this PC."),
                TextWrapping = TextWrapping.Wrap
            });
            var close = new Button { Content = LocalizationManager.Tr("CLOSE"), MinWidth = 90, IsCancel = true, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            root.Children.Add(close);
            Content = root;
        }
    }
}
