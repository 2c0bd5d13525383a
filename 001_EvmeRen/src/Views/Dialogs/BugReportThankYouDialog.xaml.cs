using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Small "bug received — thanks" modal shown after a successful bug report. It asks the user
    /// to come join the Discord: the invite link opens in a browser via the DISCORD button,
    /// CLOSE just dismisses it.
    /// </summary>
    public partial class BugReportThankYouDialog : Window
    {
        private const string DiscordInviteUrl = "https://discord.gg/EXAMPLE";
        private bool _closePressed;

        public BugReportThankYouDialog()
        {
            InitializeComponent();
        }

        private void Discord_Click(object sender, RoutedEventArgs e)
        {
            // Shell execute hands the link to the default browser; a failure to launch is
            // swallowed and the dialog stays open.
            try { Process.Start(new ProcessStartInfo(DiscordInviteUrl) { UseShellExecute = true }); }
            catch { }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Both CLOSE and the X report true; the result carries no choice beyond dismissal.
            try { DialogResult = true; } catch { }
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        /// <summary>
        /// Press and release on the X must pair up: the flag is set here, cleared on release or on
        /// leave.
        /// </summary>
        private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            _closePressed = true;
        }

        private void Close_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (!_closePressed) return;
            _closePressed = false;
            try { DialogResult = true; } catch { }
            Close();
        }

        private void Close_MouseLeave(object sender, MouseEventArgs e) => _closePressed = false;
    }
}
