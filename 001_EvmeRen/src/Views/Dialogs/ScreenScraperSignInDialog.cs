using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Retro;

namespace EvmeRen.Views.Dialogs;

/// <summary>Signs in to a ScreenScraper account (for its art and higher request quota), or signs out.</summary>
public class ScreenScraperSignInDialog : Window
{
    private readonly IScreenScraperAuthService _auth;
    private readonly TextBox _user = new() { Margin = new Thickness(0, 2, 0, 8) };
    private readonly PasswordBox _password = new() { Margin = new Thickness(0, 2, 0, 8) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _signIn = new() { Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(0, 0, 8, 0) };

    public ScreenScraperSignInDialog(IScreenScraperAuthService auth)
    {
        _auth = auth;
        Title = "ScreenScraper";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _signIn.Click += SignIn_Click;
        var close = new Button { Content = LocalizationManager.Tr("Close"), Padding = new Thickness(16, 4, 16, 4), IsCancel = true };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        buttons.Children.Add(_signIn);
        buttons.Children.Add(close);
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = LocalizationManager.Tr("Username") });
        panel.Children.Add(_user);
        panel.Children.Add(new TextBlock { Text = LocalizationManager.Tr("Password") });
        panel.Children.Add(_password);
        panel.Children.Add(_status);
        panel.Children.Add(buttons);
        Content = panel;
        Refresh(auth.IsAvailable ? string.Empty : LocalizationManager.Tr("ScreenScraper is not available right now."));
    }

    private void Refresh(string message)
    {
        _user.Text = _auth.Current?.Username ?? _user.Text;
        _user.IsEnabled = _password.IsEnabled = !_auth.IsSignedIn;
        _signIn.Content = LocalizationManager.Tr(_auth.IsSignedIn ? "Sign Out" : "Sign In");
        _status.Text = _auth.IsSignedIn ? string.Format(LocalizationManager.Tr("Signed in as {0}"), _auth.Current.Username) + (message.Length > 0 ? "\n" + message : "") : message;
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_auth.IsSignedIn) { _auth.SignOut(); Refresh(string.Empty); return; }
            _signIn.IsEnabled = false;
            var ok = await _auth.SignInAsync(_user.Text.Trim(), _password.Password);
            _password.Clear();
            Refresh(ok ? string.Empty : LocalizationManager.Tr("Sign-in failed. Check the username and password."));
        }
        catch (Exception ex) { Helpers.CrashLogger.Breadcrumb("ScreenScraperSignIn (suppressed): " + ex.Message); }
        finally { _signIn.IsEnabled = true; }
    }
}
