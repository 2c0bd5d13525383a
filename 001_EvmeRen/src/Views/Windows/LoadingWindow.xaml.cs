using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Windows
{
    /// <summary>
    /// The splash App shows on its own UI thread while the program starts: the load stages, the
    /// update progress, and the sign-in gate when no session is saved. App drives it through the
    /// Show*/Set* calls and hears back through the callbacks.
    /// </summary>
    public partial class LoadingWindow : Window
    {
        private string? _backgroundImagePath;

        public LoadingWindow()
        {
            InitializeComponent();
            StageText.Text = LocalizationManager.Tr("LOADING");
            EmailLabel.Text = LocalizationManager.Tr("Email or username");
            PasswordLabel.Text = LocalizationManager.Tr("Password");
            SaveLoginCheck.Content = LocalizationManager.Tr("Remember me");
            SignInButton.Content = LocalizationManager.Tr("Sign in");
            RetryButton.Content = LocalizationManager.Tr("Try again");
            DiscordButton.Content = LocalizationManager.Tr("Need help? Join us on Discord");
            // The window has no chrome; any free spot drags it.
            MouseLeftButtonDown += (_, e) => { try { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); } catch { } };
        }

        /// <summary>Entered activation code (the gate does not use one at present).</summary>
        public Action<string>? ActivationCodeSubmitted { get; set; }
        /// <summary>"Try again" after a refusal that is not about the password.</summary>
        public Action? RetryRequested { get; set; }
        /// <summary>The gate's close button: the user gives up signing in.</summary>
        public Action? GateCloseRequested { get; set; }
        public Action? DiscordClicked { get; set; }
        /// <summary>Email or username, password, and whether to remember the password.</summary>
        public Func<string, string, bool, Task>? SignInSubmitted { get; set; }

        /// <summary>The splash art; set from any thread.</summary>
        public string? BackgroundImagePath
        {
            get => _backgroundImagePath;
            set
            {
                if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => BackgroundImagePath = value); return; }
                _backgroundImagePath = value;
                BackgroundImage.Source = LoadImage(value);
            }
        }

        private static ImageSource? LoadImage(string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) return null;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>A load stage, e.g. "LOADING YOUR LIBRARY".</summary>
        public void ShowStage(string text)
        {
            ShowStagePanel();
            StageText.Text = text;
            StageProgress.IsIndeterminate = true;
        }

        public void SetUpdatingState()
        {
            ShowStagePanel();
            StageText.Text = LocalizationManager.Tr("UPDATING");
            StageProgress.IsIndeterminate = false;
            StageProgress.Value = 0;
        }

        /// <summary>Download progress of the update, 0 to 100.</summary>
        public void SetProgress(double percent)
        {
            StageProgress.IsIndeterminate = false;
            StageProgress.Value = Math.Max(0, Math.Min(100, percent));
        }

        public void SetUpdateFailed()
        {
            ShowStagePanel();
            StageText.Text = LocalizationManager.Tr("UPDATE FAILED");
            StageProgress.IsIndeterminate = false;
            StageProgress.Value = 0;
        }

        /// <summary>Opens the sign-in gate, filled with what was remembered.</summary>
        public void ShowSignInState(string savedEmailOrUsername, string savedPassword, bool saveLogin)
        {
            StagePanel.Visibility = Visibility.Collapsed;
            SignInPanel.Visibility = Visibility.Visible;
            CloseButton.Visibility = Visibility.Visible;
            RetryButton.Visibility = Visibility.Collapsed;
            EmailBox.Text = savedEmailOrUsername ?? string.Empty;
            PasswordInput.Password = savedPassword ?? string.Empty;
            SaveLoginCheck.IsChecked = saveLogin;
            SetFormEnabled(true);
            HideMessage();
            Activate();
            (string.IsNullOrEmpty(EmailBox.Text) ? (IInputElement)EmailBox : PasswordInput).Focus();
        }

        public void ShowSigningIn()
        {
            SetFormEnabled(false);
            HideMessage();
            SignInButton.Content = LocalizationManager.Tr("Signing in…");
        }

        public void ResetSignInFailed(string message)
        {
            SetFormEnabled(true);
            SignInButton.Content = LocalizationManager.Tr("Sign in");
            ShowMessage(message, error: true);
        }

        public void ShowMachineNotRecognized()
        {
            ResetSignInFailed(LocalizationManager.Tr("This computer isn't recognized for your account yet. Confirm it from the email we sent, then try again."));
            RetryButton.Visibility = Visibility.Visible;
        }

        public void ShowDeviceLimitReached()
        {
            ResetSignInFailed(LocalizationManager.Tr("Your account is signed in on the most devices it allows. Sign out on another device, then try again."));
            RetryButton.Visibility = Visibility.Visible;
        }

        public void ShowSignInSuccess()
        {
            SetFormEnabled(false);
            SignInButton.Content = LocalizationManager.Tr("Signed in");
            ShowMessage(LocalizationManager.Tr("Welcome back!"), error: false);
        }

        public void ShowStarting()
        {
            CloseButton.Visibility = Visibility.Collapsed;
            ShowStage(LocalizationManager.Tr("STARTING"));
        }

        private void ShowStagePanel()
        {
            SignInPanel.Visibility = Visibility.Collapsed;
            StagePanel.Visibility = Visibility.Visible;
        }

        private void SetFormEnabled(bool enabled)
        {
            EmailBox.IsEnabled = enabled;
            PasswordInput.IsEnabled = enabled;
            SaveLoginCheck.IsEnabled = enabled;
            SignInButton.IsEnabled = enabled;
            RetryButton.IsEnabled = enabled;
        }

        private void ShowMessage(string text, bool error)
        {
            SignInMessage.Text = text ?? string.Empty;
            SignInMessage.Foreground = new SolidColorBrush(error ? Color.FromRgb(0xEF, 0x53, 0x50) : Color.FromRgb(0x00, 0xC8, 0x53));
            SignInMessage.Visibility = Visibility.Visible;
        }

        private void HideMessage() => SignInMessage.Visibility = Visibility.Collapsed;

        private void SignInButton_Click(object sender, RoutedEventArgs e) => Submit();

        private void PasswordInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) Submit();
        }

        private void Submit()
        {
            if (!SignInButton.IsEnabled) return;
            string handle = EmailBox.Text?.Trim() ?? string.Empty;
            string password = PasswordInput.Password ?? string.Empty;
            if (handle.Length == 0 || password.Length == 0)
            {
                ShowMessage(LocalizationManager.Tr("Enter your email or username and your password."), error: true);
                return;
            }
            RetryButton.Visibility = Visibility.Collapsed;
            _ = SignInSubmitted?.Invoke(handle, password, SaveLoginCheck.IsChecked == true);
        }

        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            RetryButton.Visibility = Visibility.Collapsed;
            if (RetryRequested != null) { RetryRequested(); return; }
            // Without a retry handler, try again means signing in again with the same form.
            HideMessage();
            Submit();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => GateCloseRequested?.Invoke();

        private void DiscordButton_Click(object sender, RoutedEventArgs e) => DiscordClicked?.Invoke();
    }
}
