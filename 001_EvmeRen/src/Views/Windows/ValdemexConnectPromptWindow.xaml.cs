using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using EvmeRen.Helpers;

namespace EvmeRen.Views.Windows
{
    public partial class ValdemexConnectPromptWindow : Window
    {
        public enum PromptResult
        {
            Later,
            Proceed
        }

        private const string DownloadUrl = "https://valdemexconnect.com";

        /// <summary>
        /// Defaults to Later, so closing by any route other than Proceed reports Later.
        /// </summary>
        public PromptResult Result { get; private set; } = PromptResult.Later;

        public ValdemexConnectPromptWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The XAML starts the window at opacity 0, and it only becomes visible here. It then
            // grows from 0.96 to 1.0 over 180 ms.
            Opacity = 1;

            try
            {
                var growAnim = new DoubleAnimation(0.96, 1.0, TimeSpan.FromMilliseconds(180))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                WindowScaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, growAnim);
                WindowScaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, growAnim);
            }
            catch { }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the button state is checked
            // first.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// The Proceed button must stay free for the scan flow, so the
        /// "Get Valdemex Connect" tip is a clickable hyperlink instead — opens
        /// the official site in the default browser, independent of the scan.
        /// </summary>
        private void DownloadLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute is needed for a URL to open in the default browser. On .NET Core
                // its default is false, and the URL would then be treated as an executable.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo { FileName = DownloadUrl, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"ValdemexConnectPrompt download link failed: {ex.Message}");
            }
        }

        private bool _checking;

        /// <summary>
        /// Run the actual Valdemex library scan (registration cache + Renvito
        /// install finder, so a disk-installed game counts) and only proceed
        /// when it finds at least one game; otherwise reveal the "not found"
        /// banner. Keeps the window open on a miss so the user can retry once
        /// they've installed/logged in, or press Later to skip.
        /// </summary>
        private async void Proceed_Click(object sender, RoutedEventArgs e)
        {
            // Guards against re-entry while the scan runs, in addition to disabling the buttons.
            if (_checking) return;
            _checking = true;
            ProceedButton.IsEnabled = false;
            LaterButton.IsEnabled = false;
            // Cleared at the start so a stale "not found" banner is not shown during a retry.
            NotFoundBanner.Visibility = Visibility.Collapsed;

            int owned = 0;
            int installed = 0;
            try
            {
                await Task.Run(() =>
                {
                    // The two sources are wrapped separately, so a failure in one still lets the
                    // other count.
                    try { owned = ValdemexLibraryCacheReader.GetOwnedGames()?.Count ?? 0; } catch { }
                    try { installed = ValdemexHelper.GetInstalledGames()?.Count ?? 0; } catch { }
                });
            }
            catch { }

            _checking = false;
            ProceedButton.IsEnabled = true;
            LaterButton.IsEnabled = true;

            // One owned or one installed game is enough to proceed. On a miss the window stays
            // open so the user can retry.
            if (owned == 0 && installed == 0)
            {
                NotFoundBanner.Visibility = Visibility.Visible;
                return;
            }

            Result = PromptResult.Proceed;
            // Setting DialogResult closes the window, but it throws unless the window was opened
            // with ShowDialog.
            DialogResult = true;
            Close();
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            Result = PromptResult.Later;
            DialogResult = false;
            Close();
        }
    }
}
