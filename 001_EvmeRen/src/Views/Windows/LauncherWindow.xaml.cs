using System;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;

namespace EvmeRen.Views.Windows
{
    /// <summary>
    /// The start-up update page ("Startup"): tells whether a newer release is out and installs it
    /// when asked; the program then closes for the swap and comes back on the new version.
    /// </summary>
    public partial class LauncherWindow : Window
    {
        private readonly UpdateService _updateService = new();
        private string? _remoteVersion;

        public LauncherWindow()
        {
            InitializeComponent();
            HeaderText.Text = LocalizationManager.Tr("EvmeRen updates");
            InstallButton.Content = LocalizationManager.Tr("Install update");
            CloseButton.Content = LocalizationManager.Tr("Close");
            StatusText.Text = LocalizationManager.Tr("Checking for updates…");
            Loaded += async (_, _) => await CheckAsync();
        }

        private async Task CheckAsync()
        {
            try
            {
                _remoteVersion = await _updateService.FetchRemoteVersionAsync(TimeSpan.FromSeconds(10));
                if (_remoteVersion == null)
                {
                    StatusText.Text = LocalizationManager.Tr("Could not reach the update server. Try again later.");
                    return;
                }
                if (!_updateService.IsNewerVersion(_remoteVersion))
                {
                    StatusText.Text = string.Format(LocalizationManager.Tr("You're up to date ({0})."), _updateService.GetCurrentVersion());
                    return;
                }
                StatusText.Text = string.Format(LocalizationManager.Tr("Version {0} is available. You have {1}."),
                    _remoteVersion, _updateService.GetCurrentVersion());
                InstallButton.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                StatusText.Text = LocalizationManager.Tr("Could not check for updates.");
                Helpers.CrashLogger.Breadcrumb($"LauncherWindow update check (suppressed): {ex.Message}");
            }
        }

        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            InstallButton.IsEnabled = false;
            CloseButton.IsEnabled = false;
            InstallProgress.Visibility = Visibility.Visible;
            StatusText.Text = string.Format(LocalizationManager.Tr("Downloading version {0}…"), _remoteVersion);
            var dispatcher = Dispatcher;
            bool started = await Task.Run(() => _updateService.CheckSuccess(
                pct => dispatcher.BeginInvoke(new Action(() => InstallProgress.Value = pct))));
            if (started)
            {
                // The swap replaces the executable once this process is gone, then starts the new one.
                Application.Current?.Shutdown();
                return;
            }
            StatusText.Text = LocalizationManager.Tr("The update could not be installed. Try again later.");
            InstallProgress.Visibility = Visibility.Collapsed;
            InstallButton.IsEnabled = true;
            CloseButton.IsEnabled = true;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
