using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Steam Public-profile guidance. It opens the Steam privacy settings page in the
    /// default browser (the settings are edited there, not in EvmeRen) and offers an
    /// in-app Relogin. Closing via [X] is treated as a defer. WantsRelogin is only true
    /// when the user deliberately chose RELOGIN.
    /// </summary>
    public partial class SteamPublicProfileGuideDialog : Window
    {
        private const string PrivacySettingsUrl = "https://steamcommunity.com/my/edit/settings";

        // True only when the user clicked RELOGIN (start the relogin flow). [X]
        // leaves this false so the caller defers instead of logging in.
        public bool WantsRelogin { get; private set; }

        public SteamPublicProfileGuideDialog()
        {
            InitializeComponent();
        }

        private void Relogin_Click(object sender, RoutedEventArgs e)
        {
            // Set before Close so the flag is in place by the time the caller reads it after the
            // dialog closes.
            WantsRelogin = true;
            try { Close(); } catch { }
        }

        private void OpenSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute is required for a URL to open in the default browser; without it
                // Process.Start tries to run the address as a file. A failure is silently ignored,
                // leaving the dialog open.
                Process.Start(new ProcessStartInfo(PrivacySettingsUrl) { UseShellExecute = true });
            }
            catch { }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // [X] = defer: WantsRelogin stays false.
            try { Close(); } catch { }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                try { DragMove(); } catch { }
            }
        }
    }
}
