using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers.Localization;
using EvmeRen.ViewModels.Retro;

namespace EvmeRen.Views.Dialogs;

/// <summary>Signs in to RetroAchievements with a username and web API key, or signs out.</summary>
public class RetroAchievementsSignInDialog : Window
{
    private readonly RetroAchievementsViewModel _vm;
    private readonly TextBox _user = new() { Margin = new Thickness(0, 2, 0, 8) };
    private readonly PasswordBox _key = new() { Margin = new Thickness(0, 2, 0, 8) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
    private readonly Button _signIn = new() { Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(0, 0, 8, 0) };

    public RetroAchievementsSignInDialog(RetroAchievementsViewModel vm)
    {
        _vm = vm;
        Title = "RetroAchievements";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _user.Text = vm.Username;
        _signIn.Click += SignIn_Click;
        var close = new Button { Content = LocalizationManager.Tr("Close"), Padding = new Thickness(16, 4, 16, 4), IsCancel = true };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        buttons.Children.Add(_signIn);
        buttons.Children.Add(close);

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = LocalizationManager.Tr("Username") });
        panel.Children.Add(_user);
        panel.Children.Add(new TextBlock { Text = LocalizationManager.Tr("Web API key (retroachievements.org › Settings)") });
        panel.Children.Add(_key);
        panel.Children.Add(_status);
        panel.Children.Add(buttons);
        Content = panel;
        vm.PropertyChanged += (_, _) => Dispatcher.Invoke(Refresh);
        Refresh();
    }

    private void Refresh()
    {
        _user.IsEnabled = _key.IsEnabled = !_vm.IsSignedIn && !_vm.IsBusy;
        _signIn.IsEnabled = !_vm.IsBusy;
        _signIn.Content = LocalizationManager.Tr(_vm.IsSignedIn ? "Sign Out" : "Sign In");
        _status.Text = _vm.IsSignedIn && string.IsNullOrEmpty(_vm.StatusText) ? _vm.AccountSummary
            : _vm.IsSignedIn ? _vm.StatusText + "\n" + _vm.AccountSummary : _vm.StatusText;
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_vm.IsSignedIn) { _vm.SignOut(); return; }
            _vm.Username = _user.Text;
            _vm.ApiKey = _key.Password;
            if (await _vm.SignInAsync()) _key.Clear();
        }
        catch (Exception ex) { Helpers.CrashLogger.Breadcrumb("RetroAchievementsSignIn (suppressed): " + ex.Message); }
    }
}
