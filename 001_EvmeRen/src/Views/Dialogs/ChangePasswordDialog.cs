using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Server;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Changes the account password through <see cref="ChangePasswordClient"/>: the current
    /// password, the new one twice. The server signs out the account's other sessions.
    /// </summary>
    public class ChangePasswordDialog : Window
    {
        private readonly PasswordBox _current = new() { Margin = new Thickness(0, 0, 0, 10) };
        private readonly PasswordBox _new = new() { Margin = new Thickness(0, 0, 0, 10) };
        private readonly PasswordBox _confirm = new();
        private readonly TextBlock _status = new() { Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap };
        private readonly Button _change;

        public ChangePasswordDialog()
        {
            Title = LocalizationManager.Tr("CHANGE PASSWORD");
            Width = 400;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14));
            Foreground = Brushes.White;

            var root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(new TextBlock { Text = LocalizationManager.Tr("Current password") });
            root.Children.Add(_current);
            root.Children.Add(new TextBlock { Text = LocalizationManager.Tr("New password (at least 12 characters)") });
            root.Children.Add(_new);
            root.Children.Add(new TextBlock { Text = LocalizationManager.Tr("Confirm new password") });
            root.Children.Add(_confirm);
            root.Children.Add(_status);

            var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            var cancel = new Button { Content = LocalizationManager.Tr("CANCEL"), MinWidth = 90, Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
            _change = new Button { Content = LocalizationManager.Tr("CHANGE"), MinWidth = 90, IsDefault = true };
            _change.Click += async (_, _) => await ChangeAsync();
            footer.Children.Add(cancel);
            footer.Children.Add(_change);
            root.Children.Add(footer);
            Content = root;
        }

        private async System.Threading.Tasks.Task ChangeAsync()
        {
            if (_new.Password != _confirm.Password) { _status.Text = LocalizationManager.Tr("The new passwords don't match."); return; }
            var client = App.Services?.GetService<ChangePasswordClient>();
            if (client is null) { _status.Text = LocalizationManager.Tr("Password change is unavailable right now."); return; }
            _change.IsEnabled = false;
            _status.Text = LocalizationManager.Tr("Changing password…");
            var result = await client.ChangeAsync(_current.Password, _new.Password);
            _change.IsEnabled = true;
            if (result.Ok) { DialogResult = true; return; }
            _status.Text = result.Error switch
            {
                "password_too_short" => LocalizationManager.Tr("The new password must be at least 12 characters."),
                "not_signed_in" => LocalizationManager.Tr("Please sign in again to change your password."),
                _ => string.Format(LocalizationManager.Tr("Password change failed: {0}"), result.Error ?? "unknown")
            };
        }
    }
}
